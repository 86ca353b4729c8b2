using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Travels with one call. CurrentDBContext and CurrentOpContext hold server-side objects and
    /// are not data members, so they never leave the server.
    /// </summary>
    [DataContract]
    public class CallContext
    {
        public object CurrentDBContext { get; set; }

        public object CurrentOpContext { get; set; }

        [DataMember]
        public bool DirectDataAccess { get; set; }

        [DataMember]
        public bool UpdateTransaction { get; set; }

        [DataMember]
        public bool OverrideExisting { get; set; }

        [DataMember]
        public bool IgnoreInvalideItems { get; set; }

        /// <summary>
        /// Keys the per-caller update managers, so it must be set before a queued add or update.
        /// </summary>
        [DataMember]
        public string CallerID { get; set; }

        [DataMember]
        public string AcceptLanguages { get; set; }

        private OperationResults _opResults;
        /// <summary>
        /// Created on first read, because a context deserialized from a call skips initializers.
        /// </summary>
        [DataMember]
        public OperationResults OpResults
        {
            get { if (_opResults == null) _opResults = new OperationResults(); return _opResults; }
            set { _opResults = value; }
        }

        /// <summary>
        /// The context part of the cache keys for a set. No context member changes the results of
        /// a set while ContextFilterExpr gives none, so the set name alone is enough.
        /// </summary>
        public string CacheKey(string setName)
        {
            return setName;
        }

        /// <summary>
        /// The per-context filter node for a set, or null when the context carries none.
        /// </summary>
        public object ContextFilterExpr(string setName)
        {
            return null;
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(CallContext));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    /// <summary>
    /// A context that carries a provider repository for a foreign key, named
    /// namespace_entity_fkprovider.
    /// </summary>
    public class RIAContext : CallContext
    {
        public object GarreLix_RDB_Data_AspNetMember_EventLog_AppIDprovider { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CallerCredentials
    {
    }
}
