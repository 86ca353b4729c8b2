using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// One subscription filter per entity set. A null EntityFilter takes every entity of the set.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SetSubscription
    {
        [DataMember]
        public EntitySetType EntityType { get; set; }

        [DataMember]
        public QueryExpresion EntityFilter { get; set; }
    }

    /// <summary>
    /// Callback contract of IAspNetMemberService3, implemented by the client. The server pushes
    /// one call per matching subscription while it holds its notice lock, so the call is one-way.
    /// </summary>
    public interface IServiceNotificationCallback
    {
        [OperationContract(IsOneWay = true)]
        void EntityChanged(EntitySetType setType, int status, string entityJson);
    }
}
