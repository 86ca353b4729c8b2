/*
 * Serves User entities from a repository family and keeps most read results in a process-wide
 * MemoryCache, guarded by one static ReaderWriterLockSlim. Each cached public read hashes the
 * operation name, the context's "User" cache key and its arguments into an MD5 key. It probes the
 * cache under the read lock; on a miss it takes the write lock, probes again, calls the matching
 * underscore method and stores the result for UserCacheTime seconds (10 by default). Each
 * underscore method resolves the datastore, sets up the context, creates a UserRepo, opens a
 * connection, makes one repository call and closes the connection in finally. Writes go straight
 * to the repository, and AddOrUpdateEntities evicts the by-key and by-username entries of updated
 * users. Queued changes are held per caller ID by UpdateManager objects, whose background task
 * flushes them in batches through AddOrUpdateEntities.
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
    /// Subclasses supply HandleException, which receives the errors caught by the data methods
    /// here. When it returns, those methods give back a fallback value instead: null, 0, -1 or the
    /// context's OpResults, depending on the method.
    /// </summary>
    public abstract class UserServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// Null unless a caller assigns one; while null, datastore falls back to the shared
        /// AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        private AspNetMemberRepoBase _InstanceRepoFamily;

        /// <summary>
        /// Called from the catch blocks below. If it returns rather than throws, the calling method
        /// goes on to return its fallback value; if it throws, the exception leaves that method.
        /// </summary>
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Lets a single instance work against its own repository family instead of the shared one.
        /// </summary>
        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }

        /// <summary>
        /// Every repository operation resolves its family through this: the instance's own family
        /// when set, otherwise the static AspNetMemberServiceImpl.RepoFamily, read while holding a
        /// lock on this instance.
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
        /// Reduces a composed key of any length to 32 lowercase hex characters: 16 hash bytes, each
        /// formatted with "x2" (byte 0x0A becomes "0a"). Long keys built from filters and query
        /// expressions thus become fixed-length MemoryCache keys.
        /// </summary>
        private static string Md5Key(string s)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // UTF-8 is used so that the same text always hashes to the same key.
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);
            string md5s = "";
            foreach (byte b in hash)
                md5s += b.ToString("x2");
            return md5s;
        }

        #region ReadOnly Operations
        /// <summary>
        /// Returns a set description holding the sort options, the applied filter and the entity
        /// count. When cntx.DirectDataAccess is set, the cache is bypassed and every call hits the
        /// repository.
        /// </summary>
        public UserSet GetSetInfo(CallContext cntx, string filter)
        {
            if (cntx.DirectDataAccess) return _GetSetInfo(cntx, filter);
            // locker and fetcher record which lock is held at each moment, so the finally block
            // releases exactly that one if an exception escapes.
            var locker = false;
            var fetcher = false;
            // _opSucc is false only while the underlying fetch runs; the catch block uses it to
            // tell a fetch failure from a cache or lock failure.
            var _opSucc = true;
            // Key parts are the operation name, the context's "User" cache key and the filter. A
            // null filter concatenates as empty text, so null and "" map to the same entry.
            var uniqKey = Md5Key("GetSetInfo::" + cntx.CacheKey("User") + "_" + filter);
            try
            {
                // The read lock lets concurrent readers probe the cache together. It is released
                // before the write lock is requested, because ReaderWriterLockSlim in its default
                // no-recursion mode throws if a thread holding a read lock asks for the write
                // lock.
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserSet;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    // The write lock serialises fetches. The second lookup picks up an entry that
                    // another thread stored between this thread's read and write locks, so a burst
                    // of misses on one key queries the repository once.
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserSet;
                    if (answr == null)
                    {
                        // _GetSetInfo already handles its own exceptions. One that still escapes
                        // it, meaning HandleException threw, is rethrown by the catch below rather
                        // than handled a second time.
                        _opSucc = false; answr = _GetSetInfo(cntx, filter); _opSucc = true;
                        // Lifetime in seconds. It is 10 unless appSettings "UserCacheTime" is
                        // non-empty, in which case int.Parse reads it. A non-numeric value throws
                        // FormatException, which reaches HandleException because _opSucc is
                        // already true again.
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
                        // The entry expires at an absolute time (now plus time seconds). Default
                        // priority still lets MemoryCache trim it earlier under memory pressure.
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(itm, plc);
                    }
                    // Clearing fetcher right after the release stops the finally block from
                    // releasing the write lock a second time.
                    _lock.ExitWriteLock(); fetcher = false;
                }
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                // On a normal return both flags are false and nothing is released here. After an
                // exception, only the lock still marked as held is exited.
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a UserSet for the given filter text: it parses and applies the filter, counts the
        /// matching entities and lists every sort option as a QToken.
        /// </summary>
        private UserSet _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                // The resolved family is stored on cntx.CurrentDBContext before
                // RepoLoader.SetupRepoDatabase runs, so that setup and the repository calls below
                // see the same family.
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                rFamily.OpenRepoConnection(cntx);
                UserSet set = new UserSet();
                set.Sorters = new List<QToken>();

                // The first sort option carries the parsed filter and the count query. With no
                // sort options, neither SetFilter nor EntityCount is assigned.
                var _sorters = UserRepoBase.GetSortOptions();
                SortToken sorter = _sorters.Count > 0 ? _sorters[0] : null;

                if (sorter != null)
                {
                    if (filter != null)
                    {
                        // The filter text is parsed into a fresh UserFilter node. ParseBlock must
                        // hand back that same node; any other result rejects the text with "filter
                        // expression error".
                        IExpressionNode fltr = new UserFilter();
                        var x = sorter.Provider.ParseBlock(fltr, filter);
                        if (x != fltr) throw new Exception("filter expression error");
                        (sorter.Provider as UserRepoBase.QueryProvider).InitQuery(fltr);
                        set.SetFilter = filter;
                    }
                    // When filter is null, no InitQuery call is made here before the count.
                    set.EntityCount = repo.RepoQueryItemCount(cntx, sorter);
                }
                // Every sort option, not only the first, is exposed to the caller by name, display
                // label and entity-access flag.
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
                // Closes the connection on success and on handled failure alike, through the
                // family resolved above.
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Called by an update task that has found its queue empty. It removes the caller's manager
        /// only if that manager's queue is still empty under the write lock. It returns true when
        /// the manager was removed or was not registered at all, which lets the task stop; false
        /// means new work has arrived.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool hasRemoved = true;
            // The static _lock that guards the cache also guards UpdateManagerTable, so this check
            // cannot interleave with the lookup-or-add in EnqueueNewOrUpdateEntities.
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
        /// Hands entities to the UpdateManager registered for cntx.CallerID, creating and
        /// registering one the first time. It returns once the manager has confirmed that its
        /// update task is running.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, UserSet set, User[] entities)
        {
            // appSettings is read on every call, unlike the cached DisableAddOrUpdateOp property.
            // Only the exact text "true" blocks the call.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");
            // The write lock is held across EnqueueUpdates, which blocks until the update task has
            // started or has been signalled. The lookup, any registration and the hand-off
            // therefore complete before RemoveUpdateManager can examine this caller.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager man = null;
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out man))
                {
                    // The manager keeps the context of the first caller that created it. Later
                    // enqueues under the same CallerID reuse it, and the background flush runs
                    // with that context.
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
        /// Writes each entity through RepoAddOrUpdate over one connection. Results carrying a
        /// ConflictItem become ConflictEntities and the rest become ChangedEntities, together with
        /// the messages gathered in cntx.OpResults.
        /// </summary>
        public ChangeOpResults<UserUpdateResult> AddOrUpdateEntities(CallContext cntx, UserSet set, User[] entities)
        {
            // Backed by a flag read from appSettings on the first use and then kept for this
            // instance.
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                // The connection is opened through repo.RDBContext and closed in finally through
                // rFamily.
                repo.RDBContext.OpenRepoConnection(cntx);
                // A transaction wraps the batch only when cntx.UpdateTransaction is set. Without
                // it, each RepoAddOrUpdate stands alone, and a failure part way leaves the earlier
                // entities written.
                if (cntx.UpdateTransaction) repo.RDBContext.BeginRepoTransaction(cntx);

                List<UserUpdateResult> updtList = new List<UserUpdateResult>();
                List<UserUpdateResult> confList = new List<UserUpdateResult>();
                UserUpdateResult result;

                foreach (var e in entities)
                {
                    result = repo.RepoAddOrUpdate(cntx, e);
                    if (result.ConflictItem != null) confList.Add(result);
                    else
                    {
                        updtList.Add(result);
                        // OpStatus is a bit mask, and only the Updated bit triggers eviction, so a
                        // pure insert leaves the cache untouched. For example, an update of ID "7"
                        // removes the hash of "LoadEntityByKey::" plus the context key plus "_7".
                        if ((result.OpStatus & (int)EntityStatus.Updated) != 0)
                        {
                            // These keys are built exactly as LoadEntityByKey and
                            // LoadEntityByNature build theirs, from ID and Username. Cached
                            // queries, page blocks and graph loads keep their entries until those
                            // entries expire.
                            _lock.EnterWriteLock();
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("User") + "_" + result.UpdatedItem.ID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("User") + "_" + result.UpdatedItem.Username));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                // Committed only after every entity has been processed, so with a transaction a
                // failure on any entity rolls back the whole batch.
                if (cntx.UpdateTransaction) repo.RDBContext.CommitRepoAction(cntx);
                var rslt = new ChangeOpResults<UserUpdateResult>()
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
                // exists. A null repo means the failure happened before any connection was opened.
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
        /// Removes each entity inside one transaction, whatever cntx.UpdateTransaction says. It
        /// returns cntx.OpResults both on success and after a handled failure.
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, UserSet set, User[] entities)
        {
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                // Unlike AddOrUpdateEntities, the transaction here is unconditional, so a failure
                // on any entity undoes the removals done before it.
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
                // The only guard is that repo exists, since the transaction is begun right after
                // the connection opens.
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
        /// Caches page blocks per paging position. The key includes set.CacheKey, the query's cache
        /// key ("" when qexpr is null) and the previous last item's cache key (or "null"), so each
        /// step forward through the pages gets its own entry.
        /// </summary>
        public UserPageBlock NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            if (cntx.DirectDataAccess) return _NextPageBlock(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("NextPageBlock::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserPageBlock;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserPageBlock;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _NextPageBlock(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// GetRepoQuery combines qexpr with the set's settings. The repository then returns blocks
        /// of set.PageSize_ items, set.PageBlockSize at a time, starting after prevlast.
        /// </summary>
        private UserPageBlock _NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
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

        /// <summary>
        /// Same key layout as NextPageBlock under its own prefix. The value stored is whatever
        /// enumerable the repository returns.
        /// </summary>
        public IEnumerable<User> GetPageItems(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            if (cntx.DirectDataAccess) return _GetPageItems(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("GetPageItems::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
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
                        _opSucc = false; answr = _GetPageItems(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Returns one page of set.PageSize_ items following prevlast, under the query built from
        /// qexpr and the set.
        /// </summary>
        private IEnumerable<User> _GetPageItems(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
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
        /// The count is cached as a boxed long. After a handled failure this method returns 0, but
        /// a -1 returned by _QueryEntityCount is cached and returned like any other count.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryEntityCount(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryEntityCount::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                // No "as" cast is used here because the value is a boxed long; null simply means a
                // miss.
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
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
                // Unboxes the cached or freshly fetched count; the stored object is the long
                // produced by _QueryEntityCount.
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
        /// Counts the items matched by the query built from qexpr and the set. It returns -1 when
        /// the repository call fails and HandleException returns.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoQueryItemCount(cntx, sorter);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Caches the complete result of a query. The key has no paging part, so it depends only on
        /// the set and the expression.
        /// </summary>
        public IEnumerable<User> QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryDatabase(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabase::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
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
                        _opSucc = false; answr = _QueryDatabase(cntx, set, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Returns every item matched by the query built from qexpr and the set.
        /// </summary>
        private IEnumerable<User> _QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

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

        /// <summary>
        /// maxRecords is part of the key, so different limits on the same query never share an
        /// entry. For example, 50 adds "_max:50".
        /// </summary>
        public IEnumerable<User> QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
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
                        _opSucc = false; answr = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Same as _QueryDatabase except that maxRecords is passed on to RepoQueryAll as the result
        /// limit.
        /// </summary>
        private IEnumerable<User> _QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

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
        /// Builds only a descriptor for the user's UserAppMembers rows: namespace "dbo", a table
        /// name and the filter text UserID == "&lt;ID&gt;". For ID 42 the filter is UserID == "42".
        /// No connection is opened, so the finally block has nothing to close.
        /// </summary>
        public UserAppMemberSet MaterializeUserAppMembers(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                var set = new UserAppMemberSet();
                set.NameSpace = "dbo";
                set.Name = "UserAppMembers " + StringResources.Table;
                set.EntityName = "UserAppMember";
                // The ID is inserted between literal double quotes to form the filter expression
                // text.
                set.SetFilter = "UserID == \"" + entity.ID + "\"";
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
        /// Caches all UserAppMember rows of one user, keyed by entity.CacheKey, so each user has a
        /// separate entry.
        /// </summary>
        public IEnumerable<UserAppMember> MaterializeAllUserAppMembers(CallContext cntx, User entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeAllUserAppMembers(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeAllUserAppMembers::" + cntx.CacheKey("User") + "_" + entity.CacheKey);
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
                        _opSucc = false; answr = _MaterializeAllUserAppMembers(cntx, entity); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Loads the user's dependent UserAppMember rows; the last argument is passed as null.
        /// </summary>
        private IEnumerable<UserAppMember> _MaterializeAllUserAppMembers(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoQueryAllLowerUserAppMembers(cntx, entity, null);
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
        /// Same descriptor shape as MaterializeUserAppMembers, targeting UserProfiles rows linked
        /// by UserID; no query is run.
        /// </summary>
        public UserProfileSet MaterializeUserProfiles(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                var set = new UserProfileSet();
                set.NameSpace = "dbo";
                set.Name = "UserProfiles " + StringResources.Table;
                set.EntityName = "UserProfile";
                set.SetFilter = "UserID == \"" + entity.ID + "\"";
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
        /// Caches all UserProfile rows of one user, keyed by entity.CacheKey.
        /// </summary>
        public IEnumerable<UserProfile> MaterializeAllUserProfiles(CallContext cntx, User entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeAllUserProfiles(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeAllUserProfiles::" + cntx.CacheKey("User") + "_" + entity.CacheKey);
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
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Loads the user's dependent UserProfile rows; the last argument is passed as null.
        /// </summary>
        private IEnumerable<UserProfile> _MaterializeAllUserProfiles(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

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

        /// <summary>
        /// Same descriptor shape again, for UsersInRoles rows linked by UserID; no query is run.
        /// </summary>
        public UsersInRoleSet MaterializeUsersInRoles(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                var set = new UsersInRoleSet();
                set.NameSpace = "dbo";
                set.Name = "UsersInRoles " + StringResources.Table;
                set.EntityName = "UsersInRole";
                set.SetFilter = "UserID == \"" + entity.ID + "\"";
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
        /// Caches all UsersInRole rows of one user, keyed by entity.CacheKey.
        /// </summary>
        public IEnumerable<UsersInRole> MaterializeAllUsersInRoles(CallContext cntx, User entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeAllUsersInRoles(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeAllUsersInRoles::" + cntx.CacheKey("User") + "_" + entity.CacheKey);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as IEnumerable<UsersInRole>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as IEnumerable<UsersInRole>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _MaterializeAllUsersInRoles(cntx, entity); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Loads the user's dependent UsersInRole rows; the last argument is passed as null.
        /// </summary>
        private IEnumerable<UsersInRole> _MaterializeAllUsersInRoles(CallContext cntx, User entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoQueryAllLowerUsersInRoles(cntx, entity, null);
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
        /// Looks a user up by primary key. Unlike the list reads, only a non-null result is cached,
        /// so an unknown ID reaches the repository on every call. AddOrUpdateEntities rebuilds this
        /// key to evict updated users.
        /// </summary>
        public User LoadEntityByKey(CallContext cntx, string _ID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByKey(cntx, _ID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("User") + "_" + _ID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as User;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as User;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByKey(cntx, _ID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
                        // Guarding on null keeps a failed or empty lookup out of the cache.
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
        /// Single lookup by key; returns null when the repository call fails and HandleException
        /// returns.
        /// </summary>
        private User _LoadEntityByKey(CallContext cntx, string _ID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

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

        /// <summary>
        /// Loads a user with related sets. The cache key gets a suffix describing excludedSets and
        /// futherDrillSets, in the order given, so the same sets listed in another order produce a
        /// different entry.
        /// </summary>
        public User LoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess) return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
            // With excludedSets null and futherDrillSets null, the suffix is
            // "::ALL::futher::NONE". Excluding type A and drilling into relation type B whose
            // RelatedSets is null gives "::A::futher::B>>ALL".
            string uks = "";
            if (excludedSets != null)
                foreach (var el in excludedSets) uks = uks + "::" + el.ToString();
            else uks += "::ALL";
            // This marker separates the excluded-set part from the drill part, so the two lists
            // cannot produce the same text.
            uks += "::futher";
            if (futherDrillSets != null)
            {
                foreach (var el in futherDrillSets)
                {
                    uks = uks + "::" + el.SetType.ToString();
                    // A relation with null RelatedSets is recorded as ">>ALL", kept distinct from
                    // one that lists its related sets.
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
            // The suffix is appended directly after the ID.
            var uniqKey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("User") + "_" + _ID + uks);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as User;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as User;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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

        /// <summary>
        /// Hands the exclusion and drill lists to the repository unchanged; the graph walk itself
        /// happens there.
        /// </summary>
        private User _LoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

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

        /// <summary>
        /// Looks users up by username and returns a list. Only a non-null list is cached, and
        /// AddOrUpdateEntities rebuilds this key from an updated user's Username to evict it.
        /// </summary>
        public List<User> LoadEntityByNature(CallContext cntx, string _Username)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByNature(cntx, _Username);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByNature::" + cntx.CacheKey("User") + "_" + _Username);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as List<User>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as List<User>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByNature(cntx, _Username); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserCacheTime"]);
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
        /// Lookup by username through RepoLookupByNature; returns null when the repository call
        /// fails and HandleException returns.
        /// </summary>
        private List<User> _LoadEntityByNature(CallContext cntx, string _Username)
        {
            AspNetMemberRepoBase rFamily = null;
            UserRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLookupByNature(cntx, _Username);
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
        /// Sets LexicContext.CurrentAcceptLang from the caller's languages before asking for the
        /// next sort options, so the options are produced under that language setting. It is not
        /// cached and opens no connection.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserRepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Same pattern as GetNextSorterOps, for filter options that follow the query expression
        /// and the partial token text tkstr.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        #region Privates & caches
        /// <summary>
        /// Null until first read, then fixed for the life of this instance; later changes to
        /// appSettings are not seen.
        /// </summary>
        private bool? _disableAddOrUpdateOp = null;
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    // Only the exact text "true" disables; a missing, empty or differently cased
                    // value leaves the operation enabled.
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        /// <summary>
        /// Same lazy, once-per-instance reading as _disableAddOrUpdateOp, for the delete switch.
        /// </summary>
        private bool? _disableDeleteOp = null;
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
        /// Shared by every instance, keyed by CallerID, and guarded by _lock.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Static and shared by every instance and by internal code in this assembly. Every key
        /// placed here by this class is an MD5 hex string.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-User");
        /// <summary>
        /// One process-wide lock for cache reads and writes and for UpdateManagerTable. It uses the
        /// default no-recursion policy, so a thread already holding it must not call a method here
        /// that enters it again.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// A per-caller queue of pending User changes. EnqueueUpdates merges new entities into the
        /// list, and a background task wakes every 5 seconds, drains the list and writes it through
        /// svc.AddOrUpdateEntities. The task exits after a round in which the queue stayed empty
        /// and the manager was removed from the table.
        /// </summary>
        internal class UpdateManager
        {
            public UpdateManager(UserServiceImpl svc)
            {
                this.svc = svc;
            }
            /// <summary>
            /// Guards the updates list; enqueues and the task's drains both take it.
            /// </summary>
            private object SyncRoot = new object();
            public CallContext CContext { get; set; }
            private UserServiceImpl svc = null;
            /// <summary>
            /// Hand-off signal. Each enqueue resets it, and it is set either by a newly started
            /// task or by TryActivateUpdateThread when a task is already running; either way the
            /// waiting enqueuer is released.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            /// <summary>
            /// Read by RemoveUpdateManager while it holds _lock, to decide whether the manager can
            /// be dropped.
            /// </summary>
            public bool IsQueueEmpty { get { lock (SyncRoot) return updates.Count == 0; } }
            private List<User> _updates = null;
            /// <summary>
            /// Created on first access.
            /// </summary>
            private List<User> updates
            {
                get
                {
                    if (_updates == null) _updates = new List<User>();
                    return _updates;
                }
            }
            /// <summary>
            /// Set by UpdateThread on entry and cleared on exit; TryActivateUpdateThread uses it to
            /// decide whether to start a new task.
            /// </summary>
            private bool IsUpdateThreadRunning = false;
            private Task _updateTask = null;
            /// <summary>
            /// Merges entities into the queue and makes sure an update task will pick them up. A
            /// null or empty array returns at once, without touching the signal.
            /// </summary>
            public void EnqueueUpdates(User[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0) return;
                    // The reset comes before activation, so the Wait below blocks until this
                    // particular enqueue has been acknowledged.
                    evt.Reset();
                    var nl = new List<User>(entities);
                    // Each queued entity is matched against the incoming copies; the first
                    // incoming entity for which IsEntityTheSame is true takes part in the merge.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        var len = nl.Count;
                        for (int j = 0; j < len; j++)
                        {
                            if (updates[i].IsEntityTheSame(nl[j]))
                            {
                                // MergeChanges receives the queued and the incoming copy. The
                                // incoming copy then takes the queued slot and leaves the incoming
                                // list, so each incoming entity merges at most once. For example,
                                // queue [A1] with incoming [A2, B], where A1 and A2 are the same
                                // user, becomes [A2, B].
                                User.MergeChanges(updates[i], nl[j]);
                                updates[i] = nl[j];
                                nl.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    // Incoming entities with no match in the queue are appended in their incoming
                    // order.
                    foreach (var e in nl)
                        updates.Add(e);
                    TryActivateUpdateThread();
                    // The wait happens while SyncRoot is held. A new task sets evt before it first
                    // takes SyncRoot, so the wait ends without the task having to enter the lock.
                    evt.Wait();
                }
            }
            /// <summary>
            /// Starts a new task when no update thread is flagged as running, or when the stored
            /// task exists with a Status other than Running. Otherwise it only sets evt for the
            /// waiting enqueuer.
            /// </summary>
            private void TryActivateUpdateThread()
            {
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    // new Task followed by Start schedules UpdateThread on the default task
                    // scheduler.
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else evt.Set();
            }

            /// <summary>
            /// The background loop of one manager. It ends only when a round finds nothing to do
            /// and RemoveUpdateManager confirms the removal.
            /// </summary>
            private void UpdateThread()
            {
                // The flag is raised before evt is set, so the released enqueuer and later
                // activation checks already see the thread as running.
                IsUpdateThreadRunning = true;
                evt.Set();
                while (true)
                {
                    // The first 5-second pause lets further enqueues join the same batch.
                    System.Threading.Thread.Sleep(5000);
                    User[] batch;
                    lock (SyncRoot)
                    {
                        // Snapshot and clear under SyncRoot, so entities enqueued during the write
                        // below wait for the next round.
                        batch = updates.ToArray();
                        updates.Clear();
                    }
                    try
                    {
                        // Flushed with the stored context and a new, empty UserSet. An exception
                        // from the flush is caught and dropped here, and the batch has already
                        // left the queue.
                        svc.AddOrUpdateEntities(CContext, new UserSet(), batch);
                    }
                    catch
                    {
                    }
                    // A second pause before deciding whether more work has arrived.
                    System.Threading.Thread.Sleep(5000);
                    bool closeThread;
                    lock (SyncRoot)
                    {
                        // A quick empty check under SyncRoot. The final decision is left to
                        // RemoveUpdateManager under _lock.
                        closeThread = updates.Count == 0;
                    }
                    if (closeThread)
                        closeThread = svc.RemoveUpdateManager(CContext.CallerID);
                    if (closeThread)
                        break;
                }
                // Cleared on exit, so the next enqueue for this manager starts a fresh task.
                IsUpdateThreadRunning = false;
            }
        }
        #endregion
    }
}
