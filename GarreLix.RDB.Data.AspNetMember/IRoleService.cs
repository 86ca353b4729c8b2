#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Role Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IRoleService
    {
        /// <summary>
        /// Wrapped body style makes the JSON request an object with one member per parameter, named
        /// cntx and filter here, and wraps the reply in a GetSetInfoResult member; renaming a
        /// parameter or the method therefore changes what clients must send and read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.RoleSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Wrapped style is needed because a bare POST body can carry only one body parameter, and
        /// this call has four. The position comes from a Role value, prevlast, not from a numeric
        /// offset, and the result is a RolePageBlock rather than the Role items themselves.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.RolePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.Role prevlast);
        /// <summary>
        /// Takes exactly the inputs of NextPageBlock but returns the Role entities as a sequence,
        /// so the JSON reply is an array under GetPageItemsResult.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.Role prevlast);
        /// <summary>
        /// Takes a whole batch of Role entities in one call and returns a single ChangeOpResults
        /// typed on RoleUpdateResult for that batch.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.RoleUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.Role[] entities);
        /// <summary>
        /// Returns void but is not marked IsOneWay, so WCF still treats it as request-reply, and
        /// the client waits for the empty reply, or any fault, before it goes on.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.Role[] entities);
        /// <summary>
        /// Takes whole Role objects rather than keys and returns a plain OperationResults, unlike
        /// the typed ChangeOpResults of AddOrUpdateEntities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.Role[] entities);
        /// <summary>
        /// Returns long, so a count beyond the int range can still be reported; QueryDatabase takes
        /// the same set and query and returns the rows.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr);
        /// <summary>
        /// The only difference in inputs from QueryDatabase is maxRecords, a plain int; this
        /// contract enforces no range on it, so zero or negative values reach the implementation as
        /// sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The Constraint variants insert a RoleSetConstraints argument between the set and the
        /// query and otherwise mirror QueryEntityCount, QueryDatabase and QueryDatabaseLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.RoleSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of RoleSetConstraints and returns an array of ConstraintsPtr, a type not
        /// tied to Role, so the same result type also serves the UserAppMember contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.RoleSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.RoleSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, GarreLix.RDB.Data.AspNetMember.RoleSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The Materialize operations take one Role entity, not its key. Each returns a related
        /// value: an Application_ here, a Role from MaterializeUpperRef, and sets or sequences of
        /// Role and UsersInRole further down.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        /// <summary>
        /// Returns the same type it takes, a link from Role to Role, unlike the other Materialize
        /// calls.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Role MaterializeUpperRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        /// <summary>
        /// Takes an int max and a string nextId besides the set and query, so its position is given
        /// by a string, not by an entity like the prevlast of NextPageBlock.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.RoleSetConstraintsColl QuerySetConstraints(CallContext cntx, GarreLix.RDB.Data.AspNetMember.RoleSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// MaterializeRoles and MaterializeAllRoles share the same single Role input. The first
        /// returns a RoleSet, the type GetSetInfo returns, and the second returns the Role records
        /// themselves. The UsersInRole pair below follows the same split.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.RoleSet MaterializeRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.Role> MaterializeAllRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UsersInRoleSet MaterializeUsersInRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UsersInRole> MaterializeAllUsersInRoles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        /// <summary>
        /// The key is the single int _ID, which on the wire is the JSON member _ID, leading
        /// underscore included.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Role LoadEntityByKey(CallContext cntx, int _ID);
        /// <summary>
        /// Takes the same _ID plus arrays of EntitySetType and EntitySetRelation and returns one
        /// Role; the contract checks neither array, so null or empty ones reach the implementation
        /// as sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Role LoadEntityGraphRecurs(CallContext cntx, int _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List rather than one Role, so a lookup by _RoleName, _ApplicationID and
        /// _ParentID can give zero, one or many matches; _ParentID is int?, so JSON null can be
        /// sent for it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.Role> LoadEntityByNature(CallContext cntx, string _RoleName, string _ApplicationID, int? _ParentID);
        /// <summary>
        /// Takes only the CallContext and returns EntityAbs&lt;Role&gt; nodes. LoadEntityParent and
        /// LoadEntityChildren take such a node back, so these three work over the node type rather
        /// than over bare Role records.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role>> LoadEntitySetRoots(CallContext cntx);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role> LoadEntityParent(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role> node);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role>> LoadEntityChildren(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role> node);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role> LoadEntityFullHierarchyRecurs(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity);
        /// <summary>
        /// Unlike LoadEntityFullHierarchyRecurs, it takes two int bounds, uplev and lowlev, along
        /// with the starting Role; both return a single EntityAbs&lt;Role&gt;, and the contract
        /// checks neither bound.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EntityAbs<GarreLix.RDB.Data.AspNetMember.Role> LoadEntityHierarchyRecurs(CallContext cntx, GarreLix.RDB.Data.AspNetMember.Role entity, int uplev, int lowlev);
        /// <summary>
        /// The description is read and written apart from the Role record, as a plain string keyed
        /// by _ID; UpdateEntityDescription takes the same key plus the new text in data.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        string LoadEntityDescription(CallContext cntx, int _ID);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void UpdateEntityDescription(CallContext cntx, int _ID, string data);
        /// <summary>
        /// The last two calls return TokenOptions rather than Role data: one takes the current list
        /// of QToken sorters, the other a QueryExpresion plus a token string tkstr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
