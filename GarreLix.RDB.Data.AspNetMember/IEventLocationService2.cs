#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventLocation Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventLocationService2
    {
        /// <summary>
        /// Every attribute here has no arguments, so each operation takes its method's name and is
        /// request-reply. Operation names must therefore stay unique within this contract, and
        /// adding an overload would need an explicit Name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocationSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock and GetPageItems take the same arguments, including an EventLocation named
        /// prevlast. One returns an EventLocationPageBlock and the other returns the EventLocation
        /// items themselves.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocationPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLocation prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLocation prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of EventLocationUpdateResult for the submitted array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventLocationUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// This operation is void but not marked IsOneWay, so the client call still waits for the
        /// service's reply or fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// Returns OperationResults, a type apart from the ChangeOpResults that AddOrUpdateEntities
        /// returns.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocation[] entities);
        /// <summary>
        /// Takes the same set and QueryExpresion as QueryDatabase, so a count can be paired with
        /// the query it measures.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr);
        /// <summary>
        /// Adds an int maxRecords to QueryDatabase's arguments. The contract places no range on it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The Constraint operations repeat the plain query operations, with an
        /// EventLocationSetConstraints placed between the set and the query expression.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of constraint sets, typed by their short name, and returns an array of
        /// ConstraintsPtr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, EventLocationSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocationSet set, GarreLix.RDB.Data.AspNetMember.EventLocationSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns the single EventLog linked to an entity. IEventLogService2 offers the reverse
        /// direction through MaterializeEventLocations.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLog MaterializeEventLogRef(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        /// <summary>
        /// Stack frames come back either as an EventStackFrameSet here or as the EventStackFrame
        /// items from MaterializeAllEventStackFrames.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventStackFrameSet MaterializeEventStackFrames(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventStackFrame> MaterializeAllEventStackFrames(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLocation entity);
        /// <summary>
        /// The key is one string, _EventID.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocation LoadEntityByKey(CallContext cntx, string _EventID);
        /// <summary>
        /// Takes the same key plus an array of EntitySetType to exclude and an array of
        /// EntitySetRelation named futherDrillSets.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocation LoadEntityGraphRecurs(CallContext cntx, string _EventID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List rather than a single entity for the same _EventID key.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventLocation> LoadEntityByNature(CallContext cntx, string _EventID);
        /// <summary>
        /// Returns TokenOptions built from a List of QToken sorters. GetNextFilterOps returns the
        /// same type from a QueryExpresion and a token string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
