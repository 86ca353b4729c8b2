using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GarreLix.RDB.Data.AspNetMember;
using System.Runtime.Caching;
using System.Threading;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Abstract base whose subclasses supply HandleException. The loaders and most write paths pass
    /// the exceptions they catch to it and then return a neutral value. Deriving from
    /// MarshalByRefObject lets an instance be reached by reference across application domain
    /// boundaries.
    /// </summary>
    public abstract class UserProfileServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// One UpdateManager per CallerID. It is read, added to and removed from only while the
        /// write side of _lock is held, in EnqueueNewOrUpdateEntities and RemoveUpdateManager. So a
        /// manager cannot be dropped between one thread finding it and that thread enqueuing into
        /// it.
        /// </summary>
        static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();

        #region shared cache among all the threads (says all proxies used at clients side) in the service
        /// <summary>
        /// Result cache shared by all instances. Each cached method stores its result here under an
        /// Md5Key hash, with an absolute expiry. Entries are only added or removed in this class
        /// and never replaced in place, so a changed value is seen only after expiry or eviction.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-UserProfile", null);
        /// <summary>
        /// Guards both the cache and UpdateManagerTable. Readers take the read side for a lookup
        /// and move to the write side on a miss. ReaderWriterLockSlim cannot upgrade in place, so
        /// the read lock is released first and the key is checked again under the write lock.
        /// </summary>
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Per-caller write queue. EnqueueUpdates merges incoming entities into the pending list
        /// and makes sure a background task is running. That task drains the list in batches
        /// through svc.AddOrUpdateEntities and unregisters the manager from UpdateManagerTable once
        /// the list is found empty after a flush.
        /// </summary>
        internal class UpdateManager
        {
            CallContext v;
            /// <summary>
            /// Context used for every batch this manager writes. EnqueueNewOrUpdateEntities sets it
            /// only when it creates the manager, so later enqueues from the same CallerID are
            /// written with the first caller's context.
            /// </summary>
            public CallContext CContext
            {
                get { return v; }
                set { v = value; }
            }
            /// <summary>
            /// Guards the pending list. EnqueueUpdates keeps it for its whole run, including the
            /// wait on evt. The worker takes it only briefly, to copy and clear the list and to
            /// test whether it is empty.
            /// </summary>
            object SyncRoot = new object();
            UserProfileServiceImpl svc = null;
            /// <summary>
            /// Start handshake between EnqueueUpdates and the worker. It is reset before each
            /// enqueue and then set in one of two ways: by a newly started worker as its first
            /// action, or directly by TryActivateUpdateThread when a worker is already running.
            /// </summary>
            ManualResetEventSlim evt = new ManualResetEventSlim(false);

            public UpdateManager(UserProfileServiceImpl svc)
            {
                this.svc = svc;
            }

            List<UserProfile> _updates = null;
            /// <summary>
            /// Created on first access, so the list exists from the first Count, Add or ToArray
            /// onward. Every access to it in this class happens under SyncRoot.
            /// </summary>
            private List<UserProfile> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<UserProfile>();
                    return _updates;
                }
            }
            /// <summary>
            /// Read by RemoveUpdateManager to decide whether the manager can be dropped. Taking
            /// SyncRoot means the answer cannot be read halfway through a merge or a drain.
            /// </summary>
            public bool IsQueueEmpty
            {
                get
                {
                    lock (SyncRoot)
                    {
                        return updates.Count == 0;
                    }
                }
            }

            /// it changed some entities in queue by merging former changes, and added new items into queue  
            public void EnqueueUpdates(UserProfile[] entities)
            {
                // The merge, the task start and the wait all run inside SyncRoot. So two enqueues
                // on the same manager are applied one after the other, and the worker cannot drain
                // the list in the middle of a merge.
                lock (SyncRoot)
                {
                    // A null or empty array returns at once. It does not touch the queue, reset
                    // evt or start a worker.
                    if (entities == null || entities.Length == 0)
                        return;
                    // Reset before the worker is started or signalled, so the Wait below cannot
                    // pass on a signal left over from an earlier enqueue.
                    evt.Reset();
                    // Working copy of the incoming entities. Matched ones are removed from it so
                    // that only unmatched ones are appended afterwards, and the caller's array
                    // itself is not shortened or reordered.
                    List<UserProfile> queueEntities = new List<UserProfile>(entities);
                    // Each pending item is compared with the incoming ones that are still
                    // unmatched. On the first match, UserProfile.MergeChanges gets the pending
                    // item and the incoming one, and the incoming object takes over the pending
                    // slot and leaves the copy. Example: pending [A1, B1] and incoming [A2, C],
                    // where A1 and A2 are the same entity. A2 replaces A1 in slot 0, B1 finds no
                    // match, and C is appended, giving [A2, B1, C].
                    for (int n = 0; n < updates.Count; n++)
                    {
                        // The bound is read again on every pass of the outer loop because a match
                        // in an earlier pass shrank the list. Within one pass, the break right
                        // after RemoveAt keeps k from running past the shortened end.
                        int m = queueEntities.Count;
                        for (int k = 0; k < m; k++)
                        {
                            if (updates[n].IsEntityTheSame(queueEntities[k]))
                            {
                                UserProfile.MergeChanges(updates[n], queueEntities[k]);
                                updates[n] = queueEntities[k];
                                // Removing the matched entity means it is neither matched a second
                                // time by a later pending item nor appended as a new entry.
                                queueEntities.RemoveAt(k);
                                break;
                            }
                        }
                    }
                    // Whatever matched no pending item becomes a new queue entry, in the order of
                    // the incoming array.
                    foreach (UserProfile e in queueEntities)
                        updates.Add(e);

                    // Comes after the merge, so any worker that drains the list afterwards already
                    // sees the new items.
                    TryActivateUpdateThread();
                    // Blocks while still holding SyncRoot. The worker sets evt before it ever asks
                    // for SyncRoot, so this wait can end while the lock is held. The wait has no
                    // timeout.
                    evt.Wait();
                }
            }

            /// <summary>
            /// Set by the worker when it starts and cleared when its loop exits.
            /// TryActivateUpdateThread uses it to decide whether a worker is active.
            /// </summary>
            bool IsUpdateThreadRunning = false;
            /// <summary>
            /// Last task started by this manager. Its Status is the second test
            /// TryActivateUpdateThread uses before starting another one.
            /// </summary>
            Task _updateTask = null;
            private void TryActivateUpdateThread()
            {
                // A new task is started when no worker has flagged itself as running, or when the
                // last task exists but is not in the Running state, for example once it has
                // completed. Otherwise the current worker is taken as alive, and evt is set here
                // so EnqueueUpdates can return.
                if (!IsUpdateThreadRunning
                    || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }

            /// <summary>
            /// Worker loop: pause, drain, write, pause again, then either exit after unregistering
            /// the manager or go round again. With nothing more enqueued, one pass takes about ten
            /// seconds: the flush comes roughly five seconds after the pass starts, and the exit
            /// check comes five seconds after that.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Releases the EnqueueUpdates call that started this worker. That call is still
                // blocked while holding SyncRoot, and the lock below cannot be taken until it lets
                // go.
                evt.Set();
                bool isEqueueEmpty;
                while (true)
                {
                    // Lets entities enqueued during the next five seconds join the same batch.
                    Thread.Sleep(5000);
                    UserProfile[] batch;
                    lock (SyncRoot)
                    {
                        // The queue is taken and cleared here and written outside SyncRoot.
                        // Items from a failed batch are dropped and not retried.
                        batch = updates.ToArray();
                        updates.Clear();
                    }
                    try
                    {
                        // Writes the batch with the context captured at creation and a fresh
                        // UserProfileSet, which AddOrUpdateEntities does not read. An empty batch
                        // is passed through too: it opens and closes a connection and loops over
                        // nothing. AddOrUpdateEntities reports its own failures to
                        // HandleException. The empty catch here also swallows the exception it
                        // throws when DisableAddOrUpdateOp is on.
                        svc.AddOrUpdateEntities(CContext, new UserProfileSet(), batch);
                    }
                    catch (Exception)
                    {
                    }
                    // A second pause after the write lets items that arrived during or after it
                    // build up before emptiness is tested.
                    Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        // Only a snapshot: an enqueue can still arrive once SyncRoot is released.
                        // That is why the decision is confirmed through RemoveUpdateManager under
                        // _lock.
                        isEqueueEmpty = updates.Count == 0;
                    }
                    if (isEqueueEmpty)
                        isEqueueEmpty = svc.RemoveUpdateManager(CContext.CallerID);
                    if (isEqueueEmpty)
                    {
                        // The worker exits only after its manager has left UpdateManagerTable. The
                        // next enqueue for this CallerID therefore creates a new manager, with the
                        // context of that call.
                        break;
                    }
                }
                // Lets TryActivateUpdateThread see that no worker is active. By this point the
                // manager has already been removed from the table.
                IsUpdateThreadRunning = false;
            }
        }
        #endregion // shared cache among all the threads (says all proxies used at clients side) in the service

        /// <summary>
        /// Removes the manager for ManagerId only if its queue is empty. The check and the removal
        /// happen under the write lock, so no EnqueueNewOrUpdateEntities call can add to the queue
        /// in between. Returns true when the manager was removed or none was registered under that
        /// id, and false when items are still queued.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool b = true;
            _lock.EnterWriteLock();
            UpdateManager mgr = null;
            // A CallerID with no entry leaves b at true, so a worker whose manager is already gone
            // still exits its loop.
            if (UpdateManagerTable.TryGetValue(ManagerId, out mgr))
            {
                b = mgr.IsQueueEmpty;
                if(b)
                    UpdateManagerTable.Remove(ManagerId);
            }
            _lock.ExitWriteLock();
            return b;
        }

        /// <summary>
        /// Receives the exceptions the service methods catch. Those methods then return null, -1, 0
        /// or cntx.OpResults. An implementation that rethrows turns those neutral returns into
        /// exceptions for the caller.
        /// </summary>
        internal abstract void HandleException(Exception e);
        
        // client can install repo here optionally
        AspNetMemberRepoBase _InstanceRepoFamily;
        /// <summary>
        /// Optional per-instance repository family. When it is left null, datastore falls back to
        /// the shared AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get
            {
                return _InstanceRepoFamily;
            }
            set
            {
                _InstanceRepoFamily = value;
            }
        }
        
        /// <summary>
        /// Resolved again on each call by every loader and writer in this class. The shared family
        /// is read while holding this instance's monitor. An installed InstanceRepoFamily is
        /// returned without locking.
        /// </summary>
        internal AspNetMemberRepoBase datastore
        {
            get 
            {
                if (InstanceRepoFamily == null)
                {
                    lock (this)
                    {
                        return AspNetMemberServiceImpl.RepoFamily;
                    }
                }
                else
                    return InstanceRepoFamily;
            }
        }
        
        #region cache access methods

        /// <summary>
        /// Turns an arbitrary key text into a fixed-length cache name. The UTF-8 bytes are hashed
        /// with MD5, and each of the 16 digest bytes is written as two lowercase hex digits. Every
        /// key therefore becomes a 32-character string; a byte value of 10, for example,
        /// contributes "0a".
        /// </summary>
        private static string Md5Key(string s)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);
            string sb = "";
            for (int i = 0; i < hash.Length; i++)
            {
                sb += hash[i].ToString("x2");
            }
            return sb;
        }
        
        /// returns UserProfileSet information as
        /// total group of UserProfileSet
        /// total item count of UserProfileSet
        /// available indexed public property/field names to sort
        public UserProfileSet GetSetInfo(CallContext cntx, string filter)
        {
            // With DirectDataAccess the cache is neither read nor filled: the loader runs and its
            // result is returned as is.
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The key combines the method name, the context's cache key for UserProfile and
                // the filter text. Callers whose contexts give different cache keys therefore
                // never share an entry. The key is built before the try block, so an exception
                // while building it goes straight to the caller.
                string key = Md5Key("GetSetInfo::" + cntx.CacheKey("UserProfile") + "_" + filter);
                try
                {
                    // Fast path: a hit under the shared read lock returns without blocking other
                    // readers.
                    _lock.EnterReadLock();
                    readlocked = true;
                    UserProfileSet r = cache[key] as UserProfileSet;
                    // Released before the write lock is requested. A ReaderWriterLockSlim with
                    // default settings throws if a thread holding the read side asks for the write
                    // side.
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        // Checked again because another thread may have loaded and stored the same
                        // key between the read lock being released and the write lock being taken.
                        // Without this second look both threads would query the store.
                        r = cache[key] as UserProfileSet;
                        if (r == null)
                        {
                            // lockKeep is false only while the loader runs. An exception leaving
                            // the loader is rethrown unchanged, and the finally block releases the
                            // write lock. Any other exception in this try, such as a non-numeric
                            // UserProfileCacheTime setting, goes to HandleException and null is
                            // returned.
                            lockKeep = false;
                            // The write lock stays held for the whole load. Every other cached
                            // lookup in the service waits until this query finishes, but
                            // concurrent misses on one key reach the store only once.
                            r = _GetSetInfo(cntx, filter);
                            lockKeep = true;
                            // Lifetime in seconds: 10 by default, or the integer in the
                            // UserProfileCacheTime app setting when that setting is present and
                            // non-empty. A setting of "30" keeps the entry for 30 seconds.
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            // Expiry is absolute and measured from insertion. An entry that is
                            // read constantly still disappears after cacheSpan seconds, and the
                            // next call reloads it.
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    // On a hit, the read path returns here with no lock held.
                    return r;
                }
                catch (Exception e)
                {
                    // A handled failure here returns null, the same value a loader returns after
                    // its own handled failure, so callers cannot tell the two apart.
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    // At most one flag is true here: each is set right after its lock is entered
                    // and cleared right after it is left. So a failure at any point releases
                    // exactly the lock still held, and a normal return finds both flags false.
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        #endregion // cache access methods

        /// returns UserProfileSet information as
        /// total group of UserProfileSet
        /// total item count of UserProfileSet
        /// available indexed public property/field names to sort
        private UserProfileSet _GetSetInfo(CallContext cntx, string filter)
        {
            // Builds the set description from the repository. The first sort option acts as the
            // default sorter, the optional filter is parsed against it, the matching items are
            // counted, and every sort option is copied into Sorters as a QToken.
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                // Each loader first points the context at the resolved family and runs
                // RepoLoader.SetupRepoDatabase before creating the repository, so the calls that
                // follow act against that family.
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();
                // Unlike most other loaders, this one opens the connection through the family
                // rather than through rp.RDBContext, and closes it the same way.
                rFamily.OpenRepoConnection(cntx, null);

                var aset = new UserProfileSet();
                aset.Sorters = new List<QToken>();
                
                var sortOptions = UserProfileRepoBase.GetSortOptions(false);
                // With no sort options there is no default sorter. The filter is then ignored,
                // SetFilter stays unset, EntityCount keeps its initial value and Sorters stays an
                // empty list.
                SortToken defaultSorter = sortOptions.Count > 0 ? sortOptions[0] : null;
                if (defaultSorter != null)
                {
                    if (filter != null)
                    {
                        IExpressionNode qexpr = new UserProfileFilter();
                        // ParseBlock receives a fresh UserProfileFilter as the root and must hand
                        // back that same node. Any other result counts as a malformed filter and
                        // throws; the catch below turns that into a HandleException call and a
                        // null result.
                        IExpressionNode filterNode = defaultSorter.Provider.ParseBlock(qexpr, filter);
                        if (filterNode != qexpr)
                            throw new Exception("filter expression error");

                        (defaultSorter.Provider as UserProfileRepoBase.QueryProvider).InitQuery(qexpr);
                        // SetFilter is recorded only after the parse succeeded and the provider
                        // was initialized with the parsed expression.
                        aset.SetFilter = filter;
                    }
                    // The count is taken through the same default sorter whose provider was just
                    // initialized with the expression.
                    aset.EntityCount = rp.RepoQueryItemCount(cntx, defaultSorter);
                }
                
                // Each option is copied in order with its Name, DisplayLabel and IsEntityAccess.
                // The first of them is the default sorter used above.
                foreach (SortToken s in sortOptions)
                {
                    QToken tk = new QToken();
                    tk.TkName = s.Name; // use Name instead of Category
                    tk.DisplayAs = s.DisplayLabel;
                    tk.IsEntityAccess = s.IsEntityAccess;
                    aset.Sorters.Add(tk);
                }
                
                return aset;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Runs even after a handled failure. If datastore itself throws, rFamily is still
                // null here.
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached answer for DisableAddOrUpdateOp. It is null until the property is first read;
        /// after that this instance does not consult the app setting again.
        /// </summary>
        bool? _disableAddOrUpdateOp = null;
        /// <summary>
        /// Queues entities for a later background write instead of writing now. The call returns
        /// once the caller's worker is running or has been signalled, not when the data is stored.
        /// The set argument is not passed on, and the results or conflicts of the eventual write
        /// are not reported back to this caller.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, UserProfileSet set, UserProfile[] entities)
        {
            // Reads the DisableAddOrUpdateOp setting on every call rather than through the cached
            // property. Only the exact, case-sensitive text "true" disables the operation, and the
            // check runs before any lock is taken.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");

            // The write lock is held across both the table lookup and EnqueueUpdates, including
            // its wait for the worker, so RemoveUpdateManager cannot drop this manager while
            // entities are being added to it. The finally block releases the lock even if the
            // enqueue throws.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager mgr = null;
                // The first call for a CallerID creates the manager and fixes its context. Later
                // calls reuse it and leave CContext as it was.
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mgr))
                {
                    mgr = new UpdateManager(this);
                    mgr.CContext = cntx;
                    UpdateManagerTable.Add(cntx.CallerID, mgr);
                }
                mgr.EnqueueUpdates(entities);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only the exact text "true" turns the operation off; a value that is absent, empty or
        /// anything else leaves it on.
        /// </summary>
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                                            && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        /// <summary>
        /// Writes each entity through RepoAddOrUpdate on one connection, optionally inside a
        /// transaction, and sorts the per-item results into changed and conflicting ones. The
        /// UpdateManager worker also calls it, with its saved context. On failure a rollback is
        /// attempted if a repository exists and a transaction was requested; then HandleException
        /// is called and null is returned instead of partial results.
        /// </summary>
        public ChangeOpResults<UserProfileUpdateResult> AddOrUpdateEntities(CallContext cntx, UserProfileSet set, UserProfile[] entities)
        {
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore; 
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                // A transaction is opened only when the context asks for one through
                // UpdateTransaction. Without it, no rollback is attempted for items written before
                // a failure.
                rp.RDBContext.OpenRepoConnection(cntx, null);
                if (cntx.UpdateTransaction)
                    rp.RDBContext.BeginRepoTransaction(cntx);
                
                List<UserProfileUpdateResult> done = new List<UserProfileUpdateResult>();
                List<UserProfileUpdateResult> conflicts = new List<UserProfileUpdateResult>();
                // A null entities array makes the foreach throw, which ends in HandleException and
                // a null result.
                foreach (UserProfile aobj in entities)
                {
                    var ds = rp.RepoAddOrUpdate(cntx, aobj);
                    // A result that carries a ConflictItem goes to ConflictEntities and leaves the
                    // cache untouched. Every other result counts as changed, even when its Updated
                    // bit is not set.
                    if (ds.ConflictItem != null)
                        conflicts.Add(ds);
                    else
                    {
                        done.Add(ds);
                        // When the Updated bit of OpStatus is set, the key-based and the
                        // PropName/UserID-based cache entries for the item are evicted. Other
                        // cached queries that contain it stay until they expire.
                        if ((ds.OpStatus & OpStatus.Updated) != 0)
                        {
                            _lock.EnterWriteLock();
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserProfile") + "_" + ds.UpdatedItem.ID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserProfile") + "_" + ds.UpdatedItem.PropName + "_" + ds.UpdatedItem.UserID));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                // Committed only after every item has been attempted, so with UpdateTransaction
                // one throwing item rolls back the whole batch. Items that came back with a
                // conflict do not throw and do not by themselves prevent the commit.
                if(cntx.UpdateTransaction)
                    rp.RDBContext.CommitRepoAction(cntx);
                var rlt = new ChangeOpResults<UserProfileUpdateResult>();
                // OpMsgs carries the context's OpResults as they stand after the loop.
                rlt.OpMsgs = cntx.OpResults;
                rlt.ChangedEntities = done.ToArray();
                rlt.ConflictEntities = conflicts.ToArray();
                return rlt;
            }
            catch (Exception e)
            {
                if (cntx.UpdateTransaction && rp != null)
                    if (rp != null) rp.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                // The family is used to close the connection even though it was opened through
                // rp.RDBContext.
                rFamily.CloseRepoConnection(cntx);
            }
        }

        bool? _disableDeleteOp = null;
        /// <summary>
        /// Read once per instance from the DisableDeleteOp app setting. Only the exact text "true"
        /// blocks DeleteEntities.
        /// </summary>
        private bool DisableDeleteOp
        {
            get
            {
                if (!_disableDeleteOp.HasValue)
                {
                    _disableDeleteOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableDeleteOp"])
                                       && ConfigurationManager.AppSettings["DisableDeleteOp"] == "true";
                }
                return _disableDeleteOp.Value;
            }
        }
        /// <summary>
        /// Removes each entity inside one transaction, which is always opened regardless of
        /// UpdateTransaction. cntx.OpResults is returned both after a commit and after a rollback,
        /// so callers must inspect those results to tell success from failure. No cache entries are
        /// evicted, so cached lookups of a removed item keep returning it until they expire.
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, UserProfileSet set, UserProfile[] entities)
        {
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");
            
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();
                rp.RDBContext.OpenRepoConnection(cntx, null);
                rp.RDBContext.BeginRepoTransaction(cntx);
                
                // A failure on any item stops the loop, and the catch rolls back the removals made
                // so far.
                foreach (UserProfile aobj in entities)
                {
                    rp.RepoRemove(cntx, aobj);
                }

                rp.RDBContext.CommitRepoAction(cntx);
                return cntx.OpResults;
            }
            catch (Exception e)
            {
                if (rp != null) rp.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return cntx.OpResults;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        #region set navigation methods
        /// <summary>
        /// Cached wrapper around _NextPageBlock, using the same read, recheck and load pattern as
        /// GetSetInfo.
        /// </summary>
        public UserProfilePageBlock NextPageBlock(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, UserProfile prevlast)
        {
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The key holds the set's cache key, then the expression's cache key (an empty
                // segment when qexpr is null), then the previous page's last item or the literal
                // "null" when paging starts. The key is built before the try block, so a null set
                // throws straight to the caller. The other wrappers below that build keys from
                // set, constraints or entity behave the same way.
                string key = Md5Key("NextPageBlock::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_"
                                + (prevlast == null ? "null" : prevlast.CacheKey));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    UserProfilePageBlock r = cache[key] as UserProfilePageBlock;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as UserProfilePageBlock;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _NextPageBlock(cntx, set, qexpr, prevlast);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Builds the repository query from qexpr and the set, then asks RepoGetPageBlocks for page
        /// blocks, passing the set's PageSize_ and PageBlockSize together with prevlast.
        /// </summary>
        private UserProfilePageBlock _NextPageBlock(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, UserProfile prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                // Each query loader builds its statement this way from the expression and the set
                // before making its repository call.
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoGetPageBlocks(cntx, set.PageSize_, st, prevlast, set.PageBlockSize);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closed through rp, and skipped when the failure happened before the repo
                // was created.
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cached wrapper around _GetPageItems. Its key has the same shape as NextPageBlock's, with
        /// its own method prefix, so blocks and items never collide.
        /// </summary>
        public IEnumerable<UserProfile> GetPageItems(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, UserProfile prevlast)
        {
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("GetPageItems::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_"
                                + (prevlast == null ? "null" : prevlast.CacheKey));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    // Held as object so that one variable serves both cache lookups and the loader
                    // result. The final as-cast turns anything that is not an
                    // IEnumerable<UserProfile> into null.
                    object r = cache[key] as IEnumerable<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r  = cache[key] as IEnumerable<UserProfile>;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _GetPageItems(cntx, set, qexpr, prevlast);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r as IEnumerable<UserProfile>;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Same flow as _NextPageBlock, but it returns the items of one page through
        /// RepoGetPageItems, using the set's PageSize_ and prevlast.
        /// </summary>
        private IEnumerable<UserProfile> _GetPageItems(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, UserProfile prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoGetPageItems(cntx, set.PageSize_, st, prevlast);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }

        #region DBQuery methods
        /// <summary>
        /// Cached count of the items that qexpr selects within the set. The cached value is a boxed
        /// long, so the lookups use the raw object, and null means a miss rather than a failed
        /// cast.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, UserProfileSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("QueryEntityCount::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    object r = cache[key];
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key];
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _QueryEntityCount(cntx, set, qexpr);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    // Unboxes the cached or freshly loaded value. The loader returns long, so both
                    // paths hold a boxed long here.
                    return (long)r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        // A failure in this wrapper returns 0, while a failure inside the loader
                        // comes back as -1. QuerySetConstraints treats both the same way, as it
                        // stops on any count of zero or less.
                        return 0;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Counts through RepoQueryItemCount on the statement built from qexpr and the set, and
        /// returns -1 after a handled failure.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, UserProfileSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);

                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoQueryItemCount(cntx, st);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cached full result of qexpr over the set. The cache hands the same stored object to
        /// every caller until it expires, so those callers share one instance.
        /// </summary>
        public IEnumerable<UserProfile> QueryDatabase(CallContext cntx, UserProfileSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // Without a maximum in the key, the result of this method never shares an entry
                // with QueryDatabaseLimited, whose prefix also differs.
                string key = Md5Key("QueryDatabase::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" 
                            + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    IEnumerable<UserProfile> r = cache[key] as IEnumerable<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as IEnumerable<UserProfile>;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _QueryDatabase(cntx, set, qexpr);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns everything RepoQueryAll yields for the built statement, or null after a handled
        /// failure.
        /// </summary>
        private IEnumerable<UserProfile> _QueryDatabase(CallContext cntx, UserProfileSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoQueryAll(cntx, st);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Like QueryDatabase, but capped at maxRecords.
        /// </summary>
        public IEnumerable<UserProfile> QueryDatabaseLimited(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The cap is appended as "_max:" followed by the number, so the same query with 50
                // and with 100 records is cached twice.
                string key = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_"
                                + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    IEnumerable<UserProfile> r = cache[key] as IEnumerable<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as IEnumerable<UserProfile>;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Same as _QueryDatabase, except that maxRecords is passed on to RepoQueryAll.
        /// </summary>
        private IEnumerable<UserProfile> _QueryDatabaseLimited(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoQueryAll(cntx, st, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cached count of the items that satisfy the given constraints within the query.
        /// </summary>
        public long ConstraintQueryEntityCount(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The constraints' cache key and the expression's cache key are joined with no
                // separator between them.
                string key = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" 
                                + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    object r = cache[key];
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key];
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return (long)r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return 0;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Counts through RepoConstraintQueryCount and returns -1 after a handled failure, the same
        /// convention as _QueryEntityCount.
        /// </summary>
        private long _ConstraintQueryEntityCount(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoConstraintQueryCount(cntx, constraints, st);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached lookup of matches for several constraint sets at once.
        /// </summary>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, UserProfileSet set, UserProfileSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The key lists every set's cache key in array order, so the same sets in a
                // different order are cached separately.
                string key = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_"
                            + _constraintSetsKey(cnstSets) + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    ConstraintsPtr[] r = cache[key] as ConstraintsPtr[];
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as ConstraintsPtr[];
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Appends each constraint set's cache key followed by ", ". Two sets with keys k1 and k2
        /// give "k1, k2, ", and an empty array adds nothing.
        /// </summary>
        private string _constraintSetsKey(UserProfileSetConstraints[] cnstSets)
        {
            string r = "";
            foreach (UserProfileSetConstraints c in cnstSets)
                r += c.CacheKey + ", ";
            return r;
        }

        /// <summary>
        /// Passes all constraint sets and the built statement to RepoConstraintsFindMatches in one
        /// call, and returns null after a handled failure.
        /// </summary>
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, UserProfileSet set, UserProfileSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoConstraintsFindMatches(cntx, cnstSets, st);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cached list of the items that satisfy one constraint set within the query.
        /// </summary>
        public IEnumerable<UserProfile> ConstraintQuery(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQuery(cntx, set, constraints, qexpr);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The key shape matches ConstraintQueryEntityCount except for the prefix, so a
                // count and a list for the same inputs have separate entries.
                string key = Md5Key("ConstraintQuery::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    IEnumerable<UserProfile> r = cache[key] as IEnumerable<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as IEnumerable<UserProfile>;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _ConstraintQuery(cntx, set, constraints, qexpr);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Returns everything RepoConstraintQueryAll yields for the constraints and the built
        /// statement.
        /// </summary>
        private IEnumerable<UserProfile> _ConstraintQuery(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoConstraintQueryAll(cntx, constraints, st);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Capped variant of ConstraintQuery.
        /// </summary>
        public IEnumerable<UserProfile> ConstraintQueryLimited(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // As in QueryDatabaseLimited, the cap goes into the key as "_max:" followed by the
                // number.
                string key = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("UserProfile") + "_" + set.CacheKey + "_" 
                                + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    IEnumerable<UserProfile> r = cache[key] as IEnumerable<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as IEnumerable<UserProfile>;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Same as _ConstraintQuery, except that maxRecords is passed on to RepoConstraintQueryAll.
        /// </summary>
        private IEnumerable<UserProfile> _ConstraintQueryLimited(CallContext cntx, UserProfileSet set, UserProfileSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                var st = rp.GetRepoQuery(qexpr, set);
                return rp.RepoConstraintQueryAll(cntx, constraints, st, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion // DBQuery methods
        #endregion // set navigation methods

        #region foreign entity materialize methods
        /// <summary>
        /// Cached load of the Application_ record this profile refers to, keyed by the entity's own
        /// cache key. Unlike the set and query wrappers, a null result is not stored, so a
        /// reference that resolves to null is looked up again on every call.
        /// </summary>
        public Application_ MaterializeApplication_Ref(CallContext cntx, UserProfile entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeApplication_Ref(cntx, entity);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // Only the entity's CacheKey identifies it here, so two profile objects with the
                // same CacheKey share the cached reference.
                string key = Md5Key("MaterializeApplication_Ref::" + cntx.CacheKey("UserProfile") + "_" + entity.CacheKey);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    Application_ r = cache[key] as Application_;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as Application_;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _MaterializeApplication_Ref(cntx, entity);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            // The CacheItem and policy are built in every case, but Add runs only
                            // for a non-null result.
                            if (r != null) cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Resolves the reference through LoadUpperApplication_Ref on an open connection, and
        /// returns null after a handled failure.
        /// </summary>
        private Application_ _MaterializeApplication_Ref(CallContext cntx, UserProfile entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                return rp.LoadUpperApplication_Ref(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// Cached load of the UserProfileType record this profile refers to, with the same key
        /// shape and null handling as MaterializeApplication_Ref.
        /// </summary>
        public UserProfileType MaterializeUserProfileTypeRef(CallContext cntx, UserProfile entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeUserProfileTypeRef(cntx, entity);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("MaterializeUserProfileTypeRef::" + cntx.CacheKey("UserProfile") + "_" + entity.CacheKey);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    UserProfileType r = cache[key] as UserProfileType;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as UserProfileType;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _MaterializeUserProfileTypeRef(cntx, entity);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            CacheItem ci = new CacheItem(key);
                            ci.Value = r;
                            CacheItemPolicy cp = new CacheItemPolicy();
                            cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                            cp.Priority = CacheItemPriority.Default;
                            // A null result skips the Add, so the next call queries the store
                            // again.
                            if (r != null) cache.Add(ci, cp);
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Resolves the reference through LoadUpperUserProfileTypeRef.
        /// </summary>
        private UserProfileType _MaterializeUserProfileTypeRef(CallContext cntx, UserProfile entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                return rp.LoadUpperUserProfileTypeRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// Loads the User record this profile refers to. As with the other two reference loaders, a
        /// null result is not cached.
        /// </summary>
        public User MaterializeUserRef(CallContext cntx, UserProfile entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeUserRef(cntx, entity);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("MaterializeUserRef::" + cntx.CacheKey("UserProfile") + "_" + entity.CacheKey);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    User r = cache[key] as User;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as User;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _MaterializeUserRef(cntx, entity);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            // Here the cache item and policy are built only for a non-null result.
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Resolves the reference through LoadUpperUserRef.
        /// </summary>
        private User _MaterializeUserRef(CallContext cntx, UserProfile entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                return rp.LoadUpperUserRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (rp != null) rp.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion // foreign entity materialize methods
        
        /// <summary>
        /// Follow-up pages from QuerySetConstraints, keyed by a random GUID. Every instance shares
        /// this plain dictionary, and every access to it locks on the dictionary itself.
        /// </summary>
        static Dictionary<string, UserProfileSetConstraintsColl> __dicConstr= new Dictionary<string, UserProfileSetConstraintsColl>();
        /// <summary>
        /// Splits the items selected by qexpr into distinct (ApplicationID, TypeID, UserID)
        /// combinations, each counting the items that share it, and hands them out in pages of at
        /// most max combinations. The first call returns the first page and, when more pages
        /// follow, a NextPageId. Each later call with that id returns the stored follow-up page
        /// once and removes it.
        /// </summary>
        public UserProfileSetConstraintsColl QuerySetConstraints(CallContext cntx, UserProfileSet set, QueryExpresion qexpr, int max, string nextId)
        {
            UserProfileSetConstraintsColl r = null;
            // A follow-up id is honoured only once: the page is removed as it is returned, and an
            // unknown or already used id yields null. The set, qexpr and max are not consulted on
            // this path.
            if (!string.IsNullOrEmpty(nextId))
            {
                lock (__dicConstr)
                {
                    if (__dicConstr.TryGetValue(nextId, out r))
                    {
                        // Removing the entry here is the only way a stored page leaves the
                        // dictionary.
                        __dicConstr.Remove(nextId);
                        return r;
                    }
                    else
                        return null;
                }
            }
            else if (string.IsNullOrEmpty(set.SetFilter))
                throw new Exception("Unlimited set is not handled.");
            else
            {
                // A set without a SetFilter is refused before anything is counted.
                r = new UserProfileSetConstraintsColl();
                // Goes through the cached QueryEntityCount, so the count can be as old as the
                // cache lifetime.
                r.AllCounts = QueryEntityCount(cntx, set, qexpr);
                UserProfileSetConstraintsColl first = r;
                // Returns with AllCounts only. Example: with set.EntityCount 1000, a count of 60
                // gives 0.06 and returns without combinations, while 40 gives 0.04 and goes on. A
                // set.EntityCount of 0 makes the double division positive infinity for any
                // positive count, which also returns early.
                if (r.AllCounts <= 0)
                    return r;
                else if (((double)r.AllCounts / (double)set.EntityCount) > 0.05)
                    return r;
                else
                {
                    List<UserProfileSetConstraints> cons = new List<UserProfileSetConstraints>();
                    List<UserProfileSetConstraints> avaccons = new List<UserProfileSetConstraints>();
                    // The items come from the cached QueryDatabase, so they and the count above
                    // may come from cache entries loaded at different moments.
                    var ary = QueryDatabase(cntx, set, qexpr);
                    string nxt = null;
                    foreach (var e in ary)
                    {
                        // Each item is reduced to its three foreign keys. Items with the same
                        // three values fall into one combination.
                        var c = new UserProfileSetConstraints()
                                {
                                    ApplicationIDWrap = new ForeignKeyData<string>() { KeyValue = e.ApplicationID },
                                    TypeIDWrap = new ForeignKeyData<int>() { KeyValue = e.TypeID },
                                    UserIDWrap = new ForeignKeyData<string>() { KeyValue = e.UserID }
                                };
                        // Linear search over every combination found so far, including those
                        // already placed on earlier pages, with IsTheSameAs deciding equality. At
                        // most one can match, because a combination is added only when none
                        // matched.
                        var d = cons.Where(a => a.IsTheSameAs(c)).SingleOrDefault();
                        if (d == null)
                        {
                            // A new combination starts at 1 and is added both to the full list and
                            // to the page being filled.
                            c.ItemCount = 1;
                            cons.Add(c);
                            avaccons.Add(c);

                            // Page break. Example with max 2 and combinations X, Y, Z: after Y the
                            // first page gets [X, Y] and a new id, and an empty collection is
                            // stored under that id. Z then lands in that collection, and the
                            // closing assignment below fills it, so the follow-up call returns
                            // [Z]. With exactly two combinations the stored follow-up page ends up
                            // empty. A max of 1 or less puts every combination on its own page.
                            if (avaccons.Count >= max)
                            {
                                nxt = Guid.NewGuid().ToString();
                                r.NextPageId = nxt;
                                r.AvailableOnes = avaccons.ToArray();
                                avaccons = new List<UserProfileSetConstraints>();
                                // From here on, r is the collection stored under the new id, so
                                // the rest of the loop fills that stored page directly through the
                                // same object.
                                r = new UserProfileSetConstraintsColl();
                                lock (__dicConstr)
                                {
                                    __dicConstr[nxt] = r;
                                }
                            }
                        }
                        else
                            d.ItemCount++;
                    }
                    // Closes the last page: the stored follow-up collection when a break occurred,
                    // and the first collection otherwise. Counts are final on every page by now,
                    // because the page arrays hold the same combination objects that repeated
                    // items kept incrementing.
                    r.AvailableOnes = avaccons.ToArray();
                }
                // Only the first collection carries AllCounts. The follow-up collections created
                // at page breaks carry just their combinations and their NextPageId link.
                return first;
            }
        }

        #region standard entity load methods
        /// <summary>
        /// Cached lookup of one profile by its ID. A profile that is not found is not cached.
        /// </summary>
        public UserProfile LoadEntityByKey(CallContext cntx, long _ID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _ID);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // This prefix and ID format must match the string AddOrUpdateEntities removes
                // after an update; if one changes without the other, stale entries remain until
                // they expire.
                string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserProfile") + "_" + (_ID));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    UserProfile r = cache[key] as UserProfile;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as UserProfile;
                        if (r == null)
                        {
                            lockKeep = false;
                            r = _LoadEntityByKey(cntx, _ID);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Returns RepoLookupByKey's result unchanged, or null after a handled failure.
        /// </summary>
        private UserProfile _LoadEntityByKey(CallContext cntx, long _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                // Unlike most query loaders, the by-key, graph, by-nature and value loaders close
                // the connection through the family in their finally blocks.
                UserProfile r = rp.RepoLookupByKey(cntx, _ID);
                return r;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        #region recursive load methods
        /// <summary>
        /// Cached load of a profile together with related sets. Both set arrays are folded into the
        /// key, so each combination of exclusions and drill-downs is cached separately. A null
        /// result is not stored.
        /// </summary>
        public UserProfile LoadEntityGraphRecurs(CallContext cntx, long _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
            else
            {
                // Example: excludedSets [A, B] and one drill entry for S with RelatedSets [C] give
                // "::A::B::futher::S>>::C". Both arrays null give "::ALL::futher::NONE", and a
                // drill entry with null RelatedSets adds ">>ALL". A null excludedSets and an empty
                // one produce different keys.
                string keyStr = "";
                if (excludedSets != null)
                {
                    foreach (EntitySetType s in excludedSets)
                        keyStr += "::" + s.ToString();
                }
                else
                    keyStr += "::ALL";
                keyStr += "::futher";
                if (futherDrillSets != null)
                {
                    foreach (EntitySetRelation er in futherDrillSets)
                    {
                        keyStr += "::" + er.SetType.ToString();
                        if (er.RelatedSets != null)
                        {
                            keyStr += ">>";
                            foreach (EntitySetType et in er.RelatedSets)
                                keyStr += "::" + et.ToString();
                        }
                        else
                            keyStr += ">>ALL";
                    }
                }
                else
                    keyStr += "::NONE";
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // The ID sits between the context key and the set description, so different
                // profiles never share a graph entry.
                string key = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("UserProfile") + "_" + (_ID) + keyStr);
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    UserProfile r = cache[key] as UserProfile;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as UserProfile;
                        if (r == null)
                        {

                            lockKeep = false;
                            r = _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Passes the ID and both arrays unchanged to RepoLoadEntityGraphRecurs.
        /// </summary>
        private UserProfile _LoadEntityGraphRecurs(CallContext cntx, long _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                UserProfile r = rp.RepoLoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                return r;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        #endregion // recursive load methods
        
        /// <summary>
        /// Cached lookup by property name and user ID. A null list is not stored, but an empty list
        /// is not null and is cached like any other result.
        /// </summary>
        public List<UserProfile> LoadEntityByNature(CallContext cntx, string _PropName, string _UserID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _PropName, _UserID);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                // Must match the format AddOrUpdateEntities builds from PropName and UserID after
                // an update, or that eviction would miss this entry.
                string key = Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserProfile") + "_" + (_PropName) + "_" + (_UserID));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    List<UserProfile> r = cache[key] as List<UserProfile>;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as List<UserProfile>;
                        if (r == null)
                        {

                            lockKeep = false;
                            r = _LoadEntityByNature(cntx, _PropName, _UserID);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Returns RepoLookupByNature's list unchanged, or null after a handled failure.
        /// </summary>
        private List<UserProfile> _LoadEntityByNature(CallContext cntx, string _PropName, string _UserID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                List<UserProfile> r = rp.RepoLookupByNature(cntx, _PropName, _UserID);
                return r;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        #endregion // standard entity load methods

        #region conditional loading data value methods for binary or string typed properties, keeping property definition private
        /// <summary>
        /// Cached binary value of one profile. Neither AddOrUpdateEntities nor
        /// UpdateEntityBinaryValue evicts this key, so after an update this can return the old
        /// bytes until the entry expires.
        /// </summary>
        public byte[] LoadEntityBinaryValue(CallContext cntx, long _ID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityBinaryValue(cntx, _ID);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("LoadEntityBinaryValue::" + cntx.CacheKey("UserProfile") + "_" + (_ID));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    byte[] r = cache[key] as byte[];
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as byte[];
                        if (r == null)
                        {

                            lockKeep = false;
                            r = _LoadEntityBinaryValue(cntx, _ID);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        private byte[] _LoadEntityBinaryValue(CallContext cntx, long _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                Tuple<byte[], bool> r = rp.RepoLoadEntityBinaryValue(cntx, _ID);
                // The repository returns the bytes together with a flag. When the flag is false
                // the result is null, so the wrapper neither caches it nor tells it apart from a
                // failed load.
                return r.Item2 ? r.Item1 : null;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached string value of one profile, handled the same way as LoadEntityBinaryValue,
        /// including the null results that are not cached.
        /// </summary>
        public string LoadEntityStringValue(CallContext cntx, long _ID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityStringValue(cntx, _ID);
            else
            {
                bool readlocked = false;
                bool writelocked = false;
                bool lockKeep = true;
                string key = Md5Key("LoadEntityStringValue::" + cntx.CacheKey("UserProfile") + "_" + (_ID));
                try
                {
                    _lock.EnterReadLock();
                    readlocked = true;
                    string r = cache[key] as string;
                    _lock.ExitReadLock();
                    readlocked = false;
                    if (r == null)
                    {
                        _lock.EnterWriteLock();
                        writelocked = true;
                        r = cache[key] as string;
                        if (r == null)
                        {

                            lockKeep = false;
                            r = _LoadEntityStringValue(cntx, _ID);
                            lockKeep = true;
                            int cacheSpan = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileCacheTime"]))
                                cacheSpan = int.Parse(ConfigurationManager.AppSettings["UserProfileCacheTime"]);
                            if (r != null)
                            {
                                CacheItem ci = new CacheItem(key);
                                ci.Value = r;
                                CacheItemPolicy cp = new CacheItemPolicy();
                                cp.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheSpan);
                                cp.Priority = CacheItemPriority.Default;
                                cache.Add(ci, cp);
                            }
                        }
                        _lock.ExitWriteLock();
                        writelocked = false;
                    }
                    return r;
                }
                catch (Exception e)
                {
                    if (lockKeep)
                    {
                        HandleException(e);
                        return null;
                    }
                    else
                        throw;
                }
                finally
                {
                    if (readlocked)
                        _lock.ExitReadLock();
                    else if (writelocked)
                        _lock.ExitWriteLock();
                }
            }
        }

        private string _LoadEntityStringValue(CallContext cntx, long _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                Tuple<string, bool> r = rp.RepoLoadEntityStringValue(cntx, _ID);
                // A false flag yields null here too, which the wrapper does not cache.
                return r.Item2 ? r.Item1 : null;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Writes the value inside its own transaction, which is always opened. Nothing is
        /// returned: a failure is rolled back and passed to HandleException, which is the only way
        /// a caller learns of it. No cache entry is touched.
        /// </summary>
        public void UpdateEntityBinaryValue(CallContext cntx, long _ID, byte[] data)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore; 
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                // The transaction starts right after the connection opens, so the single update
                // below is either committed or rolled back as one step.
                rp.RDBContext.BeginRepoTransaction(cntx);
                rp.RepoUpdateEntityBinaryValue(cntx, _ID, data);
                rp.RDBContext.CommitRepoAction(cntx);
            }
            catch (Exception e)
            {
                // Skipped when the failure happened before the repo was created.
                if (rp != null) rp.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// String counterpart of UpdateEntityBinaryValue, with the same transaction and failure
        /// handling; it does not touch the cache either.
        /// </summary>
        public void UpdateEntityStringValue(CallContext cntx, long _ID, string data)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileRepoBase rp = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                rp = rFamily.CreateUserProfileRepo();

                rp.RDBContext.OpenRepoConnection(cntx, null);
                rp.RDBContext.BeginRepoTransaction(cntx);
                rp.RepoUpdateEntityStringValue(cntx, _ID, data);
                rp.RDBContext.CommitRepoAction(cntx);
            }
            catch (Exception e)
            {
                if (rp != null) rp.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        #endregion // conditional loading data value methods for binary or string typed properties, keeping property definition private

        #region expression tree navigation
        ///return next options as the result of the current sort token; return null if not found (exception was handled here)
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // No repository connection is opened here. The context's accept languages are
                // assigned to LexicContext.CurrentAcceptLang before the static NextSorters call,
                // so that call runs with them already in place.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                var tknOps = UserProfileRepoBase.NextSorters(sorters);

                return tknOps;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        ///return next options as the result of the current filter token; return null if not found (exception was handled here)
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                // Same flow as GetNextSorterOps, but for filter tokens: qexpr and the token text
                // go to NextFilters, and a failure yields null after HandleException.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                var tknOps = UserProfileRepoBase.NextFilters(qexpr, tkstr);

                return tknOps;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        #endregion // expression tree navigation

    }
}
