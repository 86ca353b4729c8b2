/*
 * Summarizes a block of user-to-role pages for serialization: total entity and page counts, the
 * block count, a last-block flag and the array of pages in the block. The counts start at zero.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class UsersInRolePageBlock
    {
        [DataMember]
        public long TotalEntities { get { return _totalEntities; } set { _totalEntities = value; } }
        private long _totalEntities = 0;
        [DataMember]
        public long TotalPages { get { return _totalPages; } set { _totalPages = value; } }
        private long _totalPages = 0;
        [DataMember]
        public int BlockCount { get { return _blockCount; } set { _blockCount = value; } }
        private int _blockCount = 0;
        [DataMember]
        public bool IsLastBlock { get; set; }
        [DataMember]
        public UsersInRolePage[] Pages { get; set; }
    } //end of class UsersInRolePageBlock
}
#pragma warning restore 1591
