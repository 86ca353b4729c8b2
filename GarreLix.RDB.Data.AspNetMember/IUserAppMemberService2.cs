#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// UserAppMember Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IUserAppMemberService2
    {
        /// <summary>
        /// Operations are exposed under their method names, so no two here may share a name; an
        /// overload added without a distinct Name in its OperationContract makes the contract fail
        /// to load.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMemberSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock and GetPageItems take identical arguments and differ only in returning a
        /// UserAppMemberPageBlock versus a plain sequence; prevlast is a whole entity rather than a
        /// key.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMemberPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserAppMember prevlast);
        /// <summary>
        /// The sequence is serialized after the method returns, so a lazily built IEnumerable is
        /// enumerated while the reply is written, and an exception raised then surfaces as a fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserAppMember prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.UserAppMemberUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMember[] entities);
        /// <summary>
        /// Returns void but is not marked IsOneWay, so the caller still waits for the reply and
        /// receives any fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMember[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMember[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMemberSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of constraint sets and returns ConstraintsPtr entries, whereas the other
        /// constraint operations take a single UserAppMemberSetConstraints.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMemberSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMemberSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, GarreLix.RDB.Data.AspNetMember.UserAppMemberSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMember entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMember entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMemberSetConstraintsColl QuerySetConstraints(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserAppMemberSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// The key is composite: both _ApplicationID and _UserID are needed, in that order, and the
        /// same pair addresses the graph, nature and comment operations below.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMember LoadEntityByKey(CallContext cntx, string _ApplicationID, string _UserID);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMember LoadEntityGraphRecurs(CallContext cntx, string _ApplicationID, string _UserID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Takes the same two key strings as LoadEntityByKey yet returns a List, so a caller must
        /// handle zero or several entries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.UserAppMember> LoadEntityByNature(CallContext cntx, string _ApplicationID, string _UserID);
        /// <summary>
        /// The comment is read and written through its own pair of calls, keyed by the same two
        /// strings; UpdateEntityComment returns nothing but, not being one-way, still reports
        /// faults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string LoadEntityComment(CallContext cntx, string _ApplicationID, string _UserID);
        [System.ServiceModel.OperationContractAttribute()]
        void UpdateEntityComment(CallContext cntx, string _ApplicationID, string _UserID, string data);
        /// <summary>
        /// The token operations take no UserAppMemberSet, working only from the CallContext plus
        /// the sorter tokens, or the query expression and a token string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
