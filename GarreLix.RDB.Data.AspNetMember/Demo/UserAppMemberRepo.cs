/*
 * Keeps UserAppMember records in a static, process-wide list and serves the repository base's
 * save, remove, lookup, query and paging calls against it, each under one shared lock. A record is
 * identified by its ApplicationID and UserID pair. A save first stores any new or changed
 * Application_ and User parents through their own repositories. It then checks that both foreign
 * keys exist in Application_Repo and UserRepo lists, and only then inserts or merges into this
 * list. Stored records get lazy-load delegates that find their parents in those lists by a
 * captured id; InitRelationship wires them for a preloaded list and ResetRelationship clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
	public class UserAppMemberRepo : UserAppMemberRepoBase
	{
		/// <summary>
		/// Static, so this one lock serializes every instance of the repository over the shared
		/// list.
		/// </summary>
		private static object SyncRoot = new object();
		/// <summary>
		/// Stays null until the DataList getter first runs or the list is assigned from inside the
		/// assembly; InitRelationship and ResetRelationship do nothing while it is null.
		/// </summary>
		internal static List<UserAppMember> _dataList = null;
		/// <summary>
		/// Creates an empty list on first read; the getter itself takes no lock.
		/// </summary>
		internal static List<UserAppMember> DataList
		{
			get
			{
				return _dataList ?? (_dataList = new List<UserAppMember>());
			}
		}
		/// <summary>
		/// Gives each stored record delegates that look up its Application_ and User parents on
		/// demand. SingleOrDefault makes a delegate yield null when no parent has the id and throw
		/// when two do.
		/// </summary>
		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				{
					// Copying the key into a local fixes the id the closure searches for, so a
					// later change to the record's ApplicationID does not change which parent it
					// finds.
					string e_ApplicationID = e.ApplicationID;
					e.AutoLoadApplication_Ref = () => Application_Repo.DataList.Where(d => d.ID == e_ApplicationID).SingleOrDefault();
				}
				{
					string e_UserID = e.UserID;
					e.AutoLoadUserRef = () => UserRepo.DataList.Where(d => d.ID == e_UserID).SingleOrDefault();
				}
				e.DistinctString = null;
			}
		}
		/// <summary>
		/// Undoes InitRelationship and also drops any parent objects already loaded into
		/// Application_Ref and UserRef, so no stored record keeps references into the other lists.
		/// </summary>
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				e.DistinctString = null;
				e.Application_Ref = null;
				e.AutoLoadApplication_Ref = null;
				e.UserRef = null;
				e.AutoLoadUserRef = null;
			}
		}
		/// <summary>
		/// Returns null for any member name and id.
		/// </summary>
		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}

		/// <summary>
		/// The lock covers the whole save, including the nested parent saves made through the other
		/// repositories.
		/// </summary>
		public override UserAppMemberUpdateResult RepoAddOrUpdate(CallContext cntx, UserAppMember entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate(cntx, entity);
			}
		}
		/// <summary>
		/// Order: save parents, check foreign keys, normalize, insert or merge, then mark the
		/// caller's entity clean. Every early return skips that last step, so the caller's entity
		/// keeps its flags.
		/// </summary>
		private UserAppMemberUpdateResult _repoAddOrUpdate(CallContext cntx, UserAppMember entity)
		{
			UserAppMemberUpdateResult retVal = new UserAppMemberUpdateResult() { UpdatedItem = entity };
			// A parent is saved only when it is set and is either changed or not yet persisted;
			// otherwise only its key is checked below.
			if (entity.Application_Ref != null && (entity.Application_Ref.IsEntityChanged || !entity.Application_Ref.IsPersisted))
			{
				Application_RepoBase repoApplication_Ref = base.RDBContext.CreateApplication_Repo();

				var childRepoApplication_Ref = repoApplication_Ref.RepoAddOrUpdate(cntx, entity.Application_Ref);
				// A conflict or a missing result from the parent save stops this save:
				// DownstreamUpdateCancelled is set and this entity is returned as the conflict
				// item, not stored.
				if (childRepoApplication_Ref.ConflictItem != null || childRepoApplication_Ref.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoApplication_Ref.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					// Any of ItemNoOp, ItemInvalide, DownstreamUpdateCancelled or
					// CascadeUpdateCancelled in the parent's status also stops the save. The
					// parent's status is passed back in RelatedOpStatus.
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoApplication_Ref.OpStatus;
					return retVal;
				}

				// After the parent save, the foreign key follows the stored parent's ID.
				// DownstreamItemChanged is added only when that parent was newly added.
				if (entity.ApplicationID != childRepoApplication_Ref.UpdatedItem.ID)
				{
					entity.ApplicationID = childRepoApplication_Ref.UpdatedItem.ID;
					if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Same cascade as for the application parent, applied to the user parent and UserID.
			if (entity.UserRef != null && (entity.UserRef.IsEntityChanged || !entity.UserRef.IsPersisted))
			{
				UserRepoBase repoUserRef = base.RDBContext.CreateUserRepo();

				var childRepoUserRef = repoUserRef.RepoAddOrUpdate(cntx, entity.UserRef);
				if (childRepoUserRef.ConflictItem != null || childRepoUserRef.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoUserRef.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoUserRef.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoUserRef.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoUserRef.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoUserRef.OpStatus;
					return retVal;
				}

				if (entity.UserID != childRepoUserRef.UpdatedItem.ID)
				{
					entity.UserID = childRepoUserRef.UpdatedItem.ID;
					if ((childRepoUserRef.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Both keys must match a parent whether or not the references were set. With
			// IgnoreInvalideItems the call returns ItemInvalide and stores nothing; otherwise it
			// throws.
			if (Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).SingleOrDefault() == null ||
				UserRepo.DataList.Where(d => d.ID == entity.UserID).SingleOrDefault() == null)
			{
				if (cntx.IgnoreInvalideItems)
				{
					retVal.OpStatus |= OperationStatus.ItemInvalide;
					return retVal;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			// Runs before the key lookup and the insert, so both see the values as NormalizeValues
			// leaves them.
			entity.NormalizeValues();

			// SingleOrDefault throws if two stored records share the same ApplicationID and UserID
			// pair.
			var existing = DataList.Where(d => d.ApplicationID == entity.ApplicationID && d.UserID == entity.UserID).SingleOrDefault();
			if (existing == null)
			{
				// The list holds what ShallowCopy returns, not the caller's object; the delegates
				// and flags below are set on that stored object.
				existing = entity.ShallowCopy(true, false, true);
				DataList.Add(existing);
				{
					// Captures the key as InitRelationship does, so new records resolve parents
					// the same way as preloaded ones.
					string e_ApplicationID = existing.ApplicationID;
					existing.AutoLoadApplication_Ref = () => Application_Repo.DataList.Where(d => d.ID == e_ApplicationID).SingleOrDefault();
				}
				{
					string e_UserID = existing.UserID;
					existing.AutoLoadUserRef = () => UserRepo.DataList.Where(d => d.ID == e_UserID).SingleOrDefault();
				}
				existing.IsPersisted = true;
				existing.IsEntityChanged = false;
				existing.DistinctString = null;

				// OnEntityUpdated is given the caller's entity, not the stored record.
				retVal.OpStatus |= OperationStatus.ItemAdded;
				RDBContext.OnEntityUpdated(EntitySetType.UserAppMember, retVal.OpStatus, entity);
			}
			else
			{
				// True when any of the four tracked fields was changed on the incoming entity.
				bool modified = entity.IsCommentModified || entity.IsLastActivityDateModified || entity.IsLastStatusChangeModified || entity.IsMemberStatusModified;
				// Overwriting is allowed when the caller's entity is already persisted,
				// OverrideExisting is set, or nothing changed. Example: a new entity with
				// IsPersisted false and a modified Comment, whose key pair already exists and with
				// OverrideExisting false, goes to the else branch.
				if (entity.IsPersisted || cntx.OverrideExisting || !modified)
				{
					if (modified)
					{
						// MergeChanges gets the incoming entity and the stored record; afterwards
						// the stored record's modified flags are cleared and ItemUpdated is
						// reported.
						UserAppMember.MergeChanges(entity, existing);
						existing.IsCommentModified = false;
						existing.IsLastActivityDateModified = false;
						existing.IsLastStatusChangeModified = false;
						existing.IsMemberStatusModified = false;
						retVal.OpStatus |= OperationStatus.ItemUpdated;
						RDBContext.OnEntityUpdated(EntitySetType.UserAppMember, retVal.OpStatus, entity);
					}
					else
						retVal.OpStatus |= OperationStatus.ItemNotChanged;
				}
				else
				{
					// With IgnoreInvalideItems the result is ItemNoOp and execution still reaches
					// the flag reset below, so the caller's entity ends up marked persisted.
					if (cntx.IgnoreInvalideItems)
						retVal.OpStatus |= OperationStatus.ItemNoOp;
					else
						throw new Exception("Overwriting existing entity is not allowed");
				}
			}

			// Reached after an add, an update, an unchanged match or ItemNoOp; the caller's entity
			// is marked persisted and unchanged and its four modified flags are cleared.
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			entity.IsCommentModified = false;
			entity.IsLastActivityDateModified = false;
			entity.IsLastStatusChangeModified = false;
			entity.IsMemberStatusModified = false;

			return retVal;
		}

		/// <summary>
		/// Finds the record by the key pair and does nothing when none matches. The delegates are
		/// cleared before removal, and the caller's entity is passed to OnEntityUpdated.
		/// </summary>
		public override void RepoRemove(CallContext cntx, UserAppMember entity)
		{
			lock (SyncRoot)
			{
				int foundIndex = DataList.FindIndex(d => d.ApplicationID == entity.ApplicationID && d.UserID == entity.UserID);
				if (foundIndex != -1)
				{
					DataList[foundIndex].AutoLoadApplication_Ref = null;
					DataList[foundIndex].AutoLoadUserRef = null;
					DataList.RemoveAt(foundIndex);
					RDBContext.OnEntityUpdated(EntitySetType.UserAppMember, OperationStatus.ItemRemoved, entity);
				}
			}
		}

		/// <summary>
		/// Returns a ShallowCopy of the match, or null when the pair is absent.
		/// </summary>
		public override UserAppMember RepoLookupByKey(CallContext cntx, string _ApplicationID, string _UserID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ApplicationID == _ApplicationID && d.UserID == _UserID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}
		/// <summary>
		/// Returns null for an unknown key. Otherwise Comment is filled through
		/// RepoLoadEntityComment, which takes the lock again, and then the parents are loaded.
		/// </summary>
		public override UserAppMember RepoLoadEntityGraphRecurs(CallContext cntx, string _ApplicationID, string _UserID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			var e = RepoLookupByKey(cntx, _ApplicationID, _UserID);
			if (e == null) return null;
			e.Comment = RepoLoadEntityComment(cntx, _ApplicationID, _UserID).Item1;
			e.IsCommentLoaded = true;
			RepoLoadDependOnsRecurs(cntx, e, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, e, excludedSets, futherDrillSets);

			return e;
		}

		/// <summary>
		/// Filters on the same pair as RepoLookupByKey, so the list has at most one item.
		/// </summary>
		public override List<UserAppMember> RepoLookupByNature(CallContext cntx, string _ApplicationID, string _UserID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ApplicationID == _ApplicationID && d.UserID == _UserID).Select(d => d.ShallowCopy()).ToList();
			}
		}

		/// <summary>
		/// The bool tells whether the record exists; (null, true) means it exists with a null
		/// Comment, and (null, false) means it is absent.
		/// </summary>
		public override Tuple<string, bool> RepoLoadEntityComment(CallContext cntx, string _ApplicationID, string _UserID)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ApplicationID == _ApplicationID && d.UserID == _UserID).SingleOrDefault();
				return e == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(e.Comment, true);
			}
		}

		/// <summary>
		/// Writes straight to the stored record and clears IsCommentModified because the value is
		/// now stored. An unknown key is ignored.
		/// </summary>
		public override void RepoUpdateEntityComment(CallContext cntx, string _ApplicationID, string _UserID, string data)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ApplicationID == _ApplicationID && d.UserID == _UserID).SingleOrDefault();
				if (e != null)
				{
					e.Comment = data;
					e.IsCommentModified = false;
					e.IsCommentLoaded = true;
				}
			}
		}

		/// <summary>
		/// Returns a ShallowCopy of the parent whose ID equals the entity's ApplicationID, or null.
		/// </summary>
		public override Application_ LoadUpperApplication_Ref(CallContext cntx, UserAppMember entity)
		{
			lock (SyncRoot)
			{
				return Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		public override User LoadUpperUserRef(CallContext cntx, UserAppMember entity)
		{
			lock (SyncRoot)
			{
				return UserRepo.DataList.Where(d => d.ID == entity.UserID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// For each parent set not in excludedSets, this loads the parent if it is not already set
		/// and recurses into that parent's own parents. If futherDrillSets has an entry for that
		/// set, it also loads the parent's dependents with UserAppMember excluded. SingleOrDefault
		/// throws if futherDrillSets lists one set twice.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, UserAppMember entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if (entity == null) return;

			if (excludedSets == null || !excludedSets.Contains(EntitySetType.Application_))
			{
				var repo = new Application_Repo();
				if (entity.Application_Ref == null) entity.Application_Ref = LoadUpperApplication_Ref(cntx, entity);
				if (entity.Application_Ref != null)
				{
					repo.RepoLoadDependOnsRecurs(cntx, entity.Application_Ref, excludedSets, futherDrillSets);
					if (futherDrillSets != null)
					{
						var relatedSets = futherDrillSets.Where(d => d.SetType == EntitySetType.Application_).SingleOrDefault();
						if (relatedSets != null)
						{
							// Builds a new list so the caller's excludedSets array is not changed.
							// Example: excludedSets null and RelatedSets {User} gives
							// {UserAppMember, User}.
							List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
							sets.Add(EntitySetType.UserAppMember);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.Application_Ref, sets.ToArray(), futherDrillSets);
						}
					}
				}
			}
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.User))
			{
				var repo = new UserRepo();
				if (entity.UserRef == null) entity.UserRef = LoadUpperUserRef(cntx, entity);
				if (entity.UserRef != null)
				{
					repo.RepoLoadDependOnsRecurs(cntx, entity.UserRef, excludedSets, futherDrillSets);
					if (futherDrillSets != null)
					{
						var relatedSets = futherDrillSets.Where(d => d.SetType == EntitySetType.User).SingleOrDefault();
						if (relatedSets != null)
						{
							List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
							sets.Add(EntitySetType.UserAppMember);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.UserRef, sets.ToArray(), futherDrillSets);
						}
					}
				}
			}
		}

		/// <summary>
		/// The body is empty, so calls from RepoLoadEntityGraphRecurs load nothing here.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, UserAppMember entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{

		}

		/// <summary>
		/// A null queryptr counts the whole list. Otherwise the provider's GenQuery, with no
		/// previous item, shapes the list first, and a false synSucc raises an exception.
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

				// Source is assigned on the provider object itself, so GenQuery runs over this
				// list.
				var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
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

		/// <summary>
		/// maxcount is applied after the query's filtering and ordering. ToList runs inside the
		/// lock, so the list is fully read before the lock is released.
		/// </summary>
		public override IEnumerable<UserAppMember> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				IEnumerable<UserAppMember> repoResult1 = DataList.Select(d => d);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// A null wrapper leaves that key unfiltered. The result is lazy and is read only when
		/// enumerated, which the callers do inside the lock.
		/// </summary>
		private IEnumerable<UserAppMember> _constrained(UserAppMemberSetConstraints constraints)
		{
			return DataList.Where(d => (constraints.ApplicationIDWrap != null ? d.ApplicationID == constraints.ApplicationIDWrap.KeyValue : true) &&
				(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true));
		}

		public override long RepoConstraintQueryCount(CallContext cntx, UserAppMemberSetConstraints constraints, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = _constrained(constraints);
				if (queryptr == null)
				{
					return dataSet1.Count();
				}
				var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc) return dataSet1.Count();
				else throw new Exception("syntax error");
			}
		}

		/// <summary>
		/// Lists only the constraint sets that match at least one record, with FkeysIndex pointing
		/// into cnstSets. Example: counts 2, 0, 5 give [{0,2}, {2,5}].
		/// </summary>
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, UserAppMemberSetConstraints[] cnstSets, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var counts = new List<ConstraintsPtr>();
				for (int i = 0; i < cnstSets.Length; i++)
				{
					var dataSet1 = _constrained(cnstSets[i]);
					if (queryptr != null)
					{
						var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
						qp1.Source = dataSet1;
						dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
						if (!synSucc) throw new Exception("syntax error");
					}
					var cnt = dataSet1.Count();
					if (cnt > 0) counts.Add(new ConstraintsPtr() { FkeysIndex = i, ItemCount = cnt });
				}

				return counts.ToArray();
			}
		}

		public override IEnumerable<UserAppMember> RepoConstraintQueryAll(CallContext cntx, UserAppMemberSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				var repoResult1 = _constrained(constraints);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// queryptr must be non-null and pagesize positive, because both are used without checks.
		/// Example: 23 items, pagesize 10, no maxblocks gives oddItems 3, three pages spanning 0–9,
		/// 10–19 and 20–22, IsLastBlock true and TotalPages 3. With maxblocks 2, 23 &gt; 20, so two
		/// full pages, IsLastBlock false, and TotalPages still 3.
		/// </summary>
		public override UserAppMemberPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, UserAppMember prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
				qp1.Source = dataset;
				// Unlike the count and query methods, prevlast is passed to GenQuery here.
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");

				int totalItems = dataset.Count(); int blockCount; int oddItems; bool fullEmpty;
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

				var blocks = new UserAppMemberPageBlock();
				blocks.TotalEntities = totalItems;
				blocks.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if (blockCount > 0)
				{
					var termids = new List<UserAppMember>();
					for (int i = 0; i < blockCount; i++)
					{
						var itemsOnPage = i < blockCount - 1 ? pagesize : oddItems == 0 ? pagesize : oddItems;
						// dataset is lazy, so each Skip and Take reads the sequence again from its
						// start, two passes per page.
						var frId = i == 0 ? dataset.Take(1).Single() : dataset.Skip(i * pagesize).Take(1).Single();
						termids.Add(frId.ShallowCopy(false));
						// Last index on page i is i*pagesize + itemsOnPage - 1; for page 2 above
						// that is 20 + 3 - 1 = 22.
						var toId = dataset.Skip(i * pagesize + itemsOnPage - 1).Take(1).Single();
						termids.Add(toId.ShallowCopy(false));
					}

					var blist = new List<UserAppMemberPage>();
					for (int i = 0; i < termids.Count; i += 2)
					{
						// termids holds a first and last entry per page, so the page index is i /
						// 2.
						var pblock = new UserAppMemberPage(0);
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
					// With no items, Pages still holds one empty page, and BlockCount is 0.
					blocks.BlockCount = 0;
					blocks.IsLastBlock = true;
					blocks.Pages = new UserAppMemberPage[] { new UserAppMemberPage(0) };
				}
				return blocks;
			}
		}

		/// <summary>
		/// Returns up to pagesize items from GenQuery with prevlast. The list is built inside the
		/// lock, while the ShallowCopy projection runs later when the caller enumerates the result.
		/// </summary>
		public override IEnumerable<UserAppMember> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, UserAppMember prevlast)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");
				var toReturn = dataset.Take(pagesize).ToList();
				return toReturn.Select(d => d.ShallowCopy(false));
			}
		}

	}
}
