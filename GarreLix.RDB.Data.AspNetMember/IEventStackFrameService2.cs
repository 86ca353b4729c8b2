/*
 * Declares a second WCF contract for EventStackFrame with the same operation names and signatures
 * as IEventStackFrameService, but with OperationContractAttribute alone and no WebInvokeAttribute.
 * HTTP method, message format and body style are therefore left to whatever binding and behaviors
 * host it, rather than fixed to POST with wrapped JSON. Since the signatures match exactly, a
 * single class implementing both interfaces can satisfy both with one public method per operation.
 * If one contract's signatures are changed and the other's are not, that class needs separate
 * methods.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventStackFrame Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventStackFrameService2
    {
        /// <summary>
        /// Has the same signature as GetSetInfo in IEventStackFrameService, so one public method
        /// can serve both contracts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventStackFrameSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Paging again takes the previous EventStackFrame as prevlast, not a numeric position.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventStackFramePageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventStackFrame prevlast);
        /// <summary>
        /// Returns the frames themselves for the same arguments NextPageBlock takes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventStackFrame prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventStackFrameUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        /// <summary>
        /// Still request-reply despite the void return, because IsOneWay is not set, so callers
        /// wait for completion and receive faults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrame[] entities);
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr);
        /// <summary>
        /// Takes the same int maxRecords cap as the JSON contract's QueryDatabaseLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, QueryExpresion qexpr, int maxRecords);
        [System.ServiceModel.OperationContractAttribute()]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Accepts several constraint sets in one call and returns an array of ConstraintsPtr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrameSet set, GarreLix.RDB.Data.AspNetMember.EventStackFrameSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns one EventLocation for the supplied frame.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocation MaterializeEventLocationRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventStackFrame entity);
        /// <summary>
        /// Addressed by the int _ID and string _EventID pair.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventStackFrame LoadEntityByKey(CallContext cntx, int _ID, string _EventID);
        /// <summary>
        /// Adds the excludedSets and futherDrillSets arrays to the two-part address.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventStackFrame LoadEntityGraphRecurs(CallContext cntx, int _ID, string _EventID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List of frames for the two-part address rather than a single frame.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventStackFrame> LoadEntityByNature(CallContext cntx, int _ID, string _EventID);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        /// <summary>
        /// Takes the query expression and a raw token string, and returns TokenOptions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
