/*
 * Keeps user profile types in one static in-memory list that every instance of the repository
 * shares, and runs each read and write under one static lock. Adding a type gives it the next free
 * integer key, stores it, links it to its user profiles by TypeID and then saves any user profiles
 * attached to it through the user profile repository. Removal first removes every user profile
 * whose TypeID matches, then the type itself. Queries, counts and paging pass the list through the
 * query provider carried by a SortToken and return ShallowCopy results rather than the stored
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
	public class UserProfileTypeRepo : UserProfileTypeRepoBase
	{
		/// <summary>
		/// One lock for all instances, because the list it guards is static as well.
		/// </summary>
		private static object SyncRoot = new object();
		internal static List<UserProfileType> _dataList = null;
		internal static List<UserProfileType> DataList
		{
			get
			{
				// The list is created on first use. InitRelationship and ResetRelationship test
				// the field, not this property, so they do nothing until some call has created the
				// list.
				return _dataList ?? (_dataList = new List<UserProfileType>());
			}
		}
		/// <summary>
		/// UserProfileEnum is a deferred filter over the user profile list, so it also reflects
		/// profiles added or removed later. Clearing DistinctString makes each type rebuild it on
		/// its next read.
		/// </summary>
		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				int e_ID = e.ID;
				e.UserProfileEnum = UserProfileRepo.DataList.Where(d => d.TypeID == e_ID);
				e.DistinctString = null;
			}
		}
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				e.DistinctString = null;
			}
		}
		/// <summary>
		/// This set has no join key, so the result is always null.
		/// </summary>
		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}

		public override UserProfileTypeUpdateResult RepoAddOrUpdate(CallContext cntx, UserProfileType entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate(cntx, entity);
			}
		}
		private UserProfileTypeUpdateResult _repoAddOrUpdate(CallContext cntx, UserProfileType entity)
		{
			UserProfileTypeUpdateResult retVal = new UserProfileTypeUpdateResult() { UpdatedItem = entity };
			entity.NormalizeValues();

			// SingleOrDefault throws if two stored items share an ID. The add path below keeps IDs
			// unique because it adds only when no stored item matches.
			var existing = DataList.Where(d => d.ID == entity.ID).SingleOrDefault();
			// A new type with ID 0 or less, checked against stored IDs 1, 2 and 5, gets 6. The
			// first type in an empty list gets 1. A positive ID that is not yet stored is kept as
			// given.
			if (existing == null)
			{
				// An int key cannot be a GUID as in the other sets, so a new type takes the next free number.
				if (entity.ID <= 0) entity.ID = DataList.Count == 0 ? 1 : DataList.Max(d => d.ID) + 1;
				// The stored item is the object ShallowCopy returns, not the caller's entity; each
				// one gets its persisted and changed flags set separately, here and below.
				existing = entity.ShallowCopy(true, false, true);
				DataList.Add(existing);
				int e_ID = existing.ID;
				// The local e_ID fixes the key that the deferred filter captures.
				existing.UserProfileEnum = UserProfileRepo.DataList.Where(d => d.TypeID == e_ID);
				existing.IsPersisted = true;
				existing.IsEntityChanged = false;
				existing.DistinctString = null;

				retVal.OpStatus |= OperationStatus.ItemAdded;
				// The event carries the caller's entity, which by now holds the assigned ID.
				RDBContext.OnEntityUpdated(EntitySetType.UserProfileType, retVal.OpStatus, entity);
			}
			else
			{
				// the type has no column besides its key, so there is nothing to merge
				retVal.OpStatus |= OperationStatus.ItemNotChanged;
			}

			// The caller's object is marked persisted and unchanged on both paths, including when
			// the type already existed.
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;

			// Each attached profile is moved under this type through TypeID and saved by the user
			// profile repository. A profile whose save reports a conflict or returns no updated
			// item stays in ChangedUserProfiles, so the property ends up null on full success and
			// otherwise holds only the failures.
			if (entity.ChangedUserProfiles != null)
			{
				var userProfileRepo = RDBContext.CreateUserProfileRepo();
				var failedUserProfiles = new List<UserProfile>();
				foreach (var c in entity.ChangedUserProfiles)
				{
					c.TypeID = entity.ID;
					var upd = userProfileRepo.RepoAddOrUpdate(cntx, c);
					if (upd.ConflictItem != null || upd.UpdatedItem == null) failedUserProfiles.Add(c);
				}
				entity.ChangedUserProfiles = failedUserProfiles.ToArray();
				if (failedUserProfiles.Count == 0) entity.ChangedUserProfiles = null;
			}
			return retVal;
		}

		public override void RepoRemove(CallContext cntx, UserProfileType entity)
		{
			lock (SyncRoot)
			{
				// The matching profiles are gathered into an array before any of them is removed,
				// and they are removed before the type.
				var userProfileRepo = RDBContext.CreateUserProfileRepo();
				foreach (var c in UserProfileRepo.DataList.Where(d => d.TypeID == entity.ID).ToArray())
					userProfileRepo.RepoRemove(cntx, c);

				// If no stored type has this ID, its profiles are still removed, but no event is
				// raised.
				int foundIndex = DataList.FindIndex(d => d.ID == entity.ID);
				if (foundIndex != -1)
				{
					// Clearing UserProfileEnum detaches the deferred filter from the removed item.
					DataList[foundIndex].UserProfileEnum = null;
					DataList.RemoveAt(foundIndex);
					RDBContext.OnEntityUpdated(EntitySetType.UserProfileType, OperationStatus.ItemRemoved, entity);
				}
			}
		}

		public override UserProfileType RepoLookupByKey(CallContext cntx, int _ID)
		{
			lock (SyncRoot)
			{
				// Returns null when no type has the key; otherwise returns a ShallowCopy made with
				// default arguments.
				return DataList.Where(d => d.ID == _ID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}
		public override UserProfileType RepoLoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// When the key is not found, e is null; RepoLoadDependentsRecurs then returns at once
			// and null is returned.
			var e = RepoLookupByKey(cntx, _ID);
			RepoLoadDependOnsRecurs(cntx, e, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, e, excludedSets, futherDrillSets);

			return e;
		}

		public override List<UserProfileType> RepoLookupByNature(CallContext cntx, int _ID)
		{
			lock (SyncRoot)
			{
				// Because keys are unique, this list holds at most one item.
				return DataList.Where(d => d.ID == _ID).Select(d => d.ShallowCopy()).ToList();
			}
		}

		/// <summary>
		/// A type has no parent set, so there is nothing to load upward.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, UserProfileType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) { }

		/// <summary>
		/// The ToList inside the lock materialises the results, so they stop reading the shared
		/// list once the lock is released. A provider that reports a failed query makes this throw
		/// "syntax error".
		/// </summary>
		private IEnumerable<UserProfile> _QueryLowerUserProfiles(CallContext cntx, UserProfileType entity, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var items = UserProfileRepo.DataList.Where(d => d.TypeID == entity.ID);
				if (queryptr != null)
				{
					var provider = queryptr.Provider as UserProfileRepoBase.QueryProvider;
					provider.Source = items;
					items = provider.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				return items.Select(d => d.ShallowCopy()).ToList();
			}
		}
		public override IEnumerable<UserProfile> RepoQueryAllLowerUserProfiles(CallContext cntx, UserProfileType entity, SortToken queryptr)
		{
			return _QueryLowerUserProfiles(cntx, entity, queryptr);
		}

		/// <summary>
		/// Does nothing when UserProfile is in excludedSets. Each profile gets its binary and
		/// string values (the first element of each returned tuple) and is marked loaded. Its
		/// parents are loaded with UserProfileType added to the exclusions, so the walk does not
		/// climb back to this type, while its own dependents use the caller's exclusions. The
		/// loaded profiles then replace ChangedUserProfiles.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, UserProfileType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if (entity == null) return;

			if (excludedSets == null || !excludedSets.Contains(EntitySetType.UserProfile))
			{
				var items = _QueryLowerUserProfiles(cntx, entity, null).ToArray();
				var repo = new UserProfileRepo();
				foreach (var item in items)
				{
					item.BinaryValue = repo.RepoLoadEntityBinaryValue(cntx, item.ID).Item1;
					item.IsBinaryValueLoaded = true;
					item.StringValue = repo.RepoLoadEntityStringValue(cntx, item.ID).Item1;
					item.IsStringValueLoaded = true;
					// A fresh list for each item, so the caller's excludedSets array is never
					// changed.
					var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
					exclsets.Add(EntitySetType.UserProfileType);
					repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
					repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
				}
				entity.ChangedUserProfiles = items;
			}
		}

		/// <summary>
		/// Without a SortToken every stored type is counted; with one, only those the provider's
		/// query keeps.
		/// </summary>
		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = DataList.Select(d => d);
				if (queryptr == null)
				{
					return dataSet1.Count();
				}

				var qp1 = queryptr.Provider as UserProfileTypeRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc)
				{
					return dataSet1.Count();
				}
				else
					throw new Exception("syntax error");
			}
		}

		public override IEnumerable<UserProfileType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				IEnumerable<UserProfileType> repoResult1 = DataList.Select(d => d);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as UserProfileTypeRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				// The cap applies after filtering.
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// Needs a SortToken, because its provider is used without a null check. The provider also
		/// receives prevlast along with the source list.
		/// </summary>
		public override UserProfileTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, UserProfileType prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserProfileTypeRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");

				int totalItems = dataset.Count(); int blockCount; int oddItems; bool fullEmpty;
				// With 23 items, page size 10 and maxblocks 2, 23 exceeds 20, so the block is cut
				// to two full pages and is not the last block. With maxblocks null or 3, the else
				// branch gives oddItems 3, three pages and IsLastBlock true.
				if (maxblocks != null && totalItems > maxblocks * pagesize)
				{
					blockCount = maxblocks.Value; oddItems = 0; fullEmpty = false;
				}
				else
				{
					oddItems = totalItems % pagesize;
					blockCount = oddItems != 0 ? totalItems / pagesize + 1 : totalItems / pagesize;
					fullEmpty = true;
				}

				var blocks = new UserProfileTypePageBlock();
				blocks.TotalEntities = totalItems;
				// TotalPages counts pages over all items regardless of maxblocks: 23 items at size
				// 10 give 3.
				blocks.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if (blockCount > 0)
				{
					var termids = new List<UserProfileType>();
					// Records the first and last item of each page. With 23 items at size 10, the
					// pairs are items 0 and 9, 10 and 19, and 20 and 22.
					for (int i = 0; i < blockCount; i++)
					{
						var itemsOnPage = i < blockCount - 1 ? pagesize : oddItems == 0 ? pagesize : oddItems;
						var frId = i == 0 ? dataset.Take(1).Single() : dataset.Skip(i * pagesize).Take(1).Single();
						termids.Add(frId.ShallowCopy(false));
						var toId = dataset.Skip(i * pagesize + itemsOnPage - 1).Take(1).Single();
						termids.Add(toId.ShallowCopy(false));
					}

					var blist = new List<UserProfileTypePage>();
					// termids holds pairs, so page i/2 takes entries i and i+1.
					for (int i = 0; i < termids.Count; i += 2)
					{
						var pblock = new UserProfileTypePage(0);
						pblock.Index_ = (int)i / 2;
						pblock.FirstItem = termids[i];
						pblock.LastItem = termids[i + 1];
						blist.Add(pblock);
					}
					blocks.IsLastBlock = fullEmpty;
					if (blocks.IsLastBlock && blist.Count > 0) blist[blist.Count - 1].IsLastPage = true;
					blocks.Pages = blist.ToArray(); blocks.BlockCount = blist.Count;
				}
				else
				{
					// An empty result still returns one blank page.
					blocks.BlockCount = 0;
					blocks.IsLastBlock = true;
					blocks.Pages = new UserProfileTypePage[] { new UserProfileTypePage(0) };
				}
				return blocks;
			}
		}

		public override IEnumerable<UserProfileType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, UserProfileType prevlast)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserProfileTypeRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");
				// Takes the first pagesize items of the provider's query, which was given
				// prevlast. The list is taken under the lock, while each ShallowCopy is made when
				// the result is enumerated.
				var toReturn = dataset.Take(pagesize).ToList();
				return toReturn.Select(d => d.ShallowCopy(false));
			}
		}

	}
}
