/*
 * Serves UserProfileType reads and writes over a family of repositories. Most reads check a
 * process-wide MemoryCache under a static reader-writer lock. On a miss they call a private
 * underscore method that picks the repository family, opens a connection, builds a SortToken
 * through GetRepoQuery, calls one abstract repository method and closes the connection.
 * AddOrUpdateEntities, when the context asks for it, and DeleteEntities always, run inside
 * repository transactions. EnqueueNewOrUpdateEntities queues entities per caller in an
 * UpdateManager whose background task saves them in batches. Failures go to HandleException and
 * come back as null, 0, -1 or the context's OpResults.
 */
using GarreLix.RDB.Data.AspNetMember.Resources;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be called across application-domain
    /// boundaries through a proxy instead of being copied.
    /// </summary>
    public abstract class UserProfileTypeServiceImpl : MarshalByRefObject
    {
        private AspNetMemberRepoBase _InstanceRepoFamily;

        /// <summary>
        /// Most catch blocks pass their exception here and then return a fallback value, so whether
        /// a failure is logged, rethrown or ignored is up to the subclass.
        /// </summary>
        internal abstract void HandleException(Exception e);

        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }

        /// <summary>
        /// Repository family for this instance. When none is assigned it falls back to the static
        /// AspNetMemberServiceImpl.RepoFamily, read while holding a lock on this instance.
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
        /// Turns a key of any length into its MD5 digest as 32 lowercase hex characters, two per
        /// byte of the 16-byte hash. Long filters and query keys thus become short fixed-length
        /// cache keys, and equal inputs always give equal keys.
        /// </summary>
        private static string Md5Key(string s)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);
            string md5s = "";
            foreach (byte b in hash)
                md5s += b.ToString("x2");
            return md5s;
        }

        #region ReadOnly Operations
        /// <summary>
        /// Returns set metadata, the entity count and the sort choices, for an optional filter.
        /// DirectDataAccess skips the cache. Otherwise the lookup pattern below is the one every
        /// cached read in this class follows.
        /// </summary>
        public UserProfileTypeSet GetSetInfo(CallContext cntx, string filter)
        {
            if (cntx.DirectDataAccess) return _GetSetInfo(cntx, filter);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // The key joins the operation name, the context's cache key for this entity type and
            // the filter text, so each distinct text gets its own entry, even if two texts mean
            // the same.
            var uniqKey = Md5Key("GetSetInfo::" + cntx.CacheKey("UserProfileType") + "_" + filter);
            try
            {
                // The read lock is held only for the lookup. On a miss the write lock is taken and
                // the cache is checked again, because another thread may have stored the entry
                // between the two locks. The fetch then runs under the write lock, and since the
                // lock is static, every cached read of this entity type waits for it.
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserProfileTypeSet;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserProfileTypeSet;
                    if (answr == null)
                    {
                        // _opSucc is false only while the fetch runs. An exception escaping the
                        // fetch is rethrown below instead of going to HandleException a second
                        // time, since the fetch has its own handler.
                        _opSucc = false; answr = _GetSetInfo(cntx, filter); _opSucc = true;
                        // Entries live for the seconds given in the UserProfileTypeCacheTime app
                        // setting, or 10 when it is missing or empty; "60" gives a one-minute
                        // absolute expiry from insertion. A non-numeric value makes int.Parse
                        // throw; that goes to HandleException and the call returns null.
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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
                // locker and fetcher record which lock is still held, so an exception leaves
                // neither lock stuck and neither is released twice.
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        private UserProfileTypeSet _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                // Every underscore method starts this way. It picks the family, records it on the
                // context, lets RepoLoader prepare the database for the context and creates a
                // repository. It then opens a connection that the finally block closes.
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                rFamily.OpenRepoConnection(cntx);
                UserProfileTypeSet set = new UserProfileTypeSet();
                set.Sorters = new List<QToken>();

                var _sorters = UserProfileTypeRepoBase.GetSortOptions();
                // The first top-level option, the ID token, carries the provider that parses the
                // filter and runs the count.
                SortToken sorter = _sorters.Count > 0 ? _sorters[0] : null;

                if (sorter != null)
                {
                    // A null filter counts everything and leaves SetFilter unset. Otherwise the
                    // filter is parsed and loaded into the provider before counting, so
                    // EntityCount is the filtered count. It is also kept in SetFilter, so
                    // GetRepoQuery later ANDs it with each query's filter.
                    if (filter != null)
                    {
                        IExpressionNode fltr = new UserProfileTypeFilter();
                        var x = sorter.Provider.ParseBlock(fltr, filter);
                        if (x != fltr) throw new Exception("filter expression error");
                        (sorter.Provider as UserProfileTypeRepoBase.QueryProvider).InitQuery(fltr);
                        set.SetFilter = filter;
                    }
                    set.EntityCount = repo.RepoQueryItemCount(cntx, sorter);
                }
                // The sort choices sent to the client mirror GetSortOptions by name, label and
                // entity access.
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
        /// Called by an UpdateManager's worker once it finds its queue empty. The manager is
        /// removed only if its queue is still empty under the write lock, which also keeps new
        /// enqueues out. True tells the worker it may stop, and true is also returned when no
        /// manager is registered for the id.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool hasRemoved = true;
            _lock.EnterWriteLock();
            UpdateManager man = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out man))
            {
                hasRemoved = man.IsQueueEmpty;
                if (hasRemoved) UpdateManagerTable.Remove(ManagerId);
            }
            _lock.ExitWriteLock();
            return hasRemoved;
        }

        /// <summary>
        /// Queues entities for a delayed, batched save on the caller's UpdateManager, creating and
        /// registering one per CallerID on first use. The CallContext from that first call is the
        /// one later batches are saved with. Here the disable setting is read on every call, unlike
        /// the memoized DisableAddOrUpdateOp.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, UserProfileTypeSet set, UserProfileType[] entities)
        {
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");
            _lock.EnterWriteLock();
            try
            {
                UpdateManager man = null;
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out man))
                {
                    man = new UpdateManager(this);
                    man.CContext = cntx;
                    UpdateManagerTable.Add(cntx.CallerID, man);
                }
                // EnqueueUpdates blocks until the manager's worker has started or been signalled.
                // That wait happens while the write lock is held, so cached reads wait too.
                man.EnqueueUpdates(entities);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Saves each entity through the repository and splits the results into conflicts and
        /// changes. With cntx.UpdateTransaction, all saves share one transaction that is committed
        /// at the end or rolled back on any error. Without it, no transaction is begun here, so
        /// saves made before a failure are not rolled back by this method.
        /// </summary>
        public ChangeOpResults<UserProfileTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, UserProfileTypeSet set, UserProfileType[] entities)
        {
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                if (cntx.UpdateTransaction) repo.RDBContext.BeginRepoTransaction(cntx);

                List<UserProfileTypeUpdateResult> updtList = new List<UserProfileTypeUpdateResult>();
                List<UserProfileTypeUpdateResult> confList = new List<UserProfileTypeUpdateResult>();
                UserProfileTypeUpdateResult result;

                foreach (var e in entities)
                {
                    result = repo.RepoAddOrUpdate(cntx, e);
                    // A result carrying a ConflictItem is reported as a conflict and leaves the
                    // cache untouched.
                    if (result.ConflictItem != null) confList.Add(result);
                    else
                    {
                        updtList.Add(result);
                        // For an update, the cached LoadEntityByKey and LoadEntityByNature entries
                        // for the item's ID are evicted. Their keys are rebuilt exactly as those
                        // methods build them, so the MD5 values match. Other cached reads, such as
                        // pages and counts, are left to expire on their own.
                        if ((result.OpStatus & (int)EntityStatus.Updated) != 0)
                        {
                            _lock.EnterWriteLock();
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserProfileType") + "_" + result.UpdatedItem.ID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserProfileType") + "_" + result.UpdatedItem.ID));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                if (cntx.UpdateTransaction) repo.RDBContext.CommitRepoAction(cntx);
                var rslt = new ChangeOpResults<UserProfileTypeUpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = updtList.ToArray(),
                    ConflictEntities = confList.ToArray()
                };
                return rslt;
            }
            catch (Exception e)
            {
                // repo is null when the failure came before the repository was created, and then
                // there is no transaction to roll back.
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
        /// Removes the entities in one transaction, whatever cntx.UpdateTransaction says, so a
        /// failure on any entity rolls back the removals before it. The context's OpResults is
        /// returned on success and failure alike. No cached entries are evicted, so cached reads
        /// can still show removed items until they expire.
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, UserProfileTypeSet set, UserProfileType[] entities)
        {
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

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

        public UserProfileTypePageBlock NextPageBlock(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, UserProfileType prevlast)
        {
            // The key adds the set's and the query's cache keys and the previous page's last item,
            // "null" for the first page, so each page position of each query is cached separately.
            if (cntx.DirectDataAccess) return _NextPageBlock(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("NextPageBlock::" + cntx.CacheKey("UserProfileType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserProfileTypePageBlock;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserProfileTypePageBlock;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _NextPageBlock(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private UserProfileTypePageBlock _NextPageBlock(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, UserProfileType prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                // GetRepoQuery combines the query with the set's own filter; page size and block
                // count come from the set.
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoGetPageBlocks(cntx, set.PageSize_, sorter, prevlast, set.PageBlockSize);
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

        public IEnumerable<UserProfileType> GetPageItems(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, UserProfileType prevlast)
        {
            if (cntx.DirectDataAccess) return _GetPageItems(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // Same key shape as NextPageBlock under a different prefix, so a block list and the
            // items of the same page never share an entry.
            var uniqKey = Md5Key("GetPageItems::" + cntx.CacheKey("UserProfileType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _GetPageItems(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private IEnumerable<UserProfileType> _GetPageItems(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, UserProfileType prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                // Only the page size goes to the repository here; PageBlockSize is used by
                // NextPageBlock alone.
                return repo.RepoGetPageItems(cntx, set.PageSize_, sorter, prevlast);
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
        /// Counts the entities matching both the set filter and the query filter. A failure inside
        /// the fetch yields -1; a failure in the caching code yields 0 after HandleException.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryEntityCount(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // The count is cached boxed as an object, so the lookups skip the as-cast used
            // elsewhere, and the value is unboxed to long on return.
            var uniqKey = Md5Key("QueryEntityCount::" + cntx.CacheKey("UserProfileType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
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
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private long _QueryEntityCount(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoQueryItemCount(cntx, sorter);
            }
            catch (Exception e)
            {
                HandleException(e);
                // -1 marks a failed count. The caching wrapper stores and returns it like any
                // other count until the entry expires.
                return -1;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns every matching entity with no row limit, cached under the set and query keys.
        /// </summary>
        public IEnumerable<UserProfileType> QueryDatabase(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryDatabase(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabase::" + cntx.CacheKey("UserProfileType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _QueryDatabase(cntx, set, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private IEnumerable<UserProfileType> _QueryDatabase(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoQueryAll(cntx, sorter);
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

        public IEnumerable<UserProfileType> QueryDatabaseLimited(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // maxRecords is part of the key, as in "_max:50", so different limits on the same
            // query are cached separately.
            var uniqKey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("UserProfileType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<UserProfileType>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private IEnumerable<UserProfileType> _QueryDatabaseLimited(CallContext cntx, UserProfileTypeSet set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoQueryAll(cntx, sorter, maxRecords);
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

        #endregion

        /// <summary>
        /// Builds a UserProfileSet descriptor for the profiles of this type, without opening a
        /// connection or using the cache. The set's filter restricts TypeID to this entity's ID, so
        /// entity ID 7 gives "TypeID == 7". With no connection opened, the finally block has
        /// nothing to close.
        /// </summary>
        public UserProfileSet MaterializeUserProfiles(CallContext cntx, UserProfileType entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                var set = new UserProfileSet();
                set.NameSpace = "dbo";
                set.Name = "UserProfiles " + StringResources.Table;
                set.EntityName = "UserProfile";
                set.SetFilter = "TypeID == " + entity.ID;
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

        public IEnumerable<UserProfile> MaterializeAllUserProfiles(CallContext cntx, UserProfileType entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeAllUserProfiles(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // Keyed by the parent entity's cache key, so each UserProfileType has its own cached
            // list of profiles.
            var uniqKey = Md5Key("MaterializeAllUserProfiles::" + cntx.CacheKey("UserProfileType") + "_" + entity.CacheKey);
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
                        _opSucc = false; answr = _MaterializeAllUserProfiles(cntx, entity); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private IEnumerable<UserProfile> _MaterializeAllUserProfiles(CallContext cntx, UserProfileType entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoQueryAllLowerUserProfiles(cntx, entity, null);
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

        public UserProfileType LoadEntityByKey(CallContext cntx, int _ID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByKey(cntx, _ID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // AddOrUpdateEntities rebuilds this key to evict an updated entity, so both places
            // must keep the same format.
            var uniqKey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserProfileType") + "_" + _ID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserProfileType;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserProfileType;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByKey(cntx, _ID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
                        // A null result, such as for an unknown ID, is not cached, so later calls
                        // query the database again.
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

        private UserProfileType _LoadEntityByKey(CallContext cntx, int _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLookupByKey(cntx, _ID);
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

        public UserProfileType LoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess) return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
            // The key suffix encodes both set lists. A null excludedSets adds "::ALL", while an
            // empty array adds nothing, so the two get separate entries. Each drill relation adds
            // "::" and its set type, then ">>" with its related sets, or ">>ALL" when those are
            // null. With both arrays null, the suffix is "::ALL::futher::NONE".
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
            var uniqKey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("UserProfileType") + "_" + _ID + uks);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserProfileType;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserProfileType;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private UserProfileType _LoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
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

        public List<UserProfileType> LoadEntityByNature(CallContext cntx, int _ID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByNature(cntx, _ID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // Like LoadEntityByKey, this key is rebuilt in AddOrUpdateEntities, using the updated
            // item's ID, for eviction.
            var uniqKey = Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserProfileType") + "_" + _ID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as List<UserProfileType>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as List<UserProfileType>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByNature(cntx, _ID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserProfileTypeCacheTime"]);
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

        private List<UserProfileType> _LoadEntityByNature(CallContext cntx, int _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserProfileTypeRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserProfileTypeRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLookupByNature(cntx, _ID);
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
        /// Sort completion for a client. The caller's accept languages are set on LexicContext
        /// before the static NextSorters builds the option labels; no cache or connection is
        /// involved.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserProfileTypeRepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Filter completion handled the same way through NextFilters. A parse or match failure
        /// there throws, and ends here as a null result after HandleException.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserProfileTypeRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        #region Privates & caches
        private bool? _disableAddOrUpdateOp = null;
        /// <summary>
        /// Read from the DisableAddOrUpdateOp app setting on first use and kept for the life of
        /// this instance, so later changes to the setting do not reach it. Only the exact text
        /// "true" disables; "True" does not.
        /// </summary>
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        private bool? _disableDeleteOp = null;
        /// <summary>
        /// Same one-time reading, for the DisableDeleteOp setting.
        /// </summary>
        private bool DisableDeleteOp
        {
            get
            {
                if (!_disableDeleteOp.HasValue)
                {
                    _disableDeleteOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableDeleteOp"]) && ConfigurationManager.AppSettings["DisableDeleteOp"] == "true");
                }
                return _disableDeleteOp.Value;
            }
        }

        /// <summary>
        /// One UpdateManager per CallerID. Being static, the table is shared by every instance of
        /// the service, and each access holds _lock as writer.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Process-wide store for every cached read of this entity type; its keys come from Md5Key.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-UserProfileType");
        /// <summary>
        /// Guards both the cache and UpdateManagerTable. ReaderWriterLockSlim does not allow
        /// recursion by default, so code holding it must not call a method that takes it again.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Collects a caller's entities and saves them in batches on a background task, merging
        /// repeated edits of the same entity while they wait.
        /// </summary>
        internal class UpdateManager
        {
            public UpdateManager(UserProfileTypeServiceImpl svc)
            {
                this.svc = svc;
            }
            private object SyncRoot = new object();
            public CallContext CContext { get; set; }
            private UserProfileTypeServiceImpl svc = null;
            /// <summary>
            /// Lets EnqueueUpdates wait until the worker has started or has been told there is
            /// work. It is reset at each enqueue.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            /// <summary>
            /// Read under SyncRoot so RemoveUpdateManager sees the count as the worker and
            /// enqueuers leave it.
            /// </summary>
            public bool IsQueueEmpty { get { lock (SyncRoot) return updates.Count == 0; } }
            private List<UserProfileType> _updates = null;
            private List<UserProfileType> updates
            {
                get
                {
                    if (_updates == null) _updates = new List<UserProfileType>();
                    return _updates;
                }
            }
            private bool IsUpdateThreadRunning = false;
            private Task _updateTask = null;
            /// <summary>
            /// Null or empty input returns at once without waiting. Otherwise each queued entity is
            /// matched against the incoming ones. On the first match, MergeChanges is called with
            /// the queued and the incoming entity; the incoming one then takes the queued one's
            /// place and leaves the incoming list. What remains is appended. Example: queue [A1]
            /// and incoming [A2, B], where A2 is the same entity as A1, give queue [A2, B].
            /// </summary>
            public void EnqueueUpdates(UserProfileType[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0) return;
                    evt.Reset();
                    // The incoming array is copied, so matched items can be removed without
                    // changing the caller's array.
                    var nl = new List<UserProfileType>(entities);
                    for (int i = 0; i < updates.Count; i++)
                    {
                        var len = nl.Count;
                        for (int j = 0; j < len; j++)
                        {
                            if (updates[i].IsEntityTheSame(nl[j]))
                            {
                                UserProfileType.MergeChanges(updates[i], nl[j]);
                                updates[i] = nl[j];
                                nl.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    foreach (var e in nl)
                        updates.Add(e);
                    TryActivateUpdateThread();
                    // The wait happens while SyncRoot is held, so the worker's batching and any
                    // other enqueue on this manager pause until evt is set. The worker sets it
                    // without taking SyncRoot.
                    evt.Wait();
                }
            }
            private void TryActivateUpdateThread()
            {
                // Starts a new task when no worker has flagged itself running, or when the last
                // task's status is anything but Running. Otherwise the running worker is left
                // alone and evt is set directly to release the caller.
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else evt.Set();
            }

            /// <summary>
            /// First releases the waiting enqueuer, then loops. It waits 5 seconds so more entities
            /// can gather, takes and clears the queue under SyncRoot, and saves the batch with the
            /// stored context and a new empty set. It waits 5 more seconds and stops only when the
            /// queue is empty and the manager could be removed from the table, so one cycle takes
            /// at least 10 seconds.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                evt.Set();
                while (true)
                {
                    System.Threading.Thread.Sleep(5000);
                    UserProfileType[] batch;
                    lock (SyncRoot)
                    {
                        batch = updates.ToArray();
                        updates.Clear();
                    }
                    try
                    {
                        // Exceptions from the save are swallowed so the loop keeps running.
                        // AddOrUpdateEntities already sends its own failures to HandleException
                        // and returns null, so this catch only sees what escapes that handling.
                        // The cleared batch is not put back.
                        svc.AddOrUpdateEntities(CContext, new UserProfileTypeSet(), batch);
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
                    // If entities arrived between the check and the removal, RemoveUpdateManager
                    // returns false and the loop goes round again to save them.
                    if (closeThread)
                        closeThread = svc.RemoveUpdateManager(CContext.CallerID);
                    if (closeThread)
                        break;
                }
                // Cleared so that a later enqueue starts a new worker.
                IsUpdateThreadRunning = false;
            }
        }
        #endregion
    }
}
