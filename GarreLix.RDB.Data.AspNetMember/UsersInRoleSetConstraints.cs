/*
 * Names one UsersInRoles subset by its role and user foreign keys, gives that subset a cache key
 * built from both keys, and compares two subsets by their key values.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class UsersInRoleSetConstraints
    {

        public string CacheKey
        {
            get
            {
                // The key is built on first read and reused after that, so set both wraps before
                // reading it.
                if (_cacheKey != null) return _cacheKey;
                // A missing wrap adds an empty part, so with no role wrap and user key U the
                // result is "_U_".
                _cacheKey = (RoleIDWrap != null ? RoleIDWrap.CacheKey : "") + "_" + (UserIDWrap != null ? UserIDWrap.CacheKey : "") + "_";
                return _cacheKey;
            }
        }
        private string _cacheKey = null;
        [DataMember]
        public ForeignKeyData<int> RoleIDWrap { get; set; }
        [DataMember]
        public ForeignKeyData<string> UserIDWrap { get; set; }
        [DataMember]
        public int ItemCount { get; set; }

        public bool IsTheSameAs(UsersInRoleSetConstraints constraints)
        {
            // Only the two key values decide sameness; ItemCount is ignored.
            if (this.RoleIDWrap.KeyValue != constraints.RoleIDWrap.KeyValue) return false;
            if (this.UserIDWrap.KeyValue != constraints.UserIDWrap.KeyValue) return false;

            return true;
        }

    } //end of class UsersInRoleSetConstraints
}
#pragma warning restore 1591
