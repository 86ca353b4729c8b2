/*
 * Describes a filter for event log sets by application id, plus a collection type that returns the
 * available filters with a total count and a next-page marker.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    [DataContract]
    [Serializable]
    public class EventLogSetConstraints
    {
        private string _cacheKey = null;
        
        public EventLogSetConstraints()
        {
        }

        public string CacheKey
        {
            get
            {
                // Built on first read from the AppIDWrap key and a trailing underscore, so it is
                // "_" when AppIDWrap is null. The key is kept afterwards even if AppIDWrap
                // changes.
                if (_cacheKey == null)
                    _cacheKey = "" + (AppIDWrap != null ? AppIDWrap.CacheKey : "") + "_";

                return _cacheKey;
            }
        }

        #region "Filtering Data"
        [DataMember]
        public ForeignKeyData<string> AppIDWrap { get; set; }

        #endregion //"Filtering Data"

        [DataMember]
        public int ItemCount { get; set; }

        /// <summary>
        /// Compares only the AppIDWrap key values and ignores ItemCount. Both this instance and the
        /// argument must have AppIDWrap set.
        /// </summary>
        public bool IsTheSameAs(EventLogSetConstraints constraints)
        {
            return (
                this.AppIDWrap.KeyValue == constraints.AppIDWrap.KeyValue
                );
        }

    }//end class EventLogSetConstraints

    [Serializable]
    [DataContract]
    public class EventLogSetConstraintsColl
    {

        public EventLogSetConstraintsColl()
        {
        }

        [DataMember]
        public long AllCounts { get; set; }

        [DataMember]
        public string NextPageId { get; set; }

        [DataMember]
        public EventLogSetConstraints[] AvailableOnes { get; set; }

    }//end EventLogSetConstraintsColl
}//end namespace
