#pragma warning disable 1591

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// EventLog Methods
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://relationaldb.example/AspNetMember/", SessionMode= System.ServiceModel.SessionMode.Allowed)]
    public interface IEventLogService2
    {
        /// <summary>
        /// These operations carry no attribute arguments, so each is request-reply and named after
        /// its method. This is why names such as GetSetInfo may repeat across the two contracts but
        /// not within one.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLogSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock returns an EventLogPageBlock, while GetPageItems returns EventLog items
        /// for the same arguments, including the entity named prevlast.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLogPageBlock NextPageBlock(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLog prevlast);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> GetPageItems(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, GarreLix.RDB.Data.AspNetMember.EventLog prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of EventLogUpdateResult for the submitted array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.ChangeOpResults<GarreLix.RDB.Data.AspNetMember.EventLogUpdateResult> AddOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Although it returns nothing, the call is not one-way, so the client still waits for a
        /// reply or a fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void EnqueueNewOrUpdateEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Returns OperationResults rather than ChangeOpResults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.OperationResults DeleteEntities(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLog[] entities);
        /// <summary>
        /// Counts over the same set and QueryExpresion that QueryDatabase accepts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long QueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> QueryDatabase(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr);
        /// <summary>
        /// Adds an int maxRecords to QueryDatabase's arguments, with no range fixed by the
        /// contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> QueryDatabaseLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The three Constraint queries insert an EventLogSetConstraints before the QueryExpresion.
        /// ConstraintsFindMatches takes an array of them and returns ConstraintsPtr entries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        long ConstraintQueryEntityCount(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, EventLogSetConstraints[] cnstSets, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> ConstraintQuery(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLog> ConstraintQueryLimited(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLogSet set, GarreLix.RDB.Data.AspNetMember.EventLogSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns the single Application_ linked to an EventLog.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.Application_ MaterializeApplication_Ref(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        /// <summary>
        /// EventLocation children come back either as an EventLocationSet here or as items from
        /// MaterializeAllEventLocations. IEventLocationService2.MaterializeEventLogRef goes the
        /// other way.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLocationSet MaterializeEventLocations(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.IEnumerable<GarreLix.RDB.Data.AspNetMember.EventLocation> MaterializeAllEventLocations(CallContext cntx, GarreLix.RDB.Data.AspNetMember.EventLog entity);
        /// <summary>
        /// The key is one string, _ID.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLog LoadEntityByKey(CallContext cntx, string _ID);
        /// <summary>
        /// Takes the same key plus EntitySetType values to exclude and EntitySetRelation values
        /// named futherDrillSets.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        GarreLix.RDB.Data.AspNetMember.EventLog LoadEntityGraphRecurs(CallContext cntx, string _ID, GarreLix.RDB.Data.AspNetMember.EntitySetType[] excludedSets, GarreLix.RDB.Data.AspNetMember.EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List rather than a single EventLog for the same key.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Collections.Generic.List<GarreLix.RDB.Data.AspNetMember.EventLog> LoadEntityByNature(CallContext cntx, string _ID);
        /// <summary>
        /// LoadEntityExceptionInfo and LoadEntityMessageLong each return one string by _ID. They
        /// let a caller fetch these values on their own, without loading the whole entity.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        string LoadEntityExceptionInfo(CallContext cntx, string _ID);
        [System.ServiceModel.OperationContractAttribute()]
        string LoadEntityMessageLong(CallContext cntx, string _ID);
        /// <summary>
        /// Both token operations return TokenOptions: one from a List of QToken sorters, the other
        /// from a QueryExpresion and the token string tkstr.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextSorterOps(CallContext cntx, System.Collections.Generic.List<QToken> sorters);
        [System.ServiceModel.OperationContractAttribute()]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
