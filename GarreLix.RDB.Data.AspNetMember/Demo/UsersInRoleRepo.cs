/*
 * Keeps user-to-role link records in memory, in one static list that every instance shares and
 * that one static lock object guards. Public methods take the lock and hand the work to private
 * helpers. Add-or-update first saves any changed or unsaved role and user attached to the record
 * through their own repositories. It then requires both keys to exist in the role and user lists,
 * and either stores a copy or reports an existing pair as unchanged. Records are identified by the
 * RoleID and UserID pair; loaders attached to each record resolve its role and user from those
 * lists on demand. Queries filter by optional key constraints, then by the provider carried in a
 * sort token, and build their lists while the lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using GarreLix.RDB.Data.AspNetMember;
namespace GarreLix.RDB.Data.AspNetMember.Demo
{
	#region Stateless Repo class

	public class UsersInRoleRepo : UsersInRoleRepoBase
	{
		/// <summary>
		/// Static, so one lock is shared by all instances; public methods take it before reading or
		/// changing DataList, and the private helpers rely on the caller holding it.
		/// </summary>
		private static object SyncRoot = new object();
		/// <summary>
		/// Shared by all instances and null until DataList is first read; InitRelationship and
		/// ResetRelationship use that null to return without work.
		/// </summary>
		internal static List<UsersInRole> _dataList = null;
		internal static List<UsersInRole> DataList
		{
			get
			{
				// Creates the list on first read, so callers of DataList never get null.
				return _dataList ?? (_dataList = new List<UsersInRole>());
			}
		}
		/// <summary>
		/// Gives each stored record loaders that find its role and user by key in the role and user
		/// lists when first asked for.
		/// </summary>
		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			foreach (var d in _dataList.Select(d => d))
			{
				{
					// The key is copied into a local so the closure keeps this value; a later
					// change to d.RoleID does not change what the loader looks up.
					int e_RoleID = d.RoleID;
					// SingleOrDefault yields null when no role has the ID and throws if two roles
					// share it.
					d.AutoLoadRoleRef = () => RoleRepo.DataList.Where(r => r.ID == e_RoleID).SingleOrDefault();
				}
				{
					string e_UserID = d.UserID;
					d.AutoLoadUserRef = () => UserRepo.DataList.Where(r => r.ID == e_UserID).SingleOrDefault();
				}
				//associations
				d.DistinctString = null;
			} //end foreach
		}
		/// <summary>
		/// Clears the cached references and the loaders on every stored record, undoing what
		/// InitRelationship set.
		/// </summary>
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (var d in _dataList.Select(d => d))
			{
				//associations
				d.DistinctString = null;
				d.RoleRef = null;
				d.AutoLoadRoleRef = null;
				d.DistinctString = null;
				d.UserRef = null;
				d.AutoLoadUserRef = null;
			} //end foreach
		}
		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}

		public override bool RepoDoesExist(CallContext cntx)
		{
			return true; //no special checking needed
		}
		/// <summary>
		/// The whole add-or-update runs under SyncRoot, including the cascaded saves of the
		/// attached role and user.
		/// </summary>
		public override UsersInRoleUpdateResult RepoAddOrUpdate(CallContext cntx, UsersInRole entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate(cntx, entity);
			}
		}
		/// <summary>
		/// UpdatedItem is always the caller's entity. Early exits set DownstreamUpdateCancelled or
		/// ItemInvalide and return before the entity's persisted and changed flags are reset at the
		/// end.
		/// </summary>
		private UsersInRoleUpdateResult _repoAddOrUpdate(CallContext cntx, UsersInRole entity)
		{
			UsersInRoleUpdateResult retVal = new UsersInRoleUpdateResult() { UpdatedItem = entity };
			// update to related entities and their upstream dependencies of type child
			if (entity.RoleRef != null && (entity.RoleRef.IsEntityChanged || !entity.RoleRef.IsPersisted))
			{
				// updating related entities of ref type ChildOneRef with members (RoleID)
				RoleRepoBase repoRoleRef = base.RDBContext.CreateRoleRepo();

				// The attached role is saved first so its ID, which may be new, can be copied into
				// RoleID before the key check further down.
				var childRepoRoleRef = repoRoleRef.RepoAddOrUpdate(cntx, entity.RoleRef);
				// A conflict or a missing updated item from the role save stops this save, and the
				// link entity itself is reported as the conflict item.
				if (childRepoRoleRef.ConflictItem != null || childRepoRoleRef.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoRoleRef.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoRoleRef.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoRoleRef.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoRoleRef.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					// A no-op, invalid or cancelled status from the role save also cancels this
					// save; the role's own status is passed back in RelatedOpStatus.
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoRoleRef.OpStatus;
					return retVal;
				}

				// Example: the role save returns ID 7 while RoleID is 0, so RoleID becomes 7;
				// DownstreamItemChanged is added only if the role save reported ItemChanged.
				if (entity.RoleID != childRepoRoleRef.UpdatedItem.ID) //foreign key attribute changed
				{
					entity.RoleID = childRepoRoleRef.UpdatedItem.ID;
					if ((childRepoRoleRef.OpStatus & OperationStatus.ItemChanged) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Same cascade for the attached user, feeding its ID into UserID.
			if (entity.UserRef != null && (entity.UserRef.IsEntityChanged || !entity.UserRef.IsPersisted))
			{
				// updating related entities of ref type ChildOneRef with members (UserID)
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

				if (entity.UserID != childRepoUserRef.UpdatedItem.ID) //foreign key attribute changed
				{
					entity.UserID = childRepoUserRef.UpdatedItem.ID;
					if ((childRepoUserRef.OpStatus & OperationStatus.ItemChanged) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// Both keys must match a stored role and user. With IgnoreInvalideItems the result is
			// marked ItemInvalide and nothing is stored; otherwise an exception is thrown.
			var _RoleRef = RoleRepo.DataList.Where(d => d.ID == entity.RoleID).SingleOrDefault();
			if (_RoleRef == null)
			{
				if (cntx.IgnoreInvalideItems)
				{
					retVal.OpStatus |= OperationStatus.ItemInvalide;
					return retVal;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			var _UserRef = UserRepo.DataList.Where(d => d.ID == entity.UserID).SingleOrDefault();
			if (_UserRef == null)
			{
				if (cntx.IgnoreInvalideItems)
				{
					retVal.OpStatus |= OperationStatus.ItemInvalide;
					return retVal;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			// Runs before the lookup below, so the existing-pair match sees the entity's values
			// after NormalizeValues.
			entity.NormalizeValues();

			// Records match on the RoleID and UserID pair; SingleOrDefault throws if the list
			// holds the same pair twice.
			var existing = DataList.Where(d => d.RoleID == entity.RoleID && d.UserID == entity.UserID).SingleOrDefault();
			if (existing == null) // addition
			{
				// A null or empty UserID is replaced with a new GUID string before the stored copy
				// is made.
				if (string.IsNullOrEmpty(entity.UserID)) entity.UserID = Guid.NewGuid().ToString();
				// From here on the stored object is the copy, not the caller's entity, and the
				// flag changes below apply to the copy.
				existing = entity.ShallowCopy(true, false, true); //make repo's own copy

				//aggregates, aggregations, and associations
				DataList.Add(existing);
				{
					// The loaders capture the copy's key values, in the same way as
					// InitRelationship.
					int e_RoleID = existing.RoleID;
					existing.AutoLoadRoleRef = () => RoleRepo.DataList.Where(d => d.ID == e_RoleID).SingleOrDefault();
				}
				{
					string e_UserID = existing.UserID;
					existing.AutoLoadUserRef = () => UserRepo.DataList.Where(d => d.ID == e_UserID).SingleOrDefault();
				}
				existing.IsPersisted = true; //after copy because the copy will still need to go thru new entity check

				existing.IsEntityChanged = false; //also do the same for original obj (obj to be returned)
				existing.DistinctString = null; //after copy to avoid cloned distinct that has no value

				retVal.OpStatus |= OperationStatus.ItemAdded;
				
				// The context is notified with the caller's entity, and the status carries
				// ItemAdded plus any downstream flags set above.
				RDBContext.OnEntityUpdated(EntitySetType.UsersInRoleSet,retVal.OpStatus, entity);
			}
			else //update
			{
				// overwrite is false here, so the test below holds for every call and an existing
				// pair is reported as ItemNotChanged without merging.
				bool overwrite = false; //future extension point
				if (entity.IsPersisted || cntx.OverrideExisting || !overwrite)
				{
					// Scans the list again for the record with the same pair.
					for (int i = 0; i < DataList.Count; i++)
					{
						if (DataList[i].RoleID == entity.RoleID && DataList[i].UserID == entity.UserID)
						{
							if (overwrite)
							{
								UsersInRole.MergeChanges(entity, existing);
								retVal.OpStatus |= OperationStatus.ItemUpdated;

								RDBContext.OnEntityUpdated(EntitySetType.UsersInRoleSet, retVal.OpStatus, entity);
							}
							else
							{
								//this is no-op but must reset the flags below
								if (((retVal.OpStatus & OperationStatus.ItemSkipped) == 0)) retVal.OpStatus |= OperationStatus.ItemNotChanged;
							}
							break;
						}
					}
				}
				else
				{
					if (cntx.IgnoreInvalideItems)
						retVal.OpStatus |= OperationStatus.ItemNoOp;
					else
						throw new Exception("Overwriting existing entity is not allowed");
				}
			}

			//always do the following to simplifiy client-side entity clean up tasks after adding or updating
			entity.IsPersisted = true; //an entity persisted in db
			// Reached on every path that does not return or throw above, including ItemNotChanged,
			// so the caller's entity always leaves here marked persisted and unchanged.
			entity.IsEntityChanged = false; //clear changed flag
			entity.DistinctString = null; //Forcing re-calc

			return retVal;
		}

		public override void RepoRemove(CallContext cntx, UsersInRole entity)
		{
			lock (SyncRoot)
			{
				_repoRemove(cntx, entity);
			}
		}
		/// <summary>
		/// Only the first record with the matching pair is removed; if none matches, nothing
		/// changes and no notification is raised.
		/// </summary>
		private void _repoRemove(CallContext cntx, UsersInRole entity)
		{
			int foundIndex = -1;
			for (int i = 0; i < DataList.Count; i++)
			{
				if (DataList[i].RoleID == entity.RoleID && DataList[i].UserID == entity.UserID)
				{
					foundIndex = i; break;
				}
			}
			if (foundIndex != -1)
			{
				//remove assoications reference
				DataList[foundIndex].AutoLoadRoleRef = null;
				DataList[foundIndex].AutoLoadUserRef = null;
				
				// The notification carries the caller's entity, not the removed stored object.
				DataList.RemoveAt(foundIndex);
				RDBContext.OnEntityUpdated(EntitySetType.UsersInRoleSet, OperationStatus.ItemRemoved, entity);
			}
		}
		
		//all key attributes
		public override UsersInRole RepoLookupByKey(CallContext cntx, int _RoleID, string _UserID)
		{
			lock (SyncRoot)
			{
				// Returns a copy of the record, or null when no record has the pair.
				return DataList.Where(d => d.RoleID == _RoleID && d.UserID == _UserID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}
		/// <summary>
		/// Looks up by key, then fills in related entities. A null lookup result is passed on to
		/// both loaders and returned as null.
		/// </summary>
		public override UsersInRole RepoLoadEntityGraphRecurs(CallContext cntx, int _RoleID, string _UserID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			var e = RepoLookupByKey(cntx, _RoleID, _UserID);
			RepoLoadDependOnsRecurs(cntx, e, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, e, excludedSets, futherDrillSets);

			return e;
		}

		/// <summary>
		/// Same filter as the key lookup but returns a list of copies, empty when nothing matches.
		/// </summary>
		public override List<UsersInRole> RepoLookupByNature(CallContext cntx, int _RoleID, string _UserID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.RoleID == _RoleID && d.UserID == _UserID).Select(d => d.ShallowCopy()).ToList();
			}
		}
		
		//explicit loaders for related entitySet defined using joinUp and joinDown relationships

		public override Role LoadUpperRoleRef(CallContext cntx, UsersInRole entity)
		{
			lock (SyncRoot)
			{
				// Returns a copy of the role whose ID equals RoleID, or null. Only this
				// repository's SyncRoot is held while the role list is read.
				return RoleRepo.DataList.Where(d => d.ID == entity.RoleID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		public override User LoadUpperUserRef(CallContext cntx, UsersInRole entity)
		{
			lock (SyncRoot)
			{
				// Returns a copy of the user whose ID equals UserID, or null.
				return UserRepo.DataList.Where(d => d.ID == entity.UserID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// Fills RoleRef and UserRef unless their sets are in excludedSets, keeping references that
		/// are already set, and then recurses into each one's own dependencies.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, UsersInRole entity, 
		EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if(entity == null) return;

			//binary entity set of RoleRef
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.RoleSet))
			{
				var repo = new RoleRepo();
				
				// If the role no longer exists, the loader returns null, which the role repo's loaders
				// pass over.
				if (entity.RoleRef == null) entity.RoleRef = LoadUpperRoleRef(cntx, entity);
				// The role's description is fetched separately through the role repository the
				// first time, and the flag stops it being fetched again.
				if (entity.RoleRef != null && !entity.RoleRef.IsDescriptionLoaded) 
				{ 
					// Only Item1 of the returned tuple is used, as the description text.
					entity.RoleRef.Description = repo.RepoLoadEntityDescription(cntx, entity.RoleRef.ID).Item1; 
					entity.RoleRef.IsDescriptionLoaded = true; 
				}
				
				repo.RepoLoadDependOnsRecurs(cntx, entity.RoleRef, excludedSets, futherDrillSets);
				
				// When futherDrillSets names RoleSet, the role's dependents are loaded as well.
				// UsersInRoleSet is added to the exclusions so the walk does not come back to this
				// set, plus any extra sets listed for the role. Example: excludedSets null and
				// RelatedSets {X} give {UsersInRoleSet, X}.
				if(futherDrillSets != null)
				{
					// SingleOrDefault throws if RoleSet appears more than once in futherDrillSets.
					var relatedSets = futherDrillSets.Where(d => d.SetType == EntitySetType.RoleSet).SingleOrDefault();
					if (relatedSets != null)
					{
						List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						sets.Add(EntitySetType.UsersInRoleSet);
						if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

						repo.RepoLoadDependentsRecurs(cntx, entity.RoleRef, sets.ToArray(), futherDrillSets);
					}
				}
			}
			//binary entity set of UserRef
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.UserSet))
			{
				var repo = new UserRepo();
				
				// Unlike the role branch, no description is loaded for the user.
				if (entity.UserRef == null) entity.UserRef = LoadUpperUserRef(cntx, entity);
				
				repo.RepoLoadDependOnsRecurs(cntx, entity.UserRef, excludedSets, futherDrillSets);
				
				if(futherDrillSets != null)
				{
					var relatedSets = futherDrillSets.Where(d => d.SetType == EntitySetType.UserSet).SingleOrDefault();
					if (relatedSets != null)
					{
						List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						sets.Add(EntitySetType.UsersInRoleSet);
						if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

						repo.RepoLoadDependentsRecurs(cntx, entity.UserRef, sets.ToArray(), futherDrillSets);
					}
				}
			}
		}

		/// <summary>
		/// Has an empty body, so calls from RepoLoadEntityGraphRecurs load nothing here.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, UsersInRole entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{

		}

		/// <summary>
		/// With no sort token every record is counted. Otherwise the provider filters the list, and
		/// a failed parse throws.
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

				// The provider object is pointed at this call's source each time, so the same
				// token can be reused across calls.
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc)
				{
					return dataSet1.Count();
				}
				else
					throw new Exception("syntax error");
			} //end lock
		} //RepoQueryItemCount1

		public override IEnumerable<UsersInRole> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			// Passes false, so the list holds the stored objects themselves; RepoQueryAll passes
			// true to get copies.
			return _Query(cntx, queryptr, maxcount, false);
		}

		//assume: default sort order by key
		private IEnumerable<UsersInRole> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			lock (SyncRoot)
			{
				IEnumerable<UsersInRole> repoResult1;
				if (queryptr == null)
				{
					repoResult1 = DataList.Select(d => shallowCopy ? d.ShallowCopy(false) : d);
					if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
					// The result is built into a list while SyncRoot is held, so Take and any
					// ShallowCopy run under the lock.
					return repoResult1.ToList();
				}
				var dataSet1 = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc)
				{
					// Take is applied after the provider's filtering and ordering, so maxcount
					// limits the query result.
					if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
					return repoResult1.Select(d => shallowCopy ? d.ShallowCopy(false) : d).ToList();
				}//admit failing as no items found
				else
					throw new Exception("syntax error");
			} //end lock
		} //_Query1

		public override IEnumerable<UsersInRole> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount, true);
		}

		/// <summary>
		/// A null wrap means that key is not filtered; with both wraps null every record is
		/// counted.
		/// </summary>
		public override long RepoConstraintQueryCount(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = DataList.Where(
				d => (constraints.RoleIDWrap != null ? d.RoleID == constraints.RoleIDWrap.KeyValue : true) &&
				(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true));
				if (queryptr == null)
				{
					return dataSet1.Count();
				}
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc) return dataSet1.Count();
				else throw new Exception("syntax error");
			}
		}

		/// <summary>
		/// Returns one entry for each constraint set with at least one match, where FkeysIndex is
		/// the set's position in cnstSets. Example: three sets matching 2, 0 and 5 records give {0,
		/// 2} and {2, 5}.
		/// </summary>
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, UsersInRoleSetConstraints[] cnstSets, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var counts = new List<ConstraintsPtr>();
				for (int i = 0; i < cnstSets.Length; i++)
				{
					var constraints = cnstSets[i];
					var dataSet1 = DataList.Where(d => (constraints.RoleIDWrap != null ? d.RoleID == constraints.RoleIDWrap.KeyValue : true) &&
					(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true));

					if (queryptr == null)
					{
						var cnt = dataSet1.Count();
						if (cnt > 0) counts.Add(new ConstraintsPtr() { FkeysIndex = i, ItemCount = cnt });
					}
					else
					{
						var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
						qp1.Source = dataSet1;
						dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
						if (synSucc)
						{
							var cnt = dataSet1.Count();
							if (cnt > 0) counts.Add(new ConstraintsPtr() { FkeysIndex = i, ItemCount = cnt });
						}
						else
							throw new Exception("syntax error");
					}
				}

				return counts.ToArray();
			} //end lock
		} //RepoConstraintsFindMatches1

		public override IEnumerable<UsersInRole> RepoConstraintQuery(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			// Passes false, so the stored objects are returned; RepoConstraintQueryAll passes true
			// to get copies.
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
		}

		//assume key prefixed sort order
		private IEnumerable<UsersInRole> _ConstraintQuery(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			lock (SyncRoot)
			{
				IEnumerable<UsersInRole> repoResult1;
				if (queryptr == null)
				{
					repoResult1 = DataList.Where(d => (constraints.RoleIDWrap != null ? d.RoleID == constraints.RoleIDWrap.KeyValue : true) &&
					(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true))
					.Select(d => shallowCopy ? d.ShallowCopy(false) : d);
					if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
					// ToList runs the filter, the copies and the Take while SyncRoot is still
					// held.
					repoResult1 = repoResult1.ToList();

					return repoResult1;
				}

				var dataSet1 = DataList.Where(d => (constraints.RoleIDWrap != null ? d.RoleID == constraints.RoleIDWrap.KeyValue : true) &&
				(constraints.UserIDWrap != null ? d.UserID == constraints.UserIDWrap.KeyValue : true));
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc)
				{
					if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
					return repoResult1.Select(d => shallowCopy ? d.ShallowCopy(false) : d).ToList();
				}//admit failing as no items found
				else
					throw new Exception("syntax error");
			} //end lock
		} //RepoConstraintQuery

		public override IEnumerable<UsersInRole> RepoConstraintQueryAll(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
		}

		/// <summary>
		/// queryptr must not be null here, and prevlast is handed to GenQuery together with the
		/// full list.
		/// </summary>
		public override UsersInRolePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, UsersInRole prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");

				// pagesize must be positive, because the modulo throws on zero. Example: 23 items,
				// pagesize 10, no maxblocks gives oddItems 3, blockCount 3 and TotalPages 3. With
				// maxblocks 2, 23 > 20, so blockCount is 2, oddItems 0 and fullEmpty false.
				int totalItems = dataset.Count(); int blockCount; int oddItems; bool fullEmpty;
				if (maxblocks != null)
				{
					if (totalItems > maxblocks * pagesize)
					{
						blockCount = maxblocks.Value; oddItems = 0; fullEmpty = false;
					}
					else
					{
						oddItems = totalItems % pagesize;
						blockCount = oddItems != 0 ? totalItems / pagesize + 1 : totalItems / pagesize;
						fullEmpty = true;
					}
				}
				else
				{
					oddItems = totalItems % pagesize;
					blockCount = oddItems != 0 ? totalItems / pagesize + 1 : totalItems / pagesize;
					fullEmpty = true;
				}

				var blocks = new UsersInRolePageBlock();
				blocks.TotalEntities = totalItems;
				blocks.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if (blockCount > 0)
				{
					//step1 - find the pagenated key
					var termids = new List<UsersInRole>();
					for (int i = 0; i < blockCount; i++)
					{
						// Only the final page can be short. In the example, the third page holds 3
						// items, so its last item is at index 22.
						var itemsOnPage = i < blockCount - 1 ? pagesize : oddItems == 0 ? pagesize : oddItems;
						// Each page adds two entries to termids, copies of its first and last
						// item.
						var frId = i == 0 ? dataset.Take(1).Single() : dataset.Skip(i * pagesize).Take(1).Single();
						termids.Add(frId.ShallowCopy(false));
						var toId = dataset.Skip(i * pagesize + itemsOnPage - 1).Take(1).Single();
						termids.Add(toId.ShallowCopy(false));
					}

					//step2 - construct the pageblock and set page counts
					var blist = new List<UsersInRolePage>();
					// Reads termids in pairs, so page i/2 gets entries i and i+1.
					for (int i = 0; i < termids.Count; i += 2)
					{
						var pblock = new UsersInRolePage(0);
						pblock.Index_ = (int)i / 2;
						pblock.FirstItem = termids[i];
						pblock.LastItem = termids[i + 1];
						blist.Add(pblock);
					}
					blocks.IsLastBlock = fullEmpty;
					// termids holds two entries per page, so with maxblocks 2 and two full pages
					// the count is 4 and IsLastBlock stays false.
					if (maxblocks != null && !blocks.IsLastBlock) blocks.IsLastBlock = termids.Count < maxblocks.Value;
					// Only the final page of a last block is flagged IsLastPage.
					if (blocks.IsLastBlock && blist.Count > 0) blist[blist.Count - 1].IsLastPage = true;
					blocks.Pages = blist.ToArray(); blocks.BlockCount = blist.Count;
				}
				else //empty block.  0 items regardless - the pageblock is a page per se
				{
					blocks.BlockCount = 0; //always 0, regardless maxblocks
					blocks.IsLastBlock = true; //always true
					blocks.Pages = new UsersInRolePage[] { new UsersInRolePage(0) };  //0 items regardless
				}
				return blocks;
			}
		}

		/// <summary>
		/// Returns at most pagesize items of the provider's result as copies.
		/// </summary>
		public override IEnumerable<UsersInRole> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, UsersInRole prevlast)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");
				// Count runs the query once, and Take or ToList runs it again.
				var toReturn = (dataset.Count() > pagesize ? dataset.Select(d => d).Take(pagesize).ToList() : dataset.ToList());
				// The copying Select is lazy, so ShallowCopy runs when the caller enumerates,
				// after SyncRoot has been released.
				return toReturn.Select(d => d.ShallowCopy(false));
			}
		}

	}//repo class
	#endregion
} //namespace
