/*
 * Describes a paged view over the Role table: page size (15 by default), pages per block (10 by
 * default), set names, existence and timestamp flags, an entity count, a filter, sort tokens and
 * page lists. The constructor fills in default names and an empty Pages list, while PagesWindow
 * starts as null. CacheKey is built from the paging sizes and the filter.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class RoleSet
    {
        [DataMember]
        public int PageSize_ { get { return _pageSize; } set { _pageSize = value; } }
        private int _pageSize = 15;
        [DataMember]
        public int PageBlockSize { get { return _pageBlockSize; } set { _pageBlockSize = value; } }
        private int _pageBlockSize = 10;
        /// <summary>
        /// NameSpace has no DataMember attribute, so data-contract serialization leaves it out.
        /// </summary>
        public string NameSpace { get; set; }
        [DataMember]
        public string SetKindName { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public bool DoesSetExist { get { return _doesSetExist; } set { _doesSetExist = value; } }
        private bool _doesSetExist = false;
        [DataMember]
        public bool HasSyncTimeStampField { get { return _syncTimeStampFieldExist; } set { _syncTimeStampFieldExist = value; } }
        private bool _syncTimeStampFieldExist = false;
        [DataMember]
        public long EntityCount { get { return _entityCount; } set { _entityCount = value; } }
        private long _entityCount = 0;
        [DataMember]
        public string SetFilter { get; set; }
        [DataMember]
        public List<QToken> Sorters { get; set; }

        public RoleSet()
        {
            NameSpace = "dbo";
            Name = "Roles Table";
            EntityName = "Role";
            _pages = new List<RolePage>();
        }

        [DataMember]
        public List<RolePage> Pages { get { return _pages; } set { _pages = value; } }
        private List<RolePage> _pages = null;

        [DataMember]
        public List<RolePage> PagesWindow { get { return _pagesWindow; } set { _pagesWindow = value; } }
        private List<RolePage> _pagesWindow = null;
       /// <summary>
       /// With the default sizes and no filter the key is "15.10.", and a filter "x" gives
       /// "15.10.x". Sorters are not part of the key, so sets that differ only in sort order share
       /// one key.
       /// </summary>
       public string CacheKey {
            get
            {
                return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }
 } //end of class RoleSet
}
#pragma warning restore 1591
