/*
 * Declares the WCF contract for EventStackFrame entities. It offers the same paging, counting,
 * querying, constraint and change operations as IEventLogService, each an HTTP POST with a wrapped
 * JSON body. A stack frame is addressed by a pair of arguments, an int _ID and a string _EventID,
 * where an EventLog uses a single string _ID. Its only navigation operation returns one
 * EventLocation. Every operation takes a CallContext first, and the operation and parameter names
 * form the wire contract, so changing them breaks clients.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventStackFrame Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventStackFrameService
    {
        /// <summary>
        /// Returns the EventStackFrameSet that the set arguments of the operations below expect.
        /// The filter is sent as the JSON member "filter".
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventStackFrameSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Paging takes the previous EventStackFrame as prevlast, so the request carries an entity
        /// instead of an index or offset.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventStackFramePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventStackFrame prevlast);
        /// <summary>
        /// Takes the same arguments as NextPageBlock but returns the frames themselves. A deferred
        /// sequence would be enumerated while the JSON reply is written, so its errors would appear
        /// at that point.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventStackFrame prevlast);
        /// <summary>
        /// Returns ChangeOpResults typed with EventStackFrameUpdateResult for the submitted array.
        /// DeleteEntities reports through the untyped OperationResults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventStackFrameUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        /// <summary>
        /// The operation is request-reply even though it returns void, because IsOneWay is not set.
        /// The client therefore waits for the empty reply, and service faults are still delivered.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        /// <summary>
        /// The frames to delete are passed whole in the array, with no separate _ID or _EventID
        /// arguments.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        /// <summary>
        /// Returns a long count wrapped as {"QueryEntityCountResult": n}.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr);
        /// <summary>
        /// Takes the same set and qexpr as QueryEntityCount, with no limit on how many frames are
        /// returned.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr);
        /// <summary>
        /// Adds maxRecords to QueryDatabase's arguments. The body might be {"cntx":…, "set":…,
        /// "qexpr":…, "maxRecords": 20}.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Counts under one EventStackFrameSetConstraints plus the query expression.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// The only operation here that takes several constraint sets at once, as the array
        /// cnstSets. It answers with an array of ConstraintsPtr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints[] cnstSets, QueryExpresion qexpr);
        /// <summary>
        /// Constrained form of QueryDatabase.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Constrained form of QueryDatabaseLimited, with the same int cap.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns a single EventLocation for the frame, where IEventLogService returns a set or a
        /// sequence of locations for an EventLog.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocation MaterializeEventLocationRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrame entity);
        /// <summary>
        /// Both parts are needed to address a frame. For example, a body of {"cntx":…, "_ID": 3,
        /// "_EventID": "…"} binds _ID as an int and _EventID as a string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventStackFrame LoadEntityByKey(CallContext cntx, int _ID, string _EventID);
        /// <summary>
        /// Takes the same two-part address as LoadEntityByKey, plus the excludedSets and
        /// futherDrillSets arrays under those exact member names.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventStackFrame LoadEntityGraphRecurs(CallContext cntx, int _ID, string _EventID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Takes the same two-part address but returns a List, so it can yield any number of
        /// frames.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventStackFrame> LoadEntityByNature(CallContext cntx, int _ID, string _EventID);
        /// <summary>
        /// Takes only the context and the sorter tokens.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        /// <summary>
        /// Takes the query expression and a raw token string tkstr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
