#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// UserProfileType Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IUserProfileTypeService
    {
        /// <summary>
        /// The wrapped style names JSON properties after parameters, so a request body looks like
        /// {"cntx":{...},"filter":"..."} and its reply like {"GetSetInfoResult":{...}}; renaming a
        /// parameter or method changes the wire format. With no UriTemplate, each operation is
        /// addressed by its method name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Four body parameters are allowed only because the body is wrapped; a bare body style
        /// would make this contract fail to load.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileTypePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfileType prevlast);
        /// <summary>
        /// The entity sequence is serialized after the method returns, so a lazily built
        /// IEnumerable is enumerated while the JSON reply is written, and its errors appear then.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfileType> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.UserProfileType prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.UserProfileTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, GarreLix.RDB.Data.AspNetMember.UserProfileType[] entities);
        /// <summary>
        /// Void but not IsOneWay, so the POST still waits for a reply and returns any fault to the
        /// caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, GarreLix.RDB.Data.AspNetMember.UserProfileType[] entities);
        /// <summary>
        /// DeleteEntities reports through OperationResults, a different type from the
        /// ChangeOpResults of UserProfileTypeUpdateResult returned by AddOrUpdateEntities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, GarreLix.RDB.Data.AspNetMember.UserProfileType[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfileType> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, QueryExpresion qexpr);
        /// <summary>
        /// Takes the same set and expression as QueryDatabase plus an int maxRecords; QueryDatabase
        /// itself has no limit argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfileType> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileTypeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// MaterializeUserProfiles returns a UserProfileSet, while MaterializeAllUserProfiles
        /// returns the UserProfile entities as a sequence; both start from one whole
        /// UserProfileType sent in the body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileSet MaterializeUserProfiles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileType entity);
        /// <summary>
        /// As with the other sequence replies, this IEnumerable is only enumerated when the reply
        /// is serialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.UserProfile> MaterializeAllUserProfiles(CallContext cntx, GarreLix.RDB.Data.AspNetMember.UserProfileType entity);
        /// <summary>
        /// The key is a single int _ID here, not the long used for UserProfile;
        /// LoadEntityGraphRecurs and LoadEntityByNature take the same int.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileType LoadEntityByKey(CallContext cntx, int _ID);
        /// <summary>
        /// The last JSON property keeps the spelling futherDrillSets, so callers must use that
        /// exact name in the wrapped body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.UserProfileType LoadEntityGraphRecurs(CallContext cntx, int _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Takes the same int _ID as LoadEntityByKey but returns a List, so callers must allow for
        /// an empty list or several entries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.UserProfileType> LoadEntityByNature(CallContext cntx, int _ID);
        /// <summary>
        /// Neither token operation takes a UserProfileTypeSet; GetNextSorterOps works from a List
        /// of QToken and GetNextFilterOps from qexpr plus a token string, both returning
        /// TokenOptions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
