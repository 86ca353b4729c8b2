/*
 * Declares the remote-call contracts for an application entity set and for database-level
 * operations, plus a plain interface for bulk import sources and a small entity interface, with
 * warning CS0109 silenced for the whole file. Every service operation takes a CallContext as its
 * first argument, and the sign-in and initialize operations return one, so a caller gets a context
 * from those calls to pass to the rest. The entity contract pairs set-level queries (count, full,
 * limited, paged) with CRUD and association loaders, all scoped by an Application_Set argument.
 * The two database contracts share six operations, and the later one adds update subscriptions
 * over a duplex callback channel.
 */
#pragma warning disable 109

using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace GarreLix.RDB.Data.AspNetMember
{
    #region IApplication_Service2

    /// <summary>
    /// Provides a basic data service interface for each respective entity types. Derive additional operations for each specific APIs.
    /// </summary>
    [ServiceContract(Namespace = "http://contracts.example/AspNetMember/", SessionMode = SessionMode.Allowed)]
    public interface IApplication_Service2
    {

        // It's not recommended that additional operations defined in this interface.
        // Should derive this interface in Client project and add additional operations there.

        //----------------------------------------------
        // Basic CRUD Operations
        //----------------------------------------------

        [OperationContract]
        Application_Set GetSetInfo(CallContext cntx, String filter);

        /// <summary>
        /// The paging position is passed in as the entity prevlast, not as a page number or offset,
        /// together with the same set and query expression used for the other queries.
        /// </summary>
        [OperationContract]
        Application_PageBlock NextPageBlock(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast);

        /// <summary>
        /// Takes the same arguments as NextPageBlock but returns the items as a plain sequence
        /// rather than a page block object.
        /// </summary>
        [OperationContract]
        IEnumerable<Application_> GetPageItems(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast);

        /// <summary>
        /// Returns per-entity outcomes wrapped in ChangeOpResults, unlike
        /// EnqueueNewOrUpdateEntities, which returns nothing.
        /// </summary>
        [OperationContract]
        ChangeOpResults<Application_UpdateResult> AddOrUpdateEntities(CallContext cntx, Application_Set set, Application_[] entities);

        /// <summary>
        /// Although it returns void, the operation is not marked IsOneWay, so under WCF the caller
        /// still waits for the reply message and receives any fault.
        /// </summary>
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, Application_Set set, Application_[] entities);

        /// <summary>
        /// Deletion reports through OperationResults rather than the per-entity update result type
        /// used by AddOrUpdateEntities.
        /// </summary>
        [OperationContract]
        OperationResults DeleteEntities(CallContext cntx, Application_Set set, Application_[] entities);


        //----------------------------------------------
        // Database Query Operations
        //----------------------------------------------

        [OperationContract]
        Int64 QueryEntityCount(CallContext cntx, Application_Set set, QueryExpresion qexpr);

        /// <summary>
        /// QueryEntityCount with the same set and qexpr gives the number of rows this unbounded
        /// query covers; QueryDatabaseLimited takes the same arguments plus an int maxRecords.
        /// </summary>
        [OperationContract]
        IEnumerable<Application_> QueryDatabase(CallContext cntx, Application_Set set, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<Application_> QueryDatabaseLimited(CallContext cntx, Application_Set set, QueryExpresion qexpr, int maxRecords);


        //----------------------------------------------
        // One-to-Many Associations
        //----------------------------------------------

        [OperationContract]
        EventLogSet MaterializeEventLogs(CallContext cntx, Application_ entity);

        /// <summary>
        /// Each association comes in two forms: a Materialize operation returning a set object and
        /// a MaterializeAll operation returning a sequence of entities, both taking only the parent
        /// Application_ entity.
        /// </summary>
        [OperationContract]
        IEnumerable<EventLog> MaterializeAllEventLogs(CallContext cntx, Application_ entity);

        [OperationContract]
        RoleSet MaterializeRoles(CallContext cntx, Application_ entity);

        [OperationContract]
        IEnumerable<Role> MaterializeAllRoles(CallContext cntx, Application_ entity);

        [OperationContract]
        UserAppMemberSet MaterializeUserAppMembers(CallContext cntx, Application_ entity);

        [OperationContract]
        IEnumerable<UserAppMember> MaterializeAllUserAppMembers(CallContext cntx, Application_ entity);

        /// <summary>
        /// This pair is named for app users but works with the User and UserSet types.
        /// </summary>
        [OperationContract]
        UserSet MaterializeAppUsers(CallContext cntx, Application_ entity);

        [OperationContract]
        IEnumerable<User> MaterializeAllAppUsers(CallContext cntx, Application_ entity);

        [OperationContract]
        UserProfileSet MaterializeUserProfiles(CallContext cntx, Application_ entity);

        [OperationContract]
        IEnumerable<UserProfile> MaterializeAllUserProfiles(CallContext cntx, Application_ entity);

        //----------------------------------------------
        // Key based Selections
        //----------------------------------------------

        [OperationContract]
        Application_ LoadEntityByKey(CallContext cntx, String _ID);

        /// <summary>
        /// Unlike LoadEntityByKey, it takes an array of entity set types and an array of set
        /// relations along with the key, letting the caller name sets to exclude and relations to
        /// follow.
        /// </summary>
        [OperationContract]
        Application_ LoadEntityGraphRecurs(CallContext cntx, String _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        //----------------------------------------------
        // Natural Key based Selections
        //----------------------------------------------

        [OperationContract]
        List<Application_> LoadEntityByNature(CallContext cntx, String _Name);

        //----------------------------------------------
        // Database Query Advisor
        //----------------------------------------------

        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);

        /// <summary>
        /// Filter advice takes the current query expression and a token string, while sorter advice
        /// takes only the list of sorter tokens chosen so far.
        /// </summary>
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    } // End of IApplication_Service2 interface


    #endregion End of IApplication_Service2


    #region IAspNetMemberImportProvider

    /// <summary>
    /// Carries no ServiceContract or OperationContract attributes, so it is an in-process interface
    /// and is not exposed over WCF; input arrives through DataSourceParams and progress leaves
    /// through the UpdateEntityCount callback, both settable.
    /// </summary>
    public interface IAspNetMemberImportProvider
    {
        //----------------------------------------------
        // Input Argument
        //----------------------------------------------

        object DataSourceParams { get; set; }

        //----------------------------------------------
        // Callback to update entity count.
        //----------------------------------------------

        Action<EntitySetType, Int64> UpdateEntityCount { get; set; }

        //----------------------------------------------
        // All Data Set Import Operations
        //----------------------------------------------

        IEnumerable<Application_> GetApplication_s();

        IEnumerable<EventLocation> GetEventLocations();

        IEnumerable<EventLog> GetEventLogs();

        IEnumerable<EventStackFrame> GetEventStackFrames();

        IEnumerable<Role> GetRoles();
        /// <summary>
        /// Only the role import exposes a post-processing hook, and it is get-only, unlike the two
        /// settable properties above; it receives a CallContext, a role service and an int-to-int
        /// dictionary.
        /// </summary>
        Action<CallContext, IRoleService2, Dictionary<int, int>> PostRoleProcessor { get; }

        IEnumerable<UserAppMember> GetUserAppMembers();

        IEnumerable<UserProfile> GetUserProfiles();

        IEnumerable<UserProfileType> GetUserProfileTypes();

        IEnumerable<User> GetUsers();

        IEnumerable<UsersInRole> GetUsersInRoles();
    } // End of AspNetMemberImportProvider interface

    #endregion End of IAspNetMemberImportProvider


    #region IAspNetMemberService2

    /// <summary>
    /// Has no callback contract, so it can be hosted on bindings that don't support duplex, unlike
    /// IAspNetMemberService3.
    /// </summary>
    [ServiceContract(Namespace = "http://contracts.example/AspNetMember/", SessionMode = SessionMode.Allowed)]
    public interface IAspNetMemberService2
    {
        //----------------------------------------------
        // Call Context Operations
        //----------------------------------------------

        [OperationContract]
        CallContext SignInService(CallContext cntx, CallerCredentials credentials);

        [OperationContract]
        CallContext InitializeCallContext(CallContext cntx);

        //----------------------------------------------
        // Database Operations
        //----------------------------------------------
        [OperationContract]
        DBInformation GetDatabaseInfo(CallContext cntx);

        [OperationContract]
        bool CreateDatabase(CallContext cntx);

        [OperationContract]
        bool LoadDatabase(CallContext cntx);

        [OperationContract]
        bool SaveDatabase(CallContext cntx);
    } // End of IAspNetMemberService2

    #endregion End of IAspNetMemberService2


    #region IAspNetMemberService3

    /// <summary>
    /// CallbackContract makes this a duplex contract, so it needs a duplex-capable binding and lets
    /// the service call IServiceNotificationCallback on the client; it does not inherit
    /// IAspNetMemberService2, so its repeated operations are declared and implemented separately.
    /// </summary>
    [ServiceContract(Namespace = "http://contracts.example/AspNetMember/", SessionMode = SessionMode.Allowed, CallbackContract=typeof(IServiceNotificationCallback))]
    public interface IAspNetMemberService3
    {
        //----------------------------------------------
        // Call Context Operations
        //----------------------------------------------
        [OperationContract]
        void SubscribeToUpdates(CallContext cntx, String ownerID, String subscribeID, SetSubscription[] sets);

        /// <summary>
        /// Takes no set list; the subscription is named only by ownerID and subscribeID, matching
        /// the first two arguments of SubscribeToUpdates.
        /// </summary>
        [OperationContract]
        void UnsubscribeToUpdates(CallContext cntx, String ownerID, String subscribeID);

        [OperationContract]
        CallContext SignInService(CallContext cntx, CallerCredentials credentials);

        [OperationContract]
        CallContext InitializeCallContext(CallContext cntx);

        //----------------------------------------------
        // Database Operations
        //----------------------------------------------

        [OperationContract]
        DBInformation GetDatabaseInfo(CallContext cntx);

        [OperationContract]
        bool CreateDatabase(CallContext cntx);

        [OperationContract]
        bool LoadDatabase(CallContext cntx);

        [OperationContract]
        bool SaveDatabase(CallContext cntx);
    } // End of IAspNetMemberService3

    #endregion End of IAspNetMemberService3


    #region IDbEntity

    /// <summary>
    /// Implemented outside the service contracts; DistinctString can be both read and set, while
    /// SignatureString is read-only.
    /// </summary>
    public interface IDbEntity
    {
        string DistinctString { get; set; }
        string SignatureString { get; }
        /// <summary>
        /// Returns an IDbEntity, so callers must cast back to the concrete entity type;
        /// preserveState is passed straight to the implementation.
        /// </summary>
        IDbEntity ShallowCopy(bool preserveState);
    }

    #endregion End of IDbEntity

}// End of AspNetMember namespace
