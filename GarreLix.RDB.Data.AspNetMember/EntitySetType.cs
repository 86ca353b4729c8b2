using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// The entity sets. The members after the first ten are other spellings of the same sets and
    /// carry the same values, so a check or exclusion under one spelling matches the other.
    /// </summary>
    public enum EntitySetType
    {
        Application_,
        EventLocation,
        EventLog,
        EventStackFrame,
        Role,
        UserAppMember,
        UserProfile,
        UserProfileType,
        User,
        UsersInRole,
        Application = Application_,
        EventLog_ = EventLog,
        Role_ = Role,
        RoleSet = Role,
        UserAppMember_ = UserAppMember,
        UserProfile_ = UserProfile,
        UserSet = User,
        UsersInRoleSet = UsersInRole
    }

    /// <summary>
    /// One further drill set of an entity graph walk: on reaching SetType, the walk also descends
    /// into that entity's dependents, leaving out RelatedSets.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EntitySetRelation
    {
        [DataMember]
        public EntitySetType SetType { get; set; }

        [DataMember]
        public EntitySetType[] RelatedSets { get; set; }
    }
}
