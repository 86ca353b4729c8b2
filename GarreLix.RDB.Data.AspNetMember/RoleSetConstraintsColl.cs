/*
 * Stores a batch of available RoleSetConstraints together with an overall count and an identifier
 * for the next page.
 */
#pragma warning disable 1591
namespace GarreLix.RDB.Data.AspNetMember {
	using System;
	using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class RoleSetConstraintsColl
    {
        [DataMember]
        public long AllCounts { get; set; }
        [DataMember]
        public string NextPageId { get; set; }
        [DataMember]
        public RoleSetConstraints[] AvailableOnes { get; set; }
    } //end of class RoleSetConstraintsColl
}
#pragma warning restore 1591
