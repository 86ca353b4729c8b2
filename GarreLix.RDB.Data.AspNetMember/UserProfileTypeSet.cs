/*
 * Holds the serializable description of a paged view over UserProfileType entities: page sizing,
 * the filter and sort tokens in force, existence and count information, and the page lists. The
 * constructor presets the namespace, display name and entity name and starts Pages as an empty
 * list, while PagesWindow stays null until something assigns it. CacheKey joins page size, block
 * size and filter text, so two sets with equal settings produce equal keys.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class UserProfileTypeSet
    {
        [DataMember]
        public int PageSize_ { get { return _pageSize; } set { _pageSize = value; } }
        /// <summary>
        /// Page size defaults to 15 unless a deserializer or caller sets PageSize_.
        /// </summary>
        private int _pageSize = 15;
        [DataMember]
        public int PageBlockSize { get { return _pageBlockSize; } set { _pageBlockSize = value; } }
        private int _pageBlockSize = 10;
        /// <summary>
        /// NameSpace has no DataMember attribute, so a data contract serializer leaves it out, as
        /// it does CacheKey.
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

        public UserProfileTypeSet()
        {
            NameSpace = "dbo";
            Name = "UserProfileTypes Table";
            EntityName = "UserProfileType";
            _pages = new List<UserProfileTypePage>();
        }

        [DataMember]
        public List<UserProfileTypePage> Pages { get { return _pages; } set { _pages = value; } }
        private List<UserProfileTypePage> _pages = null;

        [DataMember]
        public List<UserProfileTypePage> PagesWindow { get { return _pagesWindow; } set { _pagesWindow = value; } }
        private List<UserProfileTypePage> _pagesWindow = null;
       public string CacheKey {
            get
            {
                // A null filter adds nothing, so the defaults with no filter give the key "15.10."
                // and a filter "x" gives "15.10.x".
                return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }
 } //end of class UserProfileTypeSet
}
#pragma warning restore 1591
