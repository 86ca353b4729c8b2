/*
 * Describes one page of Role items in a paged listing, with a zero-based index, the page's first
 * and last items and a last-page flag. Items has no DataMember attribute, so data-contract
 * serialization leaves it out.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class RolePage
    {
        [DataMember]
        public int Index_ { get { return _index; } set { _index = value; } }
        private int _index = 0;
        [DataMember]
        public string PageNumber { get { return (Index_ + 1).ToString(); } set { } }
        [DataMember]
        public Role FirstItem { get; set; }
        [DataMember]
        public Role LastItem { get; set; }
        [DataMember]
        public bool IsLastPage { get; set; }
        public List<Role> Items { get; set; }

        public RolePage(int idx)
        {
            _index = idx;
        }
    } //end of class RolePage
}
#pragma warning restore 1591
