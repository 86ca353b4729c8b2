using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.Configuration;
using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract class EventStackFrameServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// This backs InstanceRepoFamily. When it is null, datastore falls back to the shared repo
        /// family.
        /// </summary>
        private AspNetMemberRepoBase _InstanceRepoFamily;

        /// <summary>
        /// Handle error logging here for all the entity operations
        /// </summary>
        /// <param name="e"></param>
        abstract internal void HandleException(Exception e);

        /// <summary>
        /// Allow the service customer to pick the target repo data store
        /// </summary>
        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }

        /// <summary>
        /// Use default repo store unless the customer supplied a repo data store to override
        /// </summary>
        internal AspNetMemberRepoBase datastore
        {
            // Falls back to the service-wide AspNetMemberServiceImpl.RepoFamily when no repo
            // family has been assigned to this instance. An assigned InstanceRepoFamily always
            // takes precedence.
            get
            {
                // customer supplied repo database to override the default one for the service
                if (InstanceRepoFamily == null)
                    lock (this)
                        return AspNetMemberServiceImpl.RepoFamily;

                return InstanceRepoFamily;
            }
        }
        #region ===== DB get set info, it could be a cached result =====

        /// <summary>
        /// Turns any call signature into a fixed-length cache key: the 16-byte MD5 digest becomes
        /// 32 lowercase hex characters, so every key is 32 characters long however long the input
        /// string is.
        /// </summary>
        private static string Md5Key(string s)
        {
            System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();
            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(s));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
                sBuilder.Append(data[i].ToString("x2"));

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// get the set info for EventStackFrame. the filter string is required when is for distinct entity record counting
        /// </summary>
        public EventStackFrameSet GetSetInfo(CallContext cntx, string filter)
        {
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                // The key starts with the method name and then joins the context key and the
                // filter. The same arguments passed to a different method therefore never share a
                // cache entry. A null filter adds nothing after the "_".
                string callkey = Md5Key("GetSetInfo::" + cntx.CacheKey("EventStackFrame") + "_" + filter);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    EventStackFrameSet ret = cache[callkey] as EventStackFrameSet;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as EventStackFrameSet;
                        if (ret == null)
                        {
                            // While handled is false, an exception from the loader is rethrown to
                            // the caller and not passed to HandleException. Any other failure in
                            // this method, such as a bad cache-time setting, goes to
                            // HandleException and makes the method return null.
                            handled = false;
                            ret = _GetSetInfo(cntx, filter);
                            handled = true;
                            // The cache lifetime in seconds comes from the
                            // EventStackFrameCacheTime app setting and defaults to 10. The setting
                            // must parse as an integer; if it does not, int.Parse throws after the
                            // data has already been loaded.
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            // The expiry is absolute, not sliding. With a setting of "30", an
                            // entry added at 12:00:00 is dropped at 12:00:30 however often it is
                            // read, so readers can see data up to that old.
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    // The flags record which lock mode is still held when an exception escapes.
                    // The finally block then releases exactly that mode and never a lock the
                    // thread does not hold.
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }

    // this allows usage of service inside another service as many services will need to call this one indirectly
        private EventStackFrameSet _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();
                rFamily.OpenRepoConnection(cntx, null);

                EventStackFrameSet result = new EventStackFrameSet();
                result.Sorters = new List<QToken>();
                // Only the first sort token is used to count entities. When no sort options exist,
                // EntityCount keeps its default and the filter is not applied, but the sorter list
                // is still returned (empty).
                List<SortToken> toks = EventStackFrameRepoBase.GetSortOptions(false);
                // only one sorter is defined as default
                SortToken toksZero = toks.Count > 0 ? toks[0] : null;
                if ( toksZero != null)
                {
                    // filter should be a string expression, its ToString result, if null then null
                    IExpressionNode filterNode;
                    if (filter != null)
                    {
                        filterNode = new EventStackFrameFilter();
                        // The parser must hand back the same node object that was passed in. Any
                        // other result means the whole string did not parse as one filter block,
                        // and that is reported as an error.
                        IExpressionNode expn = toksZero.Provider.ParseBlock(filterNode, filter);
                        if (expn != filterNode)
                            throw new Exception("filter expression error");
                        (toksZero.Provider as EventStackFrameRepoBase.QueryProvider).InitQuery(filterNode);
                        // SetFilter is recorded only after the filter has been parsed and the
                        // query has been initialised with it.
                        result.SetFilter = filter;
                    }
                    result.EntityCount = repo.RepoQueryItemCount(cntx, toksZero);
                }
                foreach (SortToken tk in toks)
                {
                    QToken qtk = new QToken();
                    qtk.TkName = tk.Name;
                    qtk.DisplayAs = tk.DisplayLabel;
                    qtk.IsEntityAccess = tk.IsEntityAccess;
                    result.Sorters.Add(qtk);
                }

                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                // The connection is closed on every path, including after HandleException. This
                // relies on datastore having returned a non-null repo family.
                rFamily.CloseRepoConnection(cntx);
            }
        }
        #endregion

        #region ===== runtime data updating =====

        /// <summary>
        /// This table is static, so there is at most one update manager per CallerID across all
        /// service instances in the process. It is read and changed only while the static write
        /// lock is held.
        /// </summary>
        static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Returns false, and leaves the manager in place, when that caller still has queued
        /// updates. Returns true when the id is not in the table at all. The background thread
        /// relies on this to decide whether it may stop.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool allowRemove = true;
            _lock.EnterWriteLock();
            /* check to avoid possible conflict of accessing here and inside update object at the exactly same time, 
             * which would cause unpredictable result for the caller */
            UpdateManager mgr = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out mgr))
            {
                // The queue is checked again while the write lock is held. Updates enqueued after
                // the background thread's own emptiness check therefore keep the manager alive.
                allowRemove = mgr.IsQueueEmpty;
                if (allowRemove)
                    UpdateManagerTable.Remove(ManagerId);
            }
            _lock.ExitWriteLock();
            return allowRemove;
        }

        /// <summary>
        /// Collects updates for one caller and writes them in batches on a background task, using
        /// the CallContext captured when the manager was created. SyncRoot guards the queue; evt
        /// lets the enqueuing caller wait until the worker has started or been signalled.
        /// </summary>
        internal class UpdateManager
        {
            private object SyncRoot = new object();
            EventStackFrameServiceImpl svc = null;
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            private List<EventStackFrame> _updates = null;
            private bool IsUpdateThreadRunning = false;
            private Task _updateTask = null;
            private CallContext o;
            public CallContext CContext { get { return o; } set { o = value; } }
            public UpdateManager(EventStackFrameServiceImpl svc)
            {
                this.svc = svc;
            }
            /// <summary>
            /// Lazily creates the list, so a manager that has never received updates reports an
            /// empty queue.
            /// </summary>
            public bool IsQueueEmpty
            {
                get
                {
                    lock (SyncRoot)
                        return (updates.Count == 0);
                }
            }
            private List<EventStackFrame> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<EventStackFrame>();
                    return _updates;
                }
            }
            /// <summary>
            /// Null or empty input returns at once without starting the worker. Otherwise the call
            /// blocks in evt.Wait until the worker has started or been signalled.
            /// </summary>
            public void EnqueueUpdates(EventStackFrame[] entities)
            {
                lock (SyncRoot)
                {
                    // This check runs before evt.Reset, so an empty call leaves the event state as
                    // it was.
                    if (entities == null || entities.Length <= 0)
                        return;
                    evt.Reset();

                    List<EventStackFrame> additionList = new List<EventStackFrame>(entities);

                    // Collapses duplicates against the queue. When an incoming entity is the same
                    // record as a queued one, the changes are merged, the incoming object takes
                    // the queued slot, and it is removed from the additions. For example, queue
                    // [A1, B1] plus input [A2, C1] becomes [A2, B1, C1], with A1's changes merged
                    // via MergeChanges. Each incoming entity replaces at most one queued item.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        int count = additionList.Count;
                        for (int j = 0; j < count; j++)
                        {
                            if (updates[i].IsEntityTheSame(additionList[j]))
                            {
                                EventStackFrame.MergeChanges(updates[i], additionList[j]);
                                updates[i] = additionList[j];
                                // Removing the match and breaking out keeps j valid. count is not
                                // reread after the removal, so the break is what stops the inner
                                // loop from reading past the shortened list.
                                additionList.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    foreach (EventStackFrame en in additionList)
                        updates.Add(en);
                    TryActivateUpdateThread();
                    // The wait happens inside SyncRoot. The worker sets evt before it touches
                    // SyncRoot, so the wait can complete even though this thread holds the lock.
                    evt.Wait();
                }
            }
            
            private void TryActivateUpdateThread()
            {
                // A new task starts when no worker has ever run, or when the current task is not
                // in the Running state. Otherwise the existing worker is only signalled.
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }

            /// <summary>
            /// Loop: wait 5 s, write out everything queued, wait another 5 s, then stop only if the
            /// queue is still empty and the service agrees to drop this manager. An idle caller's
            /// worker therefore ends about 10 s after its last batch.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Sets the event first so the caller blocked in EnqueueUpdates is released before
                // the first 5-second delay.
                evt.Set(); // notify immediately
                while (true)
                {
                    Thread.Sleep(5000);
                    EventStackFrame[] batch;
                    lock (SyncRoot)
                    {
                        batch = updates.ToArray();
                        // The queue is cleared whether or not the write succeeded. Entities
                        // from a batch that threw are not retried.
                        updates.Clear();
                    }
                    try
                    {
                        // Goes through the synchronous AddOrUpdateEntities, so the disable
                        // switch, cache invalidation and transaction settings apply to
                        // background batches too.
                        svc.AddOrUpdateEntities(CContext, new EventStackFrameSet(), batch);
                    }
                    catch
                    {
                    }

                    bool removeMgr = false;
                    Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        removeMgr = (updates.Count == 0);
                    }

                    if (removeMgr)
                        // ask service to remove this manager, if it likes to - it should only after validating that the update 
                        // queue is empty, because the service implemenhtation class might have invoked this method accidently
                        // hence the return value of the removal call is to be checked again here.
                        removeMgr = svc.RemoveUpdateManager(CContext.CallerID);

                    if (removeMgr)
                    {
                        IsUpdateThreadRunning = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// These are static and shared by every instance: one in-memory cache and one reader/writer
        /// lock for all EventStackFrame reads, for invalidation, and for the update manager table.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-EventStackFrame");
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private bool? _disableAddOrUpdateOp = null;

        private bool? _disableDeleteOp = null;

        /// <summary>
        /// The setting is read once per instance and then kept. Only the exact, case-sensitive
        /// value "true" disables writes; a change to the configuration after the first read has no
        /// effect on this instance.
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
        /// enqueue new or update and update the memcached after the server side persistent data store succeeds the change
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, EventStackFrameSet set, EventStackFrame[] entities)
        {
            // Reads the setting on every call, separately from the per-instance cached flag. Only
            // "true" blocks enqueueing.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                            && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");

            /* in case the client side is exiting and no more update submissions to wait, the update thread
             * should be terminated too. The update threads are singletons in the service environment,
             * and concurrency checking should be done here */
            _lock.EnterWriteLock();
            try
            {
                UpdateManager mgr = null;
                // The first call for a CallerID creates the manager, and that call's context is used
                // for all later background writes for the caller.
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
        /// synchronous addition or update entity record
        /// </summary>
        public ChangeOpResults<EventStackFrameUpdateResult> AddOrUpdateEntities(CallContext cntx, EventStackFrameSet set, EventStackFrame[] entities)
        {
            // Throws before any connection is opened, so no transaction is started when writes are
            // disabled.
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                // A transaction is opened only when the context asks for one. Without it, each
                // entity is written on its own, and entities written before a failure are not
                // undone.
                if (cntx.UpdateTransaction)
                    repo.RDBContext.BeginRepoTransaction(cntx);

                List<EventStackFrameUpdateResult> reList = new List<EventStackFrameUpdateResult>();
                List<EventStackFrameUpdateResult> conflictReList = new List<EventStackFrameUpdateResult>();

                foreach (EventStackFrame en in entities)
                {
                    EventStackFrameUpdateResult reEn = repo.RepoAddOrUpdate(cntx, en);

                    // An entity that hits a conflict goes only into ConflictEntities. It gets no
                    // cache invalidation and does not appear in ChangedEntities.
                    if (reEn.ConflictItem != null)
                        conflictReList.Add(reEn);
                    else
                    {
                        reList.Add(reEn);
                        // if the entity was added (not updated), the not-exist result was cached and should be removed now
                        if ((reEn.OpStatus & (int)ChangeOpStatus.New) != 0)
                        {
                            _lock.EnterWriteLock();
                            // These keys must be built exactly as LoadEntityByKey and
                            // LoadEntityByNature build them; any drift leaves stale entries until
                            // they expire. Updated (not new) entities are not evicted here and
                            // stay visible until their cache time runs out.
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("EventStackFrame") + "_" + reEn.UpdatedItem.ID + "_" + reEn.UpdatedItem.EventID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("EventStackFrame") + "_" + reEn.UpdatedItem.ID + "_" + reEn.UpdatedItem.EventID));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                if (cntx.UpdateTransaction)
                    repo.RDBContext.CommitRepoAction(cntx);

                ChangeOpResults<EventStackFrameUpdateResult> result = new ChangeOpResults<EventStackFrameUpdateResult>();
                result.OpMsgs = cntx.OpResults;
                result.ChangedEntities = reList.ToArray();
                result.ConflictEntities = conflictReList.ToArray();
                return result;
            }
            catch (Exception ex)
            {
                // Rolls back only when a transaction was requested. Errors are then reported
                // through HandleException, and the method returns null, not a result object.
                if (cntx.UpdateTransaction && repo != null)
                    if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(ex);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// The setting is read once per instance and then kept. Only the exact value "true"
        /// disables deletes.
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
        /// support deleting multiple entities at once
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, EventStackFrameSet set, EventStackFrame[] entities)
        {
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");

            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                repo.RDBContext.BeginRepoTransaction(cntx);

                /* async calls could screw up the cache here */
                foreach (EventStackFrame en in entities)
                    repo.RepoRemove(cntx, en);

                repo.RDBContext.CommitRepoAction(cntx);

                // The operation messages in the context are returned on both success and failure.
                // Callers must inspect them to tell the two outcomes apart.
                return cntx.OpResults;
            }
            catch (Exception ex)
            {
                if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(ex);

                return cntx.OpResults;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Get a set of page blocks following the block of the previous last item according to the sort options specified. The previous last item can be
        /// null to start from the beginning. If the count is 0, bring end of eblock the end of the data set. The last item of the result set in the end
        /// of the page block could be used as the previous block for next call.
        /// </summary>
        public EventStackFramePageBlock NextPageBlock(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, EventStackFrame prevlast)
        {
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                // get the md5 hash of the arguments and use it as the key to the memcached
                string callkey = Md5Key("NextPageBlock::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    EventStackFramePageBlock ret = cache[callkey] as EventStackFramePageBlock;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as EventStackFramePageBlock;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _NextPageBlock(cntx, set, qexpr, prevlast);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private EventStackFramePageBlock _NextPageBlock(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, EventStackFrame prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                // call for paging performance, basic query information can be cached at client side, the method do 
                // not bring back "def" the definition of the sort options
                EventStackFramePageBlock result = repo.RepoGetPageBlocks(cntx, set.PageSize_, toks, prevlast, set.PageBlockSize);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                // The connection is closed through repo when the repo has been created.
                if (repo != null)
                    repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Get a set of page blocks following the block of the previous last item according to the sort options specified. The previous last item can be
        /// null to start from the beginning. If pageBoundary is specified instead of block boundary, the last item of the result set is the end of the
        /// page, otherwise it is the end of the page block. The last item of the result set in the end of the page block could be used as the previous 
        /// block for next call.
        /// </summary>
        public IEnumerable<EventStackFrame> GetPageItems(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, EventStackFrame prevlast)
        {
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("GetPageItems::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    IEnumerable<EventStackFrame> ret = cache[callkey] as IEnumerable<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as IEnumerable<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _GetPageItems(cntx, set, qexpr, prevlast);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private IEnumerable<EventStackFrame> _GetPageItems(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, EventStackFrame prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                // call for paging performance, basic query information can be cached at client side, the method do 
                // not bring back "def" the definition of the sort options
                IEnumerable<EventStackFrame> result = repo.RepoGetPageItems(cntx, set.PageSize_, toks, prevlast);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// query entities and return the entity counter. If the query condition and sort options are exactly the same as the 
        /// previous non-async query, the cache should contain the item count and the result could come from cache, making it faster.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("QueryEntityCount::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    object retObject = cache[callkey];
                    _lock.ExitReadLock();
                    locked = false;
                    if (retObject == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        retObject = cache[callkey];
                        if (retObject == null)
                        {
                            handled = false;
                            retObject = _QueryEntityCount(cntx, set, qexpr);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = retObject;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    // An empty cache slot is never returned here, because a miss always loads and
                    // stores a value first.
                    return (long)retObject;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    // The cached path reports a handled failure as 0, whereas the direct path
                    // returns -1.
                    return 0;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private long _QueryEntityCount(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);
                SortToken toks = repo.GetRepoQuery(qexpr, set);
                long retVal = repo.RepoQueryItemCount(cntx, toks);
                return retVal;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return -1;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// query entities all databases, if qexpr specifies navigattion to child files, those records are excluded from query.
        /// </summary>
        public IEnumerable<EventStackFrame> QueryDatabase(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("QueryDatabase::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    IEnumerable<EventStackFrame> ret = cache[callkey] as IEnumerable<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as IEnumerable<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _QueryDatabase(cntx, set, qexpr);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private IEnumerable<EventStackFrame> _QueryDatabase(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                // call for paging performance, basic query information can be cached at client side, the method do 
                // not bring back "def" the definition of the sort options
                IEnumerable<EventStackFrame> result = repo.RepoQueryAll(cntx, toks);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// maxRecords is part of the key, so different limits are cached separately.
        /// </summary>
        public IEnumerable<EventStackFrame> QueryDatabaseLimited(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    IEnumerable<EventStackFrame> ret = cache[callkey] as IEnumerable<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as IEnumerable<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private IEnumerable<EventStackFrame> _QueryDatabaseLimited(CallContext cntx, EventStackFrameSet set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                // call for paging performance, basic query information can be cached at client side, the method do 
                // not bring back "def" the definition of the sort options
                IEnumerable<EventStackFrame> result = repo.RepoQueryAll(cntx, toks, maxRecords);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        public long ConstraintQueryEntityCount(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                // get the md5 hash of the arguments and use it as the key to the memcached
                string callkey = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    object retObject = cache[callkey];
                    _lock.ExitReadLock();
                    locked = false;
                    if (retObject == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        retObject = cache[callkey];
                        if (retObject == null)
                        {
                            handled = false;
                            retObject = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = retObject;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return (long)retObject;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return 0;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private long _ConstraintQueryEntityCount(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);
                SortToken toks = repo.GetRepoQuery(qexpr, set);
                long retVal = repo.RepoConstraintQueryCount(cntx, constraints, toks);
                return retVal;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return -1;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    ConstraintsPtr[] retObject = cache[callkey] as ConstraintsPtr[];
                    _lock.ExitReadLock();
                    locked = false;
                    if (retObject == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        retObject = cache[callkey] as ConstraintsPtr[];
                        if (retObject == null)
                        {
                            handled = false;
                            retObject = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = retObject;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return retObject;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Joins each constraint key followed by ", ". For example, keys "a" and "b" give "a, b, ".
        /// An empty array gives "", and cnstSets must not be null.
        /// </summary>
        private string _constraintSetsKey(EventStackFrameSetConstraints[] cnstSets)
        {
            string res = "";
            foreach (EventStackFrameSetConstraints cons in cnstSets)
                res += cons.CacheKey + ", ";
            return res;
        }

        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);
                SortToken toks = repo.GetRepoQuery(qexpr, set);
                ConstraintsPtr[] retVal = repo.RepoConstraintsFindMatches(cntx, cnstSets, toks);
                return retVal;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// query a data row based on other constraints rather than governing constraints, which are specified in query expression.
        /// </summary>
        public IEnumerable<EventStackFrame> ConstraintQuery(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQuery(cntx, set, constraints, qexpr);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("ConstraintQuery::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    IEnumerable<EventStackFrame> ret = cache[callkey] as IEnumerable<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as IEnumerable<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _ConstraintQuery(cntx, set, constraints, qexpr);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private IEnumerable<EventStackFrame> _ConstraintQuery(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                IEnumerable<EventStackFrame> result = repo.RepoConstraintQueryAll(cntx, constraints, toks);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        public IEnumerable<EventStackFrame> ConstraintQueryLimited(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                // constraints must be non-null here, because its key is read directly.
                string callkey = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("EventStackFrame") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    IEnumerable<EventStackFrame> ret = cache[callkey] as IEnumerable<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as IEnumerable<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private IEnumerable<EventStackFrame> _ConstraintQueryLimited(CallContext cntx, EventStackFrameSet set, EventStackFrameSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();

                repo.RDBContext.OpenRepoConnection(cntx, null);

                SortToken toks = repo.GetRepoQuery(qexpr, set);
                // call for paging performance, basic query information can be cached at client side, the method do 
                // not bring back "def" the definition of the sort options
                IEnumerable<EventStackFrame> result = repo.RepoConstraintQueryAll(cntx, constraints, toks, maxRecords);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// materialize a reference type member and cache it in case any outside call aiming to incur performance hit.
        /// </summary>
        public EventLocation MaterializeEventLocationRef(CallContext cntx, EventStackFrame entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeEventLocationRef(cntx, entity);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("MaterializeEventLocationRef::" + cntx.CacheKey("EventStackFrame") + "_" + entity.CacheKey);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    EventLocation ret = cache[callkey] as EventLocation;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as EventLocation;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _MaterializeEventLocationRef(cntx, entity);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);

                            CacheItem cItem = new CacheItem(callkey);
                            cItem.Value = ret;

                            // Create a cache expiration policy that includes the CacheItems.
                            CacheItemPolicy cip = new CacheItemPolicy();
                            cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                            cip.Priority = CacheItemPriority.Default;
                            if (ret != null) cache.Add(cItem, cip);
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private EventLocation _MaterializeEventLocationRef(CallContext cntx, EventStackFrame entity)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;

                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();
                repo.RDBContext.OpenRepoConnection(cntx, null);
                EventLocation result = repo.LoadUpperEventLocationRef(cntx, entity);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// lookup EventStackFrame by keys 
        /// </summary>
        public EventStackFrame LoadEntityByKey(CallContext cntx, int _ID, String _EventID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _ID, _EventID);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("EventStackFrame") + "_" + _ID + "_" + _EventID);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    EventStackFrame ret = cache[callkey] as EventStackFrame;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as EventStackFrame;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _LoadEntityByKey(cntx, _ID, _EventID);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);
                            // Only found records are cached. A missing key is looked up in the
                            // database again on every call instead of being remembered as absent.
                            if (ret != null)
                            {
                                CacheItem cItem = new CacheItem(callkey);
                                cItem.Value = ret;

                                // Create a cache expiration policy that includes the CacheItems.
                                CacheItemPolicy cip = new CacheItemPolicy();
                                cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                                cip.Priority = CacheItemPriority.Default;
                                cache.Add(cItem, cip);
                            }
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private EventStackFrame _LoadEntityByKey(CallContext cntx, int _ID, String _EventID)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;
                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();
                repo.RDBContext.OpenRepoConnection(cntx, null);
                EventStackFrame result = repo.RepoLookupByKey(cntx, _ID, _EventID);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        public EventStackFrame LoadEntityGraphRecurs(CallContext cntx, int _ID, String _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _ID, _EventID, excludedSets, futherDrillSets);
            else
            {
                // convert arguments to a unique string and calc the hash
                string deepsets = "";
                if (excludedSets != null)
                {
                    foreach (var eSet in excludedSets)
                        deepsets += "::" + eSet.ToString();
                }
                else
                    deepsets += "::ALL";

                deepsets += "::futher";
                if (futherDrillSets != null)
                {
                    foreach (var eSetDrill in futherDrillSets)
                    {
                        deepsets += "::" + eSetDrill.SetType.ToString();
                        if (eSetDrill.RelatedSets != null)
                        {
                            deepsets += ">>";
                            foreach (var eSet in eSetDrill.RelatedSets)
                                deepsets += "::" + eSet.ToString();
                        }
                        else
                            deepsets += ">>ALL";
                    }
                }
                else
                    deepsets += "::NONE";

                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                // The ID, the EventID and the option text are joined with no separator before
                // deepsets, and the result becomes part of the key.
                string callkey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("EventStackFrame") + "_" + _ID + "_" + _EventID + deepsets);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    EventStackFrame ret = cache[callkey] as EventStackFrame;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as EventStackFrame;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _LoadEntityGraphRecurs(cntx, _ID, _EventID, excludedSets, futherDrillSets);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);
                            // An empty graph result is not cached.
                            if (ret != null)
                            {
                                CacheItem cItem = new CacheItem(callkey);
                                cItem.Value = ret;

                                // Create a cache expiration policy that includes the CacheItems.
                                CacheItemPolicy cip = new CacheItemPolicy();
                                cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                                cip.Priority = CacheItemPriority.Default;
                                cache.Add(cItem, cip);
                            }
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private EventStackFrame _LoadEntityGraphRecurs(CallContext cntx, int _ID, String _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;
                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();
                repo.RDBContext.OpenRepoConnection(cntx, null);
                EventStackFrame result = repo.RepoLoadEntityGraphRecurs(cntx, _ID, _EventID, excludedSets, futherDrillSets);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// lookup EventStackFrame by partial keys (or parent key)
        /// </summary>
        public List<EventStackFrame> LoadEntityByNature(CallContext cntx, int _ID, String _EventID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _ID, _EventID);
            else
            {
                bool locked = false;
                bool locked2 = false;
                bool handled = true;
                string callkey = Md5Key("LoadEntityByNature::" + cntx.CacheKey("EventStackFrame") + "_" + _ID + "_" + _EventID);
                try
                {
                    // First look for it in cache and if not, momentarily block other reader then writer to
                    // add it to the cache.
                    _lock.EnterReadLock();
                    locked = true;
                    List<EventStackFrame> ret = cache[callkey] as List<EventStackFrame>;
                    _lock.ExitReadLock();
                    locked = false;
                    if (ret == null)
                    {
                        _lock.EnterWriteLock();
                        locked2 = true;
                        ret = cache[callkey] as List<EventStackFrame>;
                        if (ret == null)
                        {
                            handled = false;
                            ret = _LoadEntityByNature(cntx, _ID, _EventID);
                            handled = true;
                            int TimeOutSeconds = 10;
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]))
                                TimeOutSeconds = int.Parse(ConfigurationManager.AppSettings["EventStackFrameCacheTime"]);
                            // A null list is not cached. An empty list is cached.
                            if (ret != null)
                            {
                                CacheItem cItem = new CacheItem(callkey);
                                cItem.Value = ret;

                                // Create a cache expiration policy that includes the CacheItems.
                                CacheItemPolicy cip = new CacheItemPolicy();
                                cip.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(TimeOutSeconds));
                                cip.Priority = CacheItemPriority.Default;
                                cache.Add(cItem, cip);
                            }
                        }
                        _lock.ExitWriteLock();
                        locked2 = false;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    if (handled)
                        HandleException(ex);
                    else
                        throw;
                    return null;
                }
                finally
                {
                    if (locked)
                        _lock.ExitReadLock();
                    else if (locked2)
                        _lock.ExitWriteLock();
                }
            }
        }
        private List<EventStackFrame> _LoadEntityByNature(CallContext cntx, int _ID, String _EventID)
        {
            AspNetMemberRepoBase rFamily = null;
            EventStackFrameRepoBase repo = null;

            try
            {
                rFamily = datastore;
                cntx.CurrentDBContext = rFamily;
                // if repo database is supplied and different from that the datalayer class holds, repoint the class to the right one
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventStackFrameRepo();
                repo.RDBContext.OpenRepoConnection(cntx, null);
                List<EventStackFrame> result = repo.RepoLookupByNature(cntx, _ID, _EventID);
                return result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // The caller's languages are set before the options are built, so the labels come
                // back in the caller's language.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return EventStackFrameRepoBase.NextSorters(sorters);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
        }

        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                // The caller's languages are set before the options are built, so the filter
                // suggestions come back in the caller's language.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return EventStackFrameRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
        }
        #endregion
    }
}
