/*
 * Serves Application_ entities and their related sets through a repository family, with an
 * in-memory cache in front of most reads and a per-caller background queue in front of batched
 * writes. Each cached read first checks cntx.DirectDataAccess. Otherwise it hashes a string made
 * from the operation name, the context's cache key and its arguments with Md5Key, and looks that
 * up in the static MemoryCache under the static ReaderWriterLockSlim. On a miss it calls its
 * private underscore twin, which opens a connection, makes one repository call and closes the
 * connection. AddOrUpdateEntities and DeleteEntities write directly, while
 * EnqueueNewOrUpdateEntities hands entities to an UpdateManager kept per CallerID, whose task
 * flushes them to AddOrUpdateEntities on a timer and retires through RemoveUpdateManager. Caught
 * failures go to the subclass's HandleException and become null, 0 or -1 results.
 */
using GarreLix.RDB.Data.AspNetMember.Resources;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// A subclass supplies HandleException. Deriving from MarshalByRefObject lets instances be
    /// called by reference across application domain boundaries.
    /// </summary>
    public abstract class Application_ServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// This is the repository family set on this instance. While it is null, datastore falls
        /// back to the shared AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        private AspNetMemberRepoBase _InstanceRepoFamily;
        
        /// <summary>
        /// Receives the exceptions the data methods catch. Those methods then return null, 0, -1 or
        /// cntx.OpResults themselves, so what a caller observes on failure depends on what the
        /// subclass does here.
        /// </summary>
        internal abstract void HandleException(Exception e);        
        /// <summary>
        /// Can be set per instance to point this service at its own repository family instead of
        /// the shared one.
        /// </summary>
        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }
        /// <summary>
        /// Resolved again on every data call. The instance family wins when it is set; otherwise
        /// the shared AspNetMemberServiceImpl.RepoFamily is read while holding a monitor on this
        /// instance.
        /// </summary>
        internal AspNetMemberRepoBase datastore
        {
            get
            {
                if (this.InstanceRepoFamily == null)
                { lock (this) return AspNetMemberServiceImpl.RepoFamily; }
                else return this.InstanceRepoFamily;
            }
        }        

        /// <summary>
        /// Turns an arbitrarily long composed cache key into a fixed 32-character lowercase hex
        /// string. The UTF-8 bytes are hashed to 16 bytes, and each byte becomes two digits through
        /// "x2", so a byte of 10 becomes "0a". Keys of any length therefore map to one short
        /// MemoryCache key.
        /// </summary>
        private static string Md5Key(string s)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            string md5s = "";
            foreach (byte b in hash)
                md5s += b.ToString("x2");
            return md5s;
        }

        #region ReadOnly Operations
        /// <summary>
        /// Returns set metadata: the entity count under the optional filter, plus the available
        /// sort options. The result is cached for Application_CacheTime seconds under a key built
        /// from the operation name, the context's Application_ cache key and the filter text.
        /// </summary>
        public Application_Set GetSetInfo(CallContext cntx, string filter)
        {
            // DirectDataAccess bypasses both the cache and its locks, so every such call goes
            // straight to the database.
            if (cntx.DirectDataAccess) return _GetSetInfo(cntx, filter);
            // locker and fetcher record which lock is currently held, so the finally block
            // releases exactly that lock if anything throws. _opSucc is false only while the
            // underscore method runs, which lets the catch block rethrow an exception escaping the
            // load instead of handing it to HandleException.
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("GetSetInfo::" + cntx.CacheKey("Application_") + "_" + filter);
            try
            {
                // The first lookup takes only the read lock, so concurrent cache hits do not block
                // one another.
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as Application_Set;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    // On a miss the write lock is taken and the cache is checked again. Another
                    // thread may have filled the entry between this thread releasing the read lock
                    // and getting the write lock, and the second check keeps the database load to
                    // one thread.
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as Application_Set;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _GetSetInfo(cntx, filter); _opSucc = true;
                        // Expiry defaults to 10 seconds, and a non-empty Application_CacheTime
                        // setting replaces it. A non-numeric value makes int.Parse throw after
                        // _opSucc is back to true, so the catch passes it to HandleException and
                        // the call returns null while finally releases the write lock.
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        // The expiry is absolute: the entry is dropped after the fixed interval
                        // however often it is read. With the default of 10, a result loaded at
                        // second 0 is reloaded by the first call after second 10.
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                // This is reached with a flag still set only when an exception left a lock held.
                // On the normal path both flags were cleared right after each exit.
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The count uses only the first sort option the repository offers, while Sorters gets a
        /// token for every option. When there are no sort options, EntityCount is left unset and
        /// the filter is never parsed.
        /// </summary>
        private Application_Set _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                // Points the context at this repository family and prepares its database before
                // creating the Application_ repository. The connection opened below is tied to
                // rFamily, which the finally block closes.
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();
                
                rFamily.OpenRepoConnection(cntx);
                Application_Set set = new Application_Set();
                set.Sorters = new List<QToken>();

                var _sorters = Application_RepoBase.GetSortOptions();
                SortToken sorter = _sorters.Count > 0 ? _sorters[0] : null;

                if (sorter != null)
                {
                    if (filter != null)
                    {
                        IExpressionNode fltr = new Application_Filter();
                        // ParseBlock must hand back the same filter node it was given. Any other
                        // result counts as a filter error and is thrown, which lands in
                        // HandleException and gives a null return.
                        var x = sorter.Provider.ParseBlock(fltr, filter);
                        if (x != fltr) throw new Exception("filter expression error");
                        (sorter.Provider as Application_RepoBase.QueryProvider).InitQuery(fltr);
                        set.SetFilter = filter;
                    }

                    set.EntityCount = repo.RepoQueryItemCount(cntx, sorter);
                }
                // The sorter list is built independently of the filter and carries each option's
                // name, display label and entity-access flag.
                foreach (var s in _sorters)
                {
                    QToken itm = new QToken();
                    itm.TkName = s.Name; itm.DisplayAs = s.DisplayLabel;
                    itm.IsEntityAccess = s.IsEntityAccess;
                    set.Sorters.Add(itm);
                }

                return set;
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
        /// An UpdateManager's own task calls this to retire itself. It returns true when no manager
        /// exists for the id or when that manager's queue is empty, and it removes the entry only
        /// in the second case. It holds the same static write lock that EnqueueNewOrUpdateEntities
        /// holds, so no enqueue can slip in between the emptiness check and the removal.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool hasRemoved = true;
            _lock.EnterWriteLock();
            UpdateManager man = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out man))
            {
                // A false result means updates arrived in the meantime, and the calling task keeps
                // running.
                hasRemoved = man.IsQueueEmpty;
                if(hasRemoved) UpdateManagerTable.Remove(ManagerId);
            }                
            _lock.ExitWriteLock();
            return hasRemoved;
        }

        /// <summary>
        /// Queues entities for a delayed, batched write instead of writing them now. One
        /// UpdateManager per cntx.CallerID collects them, and its task later calls
        /// AddOrUpdateEntities. The DisableAddOrUpdateOp setting is read directly here on every
        /// call, whereas AddOrUpdateEntities uses the per-instance cached value.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, Application_Set set, Application_[] entities)
        {
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");
            // The static write lock guards UpdateManagerTable. It stays held while EnqueueUpdates
            // waits for the update task's signal, so cached reads in every instance pause until
            // then.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager man = null;
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out man))
                {
                    // The context is stored only when the manager is created. Later enqueues from
                    // the same caller reuse that first context for the background writes.
                    man = new UpdateManager(this);
                    man.CContext = cntx;
                    UpdateManagerTable.Add(cntx.CallerID, man);
                }
                man.EnqueueUpdates(entities);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Writes each entity through the repository one at a time, sorting the results into
        /// changed and conflicting lists. With cntx.UpdateTransaction set, all writes share one
        /// transaction that is committed at the end and rolled back on any exception.
        /// </summary>
        public ChangeOpResults<Application_UpdateResult> AddOrUpdateEntities(CallContext cntx, Application_Set set, Application_[] entities)
        {
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                // The same UpdateTransaction flag decides the commit and the rollback below.
                // Without it, each write runs outside any transaction.
                if (cntx.UpdateTransaction) repo.RDBContext.BeginRepoTransaction(cntx);

                List<Application_UpdateResult> updtList = new List<Application_UpdateResult>();
                List<Application_UpdateResult> confList = new List<Application_UpdateResult>();
                Application_UpdateResult result;

                foreach(var e in entities)
                {
                    result = repo.RepoAddOrUpdate(cntx, e);
                    // A result carrying a ConflictItem goes only to ConflictEntities and triggers
                    // no cache eviction.
                    if(result.ConflictItem != null) confList.Add(result);
                    else
                    {
                        updtList.Add(result);
                        // Only results flagged TypeChanged evict cache entries, and only the
                        // by-key and by-name lookups. Cached queries, pages and counts keep their
                        // values until their time runs out. The keys are rebuilt with the exact
                        // string formats that LoadEntityByKey and LoadEntityByNature use, so
                        // changing either format means changing it here as well.
                        if ((result.OpStatus & OpStatus.TypeChanged) != 0)
                        {
                            // The write lock is taken once per evicted entity. Because the lock is
                            // created with default settings and so allows no recursion, this
                            // thread must not already hold _lock.
                            _lock.EnterWriteLock();
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("Application_") + "_" + result.UpdatedItem.ID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("Application_") + "_" + result.UpdatedItem.Name));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                if (cntx.UpdateTransaction) repo.RDBContext.CommitRepoAction(cntx);
                // OpMsgs carries whatever messages were recorded in the context's OpResults during
                // the writes.
                var rslt = new ChangeOpResults<Application_UpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = updtList.ToArray(),
                    ConflictEntities = confList.ToArray()
                };
                return rslt;
            }
            catch (Exception e)
            {
                // A rollback is attempted only when a transaction was requested and the repository
                // exists. The caller then gets null rather than a partial result.
                if (cntx.UpdateTransaction && repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Removes the entities inside a transaction that is always used, whatever
        /// cntx.UpdateTransaction says, so a failure on any entity rolls back the transaction that
        /// covers the earlier removals. Success and failure both return cntx.OpResults rather than
        /// null.
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, Application_Set set, Application_[] entities)
        {
            // Uses the lazily cached setting, so a change to DisableDeleteOp after this instance's
            // first check has no effect.
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                repo.RDBContext.BeginRepoTransaction(cntx);

                foreach (var e in entities)
                {
                    repo.RepoRemove(cntx, e);
                }

                repo.RDBContext.CommitRepoAction(cntx);
                return cntx.OpResults;
            }
            catch (Exception e)
            {
                if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return cntx.OpResults;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached per set, query and page position. The key joins set.CacheKey, the query's key
        /// (empty when qexpr is null) and the previous last item's key (the word null for the first
        /// block). With no query and no previous item, the hashed string ends in "_&lt;set
        /// key&gt;__null".
        /// </summary>
        public Application_PageBlock NextPageBlock(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast)
        {
            if (cntx.DirectDataAccess) return _NextPageBlock(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("NextPageBlock::" + cntx.CacheKey("Application_") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as Application_PageBlock;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as Application_PageBlock;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _NextPageBlock(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a sorter from the query and the set, then asks the repository for page blocks
        /// following prevlast, using the set's page size and block size.
        /// </summary>
        private Application_PageBlock _NextPageBlock(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                var list = repo.RepoGetPageBlocks(cntx, set.PageSize_, sorter, prevlast, set.PageBlockSize);
                return list;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closes through repo.RDBContext, so if creating the repository failed, nothing is
                // closed here.
                if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Uses the same caching scheme as NextPageBlock, keyed under GetPageItems, but returns the
        /// items of one page after prevlast. The repository's enumerable is stored exactly as
        /// returned and handed to every caller that hits this key.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Application_> GetPageItems(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast)
        {
            if (cntx.DirectDataAccess) return _GetPageItems(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("GetPageItems::" + cntx.CacheKey("Application_") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<Application_>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<Application_>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _GetPageItems(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads one page of set.PageSize_ items following prevlast, in the order defined by the
        /// sorter built from qexpr and the set.
        /// </summary>
        private IEnumerable<Application_> _GetPageItems(CallContext cntx, Application_Set set, QueryExpresion qexpr, Application_ prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                var list = repo.RepoGetPageItems(cntx, set.PageSize_, sorter, prevlast);
                return list;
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
        /// The count is stored boxed as an object and unboxed on return. The lookups here skip the
        /// type test used elsewhere because only the long from _QueryEntityCount is stored under
        /// this key.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, Application_Set set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryEntityCount(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // The key has no page position, so there is one count per context, set and query. A
            // null qexpr adds an empty segment, so the string ends in "_<set key>_".
            var uniqKey = Md5Key("QueryEntityCount::" + cntx.CacheKey("Application_") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey];
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey];
                    if (answr == null)
                    {
                        _opSucc = false; answr = _QueryEntityCount(cntx, set, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                // On a handled failure, 0 is returned without being cached.
                return (long)answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return 0; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Counts matching rows with the sorter built from qexpr and set. A handled failure returns
        /// -1, which the caching wrapper stores and returns like any other count, so -1 marks a
        /// failed count.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, Application_Set set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                var count = repo.RepoQueryItemCount(cntx, sorter);
                return count;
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

        /// <summary>
        /// Returns every entity matching qexpr within the set, with no row limit, cached under the
        /// set and query keys only.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Application_> QueryDatabase(CallContext cntx, Application_Set set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryDatabase(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabase::" + cntx.CacheKey("Application_") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<Application_>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<Application_>;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _QueryDatabase(cntx,set,qexpr);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch(Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<Application_> _QueryDatabase(CallContext cntx, Application_Set set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                var list = repo.RepoQueryAll(cntx, sorter);
                return list;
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
        /// Works like QueryDatabase but is capped at maxRecords. The limit is part of the key, so
        /// the same query with maxRecords of 50 and of 100 is cached as two separate entries ending
        /// in "_max:50" and "_max:100".
        /// </summary>
        public System.Collections.Generic.IEnumerable<Application_> QueryDatabaseLimited(CallContext cntx, Application_Set set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("Application_") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<Application_>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<Application_>;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Passes maxRecords to the repository's RepoQueryAll overload that takes a limit.
        /// </summary>
        private IEnumerable<Application_> _QueryDatabaseLimited(CallContext cntx, Application_Set set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                var list = repo.RepoQueryAll(cntx, sorter, maxRecords);
                return list;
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
        #endregion

        /// <summary>
        /// Opens no connection and runs no query. It returns a descriptor of the EventLogs table
        /// scoped to this application, whose SetFilter text quotes entity.ID, so an ID of abc
        /// yields AppID == "abc". This filter uses AppID, while the Role, UserAppMember and
        /// UserProfile descriptors below use ApplicationID.
        /// </summary>
        public EventLogSet MaterializeEventLogs(CallContext cntx, Application_ entity)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                var set = new EventLogSet();
                set.NameSpace = "dbo";
                // The display name is the table's plural name followed by StringResources.Table.
                set.Name = "EventLogs "+StringResources.Table;
                set.EntityName = "EventLog";
                set.SetFilter = "AppID == \""+ entity.ID+"\"";
                return set;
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
        /// Loads the event log rows belonging to one application, cached per application through
        /// entity.CacheKey in the key.
        /// </summary>
        public IEnumerable<EventLog> MaterializeAllEventLogs(CallContext cntx, Application_ entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeAllEventLogs(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeAllEventLogs::" + cntx.CacheKey("Application_") + "_" + entity.CacheKey);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<EventLog>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<EventLog>;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _MaterializeAllEventLogs(cntx, entity);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        private IEnumerable<EventLog> _MaterializeAllEventLogs(CallContext cntx, Application_ entity)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var list = repo.RepoQueryAllLowerEventLogs(cntx, entity, null);
                return list;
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
		/// Same descriptor pattern for the Roles table, filtered on ApplicationID equal to the
		/// quoted entity.ID.
		/// </summary>
		public RoleSet MaterializeRoles(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				var set = new RoleSet();
				set.NameSpace = "dbo";
				set.Name = "Roles " + StringResources.Table;
				set.EntityName = "Role";
				set.SetFilter = "ApplicationID == \"" + entity.ID + "\"";
				return set;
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
		/// Returns the roles under one application from the cache. A repeat call within the cache
		/// time returns the same enumerable without touching the database.
		/// </summary>
		public IEnumerable<Role> MaterializeAllRoles(CallContext cntx, Application_ entity)
		{
			if (cntx.DirectDataAccess) return _MaterializeAllRoles(cntx, entity);
			var locker = false;
			var fetcher = false;
			var _opSucc = true;
			var uniqKey = Md5Key("MaterializeAllRoles::" + cntx.CacheKey("Application_") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock(); locker = true;
				var answr = cache[uniqKey] as IEnumerable<Role>;
				_lock.ExitReadLock(); locker = false;
				if (answr == null)
				{
					_lock.EnterWriteLock(); fetcher = true;
					answr = cache[uniqKey] as IEnumerable<Role>;
					if (answr == null)
					{
						_opSucc = false;answr = _MaterializeAllRoles(cntx, entity);_opSucc = true;
						var time = 10;//in sec
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
							time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
						CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
						CacheItemPolicy plc = new CacheItemPolicy()
						{
							AbsoluteExpiration = DateTime.Now.AddSeconds(time),
							Priority = CacheItemPriority.Default
						};
						cache.Add(itm, plc);
					}
					_lock.ExitWriteLock(); fetcher = false;
				}
				return answr;
			}
			catch (Exception e)
			{ if (_opSucc) { HandleException(e); return null; } else throw; }
			finally
			{
				if (locker) _lock.ExitReadLock();
				else if (fetcher) _lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Reads the roles through RepoQueryAllLowerRoles using the same call shape as the event
		/// log helper.
		/// </summary>
		private IEnumerable<Role> _MaterializeAllRoles(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				repo.RDBContext.OpenRepoConnection(cntx);
				var list = repo.RepoQueryAllLowerRoles(cntx, entity, null);
				return list;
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
		/// Descriptor for the UserAppMembers table, the membership rows of this application,
		/// filtered on ApplicationID.
		/// </summary>
		public UserAppMemberSet MaterializeUserAppMembers(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				var set = new UserAppMemberSet();
				set.NameSpace = "dbo";
				set.Name = "UserAppMembers " + StringResources.Table;
				set.EntityName = "UserAppMember";
				set.SetFilter = "ApplicationID == \"" + entity.ID + "\"";
				return set;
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
		/// Returns the cached membership rows of one application. _MaterializeAllAppUsers reads
		/// these rows as well, but through its own query rather than through this cache.
		/// </summary>
		public IEnumerable<UserAppMember> MaterializeAllUserAppMembers(CallContext cntx, Application_ entity)
		{
			if (cntx.DirectDataAccess) return _MaterializeAllUserAppMembers(cntx, entity);
			var locker = false;
			var fetcher = false;
			var _opSucc = true;
			var uniqKey = Md5Key("MaterializeAllUserAppMembers::" + cntx.CacheKey("Application_") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock(); locker = true;
				var answr = cache[uniqKey] as IEnumerable<UserAppMember>;
				_lock.ExitReadLock(); locker = false;
				if (answr == null)
				{
					_lock.EnterWriteLock(); fetcher = true;
					answr = cache[uniqKey] as IEnumerable<UserAppMember>;
					if (answr == null)
					{
						_opSucc = false;answr = _MaterializeAllUserAppMembers(cntx, entity);_opSucc = true;
						var time = 10;//in sec
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
							time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
						CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
						CacheItemPolicy plc = new CacheItemPolicy()
						{
							AbsoluteExpiration = DateTime.Now.AddSeconds(time),
							Priority = CacheItemPriority.Default
						};
						cache.Add(itm, plc);
					}
					_lock.ExitWriteLock(); fetcher = false;
				}
				return answr;
			}
			catch (Exception e)
			{ if (_opSucc) { HandleException(e); return null; } else throw; }
			finally
			{
				if (locker) _lock.ExitReadLock();
				else if (fetcher) _lock.ExitWriteLock();
			}
		}

		private IEnumerable<UserAppMember> _MaterializeAllUserAppMembers(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				repo.RDBContext.OpenRepoConnection(cntx);
				var list = repo.RepoQueryAllLowerUserAppMembers(cntx, entity, null);
				return list;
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
		/// The Users filter reaches the application through the membership path, so an ID of abc
		/// gives UserAppMember.Application_Ref.ID == "abc".
		/// </summary>
		public UserSet MaterializeAppUsers(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				var set = new UserSet();
				set.NameSpace = "dbo";
				set.Name = "Users " + StringResources.Table;
				set.EntityName = "User";
				set.SetFilter = "UserAppMember.Application_Ref.ID == \"" + entity.ID + "\"";
				return set;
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
		/// Returns the cached users of one application, as assembled by _MaterializeAllAppUsers
		/// from membership rows, keyed by entity.CacheKey.
		/// </summary>
		public IEnumerable<User> MaterializeAllAppUsers(CallContext cntx, Application_ entity)
		{
			if (cntx.DirectDataAccess) return _MaterializeAllAppUsers(cntx, entity);
			var locker = false;
			var fetcher = false;
			var _opSucc = true;
			var uniqKey = Md5Key("MaterializeAllAppUsers::" + cntx.CacheKey("Application_") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock(); locker = true;
				var answr = cache[uniqKey] as IEnumerable<User>;
				_lock.ExitReadLock(); locker = false;
				if (answr == null)
				{
					_lock.EnterWriteLock(); fetcher = true;
					answr = cache[uniqKey] as IEnumerable<User>;
					if (answr == null)
					{
						_opSucc = false;answr = _MaterializeAllAppUsers(cntx, entity);_opSucc = true;
						var time = 10;//in sec
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
							time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
						CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
						CacheItemPolicy plc = new CacheItemPolicy()
						{
							AbsoluteExpiration = DateTime.Now.AddSeconds(time),
							Priority = CacheItemPriority.Default
						};
						cache.Add(itm, plc);
					}
					_lock.ExitWriteLock(); fetcher = false;
				}
				return answr;
			}
			catch (Exception e)
			{ if (_opSucc) { HandleException(e); return null; } else throw; }
			finally
			{
				if (locker) _lock.ExitReadLock();
				else if (fetcher) _lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Collects users by way of memberships rather than a direct user query. Each membership's
		/// user reference is loaded, and a shallow copy of that user is returned.
		/// </summary>
		private IEnumerable<User> _MaterializeAllAppUsers(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				repo.RDBContext.OpenRepoConnection(cntx);
				var idlist = new List<User>();
				// ToArray materializes the membership query before the loop, so the LoadUserRef
				// calls run over a fixed array.
				var memlist = repo.RepoQueryLowerUserAppMembers(cntx, entity, null).ToArray();
				User tmp;
				string key;
				foreach(var mbr in memlist)
				{
					mbr.LoadUserRef();
					// Memberships without a user are skipped, so the result can be shorter than
					// the membership list.
					if(mbr.UserRef != null)
					{
						key = mbr.UserRef.DistinctString;
						// The copy is made with three false flags, and DistinctString is then set
						// on it from the loaded user, so the returned user carries the same
						// distinct key.
						tmp = mbr.UserRef.ShallowCopy(false, false, false);
						tmp.DistinctString = key;
						idlist.Add(tmp);
					}
				}
				return idlist;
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
		/// Descriptor for the UserProfiles table of this application, filtered on ApplicationID
		/// like roles and memberships.
		/// </summary>
		public UserProfileSet MaterializeUserProfiles(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				var set = new UserProfileSet();
				set.NameSpace = "dbo";
				set.Name = "UserProfiles " + StringResources.Table;
				set.EntityName = "UserProfile";
				set.SetFilter = "ApplicationID == \"" + entity.ID + "\"";
				return set;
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
		/// Returns the cached profiles of one application, keyed by entity.CacheKey.
		/// </summary>
		public IEnumerable<UserProfile> MaterializeAllUserProfiles(CallContext cntx, Application_ entity)
		{
			if (cntx.DirectDataAccess) return _MaterializeAllUserProfiles(cntx, entity);
			var locker = false;
			var fetcher = false;
			var _opSucc = true;
			var uniqKey = Md5Key("MaterializeAllUserProfiles::" + cntx.CacheKey("Application_") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock(); locker = true;
				var answr = cache[uniqKey] as IEnumerable<UserProfile>;
				_lock.ExitReadLock(); locker = false;
				if (answr == null)
				{
					_lock.EnterWriteLock(); fetcher = true;
					answr = cache[uniqKey] as IEnumerable<UserProfile>;
					if (answr == null)
					{
						_opSucc = false;answr = _MaterializeAllUserProfiles(cntx, entity);_opSucc = true;
						var time = 10;//in sec
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
							time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
						CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
						CacheItemPolicy plc = new CacheItemPolicy()
						{
							AbsoluteExpiration = DateTime.Now.AddSeconds(time),
							Priority = CacheItemPriority.Default
						};
						cache.Add(itm, plc);
					}
					_lock.ExitWriteLock(); fetcher = false;
				}
				return answr;
			}
			catch (Exception e)
			{ if (_opSucc) { HandleException(e); return null; } else throw; }
			finally
			{
				if (locker) _lock.ExitReadLock();
				else if (fetcher) _lock.ExitWriteLock();
			}
		}

		private IEnumerable<UserProfile> _MaterializeAllUserProfiles(CallContext cntx, Application_ entity)
		{
			AspNetMemberRepoBase rFamily = null;
			Application_RepoBase repo = null;
			try
			{
				rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateApplication_Repo();

				repo.RDBContext.OpenRepoConnection(cntx);
				var list = repo.RepoQueryAllLowerUserProfiles(cntx, entity, null);
				return list;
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
        /// Caches only entities that were found. A null from _LoadEntityByKey, whether the key is
        /// absent or the load failed, is not stored, so every later call for that key goes back to
        /// the database. AddOrUpdateEntities rebuilds this key format to evict entries.
        /// </summary>
        public Application_ LoadEntityByKey(CallContext cntx, string _ID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByKey(cntx, _ID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("Application_") + "_" + _ID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as Application_;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as Application_;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _LoadEntityByKey(cntx, _ID);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        if (answr != null)
                        {
                            CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                            CacheItemPolicy plc = new CacheItemPolicy()
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(itm, plc);
                        }
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Looks up one entity by its ID through RepoLookupByKey and closes the connection through
        /// rFamily.
        /// </summary>
        private Application_ _LoadEntityByKey(CallContext cntx, string _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var e = repo.RepoLookupByKey(cntx, _ID);
                return e;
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
        /// Loads an entity together with related sets. Since the options change the result, they
        /// are folded into a suffix, uks, that is appended to the cache key.
        /// </summary>
        public Application_ LoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess) return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
            // uks starts with ::Name for each excluded set type, or ::ALL when excludedSets is
            // null. Then comes ::futher, then for each drill set ::Type followed by >> and its
            // related sets (or >>ALL when those are null), or ::NONE when futherDrillSets is null.
            // With both arrays null the suffix is ::ALL::futher::NONE, while an empty excludedSets
            // array gives ::futher::NONE, so null and empty are keyed apart.
            string uks = "";
            if (excludedSets != null)
                foreach (var el in excludedSets) uks = uks + "::" + el.ToString();
            else uks += "::ALL";
            uks += "::futher";
            if (futherDrillSets != null)
            {
                foreach (var el in futherDrillSets)
                {
                    uks = uks + "::" + el.SetType.ToString();
                    if (el.RelatedSets != null)
                    {
                        uks += ">>";
                        foreach (var rs in el.RelatedSets) uks = uks + "::" + rs.ToString();
                    }
                    else uks += ">>ALL";
                }
            }
            else uks += "::NONE";
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // An ID of abc with both arrays null hashes LoadEntityGraphRecurs::<context
            // key>_abc::ALL::futher::NONE.
            var uniqKey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("Application_") + "_" + _ID + uks);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as Application_;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as Application_;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        // As with LoadEntityByKey, a null graph is not cached.
                        if (answr != null)
                        {
                            CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                            CacheItemPolicy plc = new CacheItemPolicy()
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(itm, plc);
                        }
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        private Application_ _LoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var e = repo.RepoLoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
                return e;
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
        /// Returns the list of entities matching a name, and caches only a non-null list.
        /// AddOrUpdateEntities evicts this key using the updated entity's Name.
        /// </summary>
        public List<Application_> LoadEntityByNature(CallContext cntx, string _Name)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByNature(cntx, _Name);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByNature::" + cntx.CacheKey("Application_") + "_" + _Name);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as List<Application_>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as List<Application_>;
                    if (answr == null)
                    {
                        _opSucc = false;answr = _LoadEntityByNature(cntx, _Name);_opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Application_CacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["Application_CacheTime"]);
                        if (answr != null)
                        {
                            CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                            CacheItemPolicy plc = new CacheItemPolicy()
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(itm, plc);
                        }
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Looks up the name through RepoLookupByNature and closes the connection through rFamily.
        /// </summary>
        private List<Application_> _LoadEntityByNature(CallContext cntx, string _Name)
        {
            AspNetMemberRepoBase rFamily = null;
            Application_RepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateApplication_Repo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var e = repo.RepoLookupByNature(cntx, _Name);
                return e;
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
        /// Not cached. It sets the caller's accept languages on LexicContext before calling the
        /// static Application_RepoBase.NextSorters with the current sort tokens.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return Application_RepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Works like GetNextSorterOps for filters: the query so far and the partial token text
        /// tkstr go to NextFilters.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return Application_RepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        #region Privates & caches
        /// <summary>
        /// Read once per instance: the first access stores the DisableAddOrUpdateOp setting, and
        /// later changes to the setting are not seen. Only the exact lowercase value true disables
        /// writes, so True or 1 leaves them enabled.
        /// </summary>
        private bool? _disableAddOrUpdateOp = null;
        private bool DisableAddOrUpdateOp 
        {
            get
            {
                if(!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        /// <summary>
        /// Same once-per-instance caching and exact "true" match for the DisableDeleteOp setting.
        /// </summary>
        private bool? _disableDeleteOp = null;
        private bool DisableDeleteOp 
        {
            get
            {
                if(!_disableDeleteOp.HasValue)
                {
                    _disableDeleteOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableDeleteOp"]) && ConfigurationManager.AppSettings["DisableDeleteOp"] == "true");
                }
                return _disableDeleteOp.Value;
            }
        }
        /// <summary>
        /// Static, so one table of managers keyed by CallerID is shared by every instance in the
        /// process. It is read and changed only under the write lock of _lock.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// One MemoryCache is shared by all instances. Entries from different contexts stay apart
        /// only through cntx.CacheKey inside each hashed key.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-Application_");
        /// <summary>
        /// Guards both cache and UpdateManagerTable. Default construction means a thread already
        /// holding it cannot enter it again.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Per-caller write queue. EnqueueUpdates merges incoming entities into a pending list and
        /// makes sure a background task runs; the task flushes the list to AddOrUpdateEntities and
        /// retires the manager once nothing new arrives. SyncRoot guards the list, and evt is the
        /// handshake that lets EnqueueUpdates return only after the task has started or been
        /// signalled.
        /// </summary>
        internal class UpdateManager
        {
            public UpdateManager(Application_ServiceImpl svc)
            {
                this.svc = svc;
            }
            private object SyncRoot = new object();
            public CallContext CContext { get; set; }
            private Application_ServiceImpl svc = null;
            /// <summary>
            /// Reset by EnqueueUpdates, then set either by the task when it starts or by
            /// TryActivateUpdateThread when a task is already running.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            /// <summary>
            /// RemoveUpdateManager reads this while holding the service's _lock, so the emptiness
            /// check runs under both locks.
            /// </summary>
            public bool IsQueueEmpty { get { lock (SyncRoot) return updates.Count == 0; } }
            private List<Application_> _updates = null;
            /// <summary>
            /// The list is created on first use and then reused. The task clears it rather than
            /// replacing it.
            /// </summary>
            private List<Application_> updates
            {
                get
                {
                    if (_updates == null) _updates = new List<Application_>();
                    return _updates;
                }
            }
            /// <summary>
            /// Set and cleared only by UpdateThread itself, and read by TryActivateUpdateThread to
            /// decide whether to start a task.
            /// </summary>
            private bool IsUpdateThreadRunning = false;
            private Task _updateTask = null;
            public void EnqueueUpdates(Application_[] entities)
            {
                lock(SyncRoot)
                {
                    // Null or empty input returns at once, without touching the event or the task.
                    if (entities == null || entities.Length == 0) return;
                    evt.Reset();
                    var nl = new List<Application_>(entities);
                    // For each pending entity, the first incoming entity that IsEntityTheSame is
                    // combined with it through MergeChanges, takes its slot in the queue and
                    // leaves the incoming list; leftovers are appended. For example, pending [A1]
                    // with incoming [A2, B], where A2 is the same entity as A1, gives pending [A2
                    // after MergeChanges with A1, B].
                    for(int i=0;i<updates.Count;i++)
                    {
                        var len = nl.Count;
                        for(int j=0;j<len;j++)
                        {
                            if(updates[i].IsEntityTheSame(nl[j]))
                            {
                                Application_.MergeChanges(updates[i], nl[j]);
                                updates[i] = nl[j];
                                nl.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    foreach (var e in nl)
                        updates.Add(e);
                    TryActivateUpdateThread();
                    // Blocks until evt is set, meaning a new task has begun running or
                    // TryActivateUpdateThread has signalled for an existing one.
                    evt.Wait();
                }
            }
            private void TryActivateUpdateThread()
            {
                // A new task is started when the flag says none is running or when the last task
                // is no longer in the Running state. Otherwise the running task picks up the new
                // entries on its next round, so the event is set here to release the waiting
                // caller.
                if(!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else evt.Set();
            }

            /// <summary>
            /// Each round waits 5 seconds, takes and clears the whole queue under SyncRoot, writes
            /// that batch, waits 5 more seconds, and stops only if the queue is still empty and
            /// RemoveUpdateManager agrees. Entities queued at second 0 are written at about second
            /// 5, and if nothing further arrives the task exits at about second 10.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Releases the caller blocked in EnqueueUpdates as soon as the task is running.
                evt.Set();
                while (true)
                {
                    System.Threading.Thread.Sleep(5000);//Updated after every 5000ms we have some new updates exists in queue
                    Application_[] batch;
                    lock (SyncRoot)
                    {
                        // The batch is a snapshot, so entries added after this point wait for the
                        // next round.
                        batch = updates.ToArray();
                        //updates will be cleared in ant case
                        updates.Clear();
                    }
                    try
                    {
                        // Writes use the context stored when the manager was created and a new,
                        // empty Application_Set. Any exception is swallowed and the returned
                        // result is discarded, so a failed batch is not retried.
                        svc.AddOrUpdateEntities(CContext, new Application_Set(), batch);
                    }
                    catch
                    {
                    }
                    System.Threading.Thread.Sleep(5000);
                    bool closeThread;
                    lock (SyncRoot)
                    {
                        closeThread = updates.Count == 0;
                    }
                    if (closeThread)
                        closeThread = svc.RemoveUpdateManager(CContext.CallerID);//Try removing manager if it really has no more update for another 5000ms
                    if (closeThread)
                        break;
                }
                // Clearing the flag lets the next TryActivateUpdateThread start a fresh task.
                IsUpdateThreadRunning = false;
            }
        }
        #endregion
    }

}
