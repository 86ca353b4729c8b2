namespace GarreLix.RDB.Data.AspNetMember
{
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Cryptography;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

    /// <summary>
    /// EventLocationServiceImpl service implementation.
    /// </summary>
    public abstract class EventLocationServiceImpl: MarshalByRefObject
    {
        /// <summary>
        /// Optional per-instance repository family. When it is null, datastore falls back to the
        /// shared AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        AspNetMemberRepoBase _InstanceRepoFamily;

        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }

        /// <summary>
        /// Repository family used by every operation. It prefers InstanceRepoFamily and otherwise
        /// returns the shared AspNetMemberServiceImpl.RepoFamily, so one instance can be pointed at
        /// another store without affecting the rest.
        /// </summary>
        internal AspNetMemberRepoBase datastore
        {
            get
            {
                if (this.InstanceRepoFamily == null)
                {
                    lock (this)
                    {
                       return AspNetMemberServiceImpl.RepoFamily;
                    }
                }
                else
                    return this.InstanceRepoFamily;
            }
        }

        // handle EventLocationService exceptions
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Turns an arbitrary-length key text into a fixed 32-character lowercase hex string. MD5
        /// yields 16 bytes and each byte becomes two hex digits, so 16 x 2 = 32 characters whatever
        /// the length of the filter or query text fed in.
        /// </summary>
        static string Md5Key(string s)
        {
            MD5 md5 = MD5.Create();
            byte[] inp = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] md5o = md5.ComputeHash(inp);
            string rv = "";
            foreach (byte b in md5o)
                rv += b.ToString("x2");
            return rv;
        }
        /// <summary>
        /// One cache shared by every instance of this service. Entries expire after the configured
        /// time, so results written by other paths can stay visible until then.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-EventLocation");
        /// <summary>
        /// Guards the cache and the update manager table. Readers look up under the read lock; a
        /// miss is filled under the write lock, so only one thread loads a given key.
        /// </summary>
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// GetSetInfo EventLocationSet Operation<br/>
        /// Get Information about an EventLocationSet,
        /// for now only the set size is returned
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> <i>info <i data-id="$$refto_EventLocationSet">EventLocationSet</i></i>
        /// </param>
        ///<param name="filter">
        /// The filter further constraints the <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> <i>info <i data-id="$$refto_EventLocationSet">EventLocationSet</i></i>
        /// by filtering <i data-id="$$refto_EventLocationSet">EventLocation</i> according to the
        /// <b>LOCATOR CallerID Caller TARGET</b> <i>filter expression</i>
        /// </param>
        ///<returns> 
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> type value representation of <br/>
        /// the fetched  <b>LOCATOR CallerID Caller TARGET</b>  <i data-id="$$refto_EventLocationSet">EventLocationSet</i> <br/>
        /// or <b>LOCATOR CallerID Caller TARGET</b> null if the set is empty or any error occurred.
        /// </returns>
        public EventLocationSet GetSetInfo(CallContext cntx, string filter)
        {
            // Direct access bypasses the cache and the lock entirely and always goes to the store.
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // The operation-name prefix keeps identical arguments for different operations from
            // sharing an entry. The caller's cache key keeps callers apart.
            String key = Md5Key("GetSetInfo::" + cntx.CacheKey("EventLocation") + "_" + filter);
            try
            {
                // The read lock is released before the write lock is taken, because
                // ReaderWriterLockSlim does not allow entering the write lock while holding the
                // read lock.
                _lock.EnterReadLock(); lockWasTaken = true;
                EventLocationSet rv = EventLocationServiceImpl.cache[key] as EventLocationSet;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    // Checked again under the write lock because another thread may have filled
                    // the entry between the two locks.
                    rv = EventLocationServiceImpl.cache[key] as EventLocationSet;
                    if (rv == null)
                    {
                        // While the inner load runs, rethrow is false. An exception escaping
                        // _GetSetInfo, which has already gone through HandleException there, is
                        // then rethrown as is and not handled a second time below.
                        rethrow = false;
                        rv = this._GetSetInfo(cntx, filter);
                        rethrow = true;
                        // Cache lifetime in seconds, default 10. A non-numeric
                        // EventLocationCacheTime makes int.Parse throw; with rethrow true again,
                        // that goes to HandleException and the call returns null.
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                // Releases whichever lock is still held when an exception left the try block. The
                // flags are cleared right after each normal exit, so a lock is never released
                // twice.
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        // get set info with only filter
        private EventLocationSet _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                rFamily.OpenRepoConnection(cntx, null);

                EventLocationSet rv = new EventLocationSet();

                // get sorters information
                rv.Sorters = new List<QToken>();
                List<SortToken> ls = EventLocationRepoBase.GetSortOptions(false);
                // The first sort option is the default query used for counting. With no sort
                // options, EntityCount is left unset and only the empty sorter list is returned.
                SortToken def_sorter = ls.Count > 0 ? ls[0] : null;
                if (def_sorter != null)
                {
                    if (filter != null)
                    {
                        EventLocationFilter se = new EventLocationFilter();
                        // The parser must hand back the same filter object it was given. Any other
                        // node means the expression did not parse as a whole filter, and that is
                        // treated as an error.
                        IExpressionNode fltr = def_sorter.Provider.ParseBlock(se, filter);
                        if (fltr != se)
                            throw new Exception("filter expression error");
                        (def_sorter.Provider as EventLocationRepoBase.QueryProvider).InitQuery(se);
                        rv.SetFilter = filter;
                    }
                    rv.EntityCount = repo.RepoQueryItemCount(cntx, def_sorter);
                }

                // Every sort option is exposed to the client as a QToken, whether or not a filter
                // was supplied.
                foreach (SortToken s in ls)
                {
                    QToken m = new QToken();
                    m.TkName = s.Name;
                    m.DisplayAs = s.DisplayLabel;
                    m.IsEntityAccess = s.IsEntityAccess;
                    rv.Sorters.Add(m);
                }

                return rv;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closes through the family; rFamily is assigned first in the try block.
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// One UpdateManager per CallerID, guarded by _lock. Entries are removed only by
        /// RemoveUpdateManager once the manager's queue is empty.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Batches background updates for one caller. Queued entities are written every few seconds
        /// on a worker task using the CallContext of the caller that created the manager.
        /// </summary>
        internal class UpdateManager
        {
            CallContext cc;
            public CallContext CContext
            {
                get { return cc; }
                set { cc = value; }
            }
            object SyncRoot = new object();
            EventLocationServiceImpl svc = null;
            public UpdateManager(EventLocationServiceImpl svc)
            {
                this.svc = svc;
            }

            /// <summary>
            /// Signalled by the worker when it starts or is nudged; EnqueueUpdates waits on it
            /// before returning.
            /// </summary>
            ManualResetEventSlim evt = new ManualResetEventSlim(false);

            /// <summary>
            /// Taken under SyncRoot so it never sees the queue while the worker is taking or
            /// clearing it.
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

            List<EventLocation> _updates = null;
            List<EventLocation> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<EventLocation>();
                    return _updates;
                }
            }

            /// <summary>
            /// Merges new entities into the queue. An incoming entity that matches a queued one
            /// (IsEntityTheSame) has the queued changes merged into it and replaces it in place.
            /// The rest are appended. For example, with A and B queued and A' and C arriving, the
            /// queue becomes A' (merged), B, C.
            /// </summary>
            public void EnqueueUpdates(EventLocation[] entities)
            {
                lock (SyncRoot)
                {
                    // An empty or null batch changes nothing and does not touch the worker or the
                    // event.
                    if (entities == null || entities.Length == 0)
                        return;
                    // Reset before activation so the Wait below only returns after this call's
                    // start or nudge signal.
                    evt.Reset();
                    List<EventLocation> ins_en = new List<EventLocation>(entities);
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // Each queued item takes at most one match. The matched incoming entity is
                        // removed, so it is not appended again below.
                        int limit = ins_en.Count;
                        for (int j = 0; j < limit; j++)
                        {
                            if (updates[i].IsEntityTheSame(ins_en[j]))
                            {
                                EventLocation.MergeChanges(updates[i], ins_en[j]);
                                updates[i] = ins_en[j];
                                ins_en.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    foreach (EventLocation u in ins_en)
                        updates.Add(u);

                    TryActivateUpdateThread();

                    // Blocks the enqueuing caller, with SyncRoot held, until the worker has
                    // started or been signalled.
                    evt.Wait();
                }
            }

            Task _updateTask = null;

            bool IsUpdateThreadRunning = false;

            /// <summary>
            /// Starts a new worker if none is running or the previous task is no longer in the
            /// Running state; otherwise it only signals the event.
            /// </summary>
            void TryActivateUpdateThread()
            {
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }

            /// <summary>
            /// Worker loop. It flushes the whole queue every 5 s, waits another 5 s, and stops once
            /// the queue is empty and the manager has been removed from the table.
            /// </summary>
            void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Releases the enqueuer waiting in EnqueueUpdates.
                evt.Set();
                while (true)
                {
                    System.Threading.Thread.Sleep(5000);
                    EventLocation[] batch;
                    lock (SyncRoot)
                    {
                        // The queue is emptied before the write and any exception is swallowed,
                        // so a failed batch is not retried.
                        batch = updates.ToArray();
                        updates.Clear();
                    }
                    try
                    {
                        // A fresh empty set descriptor is passed; AddOrUpdateEntities does not
                        // read it.
                        svc.AddOrUpdateEntities(CContext, new EventLocationSet(), batch);
                    }
                    catch { }

                    System.Threading.Thread.Sleep(5000);
                    bool endUpdateThread;
                    lock (SyncRoot)
                    {
                        // Entities enqueued during the second sleep keep the worker alive for
                        // another round.
                        endUpdateThread = updates.Count == 0;
                    }
                    if (endUpdateThread)
                        endUpdateThread = svc.RemoveUpdateManager(CContext.CallerID);
                    if (endUpdateThread)
                        break;
                }
                IsUpdateThreadRunning = false;
            }
        }

        /// <summary>
        /// Removes a caller's manager only when its queue is empty. It returns true when removed or
        /// when no manager exists under that id, and false when entities are still queued.
        /// </summary>
        internal bool RemoveUpdateManager(String ManagerId)
        {
            bool up = true;
            _lock.EnterWriteLock();
            UpdateManager m = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out m))
            {
                up = m.IsQueueEmpty;
                if(up)
                    UpdateManagerTable.Remove(ManagerId);
            }
            _lock.ExitWriteLock();
            return up;
        }

        /// <summary>
        /// Queues entities for background writing under the caller's manager. It reads
        /// DisableAddOrUpdateOp from configuration on every call; only the exact value "true"
        /// disables it.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, EventLocationSet set, EventLocation[] entities)
        {
            if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");

            // The write lock is held across EnqueueUpdates, so lookup or creation of the manager
            // and queueing are done as one step for each caller.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager us = null;
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out us))
                {
                    // The first call for a CallerID fixes the CallContext used for all later
                    // background writes from that caller.
                    us = new UpdateManager(this);
                    us.CContext = cntx;
                    UpdateManagerTable.Add(cntx.CallerID, us);
                }
                us.EnqueueUpdates(entities);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        System.Nullable<bool> _disableAddOrUpdateOp = null;
        /// <summary>
        /// Read once per instance on first use and cached, so configuration changes after that are
        /// not seen by this instance. Only the exact value "true" disables.
        /// </summary>
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp =
                        !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                        && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                }
                return _disableAddOrUpdateOp.Value;
            }
        }
        /// <summary>
        /// Add or Update EventLocation Entities Operation<br/>
        /// Insert or update EventLocation entities to the <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be effected<br/>
        /// </param>
        /// <param name="entities">
        /// A list of <i data-id="$$refto_structure_EventLocation">EventLocation</i> updated entities<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the entities to be inserted or updated
        /// </param>
        /// <returns>
        /// The update operation status info as  <i data-id="$$refto_OperationResults">OperationResults</i>
        /// </returns>
        public ChangeOpResults<EventLocationUpdateResult> AddOrUpdateEntities(CallContext cntx, EventLocationSet set, EventLocation[] entities)
        {
            // Rejects the whole batch before any repository is set up.
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");

            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);
                // A transaction is used only when the context asks for it. Without one, each
                // entity is committed as its own write, and an error partway leaves the earlier
                // ones stored.
                if (cntx.UpdateTransaction)
                    repo.RDBContext.BeginRepoTransaction(cntx);

                List<EventLocationUpdateResult> merged = new List<EventLocationUpdateResult>();
                List<EventLocationUpdateResult> conflicts = new List<EventLocationUpdateResult>();

                foreach (EventLocation en in entities)
                {
                    // update db
                    EventLocationUpdateResult ent = repo.RepoAddOrUpdate(cntx, en);
                    // Conflicting entities are reported back and not counted as changed.
                    if (ent.ConflictItem != null)
                    {
                        conflicts.Add(ent);
                    }
                    else
                    {
                        merged.Add(ent);
                        // Only entries keyed by EventID are evicted: the LoadEntityByKey and
                        // LoadEntityByNature keys, built exactly as in those methods. Other cached
                        // queries keep their old results until they expire.
                        if ((ent.OpStatus & DBOperationStatus.NonConflictingChange) != 0)
                        {
                            _lock.EnterWriteLock();
                            string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("EventLocation") + "_" + ent.UpdatedItem.EventID);
                            EventLocationServiceImpl.cache.Remove(key);
                            key = Md5Key("LoadEntityByNature::" + cntx.CacheKey("EventLocation") + "_" + ent.UpdatedItem.EventID);
                            EventLocationServiceImpl.cache.Remove(key);
                            _lock.ExitWriteLock();
                        }
                    }
                }
                if (cntx.UpdateTransaction)
                    repo.RDBContext.CommitRepoAction(cntx);

                ChangeOpResults<EventLocationUpdateResult> rv = new ChangeOpResults<EventLocationUpdateResult>
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = merged.ToArray(),
                    ConflictEntities = conflicts.ToArray()
                };

                return rv;
            }
            catch (Exception e)
            {
                // Rollback only mirrors a transaction that was begun. The result on failure is
                // null rather than partial results.
                if (cntx.UpdateTransaction && repo != null)
                    if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }

        }

        System.Nullable<bool> _disableDeleteOp = null;
        /// <summary>
        /// Same one-time configuration read as DisableAddOrUpdateOp, for the DisableDeleteOp
        /// setting.
        /// </summary>
        private bool DisableDeleteOp
        {
            get
            {
                if (!_disableDeleteOp.HasValue)
                {
                    _disableDeleteOp =
                        !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableDeleteOp"])
                        && System.Configuration.ConfigurationManager.AppSettings["DisableDeleteOp"] == "true";
                }
                return _disableDeleteOp.Value;
            }
        }
        /// <summary>
        /// DeleteEntities EventLocation Entities Operation<br/>
        /// Delete EventLocation entities from the <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be effected<br/>
        /// </param>
        /// <param name="entities">
        /// A list of <i data-id="$$refto_structure_EventLocation">EventLocation</i> deleted entities<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the entities to be deleted
        /// </param>
        /// <returns>
        /// The operation status info as  <i data-id="$$refto_OperationResults">OperationResults</i>
        /// </returns>
        public OperationResults DeleteEntities(CallContext cntx, EventLocationSet set, EventLocation[] entities)
        {
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");

            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);
                // Deletes always run in a transaction, so either all listed entities are removed
                // or none are.
                repo.RDBContext.BeginRepoTransaction(cntx);

                // update db
                foreach (EventLocation en in entities)
                {
                    repo.RepoRemove(cntx, en);
                }
                repo.RDBContext.CommitRepoAction(cntx);

                return cntx.OpResults;
            }
            catch (Exception e)
            {
                if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                // On failure the operation messages gathered so far are returned, not null.
                return cntx.OpResults;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// NextPageBlock EventLocation Operation<br/>
        /// Fetch an <i data-id="$$_refto_EventLocationPageBlock">EventLocationPageBlock</i>
        /// starting from the given <i data-id="$$refto_EventLogStruc">EventLocation</i>
        /// prevlast argument.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter
        /// queries
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <param name="prevlast">
        /// The last <i data-id="$$refto_EventLocation">EventLocation</i> returned by the previous query instance
        /// acts as an anchor to the next page block.
        /// <b>LOCATOR CallerID Caller TARGET</b> the starting point for the next page block
        /// </param>
        /// <returns>
        /// An <i data-id="$$_refto_EventLocationPageBlock">EventLocationPageBlock</i> object
        /// <b>LOCATOR CallerID Returns TARGET</b> of type <i data-id="$$_refto_EventLocationPageBlock">EventLocationPageBlock</i>
        /// </returns>
        public EventLocationPageBlock NextPageBlock(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            EventLocation prevlast)
        {
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // The key covers the set, the query and the anchor entity; a null qexpr contributes an
            // empty part, and a null prevlast contributes "null".
            String key = Md5Key("NextPageBlock::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : "") + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                EventLocationPageBlock rv = EventLocationServiceImpl.cache[key] as EventLocationPageBlock;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as EventLocationPageBlock;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._NextPageBlock(cntx, set, qexpr, prevlast);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        // NextPageBlock
        private EventLocationPageBlock _NextPageBlock(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            EventLocation prevlast)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the page blocks
                return repo.RepoGetPageBlocks(cntx, set.PageSize_, query, prevlast, set.PageBlockSize);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// GetPageItems EventLocation Operation<br/>
        /// Fetch a page of entity items from the <b>LOCATOR CallerID Caller TARGET</b>
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i>.<br/>
        /// The page starts from the location after the given <i data-id="$$refto_EventLocation">EventLocation</i>
        /// parameter.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the LotSet to be queried
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <param name="prevlast">
        /// The last <i data-id="$$refto_EventLocation">EventLocation</i> the previous query anchor point
        /// <b>LOCATOR CallerID Caller TARGET</b> data location to start the new query from
        /// </param>
        /// <returns>
        /// An enumeration set of matching entities of type <i data-id="$$refto_EventLocation">EventLocation</i>
        /// <b>LOCATOR CallerID Returns TARGET</b> an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// </returns>
        public IEnumerable<EventLocation> GetPageItems(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            EventLocation prevlast)
        {
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // Same key layout as NextPageBlock but with its own prefix, so page items and page
            // blocks never share entries.
            String key = Md5Key("GetPageItems::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : "") + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventLocation> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._GetPageItems(cntx, set, qexpr, prevlast);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock(); 
            }
        }

        private IEnumerable<EventLocation> _GetPageItems(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            EventLocation prevlast)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the page items
                return repo.RepoGetPageItems(cntx, set.PageSize_, query, prevlast);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// QueryEntityCount EventLocation Operation<br/>
        /// Report the entity count inside the <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <returns>An <i><i data-id="$$_refto_EventLocationSet">EventLocationSet</i></i>
        /// object
        /// <b>LOCATOR CallerID Returns TARGET</b> of type <i><i data-id="$$_refto_EventLocationSet">EventLocationSet</i></i>
        /// </returns>
        public long QueryEntityCount(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            String key = Md5Key("QueryEntityCount::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : ""));

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                // The count is stored boxed, so a miss is detected by null. An error count of -1
                // from _QueryEntityCount is cached like any other value.
                object rv = cache[key];
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = cache[key];
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._QueryEntityCount(cntx, set, qexpr);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                // Unboxes the stored long. The cached value is always the long returned by
                // _QueryEntityCount.
                return (long)rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return 0;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private long _QueryEntityCount(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // count the matching items
                return repo.RepoQueryItemCount(cntx, query);
            }
            catch (Exception e)
            {
                HandleException(e);
                // -1 marks a failed count, which is distinct from 0 matches. The public method
                // returns 0 when the outer handler is used.
                return -1;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// QueryDatabase EventLocation Operation<br/>
        /// Fetch entities from the 
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <returns>
        /// An an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// <b>LOCATOR CallerID Returns TARGET</b> an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// </returns>
        public IEnumerable<EventLocation> QueryDatabase(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            String key = Md5Key("QueryDatabase::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : ""));

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventLocation> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._QueryDatabase(cntx, set, qexpr);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventLocation> _QueryDatabase(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the matching items
                return repo.RepoQueryAll(cntx, query);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// QueryDatabase EventLocation Operation with limit<br/>
        /// Fetch entities from the 
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <param name="maxRecords">
        /// Maximum records to limit the fetch size
        /// <b>LOCATOR CallerID Caller TARGET</b> Maximum records to limit the fetch size
        /// </param>
        /// <returns>
        /// An an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// <b>LOCATOR CallerID Returns TARGET</b> an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// </returns>
        public IEnumerable<EventLocation> QueryDatabaseLimited(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // maxRecords is part of the key, so the same query with different limits is cached
            // separately.
            String key = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : "") + "_max:" + maxRecords);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventLocation> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventLocation> _QueryDatabaseLimited(CallContext cntx,
            EventLocationSet set,
            QueryExpresion qexpr,
            int maxRecords)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the matching items
                return repo.RepoQueryAll(cntx, query, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// ConstraintQueryEntityCount EventLocation Operation<br/>
        /// Fetch entity count using chained constraints from the query result.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="constraints">
        /// <i data-id="$$refto_ConstraintQueryOp">ConstraintQueryOp</i> value toa constrain the matching op<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the constrain query operation
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <returns>
        /// An <i><i data-id="$$refto_EventLocationSet">EventLocationSet</i></i> object<br/>
        /// <b>LOCATOR CallerID Returns TARGET</b> of type <i><i data-id="$$refto_EventLocationSet">EventLocationSet</i></i>
        /// </returns>
        public long ConstraintQueryEntityCount(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // The constraints key and the query key are concatenated with no separator between
            // them.
            String key = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + constraints.CacheKey + ((qexpr != null) ? qexpr.CacheKey : ""));

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                object rv = cache[key];
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = cache[key];
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return (long)rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return 0;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private long _ConstraintQueryEntityCount(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // count the matching items
                return repo.RepoConstraintQueryCount(cntx, constraints, query);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints[] cnstSets,
            QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // The key depends on the order of the constraint sets.
            String key = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) + ((qexpr != null) ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                ConstraintsPtr[] rv = EventLocationServiceImpl.cache[key] as ConstraintsPtr[];
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as ConstraintsPtr[];
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                    cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Joins each constraint set's key followed by ", "; for example two sets with keys a and b
        /// give "a, b, ". An empty array gives an empty string.
        /// </summary>
        private string _constraintSetsKey(EventLocationSetConstraints[] cnstSets)
        {
            string k = "";
            foreach (var v in cnstSets)
                k += v.CacheKey + ", ";
            return k;
        }

        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints[] cnstSets,
            QueryExpresion qexpr)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // find the matching constraint sets
                return repo.RepoConstraintsFindMatches(cntx, cnstSets, query);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// ConstraintQuery EventLocation Operation<br/>
        /// Fetch entities using chained constraints from the query result.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="set">
        /// <i data-id="$$refto_EventLocationSet">EventLocationSet</i> entity set descriptor<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> the EventLocationSet to be queried
        /// </param>
        /// <param name="constraints">
        /// <i data-id="$$refto_ConstraintQueryOp">ConstraintQueryOp</i> value toa constrain the matching op
        /// <b>LOCATOR CallerID Caller TARGET</b> the constrain query operation
        /// </param>
        /// <param name="qexpr">
        /// <i data-id="$$refto_QueryExpr">QueryExpr</i> object returned from the previous sort, constrain or filter queries.
        /// <b>LOCATOR CallerID Caller TARGET</b> query description
        /// </param>
        /// <returns>
        /// An an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// <b>LOCATOR CallerID Returns TARGET</b> an enumaration of matching <i data-id="$$refto_EventLocation">EventLocation</i> items
        /// </returns>
        public IEnumerable<EventLocation> ConstraintQuery(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQuery(cntx, set, constraints, qexpr);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            String key = Md5Key("ConstraintQuery::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + constraints.CacheKey + ((qexpr != null) ? qexpr.CacheKey : ""));

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventLocation> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._ConstraintQuery(cntx, set, constraints, qexpr);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }

                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventLocation> _ConstraintQuery(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr)
        {

            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the matching items
                return repo.RepoConstraintQueryAll(cntx, constraints, query);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        public IEnumerable<EventLocation> ConstraintQueryLimited(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr,
            int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            String key = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("EventLocation") + "_" + set.CacheKey + "_" + constraints.CacheKey + ((qexpr != null) ? qexpr.CacheKey : "") + "_max:" + maxRecords);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventLocation> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventLocation> _ConstraintQueryLimited(CallContext cntx,
            EventLocationSet set,
            EventLocationSetConstraints constraints,
            QueryExpresion qexpr,
            int maxRecords)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // get the query sort/filter
                SortToken query = repo.GetRepoQuery(qexpr, set);
                // fetch the matching items
                return repo.RepoConstraintQueryAll(cntx, constraints, query, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// MaterializeEventLogRef EventLocation association operation <br/>
        /// Resolve the materialized value for the stated <i data-id="$$refto_RefAssoc">EventLocation</i> object
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information<br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="entity">
        /// <i data-id="$$refto_quickindex_EventLocation">EventLocation</i>
        /// reference pointer to the upper association endpoints materialization
        /// </param>
        /// <returns>
        /// The associated <i data-id="$$refto_logpointref_EventLog">EventLog</i>
        /// </returns>
        public EventLog MaterializeEventLogRef(CallContext cntx, EventLocation entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeEventLogRef(cntx, entity);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // Keyed by the entity's own cache key, so different states of the same entity are
            // cached separately.
            String key = Md5Key("MaterializeEventLogRef::" + cntx.CacheKey("EventLocation") + "_" + entity.CacheKey);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                EventLog rv = EventLocationServiceImpl.cache[key] as EventLog;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as EventLog;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._MaterializeEventLogRef(cntx, entity);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        if (rv != null) cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private EventLog _MaterializeEventLogRef(CallContext cntx, EventLocation entity)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // materialize the references
                EventLog rel = repo.LoadUpperEventLogRef(cntx, entity);
                return rel;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Builds only a descriptor for the related stack frames. It opens no connection and is not
        /// cached; the relation is expressed as an EventID equality filter.
        /// </summary>
        public EventStackFrameSet MaterializeEventStackFrames(CallContext cntx, EventLocation entity)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                EventStackFrameSet to = new EventStackFrameSet();
                to.NameSpace = "dbo";
                to.Name = "EventStackFrames " + GarreLix.RDB.Data.AspNetMember.Resources.StringResources.Table;
                to.EntityName = "EventStackFrame";
                // The EventID value is placed inside double quotes in the filter text.
                to.SetFilter =
                    "EventID == \"" + entity.EventID + "\"";
                return to;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Loads all related stack frames for the entity and caches the enumeration under the
        /// entity's cache key.
        /// </summary>
        public IEnumerable<EventStackFrame> MaterializeAllEventStackFrames(CallContext cntx, EventLocation entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllEventStackFrames(cntx, entity);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // EventStackFrame
            String key = Md5Key("MaterializeAllEventStackFrames::" + cntx.CacheKey("EventLocation") + "_" + entity.CacheKey);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                IEnumerable<EventStackFrame> rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventStackFrame>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as IEnumerable<EventStackFrame>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._MaterializeAllEventStackFrames(cntx, entity);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        CacheItem it = new CacheItem(key);
                        it.Value = rv;
                        CacheItemPolicy ip = new CacheItemPolicy();
                        ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                        ip.Priority = CacheItemPriority.Default;
                        cache.Add(it, ip);
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventStackFrame> _MaterializeAllEventStackFrames(CallContext cntx, EventLocation entity)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // materialize the lower enumeration
                IEnumerable<EventStackFrame> rel = repo.RepoQueryAllLowerEventStackFrames(cntx, entity, null);
                return rel;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// LoadEntityByKey EventLocation Operation<br/>
        /// Fetch an EventLocation entity using the it's EventLocation structure
        /// from the <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.<br/>
        /// The operation will return the fetched EventLocation entity if the key is valid,
        /// otherwise null value.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="_EventID">
        /// Value of <i data-id="$$refto_quickindex_EventLocation">EventLocation</i> to load
        /// </param>
        /// <returns>
        /// The remote EventLocation entity object if found, otherwise null
        /// </returns>
        public EventLocation LoadEntityByKey(CallContext cntx, System.String _EventID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _EventID);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // This key must match the one AddOrUpdateEntities builds for eviction after a change.
            String key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("EventLocation") + "_" + _EventID);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                EventLocation rv = EventLocationServiceImpl.cache[key] as EventLocation;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as EventLocation;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._LoadEntityByKey(cntx, _EventID);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        // A lookup that finds nothing is not cached, so every lookup of a missing
                        // key goes to the store.
                        if (rv != null)
                        {
                            CacheItem it = new CacheItem(key);
                            it.Value = rv;
                            CacheItemPolicy ip = new CacheItemPolicy();
                            ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                            ip.Priority = CacheItemPriority.Default;
                            cache.Add(it, ip);
                        }
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private EventLocation _LoadEntityByKey(CallContext cntx, System.String _EventID)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // materialize the entity
                EventLocation rel = repo.RepoLookupByKey(cntx, _EventID);
                return rel;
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

        // Operations based on and returning EventLocation
        public EventLocation LoadEntityGraphRecurs(CallContext cntx, System.String _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _EventID, excludedSets, futherDrillSets);
            // Encodes the exclusion and drill-down lists into the key. For example, null
            // excludedSets and null futherDrillSets give "::ALL::futher::NONE". The element order
            // changes the key.
            string key1 = "";
            if (excludedSets != null)
                foreach (var et in excludedSets)
                    key1 += "::" + et.ToString();
            else
                key1 += "::ALL";

            key1 += "::futher";
            if(futherDrillSets != null)
                foreach (var fr in futherDrillSets)
                {
                    key1 += "::" + fr.SetType.ToString();
                    // A drill set without related sets is recorded as ">>ALL".
                    if (fr.RelatedSets != null)
                    {
                        key1 += ">>";
                        foreach (var r in fr.RelatedSets)
                            key1 += "::" + r.ToString();
                    }
                    else
                        key1 += ">>ALL";
                }
            else
                key1 += "::NONE";

            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            String key = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("EventLocation") + "_" + _EventID + key1);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                EventLocation rv = EventLocationServiceImpl.cache[key] as EventLocation;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as EventLocation;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._LoadEntityGraphRecurs(cntx, _EventID, excludedSets, futherDrillSets);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        if (rv != null)
                        {
                            CacheItem it = new CacheItem(key);
                            it.Value = rv;
                            CacheItemPolicy ip = new CacheItemPolicy();
                            ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                            ip.Priority = CacheItemPriority.Default;
                            cache.Add(it, ip);
                        }
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private EventLocation _LoadEntityGraphRecurs(CallContext cntx, System.String _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // materialize the entity graph
                EventLocation rel = repo.RepoLoadEntityGraphRecurs(cntx, _EventID, excludedSets, futherDrillSets);
                return rel;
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
        /// LoadEntityByNature EventLocation Operation<br/>
        /// Fetch an 
        /// object using the attributes of its <i data-id="$$refto_structure_EventLocation">EventLocation</i>
        /// structure located in the <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> EventLocation type data store.<br/>
        /// The operation will return the fetched EventLocation entity set if matchig entities found,
        /// otherwise null value is returned.
        /// </summary>
        /// <param name="cntx">
        /// CallContext type providing remote caller user and authentication information <br/>
        /// <b>LOCATOR CallerID Caller TARGET</b> info
        /// </param>
        /// <param name="_EventID">
        /// Value of <i data-id="$$refto_quickindex_EventLocation">EventLocation</i> to load
        /// </param>
        /// <returns>
        /// Return and <i><i data-id="$$_refto_EventLocation">EventLocation</i></i> entity collection
        /// on success, otherwise return null.
        /// </returns>
        public List<EventLocation> LoadEntityByNature(CallContext cntx, System.String _EventID)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _EventID);
            bool lockWasTaken = false;
            bool lockWasTaken2 = false;
            bool rethrow = true;
            // This key must match the one AddOrUpdateEntities evicts after a change.
            String key = Md5Key("LoadEntityByNature::" + cntx.CacheKey("EventLocation") + "_" + _EventID);

            try
            {
                _lock.EnterReadLock(); lockWasTaken = true;
                List<EventLocation> rv = EventLocationServiceImpl.cache[key] as List<EventLocation>;
                _lock.ExitReadLock(); lockWasTaken = false;
                if (rv == null)
                {
                    _lock.EnterWriteLock(); lockWasTaken2 = true;
                    rv = EventLocationServiceImpl.cache[key] as List<EventLocation>;
                    if (rv == null)
                    {
                        rethrow = false;
                        rv = this._LoadEntityByNature(cntx, _EventID);
                        rethrow = true;
                        int exptime = 10; // seconds
                        if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]))
                            exptime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["EventLocationCacheTime"]);
                        // Null results are not cached, so missing matches are looked up in the
                        // store on every call.
                        if (rv != null)
                        {
                            CacheItem it = new CacheItem(key);
                            it.Value = rv;
                            CacheItemPolicy ip = new CacheItemPolicy();
                            ip.AbsoluteExpiration = DateTime.Now.AddSeconds(exptime);
                            ip.Priority = CacheItemPriority.Default;
                            cache.Add(it, ip);
                        }
                    }
                    _lock.ExitWriteLock(); lockWasTaken2 = false;
                }
                return rv;
            }
            catch (Exception e)
            {
                if (rethrow)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (lockWasTaken) _lock.ExitReadLock();
                else if (lockWasTaken2) _lock.ExitWriteLock();
            }
        }

        private List<EventLocation> _LoadEntityByNature(CallContext cntx, System.String _EventID)
        {
            /// create the service instance
            AspNetMemberRepoBase rFamily = null;
            EventLocationRepoBase repo = null;
            try
            {
                // setup the repo
                rFamily = this.datastore;
                cntx.CurrentDBContext = rFamily;
                RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateEventLocationRepo();

                // open db connection
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // materialize the entity
                List<EventLocation> rel = repo.RepoLookupByNature(cntx, _EventID);
                return rel;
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

        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // Sets the caller's accept languages before building the options so labels are
                // resolved for that caller.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return EventLocationRepoBase.NextSorters(sorters);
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
                // Same language setup as GetNextSorterOps before building the filter options.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return EventLocationRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
        }
    }
}
