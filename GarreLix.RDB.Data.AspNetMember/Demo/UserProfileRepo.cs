/*
 * Keeps UserProfile records in a static, process-wide list and serves the repository base's save,
 * remove, lookup, query and paging calls against it under one shared lock. Each profile refers to
 * an Application_, a UserProfileType through its int TypeID, and a User. Saves find an existing
 * profile by the PropName and UserID pair. Remove, key lookup and the BinaryValue and StringValue
 * loads and stores use the long ID instead. _wireRelationship gives a record its three lazy parent
 * lookups, both for a preloaded list and for newly added records, and ResetRelationship undoes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
	public class UserProfileRepo : UserProfileRepoBase
	{
		/// <summary>
		/// Static, so one lock serializes all instances of this repository over the shared list.
		/// </summary>
		private static object SyncRoot = new object();
		/// <summary>
		/// Null until the DataList getter first runs or the list is assigned inside the assembly;
		/// InitRelationship and ResetRelationship skip a null list.
		/// </summary>
		internal static List<UserProfile> _dataList = null;
		/// <summary>
		/// Creates an empty list on first read, without locking.
		/// </summary>
		internal static List<UserProfile> DataList
		{
			get
			{
				return _dataList ?? (_dataList = new List<UserProfile>());
			}
		}
		/// <summary>
		/// Wires the parent lookups of every preloaded record and clears DistinctString.
		/// </summary>
		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				_wireRelationship(e);
				e.DistinctString = null;
			}
		}
		/// <summary>
		/// Each key is copied into a local before the closure is built, so the delegate keeps
		/// searching for the id the record had at wiring time. SingleOrDefault yields null when no
		/// parent matches and throws when two do.
		/// </summary>
		private static void _wireRelationship(UserProfile e)
		{
			string e_ApplicationID = e.ApplicationID;
			e.AutoLoadApplication_Ref = () => Application_Repo.DataList.Where(d => d.ID == e_ApplicationID).SingleOrDefault();
			int e_TypeID = e.TypeID;
			e.AutoLoadUserProfileTypeRef = () => UserProfileTypeRepo.DataList.Where(d => d.ID == e_TypeID).SingleOrDefault();
			string e_UserID = e.UserID;
			e.AutoLoadUserRef = () => UserRepo.DataList.Where(d => d.ID == e_UserID).SingleOrDefault();
		}
		/// <summary>
		/// Clears the delegates and any loaded parent objects of all three kinds on every stored
		/// record.
		/// </summary>
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				e.DistinctString = null;
				e.Application_Ref = null;
				e.AutoLoadApplication_Ref = null;
				e.UserProfileTypeRef = null;
				e.AutoLoadUserProfileTypeRef = null;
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
		/// The lock covers the whole save, including parent saves made through the other
		/// repositories.
		/// </summary>
		public override UserProfileUpdateResult RepoAddOrUpdate(CallContext cntx, UserProfile entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate(cntx, entity);
			}
		}
		/// <summary>
		/// Order: save the three parents, check the three keys, normalize, match by PropName and
		/// UserID, then insert or merge. Early returns leave the caller's entity flags as they
		/// were.
		/// </summary>
		private UserProfileUpdateResult _repoAddOrUpdate(CallContext cntx, UserProfile entity)
		{
			UserProfileUpdateResult retVal = new UserProfileUpdateResult() { UpdatedItem = entity };
			// The Application_ parent is saved only when set and either changed or not yet
			// persisted.
			if (entity.Application_Ref != null && (entity.Application_Ref.IsEntityChanged || !entity.Application_Ref.IsPersisted))
			{
				Application_RepoBase repoApplication_Ref = base.RDBContext.CreateApplication_Repo();

				var childRepoApplication_Ref = repoApplication_Ref.RepoAddOrUpdate(cntx, entity.Application_Ref);
				// A conflict or missing result from the parent save cancels this save and returns
				// this entity as the conflict item.
				if (childRepoApplication_Ref.ConflictItem != null || childRepoApplication_Ref.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoApplication_Ref.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					// ItemNoOp, ItemInvalide or either cancellation flag in the parent's status
					// also cancels; the parent's status goes into RelatedOpStatus.
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoApplication_Ref.OpStatus;
					return retVal;
				}

				// TypeID and UserID below follow the same rule: the foreign key takes the stored
				// parent's ID, and DownstreamItemChanged is added only if that parent was newly
				// added.
				if (entity.ApplicationID != childRepoApplication_Ref.UpdatedItem.ID)
				{
					entity.ApplicationID = childRepoApplication_Ref.UpdatedItem.ID;
					if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Same cascade for the UserProfileType parent, whose key is the int TypeID.
			if (entity.UserProfileTypeRef != null && (entity.UserProfileTypeRef.IsEntityChanged || !entity.UserProfileTypeRef.IsPersisted))
			{
				UserProfileTypeRepoBase repoUserProfileTypeRef = base.RDBContext.CreateUserProfileTypeRepo();

				var childRepoUserProfileTypeRef = repoUserProfileTypeRef.RepoAddOrUpdate(cntx, entity.UserProfileTypeRef);
				if (childRepoUserProfileTypeRef.ConflictItem != null || childRepoUserProfileTypeRef.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoUserProfileTypeRef.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoUserProfileTypeRef.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoUserProfileTypeRef.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoUserProfileTypeRef.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoUserProfileTypeRef.OpStatus;
					return retVal;
				}

				if (entity.TypeID != childRepoUserProfileTypeRef.UpdatedItem.ID)
				{
					entity.TypeID = childRepoUserProfileTypeRef.UpdatedItem.ID;
					if ((childRepoUserProfileTypeRef.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Same cascade for the User parent.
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
			// All three keys must match a parent. IgnoreInvalideItems turns a miss into an
			// ItemInvalide result with nothing stored; otherwise the call throws.
			if (Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).SingleOrDefault() == null ||
				UserProfileTypeRepo.DataList.Where(d => d.ID == entity.TypeID).SingleOrDefault() == null ||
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

			// Runs before the match and the insert, so both use the values NormalizeValues leaves.
			entity.NormalizeValues();

			// Matching is by PropName and UserID, not by ID; SingleOrDefault throws if two stored
			// profiles share that pair.
			var existing = DataList.Where(d => d.PropName == entity.PropName && d.UserID == entity.UserID).SingleOrDefault();
			// Example of the numbering below: stored IDs 3 and 7 with an incoming ID of 0 give 8,
			// an empty list gives 1, and a positive incoming ID is kept as given.
			if (existing == null)
			{
				// A long key cannot be a GUID as in the other sets, so a new profile takes the next free number.
				if (entity.ID <= 0) entity.ID = DataList.Count == 0 ? 1 : DataList.Max(d => d.ID) + 1;
				// The list holds what ShallowCopy returns; _wireRelationship then attaches parent
				// lookups to that stored object.
				existing = entity.ShallowCopy(true, false, true);
				DataList.Add(existing);
				_wireRelationship(existing);
				existing.IsPersisted = true;
				existing.IsEntityChanged = false;
				existing.DistinctString = null;

				retVal.OpStatus |= OperationStatus.ItemAdded;
				// OnEntityUpdated is given the caller's entity, which now carries the assigned ID.
				RDBContext.OnEntityUpdated(EntitySetType.UserProfile, retVal.OpStatus, entity);
			}
			else
			{
				// Only BinaryValue and StringValue are tracked, so changes to any other field do
				// not make the entity count as modified.
				bool modified = entity.IsBinaryValueModified || entity.IsStringValueModified;
				// Overwriting is allowed when the caller's entity is persisted, OverrideExisting
				// is set, or nothing changed.
				if (entity.IsPersisted || cntx.OverrideExisting || !modified)
				{
					// When the caller's entity has a different ID from the matched record, it
					// takes the stored ID and ItemSkipped is set. Example: incoming ID 0, stored
					// ID 5, nothing modified gives ID 5 and ItemSkipped only, because
					// ItemNotChanged is added only when ItemSkipped is absent.
					if (entity.ID != existing.ID)
					{
						entity.ID = existing.ID;
						retVal.OpStatus |= OperationStatus.ItemSkipped;
					}
					if (modified)
					{
						// MergeChanges gets the incoming entity and the stored record; the stored
						// record's two modified flags are then cleared.
						UserProfile.MergeChanges(entity, existing);
						existing.IsBinaryValueModified = false;
						existing.IsStringValueModified = false;
						retVal.OpStatus |= OperationStatus.ItemUpdated;
						RDBContext.OnEntityUpdated(EntitySetType.UserProfile, retVal.OpStatus, entity);
					}
					else if ((retVal.OpStatus & OperationStatus.ItemSkipped) == 0)
						retVal.OpStatus |= OperationStatus.ItemNotChanged;
				}
				else
				{
					// With IgnoreInvalideItems the result is ItemNoOp, and execution still reaches
					// the reset below, marking the caller's entity persisted.
					if (cntx.IgnoreInvalideItems)
						retVal.OpStatus |= OperationStatus.ItemNoOp;
					else
						throw new Exception("Overwriting existing entity is not allowed");
				}
			}

			// Reached after an add, an update, an unchanged or skipped match, or ItemNoOp.
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			entity.IsBinaryValueModified = false;
			entity.IsStringValueModified = false;

			return retVal;
		}

		/// <summary>
		/// Removes by ID only, so the entity needs the stored ID, as set by a save. An unknown ID
		/// does nothing.
		/// </summary>
		public override void RepoRemove(CallContext cntx, UserProfile entity)
		{
			lock (SyncRoot)
			{
				int foundIndex = DataList.FindIndex(d => d.ID == entity.ID);
				if (foundIndex != -1)
				{
					DataList[foundIndex].AutoLoadApplication_Ref = null;
					DataList[foundIndex].AutoLoadUserProfileTypeRef = null;
					DataList[foundIndex].AutoLoadUserRef = null;
					DataList.RemoveAt(foundIndex);
					RDBContext.OnEntityUpdated(EntitySetType.UserProfile, OperationStatus.ItemRemoved, entity);
				}
			}
		}

		/// <summary>
		/// Returns a ShallowCopy of the record with this ID, or null.
		/// </summary>
		public override UserProfile RepoLookupByKey(CallContext cntx, long _ID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ID == _ID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}
		/// <summary>
		/// Returns null for an unknown ID. Otherwise it fills BinaryValue and StringValue through
		/// their loaders, each taking the lock again, marks both loaded, and then loads the
		/// parents.
		/// </summary>
		public override UserProfile RepoLoadEntityGraphRecurs(CallContext cntx, long _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			var e = RepoLookupByKey(cntx, _ID);
			if (e == null) return null;
			e.BinaryValue = RepoLoadEntityBinaryValue(cntx, _ID).Item1;
			e.IsBinaryValueLoaded = true;
			e.StringValue = RepoLoadEntityStringValue(cntx, _ID).Item1;
			e.IsStringValueLoaded = true;
			RepoLoadDependOnsRecurs(cntx, e, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, e, excludedSets, futherDrillSets);

			return e;
		}

		/// <summary>
		/// Uses the same pair that saves match on, so at most one profile comes back.
		/// </summary>
		public override List<UserProfile> RepoLookupByNature(CallContext cntx, string _PropName, string _UserID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.PropName == _PropName && d.UserID == _UserID).Select(d => d.ShallowCopy()).ToList();
			}
		}

		/// <summary>
		/// The bool tells a stored record apart from a missing one, since a stored BinaryValue may
		/// itself be null.
		/// </summary>
		public override Tuple<byte[], bool> RepoLoadEntityBinaryValue(CallContext cntx, long _ID)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				return e == null ? new Tuple<byte[], bool>(null, false) : new Tuple<byte[], bool>(e.BinaryValue, true);
			}
		}

		/// <summary>
		/// Writes to the stored record and clears its modified flag because the value is now
		/// stored; an unknown ID is ignored.
		/// </summary>
		public override void RepoUpdateEntityBinaryValue(CallContext cntx, long _ID, byte[] data)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				if (e != null)
				{
					e.BinaryValue = data;
					e.IsBinaryValueModified = false;
					e.IsBinaryValueLoaded = true;
				}
			}
		}

		/// <summary>
		/// Same shape as the binary loader: (null, false) means no record with this ID.
		/// </summary>
		public override Tuple<string, bool> RepoLoadEntityStringValue(CallContext cntx, long _ID)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				return e == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(e.StringValue, true);
			}
		}

		/// <summary>
		/// Same as the binary update, for StringValue.
		/// </summary>
		public override void RepoUpdateEntityStringValue(CallContext cntx, long _ID, string data)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				if (e != null)
				{
					e.StringValue = data;
					e.IsStringValueModified = false;
					e.IsStringValueLoaded = true;
				}
			}
		}

		/// <summary>
		/// Returns a ShallowCopy of the parent matching ApplicationID, or null.
		/// </summary>
		public override Application_ LoadUpperApplication_Ref(CallContext cntx, UserProfile entity)
		{
			lock (SyncRoot)
			{
				return Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// Matches the int TypeID against UserProfileType IDs.
		/// </summary>
		public override UserProfileType LoadUpperUserProfileTypeRef(CallContext cntx, UserProfile entity)
		{
			lock (SyncRoot)
			{
				return UserProfileTypeRepo.DataList.Where(d => d.ID == entity.TypeID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// Returns a ShallowCopy of the user matching UserID, or null.
		/// </summary>
		public override User LoadUpperUserRef(CallContext cntx, UserProfile entity)
		{
			lock (SyncRoot)
			{
				return UserRepo.DataList.Where(d => d.ID == entity.UserID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// For each of the three parent sets not excluded, this loads the parent if missing and
		/// recurses into its parents. If futherDrillSets names that set, it also loads the parent's
		/// dependents with UserProfile added to the exclusions.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, UserProfile entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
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
							// A new list is built, so the caller's excludedSets array is not
							// changed. Example: excludedSets {User} and no RelatedSets give {User,
							// UserProfile}.
							List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
							sets.Add(EntitySetType.UserProfile);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.Application_Ref, sets.ToArray(), futherDrillSets);
						}
					}
				}
			}
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.UserProfileType))
			{
				var repo = new UserProfileTypeRepo();
				if (entity.UserProfileTypeRef == null) entity.UserProfileTypeRef = LoadUpperUserProfileTypeRef(cntx, entity);
				if (entity.UserProfileTypeRef != null)
				{
					repo.RepoLoadDependOnsRecurs(cntx, entity.UserProfileTypeRef, excludedSets, futherDrillSets);
					if (futherDrillSets != null)
					{
						var relatedSets = futherDrillSets.Where(d => d.SetType == EntitySetType.UserProfileType).SingleOrDefault();
						if (relatedSets != null)
						{
							List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
							sets.Add(EntitySetType.UserProfile);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.UserProfileTypeRef, sets.ToArray(), futherDrillSets);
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
							sets.Add(EntitySetType.UserProfile);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.UserRef, sets.ToArray(), futherDrillSets);
						}
					}
				}
			}
		}

		/// <summary>
		/// The body is empty, so the call from RepoLoadEntityGraphRecurs loads nothing.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, UserProfile entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{

		}

		/// <summary>
		/// A null queryptr counts everything; otherwise GenQuery, with no previous item, shapes the
		/// list, and a false synSucc throws.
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

				var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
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
		/// maxcount applies after the query. The copies are listed inside the lock, so the list is
		/// fully read before the lock is released.
		/// </summary>
		public override IEnumerable<UserProfile> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				IEnumerable<UserProfile> repoResult1 = DataList.Select(d => d);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// A null wrapper leaves that key unfiltered, and the three filters are combined with AND.
		/// The sequence is lazy and is read inside the callers' lock.
		/// </summary>
		private IEnumerable<UserProfile> _constrained(UserProfileSetConstraints constraints)
		{
			return DataList.Where(d => (constraints.ApplicationIDWrap != null ? d.ApplicationID == constraints.ApplicationIDWrap.KeyValue : true) &&
				(constraints.TypeIDWrap != null ? d.TypeID == constraints.TypeIDWrap.KeyValue : true) &&
				(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true));
		}

		public override long RepoConstraintQueryCount(CallContext cntx, UserProfileSetConstraints constraints, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = _constrained(constraints);
				if (queryptr == null)
				{
					return dataSet1.Count();
				}
				var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc) return dataSet1.Count();
				else throw new Exception("syntax error");
			}
		}

		/// <summary>
		/// Returns entries only for constraint sets with at least one match, each pointing back
		/// into cnstSets by index.
		/// </summary>
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, UserProfileSetConstraints[] cnstSets, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var counts = new List<ConstraintsPtr>();
				for (int i = 0; i < cnstSets.Length; i++)
				{
					var dataSet1 = _constrained(cnstSets[i]);
					if (queryptr != null)
					{
						var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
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

		/// <summary>
		/// Applies the constraints, then the optional query, then maxcount, in that order.
		/// </summary>
		public override IEnumerable<UserProfile> RepoConstraintQueryAll(CallContext cntx, UserProfileSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				var repoResult1 = _constrained(constraints);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// queryptr must be non-null and pagesize positive. prevlast is passed to GenQuery, unlike
		/// in the count and query methods.
		/// </summary>
		public override UserProfilePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, UserProfile prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");

				int totalItems = dataset.Count(); int blockCount; int oddItems; bool fullEmpty;
				// When there are more items than maxblocks full pages, exactly maxblocks full
				// pages are described and IsLastBlock is false. Example: 45 items, pagesize 10,
				// maxblocks 3 gives 3 pages.
				if (maxblocks != null && totalItems > maxblocks * pagesize)
				{
					blockCount = maxblocks.Value; oddItems = 0; fullEmpty = false;
				}
				else
				{
					// Otherwise a short final page holds the remainder. Example: 45 items and
					// pagesize 10 give oddItems 5, blockCount 5, and a last page covering indices
					// 40–44.
					oddItems = totalItems % pagesize;
					blockCount = oddItems != 0 ? totalItems / pagesize + 1 : totalItems / pagesize;
					fullEmpty = true;
				}

				var blocks = new UserProfilePageBlock();
				blocks.TotalEntities = totalItems;
				blocks.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if (blockCount > 0)
				{
					var termids = new List<UserProfile>();
					for (int i = 0; i < blockCount; i++)
					{
						var itemsOnPage = i < blockCount - 1 ? pagesize : oddItems == 0 ? pagesize : oddItems;
						// dataset is lazy, so each Skip and Take reads it again from the start.
						var frId = i == 0 ? dataset.Take(1).Single() : dataset.Skip(i * pagesize).Take(1).Single();
						termids.Add(frId.ShallowCopy(false));
						var toId = dataset.Skip(i * pagesize + itemsOnPage - 1).Take(1).Single();
						termids.Add(toId.ShallowCopy(false));
					}

					var blist = new List<UserProfilePage>();
					for (int i = 0; i < termids.Count; i += 2)
					{
						// termids holds a first and last entry per page, so the page index is i /
						// 2.
						var pblock = new UserProfilePage(0);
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
					// With no items, Pages still holds one empty page.
					blocks.BlockCount = 0;
					blocks.IsLastBlock = true;
					blocks.Pages = new UserProfilePage[] { new UserProfilePage(0) };
				}
				return blocks;
			}
		}

		/// <summary>
		/// Takes up to pagesize items after GenQuery with prevlast. The list is built inside the
		/// lock; the ShallowCopy projection runs when the result is enumerated.
		/// </summary>
		public override IEnumerable<UserProfile> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, UserProfile prevlast)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UserProfileRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");
				var toReturn = dataset.Take(pagesize).ToList();
				return toReturn.Select(d => d.ShallowCopy(false));
			}
		}

	}
}
