/*
 * Serves role data for a service through one abstract base class. Most public reads build a text
 * key from the call context and their inputs, hash it with MD5, and look it up in a static
 * MemoryCache under a static ReaderWriterLockSlim. On a miss they call a private underscore helper
 * and store the result for RoleCacheTime seconds. Each helper resolves the repository family
 * through datastore, binds it to the context, creates a role repository, opens a connection, makes
 * one repository call, closes the connection in its finally block and passes errors to
 * HandleException. Writes run at once through AddOrUpdateEntities and DeleteEntities, or are
 * queued per CallerID in an UpdateManager whose background task flushes merged batches through
 * AddOrUpdateEntities. QuerySetConstraints keeps later pages of its results in a static dictionary
 * until each one is fetched.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Caching;
using GarreLix.RDB.Data.AspNetMember;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Service core for roles. Reads go through a short-lived shared cache unless the context
    /// requests direct data access, writes evict the related lookups, and HandleException is
    /// supplied by the concrete service.
    /// </summary>
    public abstract class RoleServiceImpl : MarshalByRefObject
    {
        #region Service core
        /// <summary>
        /// Protected because the class is abstract; a concrete service derives from it and supplies
        /// HandleException, which most catch blocks here depend on.
        /// </summary>
        protected RoleServiceImpl() {
        }
        private AspNetMemberRepoBase _InstanceRepoFamily;
        /// <summary>
        /// When set, datastore returns this family instead of the shared one. datastore reads it on
        /// every access, so a change applies to the next data call, including batches that an
        /// UpdateManager created by this instance writes later through it.
        /// </summary>
        public AspNetMemberRepoBase InstanceRepoFamily { 
                get { return this._InstanceRepoFamily; }        
                set { _InstanceRepoFamily = value; } 
                }
        
        /// <summary>
        /// Uses the instance's repository family when one is set, and otherwise the shared one from
        /// AspNetMemberServiceImpl.
        /// </summary>
        internal AspNetMemberRepoBase datastore {
            get {
                    if (this.InstanceRepoFamily == null)
                    {
                        // The lock is taken on this instance and covers just the read of the
                        // shared property, so it serializes with any other code that locks the
                        // same instance.
                        lock (this)
                        {
                        // Returning from inside the lock block still releases the lock, because a
                        // C# lock statement expands to try/finally.
                        return AspNetMemberServiceImpl.RepoFamily;
                        }
                    }
                    else
                        return this.InstanceRepoFamily;
                }
        }
        /// <summary>
        /// The data helpers and the caching wrappers pass exceptions here and then return their own
        /// fallback value (null, 0, -1 or the context's OpResults). Anything further that happens
        /// to the error is decided by the concrete service, not by this class.
        /// </summary>
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Turns any key text into 32 lowercase hex characters (MD5, two characters per byte, for
        /// example 0x0a becomes "0a"). Long query keys therefore have a fixed size in the cache.
        /// MD5 here only shortens keys.
        /// </summary>
        private static string Md5Key(string s) {
            // MD5.Create returns a new hash object on each call, so concurrent callers hashing
            // their keys share no hashing state.
            MD5 shash = MD5.Create();
            // UTF-8 encoding gives a stable byte form for any key text, including non-ASCII filter
            // values or role names.
            byte[] keyBytes = Encoding.UTF8.GetBytes(s);
            // An MD5 hash is 16 bytes, and the loop below turns each byte into two characters.
            byte[] hashBytes = shash.ComputeHash(keyBytes);
            string hashs = "";
            foreach (byte b in hashBytes)
                hashs += b.ToString("x2");

            return hashs;
        }
#region update management
        /// <summary>
        /// Static and keyed by CallerID, so each caller gets at most one background batcher across
        /// all instances. Reads and writes of this table are guarded by _lock's write lock.
        /// </summary>
        static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, RoleServiceImpl.UpdateManager>();

        /// <summary>
        /// Collects role updates from one caller and writes them in a background batch. Entities
        /// queued for the same role before a flush are merged into a single write.
        /// </summary>
        internal class UpdateManager {
            /// <summary>
            /// Assigned once by EnqueueNewOrUpdateEntities right after construction. UpdateThread
            /// reads it for every batch write and for the CallerID under which it removes the
            /// manager from the table.
            /// </summary>
            public CallContext CContext { get; set; }
            /// <summary>
            /// The service instance that created this manager. Its AddOrUpdateEntities performs the
            /// batch writes and its RemoveUpdateManager decides shutdown, so that instance's
            /// datastore and cached settings apply to every batch this manager writes.
            /// </summary>
            RoleServiceImpl svc = null;
            /// <summary>
            /// Handshake between EnqueueUpdates and the background task. It starts unsignalled,
            /// EnqueueUpdates resets it and then waits on it, and it is set by UpdateThread on
            /// start or by TryActivateUpdateThread when a thread is already running.
            /// </summary>
            ManualResetEventSlim evt = new ManualResetEventSlim(false);
            /// <summary>
            /// Backing list for the updates property. It stays null until the property is first
            /// read.
            /// </summary>
            List<Role> _updates = null;
            /// <summary>
            /// Turned true as UpdateThread starts and false after its loop ends. The background
            /// task writes it outside SyncRoot, and TryActivateUpdateThread reads it while
            /// EnqueueUpdates holds SyncRoot.
            /// </summary>
            bool IsUpdateThreadRunning = false;
            /// <summary>
            /// The most recently started task. TryActivateUpdateThread checks its Status together
            /// with IsUpdateThreadRunning to decide whether a new task is needed.
            /// </summary>
            Task _updateTask = null;
            /// <summary>
            /// Guards the updates list. EnqueueUpdates holds it across the merge and its wait on
            /// evt, while UpdateThread takes it only briefly, to take a snapshot and to test for an
            /// empty queue.
            /// </summary>
            object SyncRoot = new object();
            /// <summary>
            /// Stores only the owning service; the queue list and the task are created later, when
            /// first needed.
            /// </summary>
            public UpdateManager(RoleServiceImpl svc) {
                this.svc = svc;
            }
            public bool IsQueueEmpty {
                get {
                    lock (SyncRoot) {
                        // Reading updates here creates the list if needed, so a manager that was
                        // never used reports an empty queue instead of failing.
                        return updates.Count == 0;
                    }
                }
            }
            /// <summary>
            /// Created lazily, and always accessed under SyncRoot.
            /// </summary>
            List<Role> updates { get { if (_updates == null) _updates = new List<Role>(); return _updates; } }
            /// <summary>
            /// Merges the incoming roles into the pending queue, makes sure a background task will
            /// flush it, and blocks until that task has signalled. The roles are written later by
            /// UpdateThread, not by this call.
            /// </summary>
            public void EnqueueUpdates(Role[] entities) {
                // SyncRoot is taken before the null check, so even an empty call briefly waits for
                // any running merge or snapshot.
                lock (SyncRoot) {
                    // This return comes before evt.Reset, so a null or empty call neither starts a
                    // task nor waits.
                    if (entities == null || entities.Length == 0)
                        return;
                    // The event is reset before queuing so that the Wait below blocks until the
                    // batch thread signals that it is running or has been woken.
                    evt.Reset();
                    // A copy of the incoming array, so removing matched entries below does not
                    // change the caller's array.
                    List<Role> list = new List<Role>(entities);
                    // For each queued entity, the first matching incoming entity absorbs the
                    // queued changes and takes its slot. It is then removed from the incoming list
                    // so it is not appended a second time. The break ends the inner scan right
                    // after RemoveAt, so the shrinking list is never indexed past its end.
                    for (int i = 0; i < updates.Count; i++) {
                        // count is read once for each queued entry, because a match removes one
                        // incoming role before the next queued entry is scanned.
                        int count = list.Count;
                        for (int j = 0; j < count; j++) {
                            // For example, with the queue holding [A] and incoming [A', B], A
                            // matches A' at j 0: A' absorbs A's pending changes and takes A's
                            // slot, incoming shrinks to [B], and B is appended below, so the queue
                            // becomes [A', B].
                            if (updates[i].IsEntityTheSame(list[j])) {
                                Role.MergeChanges(updates[i], list[j]);
                                // The queue slot now holds the incoming object, so the caller's
                                // own instance, carrying the merged changes, is the one written.
                                updates[i] = list[j];
                                list.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    // Whatever did not match a queued entity is a new entry in the batch.
                    foreach (Role ent in list)
                        updates.Add(ent);
                    // Called with SyncRoot still held, so the choice between starting a task and
                    // signalling a running one matches the queue contents just built.
                    TryActivateUpdateThread();
                    // Waits with SyncRoot still held. In the reuse branch the event was set just
                    // before; otherwise the new task sets it as its first step. Other enqueues for
                    // this manager block on SyncRoot until this wait ends.
                    evt.Wait();
                }
            }
            /// <summary>
            /// For example, after a task has left its loop, IsUpdateThreadRunning is false, so the
            /// next enqueue starts a fresh task. While a task is sleeping between flushes, its
            /// Status is Running and the flag is true, so only evt is set.
            /// </summary>
            private void TryActivateUpdateThread() {
                // A new task is started when no thread is marked running, or when the last task is
                // not in the Running state. Otherwise the running thread is left alone and only
                // the waiting caller is released.
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running)) {
                    // The task is created unstarted and then started, so _updateTask already
                    // refers to it before its delegate can run.
                    _updateTask = new Task(this.UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }
            /// <summary>
            /// Body of the background task. It loops through sleep, flush and sleep, and leaves the
            /// loop once the queue stayed empty and RemoveUpdateManager agreed to remove the
            /// manager from the table.
            /// </summary>
            private void UpdateThread() {
                // The flag is set before the event so that a caller released by the Set sees the
                // thread as running.
                IsUpdateThreadRunning = true;
                evt.Set();
                // Each pass takes about 10 seconds plus the write time: 5 seconds before the flush
                // and 5 after it. Updates that keep arriving therefore keep the task alive and are
                // written about every 10 seconds.
                bool stopped = false;
                while (true) {
                    // The first write happens about 5 seconds after the thread starts, so updates
                    // arriving in that window join the same batch.
                    Thread.Sleep(5000); // after 5 sec, the thread will do batch update
                    // Filled under SyncRoot and then used outside it, so enqueuers can keep adding
                    // to the queue while the write is in progress.
                    Role[] batch;
                    lock (SyncRoot) {
                        batch = this.updates.ToArray();
                        // The queue is cleared whether or not the write succeeded, and
                        // exceptions are discarded. A failed batch is therefore not retried.
                        this.updates.Clear();
                    }
                    // The write passes through svc's DisableAddOrUpdateOp check, which is read
                    // once per instance. When that check throws, the catch below drops the
                    // exception and the batch is lost like any other failed write.
                    try {
                        // A new empty RoleSet is passed because AddOrUpdateEntities does not
                        // read the set. The batch runs under the caller context captured when
                        // the manager was created.
                        svc.AddOrUpdateEntities(this.CContext, new RoleSet(), batch);
                    }
                    catch {
                    }
                    // The thread keeps running through another 5 second quiet period. It exits
                    // only if nothing new was queued during that time.
                    Thread.Sleep(5000); // wait another 5 sec to see if any new arrives
                    // The emptiness test is made under SyncRoot so that it is not interleaved with
                    // an enqueue that is in the middle of its merge.
                    lock (SyncRoot) {
                        stopped = this.updates.Count == 0;
                    }
                    if (stopped)
                        stopped = this.svc.RemoveUpdateManager(this.CContext.CallerID);
                    if (stopped)
                        break;
                }
                // Cleared only after the loop ends; from then on, TryActivateUpdateThread treats
                // this manager as having no running thread.
                IsUpdateThreadRunning = false;
            }
        }
        /// <summary>
        /// Returns true when the manager is gone: either it was removed because its queue was
        /// empty, or it was never in the table. Returns false when updates are still pending, and
        /// in that case the entry stays.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId) {
            bool shutdown = true;
            // Uses the same write lock as EnqueueNewOrUpdateEntities, so removal cannot interleave
            // with a caller that is looking up this manager or enqueuing into it.
            _lock.EnterWriteLock();
                UpdateManager um = null;
                if (UpdateManagerTable.TryGetValue(ManagerId, out um)) {
                    // SyncRoot is taken while _lock is held, in the same nesting order as
                    // EnqueueNewOrUpdateEntities, which holds _lock while EnqueueUpdates takes
                    // SyncRoot.
                    shutdown = um.IsQueueEmpty;
                    if (shutdown)
                        UpdateManagerTable.Remove(ManagerId);
                }
            _lock.ExitWriteLock();
            return shutdown;
        }
        #endregion
#endregion
#region cache management
        /// <summary>
        /// Static, so every instance and every caller shares one result cache. Entries are told
        /// apart only by the key text.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-Role");
        /// <summary>
        /// One lock serves both the cache and UpdateManagerTable. Every cache miss fetches from the
        /// store while holding the write lock, so misses from all callers run one at a time.
        /// </summary>
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
#endregion
        #region Non-Entity to Entity Communication
            /// <summary>
            /// Cached entry point for set metadata. Each distinct filter text under the same
            /// context cache key gets its own entry, and the result goes stale at the RoleCacheTime
            /// expiry, not when roles change.
            /// </summary>
            public RoleSet GetSetInfo(CallContext cntx, string filter) {
                // Direct data access skips the cache completely, neither reading nor filling it.
                if(cntx.DirectDataAccess)
                    return _GetSetInfo(cntx, filter);
                // These three flags drive the catch and finally blocks below. callerIsLocked and
                // weAllocateLock are never true together, because the read lock is released and
                // its flag cleared before the write lock is requested.
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The key combines the operation name, the context's cache key and the filter. A
                // null filter concatenates as empty text.
                string keyname = "GetSetInfo::" + cntx.CacheKey("Role") + "_" + filter;
                // Only the hashed form is used as the cache key; the readable keyname is not
                // stored anywhere.
                String md5key = Md5Key(keyname);
                try {
                    // The read lock only covers the lookup. The flags record which lock is held so
                    // that the finally block releases exactly that one if anything throws.
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // With as, a missing entry and an entry of another type both read as null,
                        // and both lead to the fetch below.
                        RoleSet retVal_ = cache[md5key] as RoleSet;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        // The store is read under the write lock. The second lookup stops a caller
                        // that waited here from fetching again what another caller just cached.
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as RoleSet; // double check inside the write lock region
                            if (retVal_ == null) {
                                // While this flag is false, exceptions from the fetch are rethrown
                                // to the caller instead of passing through HandleException.
                                // Exceptions from the cache bookkeeping around it go through
                                // HandleException and make the method return null.
                                noExceptionHandling = false;
                            // While this runs under the write lock, readers of unrelated keys also
                            // wait, because no read lock can be taken while a write lock is held.
                            retVal_ =  _GetSetInfo(cntx, filter);
                                noExceptionHandling = true;
                                // The lifetime defaults to 10 seconds. A RoleCacheTime setting
                                // overrides it and must parse as an int; if it does not parse, the
                                // exception goes through HandleException and the call returns
                                // null.
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                // Entries expire at an absolute time, so a hot key is still
                                // refetched every cacheTime seconds.
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                // MemoryCache.Add does not replace an entry that already has this
                                // key; here the second lookup under the write lock has just found
                                // none.
                                cache.Add(cit, policy);
                            }
                        // Released on the normal path before the flag is cleared. Both flags are
                        // therefore false when finally runs after a successful call.
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // Either the cached set or the one just fetched; callers cannot tell which.
                    return retVal_;
                }
                catch(Exception e) {
                        // The flag is false only while the data helper runs. Each helper catches
                        // exceptions from its own body, so what reaches the rethrow comes from the
                        // helper's finally block or from HandleException itself.
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        // Exactly the lock recorded by the flags is released, so an exception
                        // thrown between entering a lock and clearing its flag does not leave the
                        // lock held.
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Builds set metadata: the entity count under the filter, plus the list of available
            /// sorters taken from the repository's sort options.
            /// </summary>
            private RoleSet _GetSetInfo(CallContext cntx, string filter){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    // Resolves the family once for this call; the same object is bound to the
                    // context, used to create the repository, and closed in finally.
                    rFamily = datastore;
                    // CurrentDBContext is set before RepoLoader.SetupRepoDatabase receives both
                    // the context and the family.
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    // The connection is opened on the family here, whereas most helpers below open
                    // it through repo.RDBContext; this method also closes it on the family.
                    rFamily.OpenRepoConnection(cntx);
                    RoleSet set = new RoleSet();
                    // Sorters starts as an empty list, so the set carries a list even when the
                    // repository offers no sort options.
                    set.Sorters = new List<QToken>();
                    List<SortToken> tks = RoleRepoBase.GetSortOptions(false);
                    // Only the first sort option is used to run the filter and count. If no option
                    // exists, the count and filter stay unset and only the sorter list is filled.
                    SortToken st = tks.Count > 0 ? tks[0] : null;
                    if(st != null) {
                        // A null filter skips parsing, so the count below covers the unfiltered
                        // set and SetFilter stays unset; QuerySetConstraints refuses a set whose
                        // SetFilter is empty.
                        if(filter != null) {
                            IExpressionNode expr = new RoleFilter();
                            // ParseBlock must hand back the same root node it was given. Any other
                            // result is treated as a filter syntax error.
                            IExpressionNode node = st.Provider.ParseBlock(expr, filter);
                            if (node != expr) throw new Exception("filter expression error");
                            (st.Provider as RoleRepoBase.QueryProvider).InitQuery(expr);
                            // The filter is recorded only after it parsed, so SetFilter always
                            // holds an accepted expression.
                            set.SetFilter = filter;
                        }
                        // Counts through the first sort option. With a filter, its provider was
                        // prepared from the parsed expression just above.
                        set.EntityCount = repo.RepoQueryItemCount(cntx, st);
                    }
                    // Each option becomes a QToken carrying its name, display label and
                    // entity-access flag, in the order GetSortOptions returned them; the first of
                    // them also drove the count above.
                    foreach(SortToken st_ in tks) {
                        QToken q_ = new QToken();
                        q_.TkName = st_.Name;
                        q_.DisplayAs = st_.DisplayLabel;
                        q_.IsEntityAccess = st_.IsEntityAccess;
                        set.Sorters.Add(q_);
                    }
                    return set;
                }
                catch(Exception e) {
                    // Errors become a null return after HandleException. GetSetInfo would then try
                    // to cache that null.
                    HandleException(e);
                    return null;
                }
                finally {
                    // The connection is closed whether or not the body succeeded. rFamily is set as
                    // the first step in the try, so it is non-null here unless datastore itself
                    // threw.
                    rFamily.CloseRepoConnection(cntx);
                }
            }
    	#endregion
        #region Entity CRUD operations
            /// <summary>
            /// Null until DisableAddOrUpdateOp is first read; from then on it holds the parsed
            /// setting for the life of the instance.
            /// </summary>
            private Nullable<bool> _disableAddOrUpdateOp = null;
            /// <summary>
            /// Queues roles for a delayed batched write instead of writing them now. The set
            /// argument is not read, and results of the later write, including conflicts, are not
            /// reported back to this caller.
            /// </summary>
            public void EnqueueNewOrUpdateEntities(CallContext cntx, RoleSet set, Role[] entities) {
                // Unlike DisableAddOrUpdateOp, this reads the setting on every call, so a change
                // takes effect without a new instance. Only the exact text "true" disables.
                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                    throw new Exception("Add or update is disabled for the service!");
                // The write lock is held for the whole call, including EnqueueUpdates' wait for
                // the batch thread to signal.
                _lock.EnterWriteLock();
                try {
                    UpdateManager mgr = null;
                    // Managers are keyed by CallerID, so calls from different contexts that share
                    // a CallerID feed the same queue.
                    if(!UpdateManagerTable.TryGetValue(cntx.CallerID, out mgr)) {
                        mgr = new UpdateManager(this);
                        // The first call from a caller fixes the context for all of that manager's
                        // later batches. Contexts from later calls are not used.
                        mgr.CContext = cntx;
                        UpdateManagerTable.Add(cntx.CallerID, mgr);
                    }
                    // Returns once the batch thread is running or has been signalled. The data is
                    // written later, about 5 seconds after the thread starts.
                    mgr.EnqueueUpdates(entities);
                }
                finally {
                    // Released in finally, so an exception thrown from EnqueueUpdates does not
                    // leave the class-wide lock held.
                    _lock.ExitWriteLock();
                }
            }
            /// <summary>
            /// Read once per instance and then kept, so changing the setting needs a new service
            /// instance. Only the exact text "true" disables.
            /// </summary>
            private bool DisableAddOrUpdateOp {
                get {
                    if (!_disableAddOrUpdateOp.HasValue) {
                        _disableAddOrUpdateOp = !String.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                    }
                    return _disableAddOrUpdateOp.Value;
                }
            }
            /// <summary>
            /// Writes the roles one by one in array order on the calling thread, collects conflicts
            /// apart from successes, and evicts two cached lookups for each updated row. It is
            /// called directly and from UpdateThread.
            /// </summary>
            public ChangeOpResults<RoleUpdateResult> AddOrUpdateEntities(CallContext cntx, RoleSet set, Role[] entities) {
                // The check uses the value read once for this instance, so it governs both direct
                // calls and batches flushed by an UpdateManager that holds this instance.
                if(DisableAddOrUpdateOp)
                    throw new Exception("Add or update is disabled for the service!");
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    // The connection is opened through the repository's RDBContext, and the
                    // transaction calls below go through the same object.
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The transaction is optional here and depends on the caller's context.
                    // Without it, earlier rows in the batch stay written when a later one throws.
                    if (cntx.UpdateTransaction)
                        repo.RDBContext.BeginRepoTransaction(cntx);
                    // succ holds rows written without conflict and fail holds the rows the
                    // repository reported a conflict for; both keep array order.
                    List<RoleUpdateResult> succ = new List<RoleUpdateResult>();
                    List<RoleUpdateResult> fail = new List<RoleUpdateResult>();
                    // This maps the client-side ID of each newly inserted role to the ID the store
                    // assigned. A later entity in the same batch whose ParentID names that
                    // client-side ID is redirected to the real row. This works only if parents
                    // come before their children in the array. For example, a parent sent as ID -1
                    // and stored as 57 turns a child's ParentID of -1 into 57.
                    Dictionary<int, int> nparentIds = new Dictionary<int,int>();
                    // A null array throws here and ends in the catch block, so the caller gets
                    // null after HandleException.
                    foreach(Role entity in entities) {
                        // The ID is captured before the call because RepoAddOrUpdate returns the
                        // stored item, whose ID can differ from the one sent.
                        int originalId = entity.ID;
                        // Only roles with a ParentID are considered for redirection, and a
                        // ParentID that matches no role inserted earlier in this batch is sent
                        // unchanged. The map is written with the indexer, so if two new roles in
                        // the batch share a client-side ID, the later stored ID replaces the
                        // earlier one.
                        if (entity.ParentID.HasValue) {
                            int newParentId;
                            if (nparentIds.TryGetValue(entity.ParentID.Value, out newParentId))
                                entity.ParentID = newParentId;
                        }
                        // The role passed in may have had its ParentID rewritten above, so the
                        // caller's object is changed in place.
                        RoleUpdateResult rslt = repo.RepoAddOrUpdate(cntx, entity);
                        // A conflict marks the entity as failed but does not stop the batch. Its
                        // ID is never added to the parent map, so its children keep the original
                        // ParentID.
                        if(rslt.ConflictItem != null)
                            fail.Add(rslt);
                        else {
                            // OpStatus is a flag set, so an add and a data update can both be
                            // reported for one item.
                            if ((rslt.OpStatus & ChangeOperation.NewItemAdded) != 0)
                                nparentIds[originalId] = rslt.UpdatedItem.ID;
                            // Recorded as a success whichever change flags are set, including when
                            // neither the add nor the update flag is present.
                            succ.Add(rslt);
                            // Only the by-key and by-nature lookups are evicted here. Every other
                            // cached query over roles keeps its old result until its RoleCacheTime
                            // expiry.
                            if ((rslt.OpStatus & ChangeOperation.DataUpdated) != 0) {
                                // The write lock is taken only around the two removals, not across
                                // the repository call, so cache readers can proceed while rows are
                                // written.
                                _lock.EnterWriteLock();
                                // For example, an update to role 57 removes exactly the entry that
                                // LoadEntityByKey for ID 57 would read under this context's cache
                                // key.
                                cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("Role") + "_" + rslt.UpdatedItem.ID));
                                // This key must be built exactly as in LoadEntityByNature, or the
                                // eviction misses. It uses the updated item's values, so an entry
                                // cached under the old name, application or parent is not evicted.
                                cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("Role") + "_" + rslt.UpdatedItem.RoleName + "_" + rslt.UpdatedItem.ApplicationID + "_" + rslt.UpdatedItem.ParentID));
                                // Released right after the two removals, before the next entity is
                                // written.
                                _lock.ExitWriteLock();
                            }
                        }
                    }
                    // Reached only when no entity threw; conflicting entities do not prevent the
                    // commit.
                    if (cntx.UpdateTransaction)
                        repo.RDBContext.CommitRepoAction(cntx);
                    // Conflicting entities come back separately, so callers must check
                    // ConflictEntities as well as ChangedEntities.
                    return new ChangeOpResults<RoleUpdateResult>() {
                        OpMsgs = cntx.OpResults,
                        ChangedEntities = succ.ToArray(),
                        ConflictEntities = fail.ToArray()
                    };
                }
                catch(Exception e) {
                    // The rollback runs only when a transaction was started. On failure the caller
                    // receives null, not a partial result.
                    if (cntx.UpdateTransaction && repo != null)
                        if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                    // After the optional rollback, the error goes to HandleException, and the null
                    // return means no change list is reported.
                    HandleException(e);
                    return null;
                }
                finally {
                    // Closes on the family, although the connection was opened through
                    // repo.RDBContext.
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            private Nullable<bool> _disableDeleteOp = null;
            /// <summary>
            /// Same rule as DisableAddOrUpdateOp: read once per instance, and disabled only by the
            /// exact text "true".
            /// </summary>
            private bool DisableDeleteOp {
                get {
                    if (!_disableDeleteOp.HasValue) {
                        _disableDeleteOp = !String.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableDeleteOp"]) && ConfigurationManager.AppSettings["DisableDeleteOp"] == "true";
                    }
                    return _disableDeleteOp.Value;
                }
            }
            /// <summary>
            /// Removes the roles in array order inside one transaction. It evicts no cache entries,
            /// so cached lookups of a deleted role can be returned until their RoleCacheTime
            /// expiry.
            /// </summary>
            public OperationResults DeleteEntities(CallContext cntx, RoleSet set, Role[] entities) {
                if(DisableDeleteOp)
					throw new Exception("Delete operation is disabled for the service!");
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    // Opened through the repository's RDBContext, but closed in finally through
                    // the family.
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // Deletes always run in one transaction, so one failing entity rolls back the
                    // whole batch.
                    repo.RDBContext.BeginRepoTransaction(cntx);
                    // A null array throws here, and the catch then rolls back the transaction that
                    // was just started.
                    foreach(Role entity in entities) {
                        repo.RepoRemove(cntx, entity);
                    }
                    // Commits only after every remove in the loop returned without throwing.
                    repo.RDBContext.CommitRepoAction(cntx);
                    return cntx.OpResults;
                }
                catch(Exception e) {
                    // The rollback depends on the repository having been created, not on the
                    // transaction having begun.
                    if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                    HandleException(e);
                    // On failure the context's OpResults are still returned, and they carry
                    // whatever HandleException recorded.
                    return cntx.OpResults;
                }
                finally {
                    // The connection is closed after the commit or the rollback, whichever ran.
                    rFamily.CloseRepoConnection(cntx);
                }
            }
    	#endregion
        #region Set paging
            /// <summary>
            /// Cached wrapper for the block of page boundaries that follows prevlast; the
            /// repository gets the set's page size and block size.
            /// </summary>
            public RolePageBlock NextPageBlock(CallContext cntx, RoleSet set, QueryExpresion qexpr, Role prevlast) {
                // As in GetSetInfo, direct data access calls the helper straight away and leaves
                // the cache untouched.
                if(cntx.DirectDataAccess)
                    return _NextPageBlock(cntx, set, qexpr, prevlast);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The key includes the set, the query and the previous page's last item, so each
                // page position is cached separately. A null query adds empty text, and a null
                // prevlast adds "null".
                string keyname = "NextPageBlock::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        RolePageBlock retVal_ = cache[md5key] as RolePageBlock;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as RolePageBlock; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper's null on failure is passed to cache.Add like any other
                            // result; no null check guards this Add.
                            retVal_ =  _NextPageBlock(cntx, set, qexpr, prevlast);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // On a hit this is the object stored earlier, returned as is to every caller
                    // with the same key.
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Builds one sort token from the query and the set, then asks the repository for a
            /// page block after prevlast.
            /// </summary>
            private RolePageBlock _NextPageBlock(CallContext cntx, RoleSet set, QueryExpresion qexpr, Role prevlast){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // GetRepoQuery turns qexpr and the set into the sort token the repository
                    // queries with; each set-query helper below starts the same way.
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // Page size and block size come from the set, and prevlast anchors where the
                    // block starts.
                    return repo.RepoGetPageBlocks(cntx, set.PageSize_, tk, prevlast, set.PageBlockSize);                    
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    // Closes through the repository, and only when it was created; a failure in
                    // datastore or in setup leaves nothing opened here to close.
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }

            /// <summary>
            /// Cached wrapper for the roles of one page after prevlast. Its key is built like
            /// NextPageBlock's under its own prefix, so a page's items and its block data are
            /// separate entries.
            /// </summary>
            public IEnumerable<Role> GetPageItems(CallContext cntx, RoleSet set, QueryExpresion qexpr, Role prevlast) {
                if(cntx.DirectDataAccess)
                    return _GetPageItems(cntx, set, qexpr, prevlast);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // For example, a first-page request with no query produces key text ending in the
                // set key followed by "__null", since the empty query part and the "null" anchor
                // are joined by underscores.
                string keyname = "GetPageItems::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // The stored enumerable is returned as is, so every caller with this key
                        // receives the same object.
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // Uses the same page size as NextPageBlock, so page positions from the
                            // two wrappers line up.
                            retVal_ =  _GetPageItems(cntx, set, qexpr, prevlast);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Same setup as _NextPageBlock, but it returns the roles of one page instead of block
            /// boundaries.
            /// </summary>
            private IEnumerable<Role> _GetPageItems(CallContext cntx, RoleSet set, QueryExpresion qexpr, Role prevlast){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The sort token both orders the page and applies the query; prevlast is used
                    // only in the repository call below.
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // Items come after prevlast in the order given by the query token.
                    return repo.RepoGetPageItems(cntx, set.PageSize_, tk, prevlast);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    // As in the other set helpers, the connection is closed only through a
                    // repository that was created.
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
        #endregion
        #region Entity set operation
            /// <summary>
            /// Cached count of roles matching the set and the query. QuerySetConstraints calls it,
            /// so its value also decides the 5% check there.
            /// </summary>
            public Int64 QueryEntityCount(CallContext cntx, RoleSet set, QueryExpresion qexpr) {
                if(cntx.DirectDataAccess)
                    return _QueryEntityCount(cntx, set, qexpr);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The count is cached as a boxed Int64 and unboxed below. A -1 from a failed fetch
                // is cached and returned like any other count.
                string keyname = "QueryEntityCount::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "");
                // The key has no page or limit part, so one count is shared by every page of the
                // same set and query.
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // A non-nullable Int64 cannot be used with as, so the raw object is read,
                        // and null alone means that no entry exists.
                        object retVal_ = cache[md5key];
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key]; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper's Int64 is boxed into the object variable here, which
                            // lets the null test above tell a missing entry from a stored count of
                            // 0.
                            retVal_ =  _QueryEntityCount(cntx, set, qexpr);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // The cached object is always a boxed Int64 written by this method, so the
                    // cast matches.
                    return (Int64)retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            // 0 is returned after a handled error. The uncached helper returns -1
                            // instead.
                            return 0;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Counts the matching rows through the repository, without fetching them.
            /// </summary>
            private Int64 _QueryEntityCount(CallContext cntx, RoleSet set, QueryExpresion qexpr){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // RepoQueryItemCount is the same repository call _GetSetInfo uses for
                    // EntityCount, here with the token that GetRepoQuery built.
                    return repo.RepoQueryItemCount(cntx, tk);                    
                }
                catch(Exception e) {
                    HandleException(e);
                    // -1 marks a failed count, which stays distinct from a real 0.
                    return -1;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper that returns every role matching the set and the query, with no
            /// record limit. QuerySetConstraints walks its result to collect constraints.
            /// </summary>
            public IEnumerable<Role> QueryDatabase(CallContext cntx, RoleSet set, QueryExpresion qexpr) {
                if(cntx.DirectDataAccess)
                    return _QueryDatabase(cntx, set, qexpr);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The key has no limit part, and its different prefix keeps it apart from
                // QueryDatabaseLimited's entries.
                string keyname = "QueryDatabase::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "");
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The whole result is cached under one key, so a large result stays in
                            // memory until its expiry.
                            retVal_ =  _QueryDatabase(cntx, set, qexpr);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // Null is returned both for a handled error and when null was what the helper
                    // produced.
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Same setup as the other set helpers; the query result is returned without a cap.
            /// </summary>
            private IEnumerable<Role> _QueryDatabase(CallContext cntx, RoleSet set, QueryExpresion qexpr){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // Returns whatever enumerable the repository produces, and the wrapper caches
                    // that object as is.
                    return repo.RepoQueryAll(cntx, tk);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Same as QueryDatabase, but the repository caps the result at maxRecords.
            /// </summary>
            public IEnumerable<Role> QueryDatabaseLimited(CallContext cntx, RoleSet set, QueryExpresion qexpr, int maxRecords) {
                if(cntx.DirectDataAccess)
                    return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // For example, maxRecords 50 appends "_max:50", so the same query with limits of
                // 50 and 100 is cached twice.
                string keyname = "QueryDatabaseLimited::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The limit goes to the helper and from there to the repository; it is
                            // not applied to the cached enumerable.
                            retVal_ =  _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Like _QueryDatabase, but passes maxRecords to the repository's limited overload.
            /// </summary>
            private IEnumerable<Role> _QueryDatabaseLimited(CallContext cntx, RoleSet set, QueryExpresion qexpr, int maxRecords){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // The cap is applied inside the repository query.
                    return repo.RepoQueryAll(cntx, tk, maxRecords);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached count of roles that match the constraints as well as the set and the query.
            /// </summary>
            public Int64 ConstraintQueryEntityCount(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr) {
                if(cntx.DirectDataAccess)
                    return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // No separator sits between the constraints key and the query key. The two parts
                // are simply concatenated.
                string keyname = "ConstraintQueryEntityCount::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (constraints.CacheKey) + (qexpr != null ? qexpr.CacheKey : "");
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // Read as object for the same reason as in QueryEntityCount, so a stored
                        // count of 0 still counts as a hit.
                        object retVal_ = cache[md5key];
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key]; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // A handled failure in the helper comes back as -1 and is stored like
                            // a real count.
                            retVal_ =  _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // The stored value is the boxed Int64 written above, so the cast matches.
                    return (Int64)retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            // As in QueryEntityCount, a handled error here yields 0, while the
                            // helper itself yields -1.
                            return 0;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Counts rows under the constraints and the sort token in one repository call.
            /// </summary>
            private Int64 _ConstraintQueryEntityCount(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // The constraints and the token go to the repository together; this class does
                    // not combine them itself.
                    return repo.RepoConstraintQueryCount(cntx, constraints, tk);                    
                }
                catch(Exception e) {
                    HandleException(e);
                    // -1 marks a failed count, as in _QueryEntityCount.
                    return -1;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }

            /// <summary>
            /// Cached wrapper that checks several constraint sets against the set and the query in
            /// one repository call and returns the repository's array of ConstraintsPtr.
            /// </summary>
            public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, RoleSet set, RoleSetConstraints[] cnstSets, QueryExpresion qexpr) {
                if(cntx.DirectDataAccess)
                    return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The key joins every constraint set's key in array order, so the same sets in a
                // different order are cached separately.
                string keyname = "ConstraintsFindMatches::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (_constraintSetsKey(cnstSets)) + (qexpr != null ? qexpr.CacheKey : "");
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // An array is cached and returned as one object, so callers share the same
                        // array instance.
                        ConstraintsPtr[] retVal_ = cache[md5key] as ConstraintsPtr[];
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as ConstraintsPtr[]; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // All constraint sets are passed on together, in the order the caller
                            // gave them.
                            retVal_ =  _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    // Null results from the helper are stored and returned like any other.
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }            
            }
            /// <summary>
            /// Produces each key followed by ", ", for example "k1, k2, ". An empty array gives
            /// empty text.
            /// </summary>
            private string _constraintSetsKey(RoleSetConstraints[] cnstSets) {
                // Builds the constraint part of ConstraintsFindMatches' key by plain
                // concatenation.
                string s = "";
                // A null array throws here. Because the key is built before the try in
                // ConstraintsFindMatches, that exception reaches the caller without passing
                // through HandleException.
                foreach(RoleSetConstraints cnst in cnstSets)
                    s += cnst.CacheKey + ", ";
                return s;
            }
            /// <summary>
            /// One repository call checks all constraint sets under the same sort token.
            /// </summary>
            private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, RoleSet set, RoleSetConstraints[] cnstSets, QueryExpresion qexpr){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // The result array comes straight from the repository.
                    return repo.RepoConstraintsFindMatches(cntx, cnstSets, tk);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
        
            /// <summary>
            /// Cached wrapper for all roles matching the constraints, the set and the query, with
            /// no record limit.
            /// </summary>
            public IEnumerable<Role> ConstraintQuery(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr) {
                if(cntx.DirectDataAccess)
                    return _ConstraintQuery(cntx, set, constraints, qexpr);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // As in ConstraintQueryEntityCount, the constraints key and the query key are
                // joined with no separator. A null constraints object throws here, before the try,
                // so HandleException is not called.
                string keyname = "ConstraintQuery::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (constraints.CacheKey) + (qexpr != null ? qexpr.CacheKey : "");
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // An entry stored by ConstraintQueryLimited is never read here, since its
                        // prefix differs.
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper receives the constraints unchanged.
                            retVal_ =  _ConstraintQuery(cntx, set, constraints, qexpr);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Passes the constraints and the sort token to the repository's unlimited constraint
            /// query.
            /// </summary>
            private IEnumerable<Role> _ConstraintQuery(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // Unlimited variant; ConstraintQueryLimited's helper adds maxRecords.
                    return repo.RepoConstraintQueryAll(cntx, constraints, tk);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }

            /// <summary>
            /// Same as ConstraintQuery, but the repository caps the result at maxRecords.
            /// </summary>
            public IEnumerable<Role> ConstraintQueryLimited(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr, int maxRecords) {
                if(cntx.DirectDataAccess)
                    return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The limit follows the query key, for example "_max:20", so each limit gets its
                // own entry.
                string keyname = "ConstraintQueryLimited::" + cntx.CacheKey("Role") + "_" + set.CacheKey + "_" + (constraints.CacheKey) + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The limit is passed through to the repository, not applied to the
                            // cached result.
                            retVal_ =  _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Like _ConstraintQuery, with maxRecords passed to the repository overload.
            /// </summary>
            private IEnumerable<Role> _ConstraintQueryLimited(CallContext cntx, RoleSet set, RoleSetConstraints constraints, QueryExpresion qexpr, int maxRecords){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    SortToken tk = repo.GetRepoQuery(qexpr, set);
                    // The cap is applied inside the repository query.
                    return repo.RepoConstraintQueryAll(cntx, constraints, tk, maxRecords);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
        #endregion
        #region materializer
            /// <summary>
            /// Cached lookup of the Application_ that this role points to, keyed by the role's own
            /// CacheKey.
            /// </summary>
            public Application_ MaterializeApplication_Ref(CallContext cntx, Role entity) {
                if(cntx.DirectDataAccess)
                    return _MaterializeApplication_Ref(cntx, entity);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Keyed by the role's CacheKey, so the entry changes with whatever that key is
                // built from, not with the application itself.
                string keyname = "MaterializeApplication_Ref::" + cntx.CacheKey("Role") + "_" + entity.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        Application_ retVal_ = cache[md5key] as Application_;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as Application_; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper asks the repository to load the upper application
                            // reference for this role.
                            retVal_ =  _MaterializeApplication_Ref(cntx, entity);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                // Only a found application is cached, so a role without one is
                                // looked up again on the next call.
                                if (retVal_ != null) cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the referenced application through the role repository, not through a separate
            /// application repository.
            /// </summary>
            private Application_ _MaterializeApplication_Ref(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The role is passed as given; which key the repository reads from it is
                    // decided there.
                    return repo.LoadUpperApplication_Ref(cntx,entity);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached lookup of the role above this one, keyed by the role's CacheKey.
            /// </summary>
            public Role MaterializeUpperRef(CallContext cntx, Role entity) {
                if(cntx.DirectDataAccess)
                    return _MaterializeUpperRef(cntx, entity);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Same key shape as MaterializeApplication_Ref under a different prefix, so the
                // two lookups never collide.
                string keyname = "MaterializeUpperRef::" + cntx.CacheKey("Role") + "_" + entity.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // A cached parent is returned without checking whether the role's ParentID
                        // changed since it was stored.
                        Role retVal_ = cache[md5key] as Role;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as Role; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper calls the repository's LoadUpperUpperRef with the role as
                            // given.
                            retVal_ =  _MaterializeUpperRef(cntx, entity);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                // A null result is not cached, so a missing parent is looked up
                                // again on the next call.
                                if (retVal_ != null) {
                                    CacheItem cit = new CacheItem(md5key);
                                    cit.Value = retVal_;
                                    CacheItemPolicy policy = new CacheItemPolicy();
                                    policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                    policy.Priority = CacheItemPriority.Default;
                                    cache.Add(cit, policy);
                                }
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the upper role reference through the role repository.
            /// </summary>
            private Role _MaterializeUpperRef(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // Delegates to the repository's LoadUpperUpperRef with the role as given.
                    return repo.LoadUpperUpperRef(cntx,entity);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Static, so continuation pages are shared by all instances and callers until someone
            /// fetches them. Every access here locks on the dictionary itself.
            /// </summary>
            static Dictionary<string, RoleSetConstraintsColl> __dicConstr = new Dictionary<string, RoleSetConstraintsColl>();
            /// <summary>
            /// Lists the distinct ApplicationID and ParentID pairs among the roles matching the set
            /// and the query, with how many roles share each pair, split into pages of at most max
            /// pairs. A call with nextId returns a page stored by an earlier call; a call without
            /// it runs the count and the query.
            /// </summary>
            public RoleSetConstraintsColl QuerySetConstraints(CallContext cntx, RoleSet set, QueryExpresion qexpr, int max, string nextId) {
                // Holds the page being filled; it is reassigned each time a page closes.
                RoleSetConstraintsColl cnstRslt = null;
                if (!String.IsNullOrEmpty(nextId)) {
                    // Each continuation page can be fetched only once, because it is removed on
                    // first read. An unknown or already used id yields null.
                    lock (__dicConstr) {
                        // TryGetValue and Remove run under the same lock, so two callers with the
                        // same id cannot both receive the page.
                        if (__dicConstr.TryGetValue(nextId, out cnstRslt)) {
                            __dicConstr.Remove(nextId);
                            return cnstRslt;
                        }
                        else
                            return null;
                    }
                }
                else {
                    // A set with no filter is rejected, so constraint enumeration never walks the
                    // whole table.
                    if (String.IsNullOrEmpty(set.SetFilter))
                        throw new Exception("Unlimited set is not handled.");
                    // The first collection, which is also the one returned; AllCounts is set only
                    // on it.
                    cnstRslt = new RoleSetConstraintsColl();
                    // This goes through the cached count path, so it can return a value cached up
                    // to RoleCacheTime seconds ago.
                    cnstRslt.AllCounts = this.QueryEntityCount(cntx, set, qexpr);
                    // retVal keeps the first collection while cnstRslt moves on to later pages
                    // below.
                    RoleSetConstraintsColl retVal = cnstRslt;
                    // A count of zero or less, including the 0 or -1 that follow a failed count,
                    // skips the listing, and the caller gets a collection with only AllCounts set.
                    if (cnstRslt.AllCounts > 0) {
                        // When the filtered count exceeds 5% of the whole set, only the counts are
                        // returned and no per-key constraints are built. For example, 30 of 1000
                        // gives 0.03, so the list is built; 60 of 1000 gives 0.06, so the method
                        // returns here. set.EntityCount is expected to hold the unfiltered total,
                        // as filled in by GetSetInfo.
                        if (((double) cnstRslt.AllCounts / set.EntityCount) > 0.05)
                            return cnstRslt;
                        // Reached only when the ratio is at most 0.05. If set.EntityCount is 0,
                        // the double division gives infinity, so the method has already returned
                        // above.
                        List<RoleSetConstraints> complCnstList = new List<RoleSetConstraints>();
                        // pageCnstList holds only the pairs of the page being filled, while
                        // complCnstList holds every distinct pair seen so far and serves for
                        // matching.
                        List<RoleSetConstraints> pageCnstList = new List<RoleSetConstraints>();
                        // The rows come from the cached query path, like the count above, so the
                        // two can come from cache entries stored at different times.
                        IEnumerable<Role> ents = this.QueryDatabase(cntx, set, qexpr);
                        string newId = null;
                        // A null result from QueryDatabase makes this loop throw, and with no try
                        // block in this method the exception reaches the caller.
                        foreach (Role ent in ents) {
                            // Only the application and parent keys make up a pair; other role
                            // fields do not affect grouping.
                            RoleSetConstraints cnst = new RoleSetConstraints() {
                                ApplicationIDWrap = new ForeignKeyData<String>(){KeyValue = ent.ApplicationID},
                                ParentIDWrap = new ForeignKeyData<Nullable<int>>(){KeyValue = ent.ParentID}
                            };
                            // The list never holds two equal constraints, since one is added only
                            // when no match exists. SingleOrDefault therefore finds either the one
                            // match or none.
                            RoleSetConstraints cnst_ = complCnstList.Where(d => d.IsTheSameAs(cnst)).SingleOrDefault();
                            // A null cnst_ means the pair is new: it starts at 1 and joins the
                            // current page. Otherwise the existing object has its count raised,
                            // even when it sits on a page that has already closed.
                            if (cnst_ == null) {
                                // The same object goes into both lists, so later increments show
                                // up on whichever page already holds it.
                                cnst.ItemCount = 1;
                                complCnstList.Add(cnst);
                                pageCnstList.Add(cnst);
                                // Once a page reaches max distinct constraints, the current
                                // collection is closed with a NextPageId. A fresh collection is
                                // registered under that id, and later matches fill it. The caller
                                // gets only the first collection (retVal); the rest are fetched by
                                // id. With max 2 and five distinct keys, the first page holds 2
                                // and points to page A, A holds 2 and points to B, and B holds the
                                // last 1.
                                if (pageCnstList.Count >= max) {
                                    // With max 0 or 1, each new pair closes a page at once, so
                                    // every page holds a single pair.
                                    newId = Guid.NewGuid().ToString();
                                    // The closing page gets the id of the next page before its
                                    // pairs are attached.
                                    cnstRslt.NextPageId = newId;
                                    cnstRslt.AvailableOnes = pageCnstList.ToArray();
                                    pageCnstList = new List<RoleSetConstraints>();
                                    // The new current collection has no AllCounts; only the first
                                    // collection carries the total.
                                    cnstRslt = new RoleSetConstraintsColl();
                                    lock (__dicConstr) {
                                        // Registered while still empty; the rest of the loop and
                                        // the final assignment after it fill this same object in
                                        // place.
                                        __dicConstr[newId] = cnstRslt;
                                    }
                                }
                            }
                            else
                                cnst_.ItemCount++;
                        }
                        // This fills whichever collection is current, so the last page gets the
                        // remaining constraints. It may be empty when the count was an exact
                        // multiple of max.
                        cnstRslt.AvailableOnes = pageCnstList.ToArray();
                    }
                    // The first collection carries AllCounts and, when more than one page was
                    // built, the id from which the next page can be fetched.
                    return retVal;
                }
            }
            /// <summary>
            /// Returns a set description for the roles whose ParentID is this role's ID. For
            /// example, a role with ID 7 gives the filter text "ParentID == 7".
            /// </summary>
            public RoleSet MaterializeRoles(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    // Only describes the child role set through a filter on ParentID; nothing is
                    // queried here. Callers use the returned set with the query methods to get the
                    // rows.
                    return new RoleSet() { NameSpace="dbo", Name = "Roles " + GarreLix.RDB.Data.AspNetMember.Resources.StringResources.Table, EntityName = "Role", SetFilter = "ParentID == " + entity.ID.ToString() };
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                }
            }
            /// <summary>
            /// Cached wrapper returning the child roles of this role as loaded rows, not as a set
            /// description like MaterializeRoles.
            /// </summary>
            public IEnumerable<Role> MaterializeAllRoles(CallContext cntx, Role entity) {
                if(cntx.DirectDataAccess)
                    return _MaterializeAllRoles(cntx, entity);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Keyed by the role's CacheKey, so children are cached separately for each parent.
                string keyname = "MaterializeAllRoles::" + cntx.CacheKey("Role") + "_" + entity.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<Role> retVal_ = cache[md5key] as IEnumerable<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper returns null on a handled failure, and that result is
                            // passed to the cache like any other.
                            retVal_ =  _MaterializeAllRoles(cntx, entity);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the child roles through the repository's lower-roles query.
            /// </summary>
            private IEnumerable<Role> _MaterializeAllRoles(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // Passing null for the last argument returns all child roles rather than a
                    // filtered subset.
                    return repo.RepoQueryAllLowerRoles(cntx,entity,null);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Returns a set description for the user-in-role rows of this role. For example, a
            /// role with ID 7 gives the filter text "RoleID == 7".
            /// </summary>
            public UsersInRoleSet MaterializeUsersInRoles(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    // The repository is created but not opened, since nothing is read here and the
                    // finally block has nothing to close.
                    repo = rFamily.CreateRoleRepo();
                    // Same idea as MaterializeRoles: this returns a set filtered on RoleID, and
                    // the rows are loaded by later queries.
                    return new UsersInRoleSet() { NameSpace="dbo", Name = "UsersInRoles " + GarreLix.RDB.Data.AspNetMember.Resources.StringResources.Table, EntityName = "UsersInRole", SetFilter = "RoleID == " + entity.ID.ToString() };
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                }
            }
            /// <summary>
            /// Cached wrapper returning the user-in-role rows under this role, loaded through the
            /// role repository.
            /// </summary>
            public IEnumerable<UsersInRole> MaterializeAllUsersInRoles(CallContext cntx, Role entity) {
                if(cntx.DirectDataAccess)
                    return _MaterializeAllUsersInRoles(cntx, entity);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Keyed by the role's CacheKey under its own prefix, separate from
                // MaterializeAllRoles.
                string keyname = "MaterializeAllUsersInRoles::" + cntx.CacheKey("Role") + "_" + entity.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<UsersInRole> retVal_ = cache[md5key] as IEnumerable<UsersInRole>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<UsersInRole>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // A null result from the helper is passed to the cache like any other.
                            retVal_ =  _MaterializeAllUsersInRoles(cntx, entity);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the user-in-role rows linked below this role.
            /// </summary>
            private IEnumerable<UsersInRole> _MaterializeAllUsersInRoles(CallContext cntx, Role entity) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The null argument asks for all linked rows, in the same way as in
                    // _MaterializeAllRoles.
                    return repo.RepoQueryAllLowerUsersInRoles(cntx,entity,null);
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
                }
            }
        #endregion
        #region navigator
            /// <summary>
            /// Cached lookup of one role by its integer ID.
            /// </summary>
            public Role LoadEntityByKey(CallContext cntx, int _ID) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityByKey(cntx, _ID);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Must match the eviction key built in AddOrUpdateEntities, which removes this
                // entry after an update.
                string keyname = "LoadEntityByKey::" + cntx.CacheKey("Role") + "_" + _ID;
                // For example, ID 57 gives key text ending in "_57", hashed like every other key.
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        Role retVal_ = cache[md5key] as Role;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as Role; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper returns null when the repository finds no role with this
                            // ID or when lookup failed.
                            retVal_ =  _LoadEntityByKey(cntx, _ID);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                // A missing role is not cached, so a role created afterwards is
                                // found on the next call.
                                if (retVal_ != null) {
                                    CacheItem cit = new CacheItem(md5key);
                                    cit.Value = retVal_;
                                    CacheItemPolicy policy = new CacheItemPolicy();
                                    policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                    policy.Priority = CacheItemPriority.Default;
                                    cache.Add(cit, policy);
                                }
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Looks up a single role by key. Unlike the set helpers, it closes the connection
            /// through the family in finally.
            /// </summary>
            private Role _LoadEntityByKey(CallContext cntx, int _ID){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The repository's result is returned as is, including null.
                    Role retVal = repo.RepoLookupByKey(cntx, _ID);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    // Runs even if the repository was never created, because it uses the family
                    // resolved at the start.
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper for a role loaded together with related sets, as selected by the
            /// exclusion and drill options.
            /// </summary>
            public Role LoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                // Builds a key part from the drill options so that different options are cached
                // separately. For example, null exclusions and null drill sets give
                // "::ALL::futher::NONE". Excluding two set types with no drill sets gives
                // "::A::B::futher::NONE", where A and B are those set type names.
                string opt = "";
                // A null array adds "::ALL", while an empty array adds nothing, so null and an
                // empty array are cached under different keys.
                if (excludedSets != null) {
                    foreach(EntitySetType oo in excludedSets)
                        opt += "::" + oo.ToString();
                }
                else
                    opt += "::ALL";
                opt += "::futher";
                // For one drill relation of set type X whose RelatedSets is null, this part
                // becomes "::futher::X>>ALL"; with related sets Y and Z, it becomes
                // "::futher::X>>::Y::Z".
                if (futherDrillSets != null) {
                    foreach (EntitySetRelation rr in futherDrillSets) {
                        opt += "::" + rr.SetType.ToString();
                        if (rr.RelatedSets != null) {
                            opt += ">>";
                            foreach (EntitySetType eo in rr.RelatedSets)
                                opt += "::" + eo.ToString();
                        }
                        else
                            opt += ">>ALL";                            
                    }
                }
                else
                    opt += "::NONE";
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // For example, ID 12 with both option arrays null gives key text ending in
                // "_12::ALL::futher::NONE".
                string keyname = "LoadEntityGraphRecurs::" + cntx.CacheKey("Role") + "_" + _ID + opt;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        Role retVal_ = cache[md5key] as Role;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as Role; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper receives the original arrays, not the key text built from
                            // them.
                            retVal_ =  _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                // A missing role is not cached, so it is looked up again on the
                                // next call.
                                if (retVal_ != null) {
                                    CacheItem cit = new CacheItem(md5key);
                                    cit.Value = retVal_;
                                    CacheItemPolicy policy = new CacheItemPolicy();
                                    policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                    policy.Priority = CacheItemPriority.Default;
                                    cache.Add(cit, policy);
                                }
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the role graph through the repository with the caller's options unchanged.
            /// </summary>
            private Role _LoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // Exclusions and drill sets are interpreted by the repository.
                    Role retVal = repo.RepoLoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    // Closes through the family, like _LoadEntityByKey.
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached lookup of the roles matching a name, an application and an optional parent,
            /// returned as a list.
            /// </summary>
            public List<Role> LoadEntityByNature(CallContext cntx, string _RoleName, string _ApplicationID, Nullable<int> _ParentID) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityByNature(cntx, _RoleName, _ApplicationID, _ParentID);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Must match the key evicted in AddOrUpdateEntities. A null _ParentID adds empty
                // text.
                string keyname = "LoadEntityByNature::" + cntx.CacheKey("Role") + "_" + _RoleName + "_" + _ApplicationID + "_" + _ParentID;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // A stored value that is not a List of Role reads as null and causes a
                        // fresh fetch.
                        List<Role> retVal_ = cache[md5key] as List<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as List<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper returns the repository's list, or null after a handled
                            // failure.
                            retVal_ =  _LoadEntityByNature(cntx, _RoleName, _ApplicationID, _ParentID);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                // Only non-null lists are cached. An empty list is cached like any
                                // other result.
                                if (retVal_ != null) {
                                    CacheItem cit = new CacheItem(md5key);
                                    cit.Value = retVal_;
                                    CacheItemPolicy policy = new CacheItemPolicy();
                                    policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                    policy.Priority = CacheItemPriority.Default;
                                    cache.Add(cit, policy);
                                }
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Looks up roles by the three natural fields through the repository.
            /// </summary>
            private List<Role> _LoadEntityByNature(CallContext cntx, string _RoleName, string _ApplicationID, Nullable<int> _ParentID){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The nullable parent is passed on as is, so a null parent is part of the
                    // lookup.
                    List<Role> retVal = repo.RepoLookupByNature(cntx, _RoleName, _ApplicationID, _ParentID);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            
            /// <summary>
            /// Cached wrapper for the root nodes of the role hierarchy.
            /// </summary>
            public IEnumerable<EntityAbs<Role>> LoadEntitySetRoots(CallContext cntx) {
                if(cntx.DirectDataAccess)
                    return _LoadEntitySetRoots(cntx);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // One entry per context cache key, since roots take no other input.
                string keyname = "LoadEntitySetRoots::" + cntx.CacheKey("Role");
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // Roots are cached as node wrappers, not as plain roles.
                        IEnumerable<EntityAbs<Role>> retVal_ = cache[md5key] as IEnumerable<EntityAbs<Role>>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<EntityAbs<Role>>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // A null result from the helper is passed to the cache like any other.
                            retVal_ =  _LoadEntitySetRoots(cntx);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            
            /// <summary>
            /// Loads the hierarchy roots through the repository.
            /// </summary>
            private IEnumerable<EntityAbs<Role>> _LoadEntitySetRoots(CallContext cntx){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The node list comes straight from the repository.
                    IEnumerable<EntityAbs<Role>> retVal = repo.RepoLoadRoots(cntx);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper for the parent node of a hierarchy node.
            /// </summary>
            public EntityAbs<Role> LoadEntityParent(CallContext cntx, EntityAbs<Role> node) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityParent(cntx, node);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Keyed by the role behind the node, so two nodes wrapping the same role share an
                // entry.
                string keyname = "LoadEntityParent::" + cntx.CacheKey("Role") + "_" + node.DataBehind.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // Hits and misses depend only on the role behind the node, not on the node
                        // object passed in.
                        EntityAbs<Role> retVal_ = cache[md5key] as EntityAbs<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as EntityAbs<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The whole node is passed to the helper, although only its DataBehind
                            // shapes the key.
                            retVal_ =  _LoadEntityParent(cntx, node);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                // A node without a parent yields null, which is not cached, so the
                                // lookup repeats on the next call.
                                if (retVal_ != null) cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            
            /// <summary>
            /// Loads the parent node through the repository.
            /// </summary>
            private EntityAbs<Role> _LoadEntityParent(CallContext cntx, EntityAbs<Role> node){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The repository decides what counts as the parent of the given node.
                    EntityAbs<Role> retVal = repo.RepoLoadParent(cntx, node);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper for the child nodes of a hierarchy node.
            /// </summary>
            public IEnumerable<EntityAbs<Role>> LoadEntityChildren(CallContext cntx, EntityAbs<Role> node) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityChildren(cntx, node);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Keyed by the role behind the node, like LoadEntityParent, under its own prefix.
                string keyname = "LoadEntityChildren::" + cntx.CacheKey("Role") + "_" + node.DataBehind.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        IEnumerable<EntityAbs<Role>> retVal_ = cache[md5key] as IEnumerable<EntityAbs<Role>>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as IEnumerable<EntityAbs<Role>>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // Unlike LoadEntityParent, this result is cached even when it is null.
                            retVal_ =  _LoadEntityChildren(cntx, node);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            
            /// <summary>
            /// Loads the child nodes through the repository.
            /// </summary>
            private IEnumerable<EntityAbs<Role>> _LoadEntityChildren(CallContext cntx, EntityAbs<Role> node){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The child list comes straight from the repository.
                    IEnumerable<EntityAbs<Role>> retVal = repo.RepoLoadChildren(cntx, node);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
/// <summary>
/// Cached wrapper for the whole hierarchy around one role, without depth limits.
/// </summary>
public EntityAbs<Role> LoadEntityFullHierarchyRecurs(CallContext cntx, Role entity){
                if(cntx.DirectDataAccess)
                    return _LoadEntityFullHierarchyRecurs(cntx, entity);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // The key has no level part and its own prefix, so this method and
                // LoadEntityHierarchyRecurs with -1 and -1 cache the same request under two
                // different entries.
                string keyname = "LoadEntityFullHierarchyRecurs::" + cntx.CacheKey("Role") + "_" + entity.CacheKey;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        EntityAbs<Role> retVal_ = cache[md5key] as EntityAbs<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as EntityAbs<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            retVal_ =  _LoadEntityFullHierarchyRecurs(cntx, entity);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                // Only a non-null hierarchy is cached.
                                if (retVal_ != null) cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Loads the full hierarchy by passing -1 for both depth limits.
            /// </summary>
            private EntityAbs<Role> _LoadEntityFullHierarchyRecurs(CallContext cntx, Role entity){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // -1 for both levels asks the repository for the full hierarchy.
                    // LoadEntityHierarchyRecurs passes explicit limits instead.
                    EntityAbs<Role> retVal = repo.RepoLoadHierarchyRecurs(cntx, entity, -1, -1);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper for the hierarchy around one role, limited to uplev levels above and
            /// lowlev levels below.
            /// </summary>
            public EntityAbs<Role> LoadEntityHierarchyRecurs(CallContext cntx, Role entity, int uplev, int lowlev){
                if(cntx.DirectDataAccess)
                    return _LoadEntityHierarchyRecurs(cntx, entity, uplev, lowlev);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // Both level limits are part of the key, so each depth combination is cached
                // separately.
                string keyname = "LoadEntityHierarchyRecurs::" + cntx.CacheKey("Role") + "_" + entity.CacheKey + "_" + uplev + "_" + lowlev;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        EntityAbs<Role> retVal_ = cache[md5key] as EntityAbs<Role>;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as EntityAbs<Role>; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The limits are passed to the helper unchanged, so the meaning of
                            // each value is decided by the repository.
                            retVal_ =  _LoadEntityHierarchyRecurs(cntx, entity, uplev, lowlev);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                CacheItem cit = new CacheItem(md5key);
                                cit.Value = retVal_;
                                CacheItemPolicy policy = new CacheItemPolicy();
                                policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                policy.Priority = CacheItemPriority.Default;
                                // Only a non-null hierarchy is cached.
                                if (retVal_ != null) cache.Add(cit, policy);
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            
            /// <summary>
            /// Loads the hierarchy with the caller's depth limits.
            /// </summary>
            private EntityAbs<Role> _LoadEntityHierarchyRecurs(CallContext cntx, Role entity, int uplev, int lowlev){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // Same repository call as the full-hierarchy helper, with explicit limits.
                    EntityAbs<Role> retVal = repo.RepoLoadHierarchyRecurs(cntx, entity, uplev, lowlev);
                    return retVal;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Cached wrapper for the description text of one role by ID.
            /// </summary>
            public string LoadEntityDescription(CallContext cntx, int _ID) {
                if(cntx.DirectDataAccess)
                    return _LoadEntityDescription(cntx, _ID);
                bool callerIsLocked = false;
                bool weAllocateLock = false;
                bool noExceptionHandling = true;
                // This key is not evicted by AddOrUpdateEntities or UpdateEntityDescription; the
                // entry ends only at its expiry.
                string keyname = "LoadEntityDescription::" + cntx.CacheKey("Role") + "_" + _ID;
                String md5key = Md5Key(keyname);
                try {
                    _lock.EnterReadLock();
                        callerIsLocked = true;
                        // A cached empty string is a hit, since only null counts as a miss.
                        string retVal_ = cache[md5key] as string;
                    _lock.ExitReadLock();
                    callerIsLocked = false;
                    if (retVal_ == null) {
                        _lock.EnterWriteLock();
                            weAllocateLock = true;
                            retVal_ = cache[md5key] as string; // double check inside the write lock region
                            if (retVal_ == null) {
                                noExceptionHandling = false;
                            // The helper turns a missing description into null.
                            retVal_ =  _LoadEntityDescription(cntx, _ID);
                                noExceptionHandling = true;
                                int cacheTime = 10;
                                if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RoleCacheTime"]))
                                    cacheTime = int.Parse(ConfigurationManager.AppSettings["RoleCacheTime"]);
                                // A role without a description yields null, which is not cached,
                                // so a description added later is picked up on the next call.
                                if (retVal_ != null) {
                                    CacheItem cit = new CacheItem(md5key);
                                    cit.Value = retVal_;
                                    CacheItemPolicy policy = new CacheItemPolicy();
                                    policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                                    policy.Priority = CacheItemPriority.Default;
                                    cache.Add(cit, policy);
                                }
                            }
                        _lock.ExitWriteLock();
                        weAllocateLock = false;
                    }
                    return retVal_;
                }
                catch(Exception e) {
                        if (noExceptionHandling) {
                            HandleException(e);
                            return null;
                        }
                        else
                            throw;
                    }
                    finally 
                    {                    
                        if(callerIsLocked)
                            _lock.ExitReadLock();
                        else if(weAllocateLock)
                            _lock.ExitWriteLock();
                    }
            }
            /// <summary>
            /// Reads the description together with a flag that tells whether one exists.
            /// </summary>
            private string _LoadEntityDescription(CallContext cntx, int _ID){
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // The repository returns a pair: the text and a flag for whether a description
                    // exists.
                    Tuple<string, bool> t_ = repo.RepoLoadEntityDescription(cntx, _ID);
                    // Item2 tells whether a description exists. Without it, Item1 is not returned.
                    return t_.Item2 ? t_.Item1 : null;
                }
                catch(Exception e) {
                    HandleException(e);
                    return null;
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
            /// <summary>
            /// Writes the description of one role inside its own transaction. It returns nothing,
            /// so a failure shows only through HandleException.
            /// </summary>
            public void UpdateEntityDescription(CallContext cntx, int _ID, string data) {
                AspNetMemberRepoBase rFamily = null;
                RoleRepoBase repo = null;
                try {
                    rFamily = datastore;
                    cntx.CurrentDBContext = rFamily;
                    RepoLoader.SetupRepoDatabase(cntx, rFamily);
                    repo = rFamily.CreateRoleRepo();
                    repo.RDBContext.OpenRepoConnection(cntx);
                    // This write is always transactional and is rolled back when it throws. No
                    // cached description is evicted, so LoadEntityDescription can return the old
                    // text for up to RoleCacheTime seconds.
                    repo.RDBContext.BeginRepoTransaction(cntx);
                    // The new text replaces the stored description for this ID.
                    repo.RepoUpdateEntityDescription(cntx, _ID, data);
                    // Committed right after the single update.
                    repo.RDBContext.CommitRepoAction(cntx);
                }
                catch(Exception e) {
                    // The rollback depends on the repository having been created, as in
                    // DeleteEntities.
                    if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                    HandleException(e);
                }
                finally {
                    rFamily.CloseRepoConnection(cntx);
                }
            }
        #endregion
        #region filter and tk options service
        /// <summary>
        /// Returns the sort options that may follow the given sorters. It uses static RoleRepoBase
        /// data and opens no connection.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters){
            try {
                // The language is set before the options are built, so the labels follow the
                // caller's accepted languages.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                // Static call; no repository family or context binding is needed.
                return RoleRepoBase.NextSorters(sorters);
            }
            catch(Exception e) {
                HandleException(e);
                return null;
            }
        }
        /// <summary>
        /// Returns the filter options that may follow the given query and token text, using static
        /// RoleRepoBase data with no connection.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr){
            try {
                // The language is set first, so the labels of the filter options are localized for
                // the caller.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                // Static call taking the query and the token text as given.
                return RoleRepoBase.NextFilters(qexpr, tkstr);
            }
            catch(Exception e) {
                this.HandleException(e);
                return null;
            }
        }
        #endregion
    }
}
