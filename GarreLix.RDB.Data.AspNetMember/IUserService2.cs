/*
 * Declares the same User operations as IUserService, with the same signatures, as a WCF contract
 * without web attributes, so its endpoint binding alone decides the message format. Users are
 * keyed by a string _ID. The related UserAppMembers, UserProfiles and UsersInRoles sets each come
 * as a set object or as a sequence of entities.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// User Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IUserService2
    {
        /// <summary>
        /// Returns the UserSet that most of the other operations take back as their set argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserSet GetSetInfo(CallContext cntx, string filter);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.User prevlast);
        /// <summary>
        /// Returns entities where NextPageBlock returns a UserPageBlock, from the same inputs.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.User> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.User prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.UserUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, GarreLix.RDB.Data.AspNetMember.User[] entities);
        /// <summary>
        /// Returns void and is not one-way, so the caller waits for the reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, GarreLix.RDB.Data.AspNetMember.User[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, GarreLix.RDB.Data.AspNetMember.User[] entities);
        /// <summary>
        /// The count is a long.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.User> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, QueryExpresion qexpr);
        /// <summary>
        /// Takes the same inputs as QueryDatabase plus an int maxRecords.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.User> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Each Materialize operation returns a set object; its MaterializeAll partner returns the
        /// entities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserAppMemberSet MaterializeUserAppMembers(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserAppMember> MaterializeAllUserAppMembers(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UserProfileSet MaterializeUserProfiles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> MaterializeAllUserProfiles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.UsersInRoleSet MaterializeUsersInRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UsersInRole> MaterializeAllUsersInRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.User entity);
        /// <summary>
        /// Takes a string key, not an int.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.User LoadEntityByKey(CallContext cntx, string _ID);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.User LoadEntityGraphRecurs(CallContext cntx, string _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Looks up by _Username and returns a List.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.User> LoadEntityByNature(CallContext cntx, string _Username);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
