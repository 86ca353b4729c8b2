#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventLog Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventLogService
    {
        /// <summary>
        /// Takes only the context and a filter string and returns an EventLogSet, which is the type
        /// of the set argument in the paging, query, count and change operations below. A client
        /// can therefore get one here before calling them. WCF requires operation names to be
        /// unique within a contract, so an overload of any operation here needs its own Name in
        /// OperationContractAttribute.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLogSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Paging here is driven by an EventLog passed as prevlast, not by a page number or offset.
        /// The request therefore carries a whole entity alongside the set and query expression,
        /// under the JSON member name "prevlast".
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLogPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLog prevlast);
        /// <summary>
        /// Uses the same parameter list as NextPageBlock but returns the EventLog items themselves
        /// rather than an EventLogPageBlock. If an implementation returns a deferred sequence, it
        /// is enumerated while WCF serializes the JSON reply, so any error it raises surfaces then
        /// rather than inside the method.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLog prevlast);
        /// <summary>
        /// The entities arrive as a JSON array under "entities". The result is a ChangeOpResults
        /// typed with EventLogUpdateResult, unlike DeleteEntities, which returns plain
        /// OperationResults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventLogUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Although the method returns void, the operation is not marked IsOneWay, so it is still
        /// request-reply. The client waits for an empty reply, and a fault raised by the service
        /// still reaches the caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Takes the same set-plus-array shape as AddOrUpdateEntities. The entities to delete are
        /// identified by the EventLog objects themselves, not by separate key arguments.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Returns the count as a long inside the wrapped reply, for example
        /// {"QueryEntityCountResult": 42}.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr);
        /// <summary>
        /// Takes the same set and qexpr as QueryEntityCount, so one query expression can be sent to
        /// count and then to fetch. Unlike QueryDatabaseLimited, this operation has no record cap.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr);
        /// <summary>
        /// The request body is one object such as {"cntx":…, "set":…, "qexpr":…, "maxRecords": 50}.
        /// The reply carries the items under "QueryDatabaseLimitedResult".
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Mirrors QueryEntityCount but adds one EventLogSetConstraints argument between set and
        /// qexpr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of EventLogSetConstraints, so several constraint sets go in one call, and
        /// returns an array of ConstraintsPtr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints[] cnstSets, QueryExpresion qexpr);
        /// <summary>
        /// Constrained counterpart of QueryDatabase, taking one EventLogSetConstraints and no
        /// record cap.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Constrained counterpart of QueryDatabaseLimited, with the same int maxRecords cap.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The client sends the whole EventLog rather than its _ID and gets back a single
        /// Application_.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        /// <summary>
        /// Returns an EventLocationSet for the given EventLog. MaterializeAllEventLocations takes
        /// the same argument but returns the EventLocation items instead.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocationSet MaterializeEventLocations(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> MaterializeAllEventLocations(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        /// <summary>
        /// An EventLog is addressed by one string _ID, and the JSON member name is "_ID",
        /// underscore included.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLog LoadEntityByKey(CallContext cntx, string _ID);
        /// <summary>
        /// The two arrays are sent under the member names "excludedSets" and "futherDrillSets",
        /// exactly as the parameters are written. A client must use those names, or WCF will not
        /// bind the values.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLog LoadEntityGraphRecurs(CallContext cntx, string _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Takes the same _ID as LoadEntityByKey but returns a List of EventLog, so any number of
        /// entities can come back for one _ID.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventLog> LoadEntityByNature(CallContext cntx, string _ID);
        /// <summary>
        /// Returns a single string for the entity addressed by _ID rather than an EventLog.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        string LoadEntityExceptionInfo(CallContext cntx, string _ID);
        /// <summary>
        /// Takes the same _ID argument as LoadEntityExceptionInfo and also returns only a string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        string LoadEntityMessageLong(CallContext cntx, string _ID);
        /// <summary>
        /// Receives only the context and the current sorter tokens, with no set or query
        /// expression, and returns TokenOptions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        /// <summary>
        /// Unlike GetNextSorterOps, this takes the current query expression together with a raw
        /// token string tkstr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
