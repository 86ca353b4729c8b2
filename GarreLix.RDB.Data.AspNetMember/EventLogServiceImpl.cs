/*
 * Implements the EventLog data service as an abstract base whose subclass supplies
 * HandleException. Most read methods first look in a process-wide MemoryCache under an MD5 key
 * built from the method name, the caller's cache key and the arguments. On a miss, or when the
 * context asks for direct data access, they call a private underscore twin that opens a repository
 * connection through datastore. Writes go to the repository directly, or through per-caller
 * UpdateManager queues whose background task merges queued entities and flushes them in batches
 * through AddOrUpdateEntities. One static ReaderWriterLockSlim guards both the cache and the
 * manager table for every instance.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Data;
using GarreLix.RDB.Data.AspNetMember.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.Configuration;
using System.Threading;

namespace GarreLix.RDB.Data.AspNetMember {
	/// <summary>
	/// Deriving from MarshalByRefObject lets instances be used across application-domain boundaries
	/// by reference. Every repository failure is routed to the abstract HandleException, after
	/// which most methods return null, 0 or -1 instead of throwing.
	/// </summary>
	public abstract class EventLogServiceImpl : MarshalByRefObject
	{

#region Manage Entity Update Processing

		/// <summary>
		/// Static, so one table serves every instance of the service. It maps a caller ID to the
		/// UpdateManager queueing that caller's pending writes. Entries are added by
		/// EnqueueNewOrUpdateEntities and removed by RemoveUpdateManager, both under the write lock
		/// of _lock.
		/// </summary>
		private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();


		/// <summary>
		/// Per-caller write-behind queue. EnqueueUpdates adds entities and starts a worker on
		/// demand. The worker drains the queue into svc.AddOrUpdateEntities in batches until the
		/// queue stays empty and the manager has removed itself from UpdateManagerTable.
		/// </summary>
		internal class UpdateManager
		{
			/// <summary>
			/// Every read or change of the queue list is made while holding this object, including
			/// the emptiness check used by RemoveUpdateManager.
			/// </summary>
			object SyncRoot = new object();
			CallContext m;
			EventLogServiceImpl svc = null;
			public UpdateManager(EventLogServiceImpl svc)
			{
				this.svc = svc;
			}

			/// <summary>
			/// Set once, from the context of the call that created this manager. It is reused for
			/// every batch the worker writes and for the CallerID handed to RemoveUpdateManager.
			/// </summary>
			public CallContext CContext
			{

				get
				{
					return m;
				}
				set
				{
					m = value;
				}

			}

			/// <summary>
			/// Handshake between EnqueueUpdates and the worker. EnqueueUpdates resets it and then
			/// waits on it. It is set either by a newly started UpdateThread as its first step, or
			/// directly when a worker already counts as running, so the enqueuing caller returns
			/// only once a worker is active.
			/// </summary>
			System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);

			/// <summary>
			/// Created lazily through the updates property on first access.
			/// </summary>
			List<EventLog> _updates = null;
			/// <summary>
			/// Read by RemoveUpdateManager to decide whether the manager may be dropped; it takes
			/// SyncRoot so the count cannot change mid-check.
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

			/// <summary>
			/// Every use of this property happens while SyncRoot is held, so the lazy creation
			/// cannot run twice at once.
			/// </summary>
			List<EventLog> updates
			{
				get
				{
					if (_updates == null)
						_updates = new List<EventLog>();
					return _updates;
				}
			}

			/// <summary>
			/// Merges incoming entities into the queue, makes sure a worker is running, and blocks
			/// until that worker has signalled evt. A null or empty array returns at once, without
			/// touching evt or the worker.
			/// </summary>
			public void EnqueueUpdates(EventLog[] entities)
			{
				lock (SyncRoot)
				{
					if (entities == null || entities.Length == 0)
						return;
					// Reset before the worker is started or signalled, so the Wait below cannot
					// pass on a signal left over from an earlier call.
					evt.Reset();
					// make sure the update queue doesn't have more than one entity for the same cache key, the upload queue
					// will merges all updates into one single entity.
					List<EventLog> ulist = new List<EventLog>(entities);
					// For each queued entity, the incoming list is scanned for the first entity
					// that IsEntityTheSame reports as matching. Example: queue [A1] and incoming
					// [A2, B1], with A1 and A2 the same entity, ends as queue [A2, B1].
					for (int m = 0; m < updates.Count; m++)
					{
						// count is re-read for each queued item because a match removes one
						// element from ulist. The break right after RemoveAt keeps k from running
						// past the shortened list.
						int count = ulist.Count;
						for (int k = 0; k < count; k++)
						{
							// Only the first matching incoming entity is consumed for a given
							// queued slot. A second incoming copy of the same entity stays in
							// ulist and is later appended as its own entry, unless another queued
							// slot matches it.
							if (updates[m].IsEntityTheSame(ulist[k]))
							{
								// MergeChanges receives the queued entity first and the incoming
								// one second. The incoming object then takes the queued slot in
								// place, so the queue's order of first arrival is kept.
								EventLog.MergeChanges(updates[m], ulist[k]);
								updates[m] = ulist[k];
								ulist.RemoveAt(k);
								break;
							}
						}
					}

					// Incoming entities that matched nothing already queued are appended in their
					// original order.
					foreach (var e in ulist)
						updates.Add(e);

					// The Wait below runs while SyncRoot is still held. A new worker sets evt
					// before it first locks SyncRoot, and the else branch of
					// TryActivateUpdateThread sets it on this thread, so the wait can end without
					// anyone else needing the lock.
					TryActivateUpdateThread();
					evt.Wait();
				}
			}

			/// <summary>
			/// The most recently started worker task; its Status is consulted before deciding
			/// whether a new one is needed.
			/// </summary>
			Task _updateTask = null;
			private void TryActivateUpdateThread()
			{
				// && binds tighter than ||. A new task starts when no worker has marked itself
				// running, or when the last task exists but is not in the Running state. Otherwise
				// the running worker will pick up the new items in its next pass, and evt is set
				// here so the enqueuing caller can continue.
				if (!IsUpdateThreadRunning || _updateTask != null && _updateTask.Status != TaskStatus.Running)
				{
					_updateTask = new Task(UpdateThread);
					_updateTask.Start();
				}
				else
					evt.Set();
			}

			/// <summary>
			/// Set by UpdateThread as it starts and cleared only after it leaves its loop.
			/// </summary>
			bool IsUpdateThreadRunning = false;
			/// <summary>
			/// Worker loop: pause, take the whole queue as one batch, write it, pause again, then
			/// stop only when the queue is still empty and RemoveUpdateManager confirms the manager
			/// has left the table. Each pass takes at least ten seconds, because of the two
			/// five-second sleeps.
			/// </summary>
			private void UpdateThread()
			{
				IsUpdateThreadRunning = true;
				// Signals before any use of SyncRoot, releasing the EnqueueUpdates call that
				// started this task while that call still holds the lock.
				evt.Set();
				bool isEmpty;
				while (true)
				{
					// The pause lets several enqueue calls gather into the same batch before
					// anything is written.
					System.Threading.Thread.Sleep(5000);
					EventLog[] batch;
					lock (SyncRoot)
					{
						// The queue is emptied whether or not the write succeeds, so entities
						// from a failed batch are not sent again.
						batch = updates.ToArray();
						updates.Clear();
					}
					try
					{
						// Uses the stored CContext and a fresh EventLogSet. An empty batch is
						// still passed on as an empty array. Any exception, including the one
						// thrown when add or update is disabled, is caught below so the loop keeps
						// running.
						svc.AddOrUpdateEntities(CContext, new EventLogSet(), batch);
					}
					catch
					{
					}
					// The second pause gives callers a window to queue more work before the
					// manager checks whether it can retire.
					System.Threading.Thread.Sleep(5000);
					lock (SyncRoot)
					{
						isEmpty = updates.Count == 0;
					}
					// New items can arrive between the local check and RemoveUpdateManager taking
					// the write lock. RemoveUpdateManager rechecks the queue under that lock and
					// returns false in that case, which keeps the loop going.
					if (isEmpty)
						isEmpty = svc.RemoveUpdateManager(CContext.CallerID);

					if (isEmpty)
						break;
				}
				// Cleared after the manager has been removed, so a later
				// EnqueueNewOrUpdateEntities for the same caller creates a fresh manager and a new
				// worker.
				IsUpdateThreadRunning = false;
			}
		}

		/// <summary>
		/// Returns true when the caller has no entry, or when its queue is empty, in which case the
		/// entry is also removed. Returns false, leaving the entry, when the queue holds items.
		/// Holding the write lock makes the check and the removal one step relative to
		/// EnqueueNewOrUpdateEntities, which adds to the table and queue under the same lock.
		/// </summary>
		internal bool RemoveUpdateManager(string ManagerId)
		{
			// Defaults to true, so a missing entry also lets the worker stop.
			bool bRemoved = true;
			_lock.EnterWriteLock();
			UpdateManager mng = null;
			if (UpdateManagerTable.TryGetValue(ManagerId, out mng))
			{
				bRemoved = mng.IsQueueEmpty;
				if (bRemoved)
					UpdateManagerTable.Remove(ManagerId);
			}
			_lock.ExitWriteLock();
			return bRemoved;
		}

		/// <summary>
		/// Queues entities for the caller identified by cntx.CallerID instead of writing them now.
		/// The write happens later on the manager's worker, so this call returns nothing about the
		/// individual entities, and worker-side errors never reach this caller.
		/// </summary>
		public void EnqueueNewOrUpdateEntities(CallContext cntx, EventLogSet set, EventLog[] entities)
		{
			// The setting is read on every call here, unlike the cached DisableAddOrUpdateOp
			// property. Only the exact string true disables queueing.
			if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
				throw new Exception("Add or update is disabled for the service!");
			
			// The write lock is held through EnqueueUpdates. Finding or creating the manager and
			// queueing the entities therefore happen as one step relative to RemoveUpdateManager,
			// so entities cannot land in a manager that has just been removed.
			_lock.EnterWriteLock();
			try
			{
				UpdateManager mng = null;
				// A caller's first call creates the manager and stores this cntx in it. Later
				// calls by the same caller reuse that manager and its stored context, not their
				// own, while the entry remains in the table.
				if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mng))
				{
					mng = new UpdateManager(this);
					mng.CContext = cntx;
					UpdateManagerTable.Add(cntx.CallerID, mng);
				}
				mng.EnqueueUpdates(entities);
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

#endregion

#region family repo accessor properties

		AspNetMemberRepoBase _InstanceRepoFamily;
		/// <summary>
		/// Per-instance repository family; when it is left null, datastore falls back to the static
		/// AspNetMemberServiceImpl.RepoFamily.
		/// </summary>
		public AspNetMemberRepoBase InstanceRepoFamily
		{
			get { return _InstanceRepoFamily; }
			set { _InstanceRepoFamily = value; }
		}

		/// <summary>
		/// Every repository method in this class takes its repository family from here. The lock on
		/// this instance covers only the read of the static fallback.
		/// </summary>
		internal AspNetMemberRepoBase datastore
		{
			get
			{
				if (InstanceRepoFamily == null)
					lock (this)
					return AspNetMemberServiceImpl.RepoFamily;
				else
					return InstanceRepoFamily;
			}
		}
#endregion

		#region Cache subsystem

		/// <summary>
		/// Shared by all instances. Entries hold the results of the read methods under Md5Key
		/// strings and expire at an absolute time set when they are added.
		/// </summary>
		internal static MemoryCache cache = new MemoryCache("cccache-EventLog", null);
		/// <summary>
		/// Static lock shared by the cache logic and UpdateManagerTable. Cache lookups take the
		/// read lock; cache fills, cache invalidation and table changes take the write lock.
		/// </summary>
		internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

		/// <summary>
		/// Turns an arbitrarily long composite key into a fixed 32-character lowercase hex string.
		/// MD5 yields 16 bytes, and format x2 writes each as two hex digits; a byte of 10, for
		/// example, becomes 0a.
		/// </summary>
		static string Md5Key(string s)
		{
			MD5 md5 = MD5.Create();
			// Convert the input string to a byte array and compute the hash. 
			byte[] data = Encoding.UTF8.GetBytes(s);
			byte[] hash = md5.ComputeHash(data);

			// Collect the bytes into a string.
			string sBuilder = "";

			// Loop through each byte of the hashed data  
			// and format each one as a hexadecimal string. 
			foreach (var t in hash)
				sBuilder += t.ToString("x2");
			
			// Return the hexadecimal string. 
			return sBuilder;
		}

#endregion

#region Retrieve Entity Set Information

		/// <summary>
		/// Shows the cached read pattern that most public readers below repeat. With
		/// DirectDataAccess the cache is skipped. Otherwise the cache is checked under the read
		/// lock. On a miss the write lock is taken and the cache is checked again, so only one
		/// thread loads a given key while the others wait and then find the stored value.
		/// </summary>
		public EventLogSet GetSetInfo(CallContext cntx, string filter)
		{
			if (cntx.DirectDataAccess)
				return _GetSetInfo(cntx, filter);
			
			// haslock and writeLock record which lock is held, so the finally block releases
			// exactly that one if an exception interrupts. Each flag is cleared right after its
			// normal release, so nothing is released twice. handleError is false only during the
			// inner load, so an exception escaping the load is rethrown instead of going to
			// HandleException here.
			bool haslock = false, writeLock = false, handleError = true;
			// The key joins the method name, the caller's EventLog cache key and the filter text
			// before hashing; a null filter contributes nothing to the string.
			string key = Md5Key("GetSetInfo::"+cntx.CacheKey("EventLog")+"_" +filter);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as EventLogSet;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as EventLogSet;
					if (value == null)
					{
						handleError = false;
						value = _GetSetInfo(cntx, filter);
						handleError = true;
						// Cache lifetime in seconds: 10 by default, or the number in the
						// EventLogCacheTime app setting. For example, a setting of 30 makes the
						// entry expire 30 seconds after DateTime.Now. int.Parse throws on a
						// non-numeric setting, and that exception reaches the catch with
						// handleError already true.
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					// After the subclass handler has dealt with the exception, the caller receives
					// null.
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Builds the set description: a token for every sort option from GetSortOptions(false)
		/// and, when at least one sort option exists, the entity count, restricted by the filter
		/// when one is given.
		/// </summary>
		private EventLogSet _GetSetInfo(CallContext cntx, string filter)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				// CurrentDBContext and SetupRepoDatabase come before the repository is created.
				// Every inner method in this class follows that order.
				RepoLoader.SetupRepoDatabase(cntx, rFamily);

				repo = rFamily.CreateEventLogRepo();
				rFamily.OpenRepoConnection(cntx);

				EventLogSet set = new EventLogSet();

				set.Sorters = new List<QToken>();
				
				var sorters = EventLogRepoBase.GetSortOptions(false);
				// The first sort option supplies both the provider that parses the filter and the
				// token that is counted. With no sort options, EntityCount stays unset and the
				// filter is neither parsed nor recorded.
				var tk0 = sorters.Count > 0 ? sorters[0] : null;

				if (tk0 != null)
				{

					if (filter != null)
					{
						var context = new EventLogFilter();
						// ParseBlock must return the same EventLogFilter object it was given; any
						// other result is treated as a filter syntax error and goes to the catch
						// below.
						var res = tk0.Provider.ParseBlock(context, filter);
						if (res != context)
							throw new Exception("filter expression error");
						(tk0.Provider as EventLogRepoBase.QueryProvider).InitQuery(context);
						set.SetFilter = filter;
					}
					set.EntityCount = repo.RepoQueryItemCount(cntx, tk0);
				}

				// Copies the name, display label and entity-access flag of each sort option into
				// the QToken list sent back with the set.
				foreach (var t in sorters)
				{
					var tkn = new QToken();
					tkn.TkName = t.Name;
					tkn.DisplayAs = t.DisplayLabel;
					tkn.IsEntityAccess = t.IsEntityAccess;
					set.Sorters.Add(tkn);
				}
				return set;
			}
			catch (System.Exception e)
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

#region Add, Update, and Remove Operations

		/// <summary>
		/// Writes entities one by one through RepoAddOrUpdate, optionally inside a transaction, and
		/// splits the results into changed and conflicting lists. Clients call it directly, and the
		/// UpdateManager worker calls it for each batch.
		/// </summary>
		public ChangeOpResults<EventLogUpdateResult> AddOrUpdateEntities(CallContext cntx, EventLogSet set, EventLog[] entities)
		{
			// This check throws before the try, so the exception reaches the caller rather than
			// HandleException.
			if (DisableAddOrUpdateOp)
				throw new Exception("Add or update is disabled for the service!");

			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);

				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				// A transaction is used only when cntx.UpdateTransaction is set; without one, each
				// entity's write stands on its own.
				if (cntx.UpdateTransaction)
					repo.RDBContext.BeginRepoTransaction(cntx);

				List<EventLogUpdateResult> changes = new List<EventLogUpdateResult>();
				List<EventLogUpdateResult> conflicts = new List<EventLogUpdateResult>();

				foreach (var entity in entities)
				{
					var res = repo.RepoAddOrUpdate(cntx, entity);
					// A result carrying a ConflictItem goes to the conflicts list and leaves the
					// cache untouched.
					if (res.ConflictItem != null)
						conflicts.Add(res);
					else
					{

						changes.Add(res);
						// When the status has any NewDelete bit set, the cached LoadEntityByKey
						// and LoadEntityByNature results for the updated ID are dropped. The keys
						// are built exactly as those two methods build them, so they hash to the
						// same entries. Cached query, paging and count results are not dropped and
						// keep their values until they expire.
						if (((res.OpStatus & (int)UpdateOpStatus.NewDelete) != 0))
						{
							_lock.EnterWriteLock();
							cache.Remove(Md5Key("LoadEntityByKey::" + cntx.CacheKey("EventLog") + "_" + res.UpdatedItem.ID));
							cache.Remove(Md5Key("LoadEntityByNature::" + cntx.CacheKey("EventLog") + "_" + res.UpdatedItem.ID));
							_lock.ExitWriteLock();
						}
					}
				}

				if (cntx.UpdateTransaction)
					repo.RDBContext.CommitRepoAction(cntx);
				// OpMsgs carries whatever messages the writes collected in cntx.OpResults.
				return new ChangeOpResults<EventLogUpdateResult>
						{ 
							OpMsgs = cntx.OpResults,
							ChangedEntities = changes.ToArray(),
							ConflictEntities = conflicts.ToArray()
						};
			}
			catch (System.Exception e)
			{
				// Rollback happens only when a transaction was requested and the repository
				// exists. After HandleException the method returns null, so the caller gets no
				// list of the entities written before the failure.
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

		/// <summary>
		/// Read from the DisableAddOrUpdateOp app setting on first use and then kept for this
		/// instance's lifetime, so later changes to the setting are not seen by this instance.
		/// </summary>
		private bool? _disableAddOrUpdateOp = null;
		private bool DisableAddOrUpdateOp
		{
			get
			{
				if (_disableAddOrUpdateOp == null)
				{
					_disableAddOrUpdateOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
				}
				return _disableAddOrUpdateOp.Value;
			}
		}

		/// <summary>
		/// Read from the DisableDeleteOp app setting on first use and kept for this instance's
		/// lifetime in the same way.
		/// </summary>
		private bool? _disableDeleteOp = null;
		private bool DisableDeleteOp
		{
			get
			{
				if (_disableDeleteOp == null)
				{
					_disableDeleteOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableDeleteOp"]) && ConfigurationManager.AppSettings["DisableDeleteOp"] == "true";
				}
				return _disableDeleteOp.Value;
			}
		}

		/// <summary>
		/// Removes all given entities inside one transaction, whatever cntx.UpdateTransaction says.
		/// Success and failure both return cntx.OpResults, so a failure shows only in those
		/// messages and in the handler. No cache entries are removed here, so cached loads of a
		/// deleted entity remain until they expire.
		/// </summary>
		public OperationResults DeleteEntities(CallContext cntx, EventLogSet set, EventLog[] entities)
		{
			if (DisableDeleteOp)
				throw new Exception("Delete operation is disabled for the service!");

			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				repo.RDBContext.BeginRepoTransaction(cntx);

				foreach (var entity in entities)
					repo.RepoRemove(cntx, entity);

				repo.RDBContext.CommitRepoAction(cntx);
				return cntx.OpResults;
			}
			catch (System.Exception e)
			{
				// Rollback is skipped when the failure came before the repository was created.
				if (repo != null) repo.RDBContext.RollbackRepoAction(cntx);
				HandleException(e);
				return cntx.OpResults;
			}
			finally
			{
				rFamily.CloseRepoConnection(cntx);
			}
		}

#endregion

#region Query Service

		/// <summary>
		/// Cached like GetSetInfo. The key adds set.CacheKey, the query's CacheKey or an empty
		/// string, and prevlast's CacheKey or the word null, so the block that starts without
		/// prevlast and the blocks that follow each get their own entry.
		/// </summary>
		public EventLogPageBlock NextPageBlock(CallContext cntx, EventLogSet set, QueryExpresion qexpr, EventLog prevlast)
		{

			if (cntx.DirectDataAccess)
				return _NextPageBlock(cntx, set, qexpr, prevlast);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "NextPageBlock::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as EventLogPageBlock;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as EventLogPageBlock;
					if (value == null)
					{
						handleError = false;
						value = _NextPageBlock(cntx, set, qexpr, prevlast);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}

		private EventLogPageBlock _NextPageBlock(CallContext cntx, EventLogSet set, QueryExpresion qexpr, EventLog prevlast)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				// The query token is built from qexpr and set; the same set also supplies the page
				// size and the page block size.
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoGetPageBlocks(cntx, set.PageSize_, tk, prevlast, set.PageBlockSize);
			}
			catch (System.Exception e)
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
		/// Cached like NextPageBlock under its own prefix. The stored object is the enumerable the
		/// repository returned, and it is handed to every caller of the same key until it expires.
		/// </summary>
		public IEnumerable<EventLog> GetPageItems(CallContext cntx, EventLogSet set, QueryExpresion qexpr, EventLog prevlast)
		{

			if (cntx.DirectDataAccess)
				return _GetPageItems(cntx, set, qexpr, prevlast);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "GetPageItems::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _GetPageItems(cntx, set, qexpr, prevlast);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLog> _GetPageItems(CallContext cntx, EventLogSet set, QueryExpresion qexpr, EventLog prevlast)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoGetPageItems(cntx, set.PageSize_, tk, prevlast);
			}
			catch (System.Exception e)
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
		/// The count is stored boxed, so the lookups skip the as cast and the final (long) cast
		/// unboxes it. A -1 returned by _QueryEntityCount after a failure is cached like any other
		/// count, while a failure handled here returns 0.
		/// </summary>
		public long QueryEntityCount(CallContext cntx, EventLogSet set, QueryExpresion qexpr)
		{

			if (cntx.DirectDataAccess)
				return _QueryEntityCount(cntx, set, qexpr);
			
			bool haslock = false, writeLock = false, handleError = true;
			// The key is built before the try, so a null set throws straight to the caller instead
			// of reaching HandleException.
			string strKey = "QueryEntityCount::" + cntx.CacheKey("EventLog") + "_"  +  set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key];
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key];
					if (value == null)
					{

						handleError = false;
						value = _QueryEntityCount(cntx, set, qexpr);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return (long)value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return 0;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// Returns -1 after HandleException, which sets a failure apart from an empty result of 0.
		/// </summary>
		private long _QueryEntityCount(CallContext cntx, EventLogSet set, QueryExpresion qexpr)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoQueryItemCount(cntx, tk);
			}
			catch (System.Exception e)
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
		/// Returns every entity matching qexpr within set, cached under the QueryDatabase prefix
		/// for the configured time.
		/// </summary>
		public IEnumerable<EventLog> QueryDatabase(CallContext cntx, EventLogSet set, QueryExpresion qexpr)
		{

			if (cntx.DirectDataAccess)
				return _QueryDatabase(cntx, set, qexpr);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "QueryDatabase::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _QueryDatabase(cntx, set, qexpr);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLog> _QueryDatabase(CallContext cntx, EventLogSet set, QueryExpresion qexpr)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoQueryAll(cntx, tk);
			}
			catch (System.Exception e)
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
		/// maxRecords is added to the key after a _max: marker, so the same query with different
		/// limits is cached separately; a limit of 50, for example, ends the key string with
		/// _max:50.
		/// </summary>
		public IEnumerable<EventLog> QueryDatabaseLimited(CallContext cntx, EventLogSet set, QueryExpresion qexpr, int maxRecords)
		{

			if (cntx.DirectDataAccess)
				return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "QueryDatabaseLimited::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLog> _QueryDatabaseLimited(CallContext cntx, EventLogSet set, QueryExpresion qexpr, int maxRecords)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoQueryAll(cntx, tk, maxRecords);
			}
			catch (System.Exception e)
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
		/// The key is built before the try, so a null set or a null constraints object throws
		/// straight to the caller. As with QueryEntityCount, the boxed count is cached and unboxed.
		/// </summary>
		public long ConstraintQueryEntityCount(CallContext cntx, EventLogSet set,  EventLogSetConstraints constraints, QueryExpresion qexpr)
		{

			if (cntx.DirectDataAccess)
				return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "ConstraintQueryEntityCount::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key];
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key];
					if (value == null)
					{
						handleError = false;
						value = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return (long)value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return 0;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// Like _QueryEntityCount, returns -1 after a handled failure, and the public wrapper
		/// caches that value.
		/// </summary>
		private long _ConstraintQueryEntityCount(CallContext cntx, EventLogSet set, EventLogSetConstraints constraints, QueryExpresion qexpr)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoConstraintQueryCount(cntx, constraints, tk);
			}
			catch (System.Exception e)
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
		/// Cached like the other readers; the key includes every constraint set through
		/// _constraintSetsKey.
		/// </summary>
		public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, EventLogSet set, EventLogSetConstraints[] cnstSets, QueryExpresion qexpr)
		
		{

			if (cntx.DirectDataAccess)
				return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
			
			bool haslock = false, writeLock = false, handleError = true;
			// Built before the try, so a null cnstSets makes the foreach in _constraintSetsKey
			// throw straight to the caller.
			string strKey = "ConstraintsFindMatches::"+ cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) + (qexpr == null ? "" : qexpr.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as ConstraintsPtr[];
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as ConstraintsPtr[];
					if (value == null)
					{
						handleError = false;
						value = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Joins each set's CacheKey, each followed by a comma and a space. Two sets with keys a
		/// and b give a, b, and an empty array gives an empty string. The same sets in another
		/// order give a different key and so a separate cache entry.
		/// </summary>
		private string _constraintSetsKey(EventLogSetConstraints[] cnstSets)
		{
			string v = "";
			foreach (var cn in cnstSets)
				v += cn.CacheKey + ", ";
			return v;
		}

		private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, EventLogSet set, EventLogSetConstraints[] cnstSets, QueryExpresion qexpr)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoConstraintsFindMatches(cntx, cnstSets, tk);
			}
			catch (System.Exception e)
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
		/// Returns all entities that satisfy the constraints and qexpr within set, cached under the
		/// ConstraintQuery prefix.
		/// </summary>
		public IEnumerable<EventLog> ConstraintQuery(CallContext cntx, EventLogSet set,  EventLogSetConstraints constraints, QueryExpresion qexpr)
		{

			if (cntx.DirectDataAccess)
				return _ConstraintQuery(cntx, set, constraints, qexpr);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "ConstraintQuery::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey);
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _ConstraintQuery(cntx, set, constraints, qexpr);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLog> _ConstraintQuery(CallContext cntx, EventLogSet set, EventLogSetConstraints constraints, QueryExpresion qexpr)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoConstraintQueryAll(cntx, constraints, tk);
			}
			catch (System.Exception e)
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
		/// Same as ConstraintQuery but limited to maxRecords, which is added to the key after _max:
		/// so different limits are cached apart.
		/// </summary>
		public IEnumerable<EventLog> ConstraintQueryLimited(CallContext cntx, EventLogSet set,  EventLogSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
		{

			if (cntx.DirectDataAccess)
				return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "ConstraintQueryLimited::" + cntx.CacheKey("EventLog") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLog> _ConstraintQueryLimited(CallContext cntx, EventLogSet set, EventLogSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var tk = repo.GetRepoQuery(qexpr, set);
				return repo.RepoConstraintQueryAll(cntx, constraints, tk, maxRecords);
			}
			catch (System.Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				if (repo != null) repo.RDBContext.CloseRepoConnection(cntx);
			}
		}

		#region Entity Navigational Service

#region Navigation Path Application_

		/// <summary>
		/// Loads the Application_ entity returned by LoadUpperApplication_Ref for the given
		/// EventLog, keyed by entity.CacheKey. A null result is not cached, so a missing value is
		/// looked up again on every call.
		/// </summary>
		public Application_ MaterializeApplication_Ref(CallContext cntx, EventLog entity)
		{

			if (cntx.DirectDataAccess)
				return _MaterializeApplication_Ref(cntx, entity);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "MaterializeApplication_Ref::"+ cntx.CacheKey("EventLog") + "_" + entity.CacheKey;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as Application_;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as Application_;
					if (value == null)
					{
						handleError = false;
						value = _MaterializeApplication_Ref(cntx, entity);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private Application_ _MaterializeApplication_Ref(CallContext cntx, EventLog entity)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				return repo.LoadUpperApplication_Ref(cntx, entity);
			}
			catch (System.Exception e)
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
#region Navigation Path EventLocations

		/// <summary>
		/// Builds only a description of the related EventLocation set: it opens no connection and
		/// caches nothing. The filter selects locations by this entity's ID; an ID of e1, for
		/// example, gives EventID == "e1". The Name combines EventLocations with the Table string
		/// from StringResources.
		/// </summary>
		public EventLocationSet MaterializeEventLocations(CallContext cntx, EventLog entity)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				return new EventLocationSet
							{
								NameSpace = "dbo", 
								Name = "EventLocations " + Resources.StringResources.Table,
								EntityName = "EventLocation", 
								SetFilter = "EventID == \"" + entity.ID + "\""
							};
			}
			catch (System.Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Loads all EventLocation entities for the given EventLog, cached per entity.CacheKey. The
		/// null third argument passed below is part of every such load.
		/// </summary>
		public IEnumerable<EventLocation> MaterializeAllEventLocations(CallContext cntx, EventLog entity)
		{

			if (cntx.DirectDataAccess)
				return _MaterializeAllEventLocations(cntx, entity);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "MaterializeAllEventLocations::" + cntx.CacheKey("EventLog") + "_" + entity.CacheKey;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as IEnumerable<EventLocation>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as IEnumerable<EventLocation>;
					if (value == null)
					{
						handleError = false;
						value = _MaterializeAllEventLocations(cntx, entity);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						var item = new CacheItem(key);
						item.Value = value;
						var policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(item, policy);
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private IEnumerable<EventLocation> _MaterializeAllEventLocations(CallContext cntx, EventLog entity)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				return repo.RepoQueryAllLowerEventLocations(cntx, entity, null);
			}
			catch (System.Exception e)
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
#endregion

		/// <summary>
		/// A null result, such as for an ID with no entity, is not cached, so lookups of that ID
		/// reach the store every time. AddOrUpdateEntities removes this same key when an entity
		/// with this ID is added, updated or deleted through it.
		/// </summary>
		public EventLog LoadEntityByKey(CallContext cntx, System.String _ID)
		{

			if (cntx.DirectDataAccess)
				return _LoadEntityByKey(cntx, _ID);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "LoadEntityByKey::" + cntx.CacheKey("EventLog") + "_" + _ID;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as EventLog;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as EventLog;
					if (value == null)
					{
						handleError = false;
						value = _LoadEntityByKey(cntx, _ID);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// This method and the other single-entity loaders close the connection through rFamily
		/// rather than through repo.RDBContext.
		/// </summary>
		private EventLog _LoadEntityByKey(CallContext cntx, System.String _ID)
		{
			// Runs on every cache miss, and every time when DirectDataAccess is set; the value
			// found by RepoLookupByKey is returned as is, including null.
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var entity = repo.RepoLookupByKey(cntx, _ID);
				return entity;
			}
			catch (System.Exception e)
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
		/// Loads an entity with related sets, honouring excludedSets and futherDrillSets. Both
		/// arrays are folded into the key so each combination is cached separately.
		/// </summary>
		public EventLog LoadEntityGraphRecurs(CallContext cntx, System.String _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{

			if (cntx.DirectDataAccess)
				return _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);

			// Example: both arrays null give ::ALL::futher::NONE. One excluded set printing as X
			// and one drill relation of type Y with null RelatedSets give ::X::futher::Y>>ALL. An
			// empty excludedSets array adds nothing, which differs from null. ckey follows _ID in
			// the key with no separator.
			string ckey = "";
			if (excludedSets != null)
				foreach (var e in excludedSets)
					ckey += "::" + e.ToString();
			else
				ckey += "::ALL";

			ckey += "::futher";
			if (futherDrillSets != null)
			{
				foreach (var e in futherDrillSets)
				{
					ckey += "::" + e.SetType.ToString();
					if (e.RelatedSets != null)
					{
						ckey += ">>";
						foreach (var s in e.RelatedSets)
							ckey += "::" + s.ToString();
					}
					else
						ckey += ">>ALL";
				}
			}
			else
				ckey += "::NONE";

			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "LoadEntityGraphRecurs::" + cntx.CacheKey("EventLog") + "_" + _ID + ckey;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as EventLog;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as EventLog;
					if (value == null)
					{
						handleError = false;
						value = _LoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private EventLog _LoadEntityGraphRecurs(CallContext cntx, System.String _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var entity = repo.RepoLoadEntityGraphRecurs(cntx, _ID, excludedSets, futherDrillSets);
				return entity;
			}
			catch (System.Exception e)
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
		/// The cached List object itself is returned, so every caller that hits this key receives
		/// the same list instance. AddOrUpdateEntities drops this key for changed IDs.
		/// </summary>
		public List<EventLog> LoadEntityByNature(CallContext cntx, System.String _ID)
		{

			if (cntx.DirectDataAccess)
				return _LoadEntityByNature(cntx, _ID);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "LoadEntityByNature::" + cntx.CacheKey("EventLog") + "_" + _ID;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as List<EventLog>;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as List<EventLog>;
					if (value == null)
					{
						handleError = false;
						value = _LoadEntityByNature(cntx, _ID);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}

		private List<EventLog> _LoadEntityByNature(CallContext cntx, System.String _ID)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var entities = repo.RepoLookupByNature(cntx, _ID);
				return entities;
			}
			catch (System.Exception e)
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
		/// Returns the exception information stored for an entity; a null result is not cached, so
		/// it is fetched again on the next call.
		/// </summary>
		public string LoadEntityExceptionInfo(CallContext cntx, System.String _ID)
		{

			if (cntx.DirectDataAccess)
				return _LoadEntityExceptionInfo(cntx, _ID);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "LoadEntityExceptionInfo::" + cntx.CacheKey("EventLog") + "_" + _ID;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as string;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as string;
					if (value == null)
					{
						handleError = false;
						value = _LoadEntityExceptionInfo(cntx, _ID);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private string _LoadEntityExceptionInfo(CallContext cntx, System.String _ID)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var props = repo.RepoLoadEntityExceptionInfo(cntx, _ID);
				// The repository returns a pair. The first item is returned only when the second
				// is true; otherwise the result is null, which the public wrapper leaves out of
				// the cache.
				return props.Item2 ? props.Item1 : null;
			}
			catch (System.Exception e)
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
		/// Cached and looked up the same way as LoadEntityExceptionInfo, under its own prefix.
		/// </summary>
		public string LoadEntityMessageLong(CallContext cntx, System.String _ID)
		{

			if (cntx.DirectDataAccess)
				return _LoadEntityMessageLong(cntx, _ID);
			
			bool haslock = false, writeLock = false, handleError = true;
			string strKey = "LoadEntityMessageLong::" + cntx.CacheKey("EventLog") + "_" + _ID;
			string key = Md5Key(strKey);
			try
			{
				_lock.EnterReadLock();
				haslock = true;
				var value = cache[key] as string;
				_lock.ExitReadLock();
				haslock = false;
				if (value == null)
				{
					_lock.EnterWriteLock();
					writeLock = true;
					value = cache[key] as string;
					if (value == null)
					{
						handleError = false;
						value = _LoadEntityMessageLong(cntx, _ID);
						handleError = true;
						int cachedspan = 10;
						if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EventLogCacheTime"]))
							cachedspan = int.Parse(ConfigurationManager.AppSettings["EventLogCacheTime"]);
						if (value != null)
						{
							var item = new CacheItem(key);
							item.Value = value;
							var policy = new CacheItemPolicy();
							policy.AbsoluteExpiration = DateTime.Now.AddSeconds((double)cachedspan);
							policy.Priority = CacheItemPriority.Default;
							cache.Add(item, policy);
						}
					}
					_lock.ExitWriteLock();
					writeLock = false;
				}
				return value;
			}
			catch (System.Exception e)
			{
				if (handleError)
				{
					HandleException(e);
					return null;
				}
				throw;
			}
			finally
			{
				if (haslock)
					_lock.ExitReadLock();
				else
					if (writeLock)
						_lock.ExitWriteLock();
			}
		}
		
		private string _LoadEntityMessageLong(CallContext cntx, System.String _ID)
		{
			AspNetMemberRepoBase rFamily = null;
			EventLogRepoBase repo = null;
			try
			{
				rFamily = datastore;
				cntx.CurrentDBContext = rFamily;
				RepoLoader.SetupRepoDatabase(cntx, rFamily);
				repo = rFamily.CreateEventLogRepo();
				repo.RDBContext.OpenRepoConnection(cntx);
				var props = repo.RepoLoadEntityMessageLong(cntx, _ID);
				// Same pair rule as _LoadEntityExceptionInfo: the text is used only when the flag
				// is true.
				return props.Item2 ? props.Item1 : null;
			}
			catch (System.Exception e)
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

#region Token Service Operations

		/// <summary>
		/// Neither cached nor backed by a connection: it asks the static EventLogRepoBase for the
		/// sort options that can follow the given sorters.
		/// </summary>
		public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
		{
			try
			{
				// Set before the static call so the options are computed with this caller's accept
				// languages in effect.
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return EventLogRepoBase.NextSorters(sorters);
			}
			catch (System.Exception e)
			{
				HandleException(e);
				return null;
			}
		}

		/// <summary>
		/// Like GetNextSorterOps, but returns the filter tokens that can follow tkstr within qexpr.
		/// </summary>
		public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
		{
			try
			{
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return EventLogRepoBase.NextFilters(qexpr, tkstr);
			}
			catch (System.Exception e)
			{
				HandleException(e);
				return null;
			}
		}
#endregion

#region Abstract Error Handler
		/// <summary>
		/// You must inherit from the EventLogServiceImpl class and implement all
		/// customization methods realted to different application needs.  The inherited class
		/// then need to be registered with WCF service as the class that implements the service contract.  
		/// In other words, all customization methods are located in the inherited class that registered with
		/// WCF runtime instead of this framework class. 
		/// </summary>

		internal abstract void HandleException(System.Exception e);
#endregion
	}
}
