/*
 * A serializable page of UserProfileType results: a zero-based index, a one-based page number
 * derived from it, the first and last items as page boundaries, and a last-page flag. Items has no
 * DataMember, so the data-contract serializer does not carry the page's item list.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class UserProfileTypePage
    {
        [DataMember]
        public int Index_ { get { return _index; } set { _index = value; } }
        private int _index = 0;
        [DataMember]
        public string PageNumber { get { return (Index_ + 1).ToString(); } set { } }
        [DataMember]
        public UserProfileType FirstItem { get; set; }
        [DataMember]
        public UserProfileType LastItem { get; set; }
        [DataMember]
        public bool IsLastPage { get; set; }
        public List<UserProfileType> Items { get; set; }

        public UserProfileTypePage(int idx)
        {
            _index = idx;
        }
    } //end of class UserProfileTypePage
}
#pragma warning restore 1591
