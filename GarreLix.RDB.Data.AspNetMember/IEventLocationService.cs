/*
 * Declares the service contract for EventLocation entities: set info, filtered and paged queries,
 * counts, constraint queries, writes and deletes, key loads, loading of related EventLog and
 * EventStackFrame data, and next-token options for sorter and filter text. Every operation is an
 * HTTP POST with a JSON request, a JSON response and a wrapped body. The request is therefore one
 * JSON object whose members are named after the parameters (cntx, set, qexpr and so on), and the
 * reply is wrapped in an object as well. Every operation takes a CallContext as its first
 * parameter, and SessionMode.Allowed lets a binding use sessions without requiring them.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventLocation Methods, as JSON POST operations with a wrapped body
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventLocationService
    {
        /// <summary>
        /// Takes only the call context and a filter string and returns an EventLocationSet. Other
        /// operations take a set as a parameter, so the object returned here is the kind of value a
        /// client sends back to them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocationSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Same parameters as GetPageItems, but returns an EventLocationPageBlock instead of the
        /// entities themselves. prevlast is the only parameter that differs from
        /// QueryEntityCount's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocationPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLocation prevlast);
        /// <summary>
        /// Returns the EventLocation items for the page fixed by qexpr and prevlast. The sequence
        /// is serialized into the JSON reply, so it is fully enumerated before the client gets any
        /// of it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLocation prevlast);
        /// <summary>
        /// Unlike EnqueueNewOrUpdateEntities, this returns ChangeOpResults typed with
        /// EventLocationUpdateResult, so the caller gets a result object back for the array it
        /// sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventLocationUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// Returns void, so the caller gets no result for the entities. The operation is not marked
        /// one-way, though, so the call still waits for the reply, and a fault still reaches the
        /// caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// Takes the same set and entity array as the write operations but returns the untyped
        /// OperationResults rather than ChangeOpResults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// Counts over set and qexpr and returns a long. The constraint variant differs only by its
        /// extra constraints parameter.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr);
        /// <summary>
        /// Unbounded form of QueryDatabaseLimited. Like the other IEnumerable replies, the whole
        /// sequence goes into one JSON response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr);
        /// <summary>
        /// Same as QueryDatabase plus an int maxRecords. The contract sets no range for it, so its
        /// meaning at zero or below is up to the implementation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Count form of ConstraintQuery: one EventLocationSetConstraints together with qexpr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of constraint sets rather than a single one, and returns an array of
        /// ConstraintsPtr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints[] cnstSets, QueryExpresion qexpr);
        /// <summary>
        /// Query with one EventLocationSetConstraints added to set and qexpr.
        /// ConstraintQueryLimited adds a maxRecords bound.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Bounded form of ConstraintQuery, with the same int maxRecords as QueryDatabaseLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Takes a single EventLocation and returns a single EventLog. Of the three operations that
        /// take only an entity, it is the only one that returns one object rather than a set or a
        /// sequence.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLog MaterializeEventLogRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        /// <summary>
        /// Returns the EventStackFrame data for one EventLocation wrapped in an EventStackFrameSet.
        /// MaterializeAllEventStackFrames returns the frames as a plain sequence instead.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventStackFrameSet MaterializeEventStackFrames(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        /// <summary>
        /// Sequence form of MaterializeEventStackFrames for the same entity parameter.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> MaterializeAllEventStackFrames(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        /// <summary>
        /// The key is a single string, _EventID, and the reply is one EventLocation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocation LoadEntityByKey(CallContext cntx, string _EventID);
        /// <summary>
        /// Same key as LoadEntityByKey, plus an array of EntitySetType in excludedSets and an array
        /// of EntitySetRelation in futherDrillSets.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        GarreLix.RDB.Data.AspNetMember.EventLocation LoadEntityGraphRecurs(CallContext cntx, string _EventID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Takes the same _EventID key as LoadEntityByKey but returns a List of EventLocation
        /// rather than a single entity.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventLocation> LoadEntityByNature(CallContext cntx, string _EventID);
        /// <summary>
        /// Takes the sorter tokens entered so far as a List of QToken and returns the TokenOptions
        /// that may follow them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        /// <summary>
        /// Takes a QueryExpresion and a partial filter text, tkstr, and returns TokenOptions for
        /// what may follow that text.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        [System.ServiceModel.Web.WebInvokeAttribute(Method="POST", RequestFormat=System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat=System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle=System.ServiceModel.Web.WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
