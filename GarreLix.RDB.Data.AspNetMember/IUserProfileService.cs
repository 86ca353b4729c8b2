#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// UserProfile Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IUserProfileService
    {
        /// <summary>
        /// With the wrapped body style, JSON property names are the parameter names. For example, a
        /// request body looks like {"cntx":{...},"filter":"..."} and the reply like
        /// {"GetSetInfoResult":{...}}, so renaming a parameter or method breaks existing callers.
        /// No UriTemplate is given, so each operation is reached at its method name under the
        /// endpoint address.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// The wrapped style is also what lets these operations take several body parameters; with
        /// a bare body, this four-argument POST would make the contract fail to load.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfilePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfile prevlast);
        /// <summary>
        /// Same arguments as NextPageBlock; here the reply is the entity sequence itself,
        /// serialized after the method returns, so a lazy sequence is enumerated while the JSON
        /// reply is written.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfile prevlast);
        /// <summary>
        /// The entities arrive as a JSON array property named entities, and the outcome comes back
        /// as a ChangeOpResults of UserProfileUpdateResult.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.UserProfileUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        /// <summary>
        /// Returns void but is not IsOneWay, so the HTTP call still completes with a reply and a
        /// fault reaches the caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        /// <summary>
        /// DeleteEntities answers with OperationResults, not the ChangeOpResults type used by
        /// AddOrUpdateEntities, so callers read the two outcomes through different types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfile[] entities);
        /// <summary>
        /// Returns only a long count for the query expression, with no entities;
        /// QueryDatabaseLimited below takes the same set and expression plus an int maxRecords.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// ConstraintsFindMatches takes an array of constraint sets where its neighbours take one,
        /// and returns ConstraintsPtr entries rather than entities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The three Materialize...Ref operations each take a whole UserProfile in the body and
        /// return one referenced entity: Application_, UserProfileType or User.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileType MaterializeUserProfileTypeRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfile entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileSetConstraintsColl QuerySetConstraints(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// The key is the single long _ID, which LoadEntityGraphRecurs and the binary and string
        /// value operations below share.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfile LoadEntityByKey(CallContext cntx, long _ID);
        /// <summary>
        /// excludedSets and futherDrillSets are arrays of EntitySetType and EntitySetRelation; the
        /// JSON property keeps the spelling futherDrillSets, so clients must send it that way.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfile LoadEntityGraphRecurs(CallContext cntx, long _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Unlike the other loads, this one is not by _ID but by _PropName and _UserID, and it
        /// returns a List, so zero, one or several profiles may come back.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.UserProfile> LoadEntityByNature(CallContext cntx, string _PropName, string _UserID);
        /// <summary>
        /// The binary and string values are loaded through their own operations rather than with
        /// the entity, each keyed by _ID alone.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        byte[] LoadEntityBinaryValue(CallContext cntx, long _ID);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        string LoadEntityStringValue(CallContext cntx, long _ID);
        /// <summary>
        /// Both update operations return void but are request-reply, so a failed write surfaces as
        /// a fault on the same POST; the byte[] or string travels inside the wrapped JSON body as a
        /// property named data.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void UpdateEntityBinaryValue(CallContext cntx, long _ID, byte[] data);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void UpdateEntityStringValue(CallContext cntx, long _ID, string data);
        /// <summary>
        /// The token operations take no UserProfileSet: GetNextSorterOps works from a List of
        /// QToken, GetNextFilterOps from the query expression and a token string, and both answer
        /// with TokenOptions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
