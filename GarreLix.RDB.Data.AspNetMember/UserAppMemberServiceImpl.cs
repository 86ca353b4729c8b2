/*
 * Serves reads and writes of UserAppMember entities by putting a shared in-process cache and
 * connection handling around repository calls. Each public read method builds a text key from the
 * operation name, the context's cache key and the arguments, hashes it with MD5, and looks it up
 * in a static MemoryCache under a ReaderWriterLockSlim. On a miss it calls a private method with
 * the same name and a leading underscore, which opens a repository connection, runs one repository
 * call and closes the connection. Writes go through AddOrUpdateEntities, DeleteEntities and
 * UpdateEntityComment. AddOrUpdateEntities also removes the by-key and by-nature cache entries of
 * the entities it updated. EnqueueNewOrUpdateEntities buffers updates per caller in an
 * UpdateManager, whose background task later passes them to AddOrUpdateEntities in batches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Abstract base for the service; a subclass supplies HandleException, which receives every
    /// exception the methods here catch, after which the method falls back to null, 0, -1 or the
    /// context's op results unless HandleException throws itself.
    /// </summary>
    public abstract class UserAppMemberServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// Repository family used when set per instance; when it is null, datastore falls back to
        /// AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        private AspNetMemberRepoBase _InstanceRepoFamily;

        /// <summary>
        /// Called from every catch block in this class; the caller's fallback return value only
        /// takes effect if this method returns normally.
        /// </summary>
        internal abstract void HandleException(Exception e);

        public AspNetMemberRepoBase InstanceRepoFamily
        {
            get { return _InstanceRepoFamily; }
            set { _InstanceRepoFamily = value; }
        }

        /// <summary>
        /// Resolves the repository family that every data method starts from: the instance's own
        /// family if one was assigned, otherwise the family read from
        /// AspNetMemberServiceImpl.RepoFamily.
        /// </summary>
        internal AspNetMemberRepoBase datastore
        {
            get
            {
                // The fallback is read inside a lock on this instance, so concurrent calls on the
                // same object read it one at a time.
                if (this.InstanceRepoFamily == null)
                { lock (this) return AspNetMemberServiceImpl.RepoFamily; }
                else return this.InstanceRepoFamily;
            }
        }

        /// <summary>
        /// Turns an arbitrary-length composite key into a fixed 32-character lowercase hex string:
        /// the UTF-8 bytes are hashed to 16 bytes and each byte is written as two hex digits, e.g.
        /// a byte of 10 becomes "0a" and 255 becomes "ff".
        /// </summary>
        private static string Md5Key(string s)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);
            // Built by appending one two-digit pair per hash byte, so the result is always 32
            // characters for the 16-byte MD5 output.
            string md5s = "";
            foreach (byte b in hash)
                md5s += b.ToString("x2");
            return md5s;
        }

        #region ReadOnly Operations
        /// <summary>
        /// Returns the set descriptor (sort options, parsed filter text and matching entity count)
        /// for a filter, served from the cache unless the context asks for direct data access, in
        /// which case the cache is skipped entirely. Every cached read below follows this same
        /// double-checked pattern.
        /// </summary>
        public UserAppMemberSet GetSetInfo(CallContext cntx, string filter)
        {
            if (cntx.DirectDataAccess) return _GetSetInfo(cntx, filter);
            // locker is true only while the read lock is held and fetcher only while the write
            // lock is held, so the finally block releases exactly the lock an exception left
            // behind.
            var locker = false;
            var fetcher = false;
            // _opSucc is false only while the underlying fetch runs; an exception escaping from it
            // is rethrown instead of going to HandleException.
            var _opSucc = true;
            // A null filter concatenates as an empty string, so a null filter and an empty filter
            // map to the same cache entry.
            var uniqKey = Md5Key("GetSetInfo::" + cntx.CacheKey("UserAppMember") + "_" + filter);
            try
            {
                // The read lock covers only the lookup and is released before any fetch;
                // ReaderWriterLockSlim by default rejects entering the write lock while the same
                // thread holds the read lock, so it must be exited first.
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserAppMemberSet;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    // Another thread may have stored the entry between releasing the read lock and
                    // acquiring the write lock, so the lookup is repeated before fetching to avoid
                    // a second database call.
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserAppMemberSet;
                    if (answr == null)
                    {
                        // The fetch runs while the write lock is held, so every other cached
                        // lookup on this shared lock waits until the database call returns.
                        _opSucc = false; answr = _GetSetInfo(cntx, filter); _opSucc = true;
                        // Entry lifetime in seconds, 10 unless the UserAppMemberCacheTime setting
                        // is present; for a setting of "60" the entry expires 60 seconds after
                        // insertion, and a non-numeric setting makes int.Parse throw, which ends
                        // in HandleException and a null result.
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
                        CacheItem itm = new CacheItem(uniqKey); itm.Value = answr;
                        CacheItemPolicy plc = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(time),
                            Priority = CacheItemPriority.Default
                        };
                        // Inserted with an absolute expiry, so the entry disappears at that moment
                        // no matter how often it is read in between.
                        cache.Add(itm, plc);
                    }
                    _lock.ExitWriteLock(); fetcher = false;
                }
                // Exceptions raised after the fetch, such as a bad cache-time setting, go to
                // HandleException and the method returns null; exceptions from inside the fetch
                // are rethrown to the caller.
                return answr;
            }
            catch (Exception e)
            { if (_opSucc) { HandleException(e); return null; } else throw; }
            finally
            {
                // On a normal return both flags are already false and nothing is released here;
                // only an exception between entering and exiting a lock reaches these branches.
                if (locker) _lock.ExitReadLock();
                else if (fetcher) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a fresh set descriptor: the sort option list always, and, when at least one sort
        /// option exists, the parsed filter and the count of entities matching it.
        /// </summary>
        private UserAppMemberSet _GetSetInfo(CallContext cntx, string filter)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                // Every data method begins with the same three steps: take the repository family,
                // record it as the context's current database context, then let RepoLoader set up
                // the database for that context.
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                // The connection opened here is closed in the finally block on every exit path,
                // including the HandleException path.
                rFamily.OpenRepoConnection(cntx);
                UserAppMemberSet set = new UserAppMemberSet();
                set.Sorters = new List<QToken>();

                var _sorters = UserAppMemberRepoBase.GetSortOptions();
                // The first sort option carries the query; when there are no sort options, no
                // count is made and EntityCount keeps its default.
                SortToken sorter = _sorters.Count > 0 ? _sorters[0] : null;

                if (sorter != null)
                {
                    if (filter != null)
                    {
                        IExpressionNode fltr = new UserAppMemberFilter();
                        // ParseBlock must return the same root node it was handed; any other node
                        // means the filter text did not parse into the filter root, and the thrown
                        // exception ends in HandleException and a null result.
                        var x = sorter.Provider.ParseBlock(fltr, filter);
                        if (x != fltr) throw new Exception("filter expression error");
                        (sorter.Provider as UserAppMemberRepoBase.QueryProvider).InitQuery(fltr);
                        // The filter text is stored on the set only after it parsed, so SetFilter
                        // is non-empty exactly when a filter was applied.
                        set.SetFilter = filter;
                    }
                    // The count uses the sorter whose provider was just initialised with the
                    // filter, so it counts matching entities; with a null filter the count is
                    // taken without any filter initialisation.
                    set.EntityCount = repo.RepoQueryItemCount(cntx, sorter);
                }
                // Copies the name, display label and entity-access flag of each sort option into a
                // QToken on the set, in the order the repository listed them.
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
                // Runs after both the normal return and the HandleException fallback, so the
                // connection opened above is released either way.
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Called by an UpdateManager's background loop to decide whether it may stop: returns true
        /// and drops the manager when its queue is empty, true when no manager is registered for
        /// the id, and false, keeping the manager, while updates are still pending.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool hasRemoved = true;
            // The shared write lock also guards UpdateManagerTable, so removal cannot interleave
            // with EnqueueNewOrUpdateEntities adding work for the same caller.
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
        /// Hands entities to a per-caller UpdateManager instead of writing them now; the manager
        /// batches them and its background task later writes them through AddOrUpdateEntities with
        /// the context it was created with.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, UserAppMemberSet set, UserAppMember[] entities)
        {
            // The setting is read on every call here and disables the operation only when its
            // value is exactly "true"; "True" or "1" leave it enabled.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");
            // The write lock is held across the whole enqueue, including EnqueueUpdates waiting
            // for the background task to signal it has started or been woken.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager man = null;
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out man))
                {
                    // A manager is created once per CallerID and keeps the first caller's context;
                    // later enqueues with the same CallerID reuse that stored context.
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
        /// Writes each entity through the repository and sorts the outcomes into changed and
        /// conflicting lists; the whole batch runs in one transaction when the context asks for
        /// UpdateTransaction.
        /// </summary>
        public ChangeOpResults<UserAppMemberUpdateResult> AddOrUpdateEntities(CallContext cntx, UserAppMemberSet set, UserAppMember[] entities)
        {
            // Unlike EnqueueNewOrUpdateEntities, this uses the flag cached per instance, so a
            // setting changed after the first call is not seen here.
            if (DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                // A transaction is begun only when the context asks for one; the commit and
                // rollback below check the same flag so they match what was begun.
                if (cntx.UpdateTransaction) repo.RDBContext.BeginRepoTransaction(cntx);

                List<UserAppMemberUpdateResult> updtList = new List<UserAppMemberUpdateResult>();
                List<UserAppMemberUpdateResult> confList = new List<UserAppMemberUpdateResult>();
                UserAppMemberUpdateResult result;

                foreach (var e in entities)
                {
                    result = repo.RepoAddOrUpdate(cntx, e);
                    // A result with a ConflictItem was not applied and is returned separately; its
                    // cache entries are left as they are.
                    if (result.ConflictItem != null) confList.Add(result);
                    else
                    {
                        updtList.Add(result);
                        // OpStatus is a bit set; any value with the Updated bit set, alone or with
                        // other bits, triggers eviction, while results without it, such as pure
                        // adds, do not touch the cache.
                        if ((result.OpStatus & (int)EntityStatus.Updated) != 0)
                        {
                            // These key texts must match, character for character, the ones built
                            // in LoadEntityByKey and LoadEntityByNature, or the MD5 hashes differ
                            // and the stale entries survive until they expire; other cached
                            // queries are not evicted and age out by time.
                            _lock.EnterWriteLock();
                            cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserAppMember") + "_" + result.UpdatedItem.ApplicationID + "_" + result.UpdatedItem.UserID));
                            cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserAppMember") + "_" + result.UpdatedItem.ApplicationID + "_" + result.UpdatedItem.UserID));
                            _lock.ExitWriteLock();
                        }
                    }
                }

                // Committed only after every entity was processed, so with a transaction one
                // failing entity rolls back the whole batch.
                if (cntx.UpdateTransaction) repo.RDBContext.CommitRepoAction(cntx);
                // OpMsgs carries whatever messages the repository accumulated on the context
                // during this call.
                var rslt = new ChangeOpResults<UserAppMemberUpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = updtList.ToArray(),
                    ConflictEntities = confList.ToArray()
                };
                return rslt;
            }
            catch (Exception e)
            {
                // Rollback requires both that a transaction was requested and that the repository
                // was created; if the failure came before that, there is nothing to roll back.
                if (cntx.UpdateTransaction && repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                // The null fallback is ignored by UpdateManager, which discards the return value
                // of this call.
                return null;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Removes each entity inside one transaction, begun regardless of the context's
        /// UpdateTransaction flag, and returns the context's op results whether or not the deletion
        /// succeeded; it does not evict any cache entries.
        /// </summary>
        public OperationResults DeleteEntities(CallContext cntx, UserAppMemberSet set, UserAppMember[] entities)
        {
            // Uses the per-instance cached flag; the setting must be exactly "true" to block
            // deletes.
            if (DisableDeleteOp)
                throw new Exception("Delete operation is disabled for the service!");
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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
                // Rolls back the whole batch, so entities removed before the failing one are
                // restored.
                if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                // Callers learn of failure only through the op results and whatever
                // HandleException records, since the same value is returned on success.
                return cntx.OpResults;
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns a block of pages following prevlast for the set and optional query expression,
        /// cached under a key that includes the set, the expression and the last item seen.
        /// </summary>
        public UserAppMemberPageBlock NextPageBlock(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, UserAppMember prevlast)
        {
            if (cntx.DirectDataAccess) return _NextPageBlock(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // Absent parts still occupy their slot: with no expression and no previous item the
            // key text ends in "__null", keeping it distinct from a key whose expression key
            // happens to be "null".
            var uniqKey = Md5Key("NextPageBlock::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserAppMemberPageBlock;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserAppMemberPageBlock;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _NextPageBlock(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// GetRepoQuery combines the optional expression with the set into one sorter; the
        /// repository then reads page blocks starting after prevlast using the set's page size and
        /// block size.
        /// </summary>
        private UserAppMemberPageBlock _NextPageBlock(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, UserAppMember prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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
        /// Same pattern and key shape as NextPageBlock, with its own prefix so a page of items and
        /// a block of pages for the same arguments never share an entry.
        /// </summary>
        public IEnumerable<UserAppMember> GetPageItems(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, UserAppMember prevlast)
        {
            if (cntx.DirectDataAccess) return _GetPageItems(cntx, set, qexpr, prevlast);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("GetPageItems::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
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
                        _opSucc = false; answr = _GetPageItems(cntx, set, qexpr, prevlast); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Reads one page of set.PageSize_ items after prevlast; a null prevlast is passed through
        /// as is to the repository.
        /// </summary>
        private IEnumerable<UserAppMember> _GetPageItems(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, UserAppMember prevlast)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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
        /// Counts the entities matching the set and expression, cached as a boxed long.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryEntityCount(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryEntityCount::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                // The cached value is a boxed long, so it is read as object and tested against
                // null instead of cast with as, which works only for reference types.
                var answr = cache[uniqKey];
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey];
                    if (answr == null)
                    {
                        // Whatever the fetch returns, including -1 from its failure path, is
                        // stored and served for the cache lifetime.
                        _opSucc = false; answr = _QueryEntityCount(cntx, set, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
                // Unboxing succeeds because the stored value is always the long produced by
                // _QueryEntityCount; storing any other numeric type under this key would make this
                // cast throw.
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
        /// Opens a connection, turns the expression and set into a sorter and asks the repository
        /// for the count; returns -1 after HandleException.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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
        /// Returns every entity matching the set and expression, without a record limit, cached
        /// under its own prefix.
        /// </summary>
        public IEnumerable<UserAppMember> QueryDatabase(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryDatabase(cntx, set, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabase::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));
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
                        _opSucc = false; answr = _QueryDatabase(cntx, set, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// RepoQueryAll without a limit argument is the unbounded variant; the limited variant is
        /// used by _QueryDatabaseLimited.
        /// </summary>
        private IEnumerable<UserAppMember> _QueryDatabase(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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
        /// Same as QueryDatabase but capped at maxRecords; the limit is part of the key, so a
        /// request for 50 and one for 100 are cached separately.
        /// </summary>
        public IEnumerable<UserAppMember> QueryDatabaseLimited(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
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
                        _opSucc = false; answr = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        private IEnumerable<UserAppMember> _QueryDatabaseLimited(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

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

        /// <summary>
        /// Counts entities matching a constraint set within the set and expression; the constraint
        /// key is joined to the expression key without a separator.
        /// </summary>
        public long ConstraintQueryEntityCount(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // The key is built before the try block, so a null constraints argument throws to the
            // caller instead of reaching HandleException.
            var uniqKey = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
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
                        _opSucc = false; answr = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
                // Unboxed as long, which matches the type _ConstraintQueryEntityCount returns.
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
        /// Returns -1 after HandleException, and that value is cached by the caller like any other
        /// count.
        /// </summary>
        private long _ConstraintQueryEntityCount(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoConstraintQueryCount(cntx, constraints, sorter);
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
        /// For several constraint sets at once, asks the repository which of them match, caching
        /// the result under a key built from all of the sets.
        /// </summary>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            // The key is built outside the try block, so a null cnstSets array throws from
            // _constraintSetsKey straight to the caller.
            var uniqKey = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as ConstraintsPtr[];
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as ConstraintsPtr[];
                    if (answr == null)
                    {
                        _opSucc = false; answr = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Hands all constraint sets and the combined sorter to the repository in one call on one
        /// connection.
        /// </summary>
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoConstraintsFindMatches(cntx, cnstSets, sorter);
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
        /// Concatenates each set's CacheKey followed by ", "; for two sets with keys "a" and "b"
        /// the result is "a, b, ", and an empty array gives an empty string.
        /// </summary>
        private string _constraintSetsKey(UserAppMemberSetConstraints[] cnstSets)
        {
            string r = "";
            foreach (var c in cnstSets)
                r += c.CacheKey + ", ";
            return r;
        }

        /// <summary>
        /// Returns all entities matching one constraint set within the set and expression, cached
        /// by the set, constraint and expression keys.
        /// </summary>
        public IEnumerable<UserAppMember> ConstraintQuery(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintQuery(cntx, set, constraints, qexpr);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("ConstraintQuery::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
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
                        _opSucc = false; answr = _ConstraintQuery(cntx, set, constraints, qexpr); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Uses the unlimited RepoConstraintQueryAll overload.
        /// </summary>
        private IEnumerable<UserAppMember> _ConstraintQuery(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoConstraintQueryAll(cntx, constraints, sorter);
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
        /// Constraint query capped at maxRecords, with the limit added to the key as "_max:" plus
        /// the number so different limits are cached apart.
        /// </summary>
        public IEnumerable<UserAppMember> ConstraintQueryLimited(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("UserAppMember") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);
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
                        _opSucc = false; answr = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Passes maxRecords through to the limited RepoConstraintQueryAll overload.
        /// </summary>
        private IEnumerable<UserAppMember> _ConstraintQueryLimited(CallContext cntx, UserAppMemberSet set, UserAppMemberSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var sorter = repo.GetRepoQuery(qexpr, set);
                return repo.RepoConstraintQueryAll(cntx, constraints, sorter, maxRecords);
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
        /// Loads the application that the given membership entity refers to, caching by the
        /// entity's cache key; a null result is not cached, so a missing reference is looked up
        /// again on every call.
        /// </summary>
        public Application_ MaterializeApplication_Ref(CallContext cntx, UserAppMember entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeApplication_Ref(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeApplication_Ref::" + cntx.CacheKey("UserAppMember") + "_" + entity.CacheKey);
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
                        _opSucc = false; answr = _MaterializeApplication_Ref(cntx, entity); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
                        // Only non-null results are stored; methods that cache null as well are
                        // not guarded this way.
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
        /// Asks the repository for the application record above this entity using the entity's
        /// stored reference.
        /// </summary>
        private Application_ _MaterializeApplication_Ref(CallContext cntx, UserAppMember entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.LoadUpperApplication_Ref(cntx, entity);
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
        /// Loads the user that the given membership entity refers to, with the same caching rules
        /// as MaterializeApplication_Ref: keyed by the entity, null results not stored.
        /// </summary>
        public User MaterializeUserRef(CallContext cntx, UserAppMember entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeUserRef(cntx, entity);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("MaterializeUserRef::" + cntx.CacheKey("UserAppMember") + "_" + entity.CacheKey);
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
                        _opSucc = false; answr = _MaterializeUserRef(cntx, entity); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Asks the repository for the user record above this entity.
        /// </summary>
        private User _MaterializeUserRef(CallContext cntx, UserAppMember entity)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.LoadUpperUserRef(cntx, entity);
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
        /// Static store of pending continuation pages from QuerySetConstraints, keyed by the
        /// generated page id and guarded by locking the dictionary itself; an entry leaves only
        /// when its id is requested.
        /// </summary>
        private static Dictionary<string, UserAppMemberSetConstraintsColl> __dicConstr = new Dictionary<string, UserAppMemberSetConstraintsColl>();

        /// <summary>
        /// Groups the entities of a filtered query into distinct ApplicationID and UserID pairs
        /// with per-pair counts, split into pages of at most max pairs; the first page is returned
        /// and later pages are fetched by passing their NextPageId as nextId.
        /// </summary>
        public UserAppMemberSetConstraintsColl QuerySetConstraints(CallContext cntx, UserAppMemberSet set, QueryExpresion qexpr, int max, string nextId)
        {
            UserAppMemberSetConstraintsColl r = null;
            // A continuation request ignores the other arguments and returns the stored page once;
            // asking again for the same id, or for an unknown one, returns null.
            if (!string.IsNullOrEmpty(nextId))
            {
                lock (__dicConstr)
                {
                    if (__dicConstr.TryGetValue(nextId, out r))
                    {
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
                r = new UserAppMemberSetConstraintsColl();
                // The count comes through the cached QueryEntityCount, so it may be up to one
                // cache lifetime old.
                r.AllCounts = QueryEntityCount(cntx, set, qexpr);
                UserAppMemberSetConstraintsColl first = r;
                // A zero or negative count returns the collection with only AllCounts set and no
                // pairs.
                if (r.AllCounts <= 0)
                    return r;
                else if (((double)r.AllCounts / (double)set.EntityCount) > 0.05)
                    return r;
                else
                {
                    // cons holds every distinct pair seen so far, for deduplication across all
                    // pages; avaccons holds only the pairs for the page being filled.
                    List<UserAppMemberSetConstraints> cons = new List<UserAppMemberSetConstraints>();
                    List<UserAppMemberSetConstraints> avaccons = new List<UserAppMemberSetConstraints>();
                    var ary = QueryDatabase(cntx, set, qexpr);
                    string nxt = null;
                    foreach (var e in ary)
                    {
                        var c = new UserAppMemberSetConstraints()
                        {
                            ApplicationIDWrap = new ForeignKeyData<string>() { KeyValue = e.ApplicationID },
                            UserIDWrap = new ForeignKeyData<string>() { KeyValue = e.UserID }
                        };
                        // A linear search over all pairs seen so far, so each entity costs time
                        // proportional to the number of distinct pairs.
                        var d = cons.Where(a => a.IsTheSameAs(c)).SingleOrDefault();
                        if (d == null)
                        {
                            // A new pair starts at a count of one and goes into both lists.
                            c.ItemCount = 1;
                            cons.Add(c);
                            avaccons.Add(c);
                            // When the current page fills, it gets a fresh id as NextPageId and
                            // its pairs, and a new empty collection is stored under that id and
                            // becomes the page being filled; with max 2 and distinct pairs A, B,
                            // C, the first page holds A and B and the stored page ends up holding
                            // C.
                            if (avaccons.Count >= max)
                            {
                                nxt = Guid.NewGuid().ToString();
                                r.NextPageId = nxt;
                                r.AvailableOnes = avaccons.ToArray();
                                avaccons = new List<UserAppMemberSetConstraints>();
                                r = new UserAppMemberSetConstraintsColl();
                                lock (__dicConstr)
                                {
                                    __dicConstr[nxt] = r;
                                }
                            }
                        }
                        else
                            d.ItemCount++;
                    }
                    // The last page gets the remaining pairs and no NextPageId; when the pair
                    // count is an exact multiple of max, this stored page is left with an empty
                    // array.
                    r.AvailableOnes = avaccons.ToArray();
                }
                // Returns the head page, not the last one filled, so AllCounts and the first
                // NextPageId are visible to the caller.
                return first;
            }
        }

        /// <summary>
        /// Loads one entity by its composite key; the key text here is the one AddOrUpdateEntities
        /// rebuilds to evict this entry, so both must change together.
        /// </summary>
        public UserAppMember LoadEntityByKey(CallContext cntx, string _ApplicationID, string _UserID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByKey(cntx, _ApplicationID, _UserID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("UserAppMember") + "_" + _ApplicationID + "_" + _UserID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserAppMember;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserAppMember;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByKey(cntx, _ApplicationID, _UserID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
                        // A missing entity is not cached, so a lookup for a key that does not
                        // exist hits the database each time.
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
        /// Looks the entity up by ApplicationID and UserID through the repository.
        /// </summary>
        private UserAppMember _LoadEntityByKey(CallContext cntx, string _ApplicationID, string _UserID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLookupByKey(cntx, _ApplicationID, _UserID);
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
        /// Loads an entity together with related sets, caching per combination of excluded and
        /// drill-down sets encoded into the key suffix.
        /// </summary>
        public UserAppMember LoadEntityGraphRecurs(CallContext cntx, string _ApplicationID, string _UserID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess) return _LoadEntityGraphRecurs(cntx, _ApplicationID, _UserID, excludedSets, futherDrillSets);
            // A null exclusion list encodes as "::ALL", while an empty array adds nothing, so the
            // two produce different keys.
            string uks = "";
            if (excludedSets != null)
                foreach (var el in excludedSets) uks = uks + "::" + el.ToString();
            else uks += "::ALL";
            // With no exclusions and no drill sets the suffix is "::ALL::futher::NONE"; excluding
            // set X and drilling into Y with null related sets gives "::X::futher::Y>>ALL".
            uks += "::futher";
            if (futherDrillSets != null)
            {
                foreach (var el in futherDrillSets)
                {
                    uks = uks + "::" + el.SetType.ToString();
                    // Related sets are listed after ">>" when given, and ">>ALL" marks a drill set
                    // whose related sets are null.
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
            var uniqKey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("UserAppMember") + "_" + _ApplicationID + "_" + _UserID + uks);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as UserAppMember;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as UserAppMember;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityGraphRecurs(cntx, _ApplicationID, _UserID, excludedSets, futherDrillSets); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Delegates the whole graph walk, including the exclusion and drill-down rules, to the
        /// repository in one call on one connection.
        /// </summary>
        private UserAppMember _LoadEntityGraphRecurs(CallContext cntx, string _ApplicationID, string _UserID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLoadEntityGraphRecurs(cntx, _ApplicationID, _UserID, excludedSets, futherDrillSets);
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
        /// Loads the entities that share the given key values as a list; the key text here matches
        /// the second key that AddOrUpdateEntities evicts for updated entities.
        /// </summary>
        public List<UserAppMember> LoadEntityByNature(CallContext cntx, string _ApplicationID, string _UserID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByNature(cntx, _ApplicationID, _UserID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityByNature::" + cntx.CacheKey("UserAppMember") + "_" + _ApplicationID + "_" + _UserID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as List<UserAppMember>;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as List<UserAppMember>;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityByNature(cntx, _ApplicationID, _UserID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Delegates to the repository's RepoLookupByNature with both key parts.
        /// </summary>
        private List<UserAppMember> _LoadEntityByNature(CallContext cntx, string _ApplicationID, string _UserID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                return repo.RepoLookupByNature(cntx, _ApplicationID, _UserID);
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
        /// Loads the comment text for one entity; only non-null text is cached, so an entity
        /// without a comment is queried again on every call.
        /// </summary>
        public string LoadEntityComment(CallContext cntx, string _ApplicationID, string _UserID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityComment(cntx, _ApplicationID, _UserID);
            var locker = false;
            var fetcher = false;
            var _opSucc = true;
            var uniqKey = Md5Key("LoadEntityComment::" + cntx.CacheKey("UserAppMember") + "_" + _ApplicationID + "_" + _UserID);
            try
            {
                _lock.EnterReadLock(); locker = true;
                var answr = cache[uniqKey] as string;
                _lock.ExitReadLock(); locker = false;
                if (answr == null)
                {
                    _lock.EnterWriteLock(); fetcher = true;
                    answr = cache[uniqKey] as string;
                    if (answr == null)
                    {
                        _opSucc = false; answr = _LoadEntityComment(cntx, _ApplicationID, _UserID); _opSucc = true;
                        var time = 10;//in sec
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]))
                            time = int.Parse(ConfigurationManager.AppSettings["UserAppMemberCacheTime"]);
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
        /// Returns null both when the repository reports no comment and after HandleException.
        /// </summary>
        private string _LoadEntityComment(CallContext cntx, string _ApplicationID, string _UserID)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                var r = repo.RepoLoadEntityComment(cntx, _ApplicationID, _UserID);
                // Item2 tells whether a comment was found; only then is Item1 returned.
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
        /// Writes an entity's comment inside a transaction; it does not touch the cache, so a
        /// comment already cached by LoadEntityComment is served until that entry expires.
        /// </summary>
        public void UpdateEntityComment(CallContext cntx, string _ApplicationID, string _UserID, string data)
        {
            AspNetMemberRepoBase rFamily = null;
            UserAppMemberRepoBase repo = null;
            try
            {
                rFamily = this.datastore; cntx.CurrentDBContext = rFamily; RepoLoader.SetupRepoDatabase(cntx, rFamily);
                repo = rFamily.CreateUserAppMemberRepo();

                repo.RDBContext.OpenRepoConnection(cntx);
                repo.RDBContext.BeginRepoTransaction(cntx);
                repo.RepoUpdateEntityComment(cntx, _ApplicationID, _UserID, data);
                repo.RDBContext.CommitRepoAction(cntx);
            }
            catch (Exception e)
            {
                // Rolls back only when the repository was created, since the transaction can only
                // have begun after that.
                if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
            }
            finally
            {
                rFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Computes which sort options can follow the given ones, without a connection or cache;
        /// the context's accept languages are set on LexicContext first so labels come back in the
        /// caller's language.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // LexicContext.CurrentAcceptLang is set before the options are computed and is not
                // restored afterwards.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserAppMemberRepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Computes the filter tokens that may follow the expression and partial token text, with
        /// the caller's languages applied first in the same way as for sorters.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return UserAppMemberRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        #region Privates & caches
        /// <summary>
        /// Null until first read; after that the setting's value is fixed for the life of this
        /// instance.
        /// </summary>
        private bool? _disableAddOrUpdateOp = null;
        private bool DisableAddOrUpdateOp
        {
            get
            {
                // The setting counts as on only when present and exactly "true".
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        /// <summary>
        /// Cached once per instance from the DisableDeleteOp setting, on only for the exact value
        /// "true".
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
        /// Maps CallerID to that caller's UpdateManager; every read and change goes through the
        /// shared write lock.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// One named cache shared by all instances in the process; keys are the 32-character MD5
        /// hex strings from Md5Key.
        /// </summary>
        internal static MemoryCache cache = new MemoryCache("cccache-UserAppMember");
        /// <summary>
        /// Guards cache lookups, inserts and evictions and the manager table; fetches run while it
        /// is held in write mode.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Buffers one caller's pending entity updates, merging repeats of the same entity, and
        /// runs a background task that flushes them in batches until the queue stays empty.
        /// </summary>
        internal class UpdateManager
        {
            public UpdateManager(UserAppMemberServiceImpl svc)
            {
                this.svc = svc;
            }
            /// <summary>
            /// Guards the updates list; the event below is used to hand control between the
            /// enqueuing thread and the background task.
            /// </summary>
            private object SyncRoot = new object();
            /// <summary>
            /// The context used for every flush and for removing this manager from the table.
            /// </summary>
            public CallContext CContext { get; set; }
            private UserAppMemberServiceImpl svc = null;
            /// <summary>
            /// Reset by each enqueue and set either when the background task starts or directly
            /// when a task is already running, so EnqueueUpdates returns only after one of those.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            /// <summary>
            /// Read by RemoveUpdateManager under the shared write lock to decide whether the
            /// manager may be dropped.
            /// </summary>
            public bool IsQueueEmpty { get { lock (SyncRoot) return updates.Count == 0; } }
            private List<UserAppMember> _updates = null;
            /// <summary>
            /// Created on first use; the list is cleared after each batch is taken, not replaced.
            /// </summary>
            private List<UserAppMember> updates
            {
                get
                {
                    if (_updates == null) _updates = new List<UserAppMember>();
                    return _updates;
                }
            }
            /// <summary>
            /// Set by the background task at start and cleared when it exits; read when deciding
            /// whether a new task must be started.
            /// </summary>
            private bool IsUpdateThreadRunning = false;
            private Task _updateTask = null;
            /// <summary>
            /// Merges incoming entities into the pending list, appends the rest, makes sure a
            /// flushing task exists, and waits for the event before returning.
            /// </summary>
            public void EnqueueUpdates(UserAppMember[] entities)
            {
                lock (SyncRoot)
                {
                    // A null or empty array returns at once, without starting a task or waiting.
                    if (entities == null || entities.Length == 0) return;
                    evt.Reset();
                    var nl = new List<UserAppMember>(entities);
                    // For each pending item, the first incoming entity that is the same entity
                    // absorbs its changes and takes its place, and is removed from the incoming
                    // list; each incoming entity merges into at most one pending item.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        var len = nl.Count;
                        for (int j = 0; j < len; j++)
                        {
                            if (updates[i].IsEntityTheSame(nl[j]))
                            {
                                // With pending [A1] and incoming [A2, B1], the changes of A1 are
                                // merged with A2, A2 replaces A1, and B1 is appended, leaving [A2,
                                // B1].
                                UserAppMember.MergeChanges(updates[i], nl[j]);
                                updates[i] = nl[j];
                                nl.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    foreach (var e in nl)
                        updates.Add(e);
                    // Called while SyncRoot is held; the wait below can finish because the new
                    // task sets the event before it ever takes SyncRoot.
                    TryActivateUpdateThread();
                    evt.Wait();
                }
            }
            /// <summary>
            /// Starts a new task when none is marked running or the last task's status is not
            /// Running; otherwise sets the event itself so the waiting enqueue returns.
            /// </summary>
            private void TryActivateUpdateThread()
            {
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else evt.Set();
            }

            /// <summary>
            /// Flush loop: wait to gather updates, take and clear the list under SyncRoot, write
            /// the batch, wait again, and stop only if the queue is still empty and the manager
            /// could be removed from the table.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Releases the enqueuing thread as soon as the task starts, before any flush.
                evt.Set();
                while (true)
                {
                    // Updates arriving during this pause are merged into the same batch, so
                    // entities enqueued within the pause are written together.
                    System.Threading.Thread.Sleep(5000);
                    UserAppMember[] batch;
                    lock (SyncRoot)
                    {
                        batch = updates.ToArray();
                        updates.Clear();
                    }
                    try
                    {
                        // Uses a fresh empty set, and any exception from the write is swallowed,
                        // so a failed batch is dropped rather than queued again.
                        svc.AddOrUpdateEntities(CContext, new UserAppMemberSet(), batch);
                    }
                    catch
                    {
                    }
                    // A second pause lets new updates arrive before the loop decides whether to
                    // stop.
                    System.Threading.Thread.Sleep(5000);
                    bool closeThread;
                    lock (SyncRoot)
                    {
                        closeThread = updates.Count == 0;
                    }
                    if (closeThread)
                        closeThread = svc.RemoveUpdateManager(CContext.CallerID);
                    if (closeThread)
                        break;
                }
                // Cleared only after the manager has left the table, so a later enqueue for the
                // same caller creates a new manager and task.
                IsUpdateThreadRunning = false;
            }
        }
        #endregion
    }
}
