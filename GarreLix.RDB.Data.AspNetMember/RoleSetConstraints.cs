/*
 * Holds the application ID and parent ID foreign-key values that narrow a Role set, along with an
 * item count, and builds a cache key from the two keys.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class RoleSetConstraints
    {

        public string CacheKey
        {
            get
            {
                // The key is built on first read and then cached, so later changes to either wrap
                // do not change it. A null wrap adds an empty part, so two null wraps give "__".
                if (_cacheKey != null) return _cacheKey;
                _cacheKey = (ApplicationIDWrap != null ? ApplicationIDWrap.CacheKey : "") + "_" + (ParentIDWrap != null ? ParentIDWrap.CacheKey : "") + "_";
                return _cacheKey;
            }            
        }
        private string _cacheKey = null;
        [DataMember]
        public ForeignKeyData<string> ApplicationIDWrap { get; set; }
        [DataMember]
        public ForeignKeyData<int?> ParentIDWrap { get; set; }
        [DataMember]
        public int ItemCount { get; set; }

        /// <summary>
        /// Compares only the two key values and ignores ItemCount; both wraps must be non-null on
        /// this instance and on the argument.
        /// </summary>
        public bool IsTheSameAs(RoleSetConstraints constraints)
        {
            if (this.ApplicationIDWrap.KeyValue != constraints.ApplicationIDWrap.KeyValue) return false;
            if (this.ParentIDWrap.KeyValue != constraints.ParentIDWrap.KeyValue) return false;

            return true;
        }

    } //end of class RoleSetConstraints
}
#pragma warning restore 1591
