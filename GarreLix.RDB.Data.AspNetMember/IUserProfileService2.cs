#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// UserProfile Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IUserProfileService2
    {
        /// <summary>
        /// The contract name defaults to the interface name, so this stays a distinct contract from
        /// IUserProfileService despite sharing the namespace. Operation names must stay unique
        /// within it, because overloads are not allowed without an explicit Name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfileSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock and GetPageItems share their arguments, and prevlast is a full UserProfile
        /// rather than an _ID. The IEnumerable reply is serialized after the method returns, so a
        /// lazy sequence is enumerated then.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfilePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfile prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfile prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.UserProfileUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        /// <summary>
        /// Not marked IsOneWay, so despite the void return the caller waits for the reply and sees
        /// any fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of UserProfileSetConstraints and returns ConstraintsPtr entries, while
        /// the other constraint calls take a single constraints object and return counts or
        /// entities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfileType MaterializeUserProfileTypeRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraintsColl QuerySetConstraints(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// The long _ID is the key here, in LoadEntityGraphRecurs and in the value operations;
        /// LoadEntityByNature below takes _PropName and _UserID instead.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfile LoadEntityByKey(CallContext cntx, long _ID);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfile LoadEntityGraphRecurs(CallContext cntx, long _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List, so a caller must handle no match as well as several.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.UserProfile> LoadEntityByNature(CallContext cntx, string _PropName, string _UserID);
        /// <summary>
        /// Binary and string values are fetched and stored separately from the entity, with one
        /// operation per direction and type, each keyed by _ID.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        byte[] LoadEntityBinaryValue(CallContext cntx, long _ID);
        [System.ServiceModel.OperationContractAttribute()]
        string LoadEntityStringValue(CallContext cntx, long _ID);
        /// <summary>
        /// Void but request-reply, so a failed store reaches the caller as a fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateEntityBinaryValue(CallContext cntx, long _ID, byte[] data);
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateEntityStringValue(CallContext cntx, long _ID, string data);
        /// <summary>
        /// Neither token operation takes a UserProfileSet; both return TokenOptions, built from the
        /// sorter list or from qexpr plus the token string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
