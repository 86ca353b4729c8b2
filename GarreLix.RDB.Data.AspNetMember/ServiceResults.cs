using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// The operation messages recorded during a call.
    /// </summary>
    [Serializable]
    [DataContract]
    public class OperationResults
    {
    }

    /// <summary>
    /// The result of a batch add or update: the per-entity results, with those that carry a
    /// ConflictItem kept apart, and the messages of the context.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ChangeOpResults<T>
    {
        [DataMember]
        public OperationResults OpMsgs { get; set; }

        [DataMember]
        public T[] ChangedEntities { get; set; }

        [DataMember]
        public T[] ConflictEntities { get; set; }
    }

    /// <summary>
    /// The per-entity outcome of an add or update. OpStatus holds the bits of OperationStatus.cs;
    /// RelatedOpStatus holds the status of a related save that aborted this one.
    /// </summary>
    public interface IUpdateResult
    {
        int OpStatus { get; set; }

        int RelatedOpStatus { get; set; }
    }

    /// <summary>
    /// One foreign key value of a set constraint. CacheKey is its text form, empty for null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ForeignKeyData<T>
    {
        [DataMember]
        public T KeyValue { get; set; }

        public string CacheKey
        {
            get { return KeyValue == null ? "" : KeyValue.ToString(); }
        }
    }

    /// <summary>
    /// Points at one matching element of a constraint set list, with its match count.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConstraintsPtr
    {
        [DataMember]
        public int FkeysIndex { get; set; }

        [DataMember]
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// Database status: whether the store persists users, whether its data is loaded, and per set
    /// whether it exists and how many rows it holds.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DBInformation
    {
        [DataMember]
        public bool IsDBUserPersistable { get; set; }

        [DataMember]
        public bool IsDBUserLoaded { get; set; }

        [DataMember]
        public Application_Set Application_s { get; set; } = new Application_Set();

        [DataMember]
        public UserProfileTypeSet UserProfileTypes { get; set; } = new UserProfileTypeSet();

        [DataMember]
        public UserSet Users { get; set; } = new UserSet();
    }

    /// <summary>
    /// A node of a self-referencing set's hierarchy. DataBehind is the entity; the loaders fill
    /// UpperNode and ChildNodes for the levels they load.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class EntityAbs<T>
    {
        [DataMember]
        public T DataBehind { get; set; }

        [DataMember]
        public EntityAbs<T> UpperNode { get; set; }

        [DataMember]
        public List<EntityAbs<T>> ChildNodes { get; set; }
    }
}
