/*
 * Carries the outcome of updating one user: integer status codes for the operation and a related
 * operation, the updated item, a conflicting item, and a text form of the updated item.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class UserUpdateResult : IUpdateResult
    {
        [DataMember]
        public int OpStatus { get { return _opStatus; } set { _opStatus = value; } }
        private int _opStatus = 0;
        [DataMember]
        public int RelatedOpStatus { get { return _relatedOpStatus; } set { _relatedOpStatus = value; } }
        private int _relatedOpStatus = 0;
        [DataMember]
        public User UpdatedItem { get; set; }
        [DataMember]
        public User ConflictItem { get; set; }
        /// <summary>
        /// Returns "NULL" when there is no updated item.
        /// </summary>
        public string EntityInfo { get { return UpdatedItem == null ? "NULL" : UpdatedItem.ToString(); } }
    } //end of class UserUpdateResult
}
#pragma warning restore 1591
