/*
 * Keeps roles in a process-wide in-memory list and serves the role repository operations over it.
 * Add-or-update cascades saves to the referenced application, the parent role and changed
 * children, and removal cascades down the tree. It also provides key and natural-key lookups,
 * graph and hierarchy loading, filtered counts and queries, and paging. Most operations work under
 * one static lock and materialize results with ToList before leaving it. Each stored role is wired
 * with delegates and deferred queries that reach the application list, this list and the
 * user-in-role list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
	public class RoleRepo : RoleRepoBase
	{
		/// <summary>
		/// Static, so every RoleRepo instance shares one lock over the static list. Monitor locks
		/// are reentrant, so the nested role saves and removals made on the same thread while it is
		/// held do not block.
		/// </summary>
		private static object SyncRoot = new object();
		/// <summary>
		/// Created empty on the first read of DataList. InitRelationship and ResetRelationship test
		/// the field directly, so they never create it.
		/// </summary>
		internal static List<Role> _dataList = null;
		internal static List<Role> DataList
		{
			get
			{
				return _dataList ?? (_dataList = new List<Role>());
			}
		}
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
		/// Copies the foreign keys and ID into locals, so the delegates and queries keep those
		/// values even if the entity's properties change later. The AutoLoad delegates search the
		/// live lists on each call, and RoleEnum and UsersInRoleEnum are deferred queries, so they
		/// see roles and links added or removed after wiring.
		/// </summary>
		private static void _wireRelationship(Role e)
		{
			string e_ApplicationID = e.ApplicationID;
			e.AutoLoadApplication_Ref = () => Application_Repo.DataList.Where(d => d.ID == e_ApplicationID).SingleOrDefault();
			int? e_ParentID = e.ParentID;
			e.AutoLoadUpperRef = () => DataList.Where(d => d.ID == e_ParentID).SingleOrDefault();
			int e_ID = e.ID;
			e.RoleEnum = DataList.Where(d => d.ParentID == e_ID);
			e.UsersInRoleEnum = UsersInRoleRepo.DataList.Where(d => d.RoleID == e_ID);
		}
		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (var e in _dataList)
			{
				e.DistinctString = null;
				e.Application_Ref = null;
				e.AutoLoadApplication_Ref = null;
				e.UpperRef = null;
				e.AutoLoadUpperRef = null;
			}
		}
		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}

		/// <summary>
		/// The whole cascade of role saves started here runs under this one lock.
		/// </summary>
		public override RoleUpdateResult RepoAddOrUpdate(CallContext cntx, Role entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate(cntx, entity);
			}
		}
		private RoleUpdateResult _repoAddOrUpdate(CallContext cntx, Role entity)
		{
			RoleUpdateResult retVal = new RoleUpdateResult() { UpdatedItem = entity };
			// A referenced application that is new or changed is saved first, so ApplicationID can
			// take the ID it ends up with. An unchanged, persisted reference is not touched.
			if (entity.Application_Ref != null && (entity.Application_Ref.IsEntityChanged || !entity.Application_Ref.IsPersisted))
			{
				Application_RepoBase repoApplication_Ref = base.RDBContext.CreateApplication_Repo();

				var childRepoApplication_Ref = repoApplication_Ref.RepoAddOrUpdate(cntx, entity.Application_Ref);
				// A conflict or a missing item cancels this save and reports the role itself as
				// ConflictItem. A no-op, invalid or cancelled child instead passes its status on
				// in RelatedOpStatus.
				if (childRepoApplication_Ref.ConflictItem != null || childRepoApplication_Ref.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoApplication_Ref.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoApplication_Ref.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoApplication_Ref.OpStatus;
					return retVal;
				}

				// DownstreamItemChanged is raised only when the application was newly added, not
				// when an existing one merely carried a different ID.
				if (entity.ApplicationID != childRepoApplication_Ref.UpdatedItem.ID)
				{
					entity.ApplicationID = childRepoApplication_Ref.UpdatedItem.ID;
					if ((childRepoApplication_Ref.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// The parent role is saved through a fresh repo, which recurses into the parent's own
			// references and children.
			if (entity.UpperRef != null && (entity.UpperRef.IsEntityChanged || !entity.UpperRef.IsPersisted))
			{
				RoleRepoBase repoUpperRef = base.RDBContext.CreateRoleRepo();

				var childRepoUpperRef = repoUpperRef.RepoAddOrUpdate(cntx, entity.UpperRef);
				if (childRepoUpperRef.ConflictItem != null || childRepoUpperRef.UpdatedItem == null)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.ConflictItem = entity;
					return retVal;
				}
				else if ((childRepoUpperRef.OpStatus & OperationStatus.ItemNoOp) != 0 || (childRepoUpperRef.OpStatus & OperationStatus.ItemInvalide) != 0 || 
				(childRepoUpperRef.OpStatus & OperationStatus.DownstreamUpdateCancelled) != 0 || (childRepoUpperRef.OpStatus & OperationStatus.CascadeUpdateCancelled) != 0)
				{
					retVal.OpStatus |= OperationStatus.DownstreamUpdateCancelled;
					retVal.RelatedOpStatus = childRepoUpperRef.OpStatus;
					return retVal;
				}

				if (entity.ParentID != childRepoUpperRef.UpdatedItem.ID)
				{
					entity.ParentID = childRepoUpperRef.UpdatedItem.ID;
					if ((childRepoUpperRef.OpStatus & OperationStatus.ItemAdded) != 0) retVal.OpStatus |= OperationStatus.DownstreamItemChanged;
				}
			}
			// The application must exist, and so must the parent unless ParentID is null, which
			// marks a root role. With IgnoreInvalideItems the item is reported as ItemInvalide
			// instead of throwing.
			if (Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).SingleOrDefault() == null ||
				entity.ParentID != null && DataList.Where(d => d.ID == entity.ParentID).SingleOrDefault() == null)
			{
				if (cntx.IgnoreInvalideItems)
				{
					retVal.OpStatus |= OperationStatus.ItemInvalide;
					return retVal;
				}
				else
					throw new Exception("Foreign key invalid!");
			}

			entity.NormalizeValues();

			// Roles match on the natural key of RoleName, ApplicationID and ParentID, not on ID.
			// SingleOrDefault throws if two stored roles share that key.
			var existing = DataList.Where(d => d.RoleName == entity.RoleName && d.ApplicationID == entity.ApplicationID && d.ParentID == entity.ParentID).SingleOrDefault();
			// For a new role, an ID of zero or below becomes one past the largest stored ID:
			// stored IDs 1, 2 and 5 give 6, and an empty list gives 1. The list keeps the
			// ShallowCopy result, while the event gets the caller's entity.
			if (existing == null)
			{
				// An int key cannot be a GUID as in the other sets, so a new role takes the next free number.
				if (entity.ID <= 0) entity.ID = DataList.Count == 0 ? 1 : DataList.Max(d => d.ID) + 1;
				existing = entity.ShallowCopy(true, false, true);
				DataList.Add(existing);
				_wireRelationship(existing);
				existing.IsPersisted = true;
				existing.IsEntityChanged = false;
				existing.DistinctString = null;

				retVal.OpStatus |= OperationStatus.ItemAdded;
				RDBContext.OnEntityUpdated(EntitySetType.Role, retVal.OpStatus, entity);
			}
			else
			{
				// Only Description and DisplayName count as changes. A match may be written when
				// the caller's entity is marked persisted, when OverrideExisting is set, or when
				// nothing changed. Otherwise the result is ItemNoOp under IgnoreInvalideItems, or
				// an exception.
				bool modified = entity.IsDescriptionModified || entity.IsDisplayNameModified;
				if (entity.IsPersisted || cntx.OverrideExisting || !modified)
				{
					// A caller's role with ID 0 that matches a stored one with ID 4 takes ID 4 and
					// is flagged ItemSkipped. That flag also keeps ItemNotChanged off when nothing
					// was modified.
					if (entity.ID != existing.ID)
					{
						entity.ID = existing.ID;
						retVal.OpStatus |= OperationStatus.ItemSkipped;
					}
					if (modified)
					{
						Role.MergeChanges(entity, existing);
						existing.IsDescriptionModified = false;
						existing.IsDisplayNameModified = false;
						retVal.OpStatus |= OperationStatus.ItemUpdated;
						RDBContext.OnEntityUpdated(EntitySetType.Role, retVal.OpStatus, entity);
					}
					else if ((retVal.OpStatus & OperationStatus.ItemSkipped) == 0)
						retVal.OpStatus |= OperationStatus.ItemNotChanged;
				}
				else
				{
					if (cntx.IgnoreInvalideItems)
						retVal.OpStatus |= OperationStatus.ItemNoOp;
					else
						throw new Exception("Overwriting existing entity is not allowed");
				}
			}

			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			entity.IsDescriptionModified = false;
			entity.IsDisplayNameModified = false;

			// Children are saved with their ParentID set to this role's final ID. ChangedRoles
			// keeps only the children that came back with a conflict or no item, so three children
			// with one conflict leave one. It becomes null when all succeed. Exceptions from a
			// child save are not caught here.
			if (entity.ChangedRoles != null)
			{
				var roleRepo = RDBContext.CreateRoleRepo();
				var failedRoles = new List<Role>();
				foreach (var c in entity.ChangedRoles)
				{
					c.ParentID = entity.ID;
					var upd = roleRepo.RepoAddOrUpdate(cntx, c);
					if (upd.ConflictItem != null || upd.UpdatedItem == null) failedRoles.Add(c);
				}
				entity.ChangedRoles = failedRoles.ToArray();
				if (failedRoles.Count == 0) entity.ChangedRoles = null;
			}
			// User-role links follow the same rule, with RoleID set to this role's ID.
			if (entity.ChangedUsersInRoles != null)
			{
				var usersInRoleRepo = RDBContext.CreateUsersInRoleRepo();
				var failedUsersInRoles = new List<UsersInRole>();
				foreach (var c in entity.ChangedUsersInRoles)
				{
					c.RoleID = entity.ID;
					var upd = usersInRoleRepo.RepoAddOrUpdate(cntx, c);
					if (upd.ConflictItem != null || upd.UpdatedItem == null) failedUsersInRoles.Add(c);
				}
				entity.ChangedUsersInRoles = failedUsersInRoles.ToArray();
				if (failedUsersInRoles.Count == 0) entity.ChangedUsersInRoles = null;
			}
			return retVal;
		}

		/// <summary>
		/// Child roles are removed recursively, each taking its own descendants and links along,
		/// and then this role's user-role links go. ToArray takes a snapshot because the removals
		/// change the lists being enumerated. The cascade runs even when no stored role has the
		/// given ID.
		/// </summary>
		public override void RepoRemove(CallContext cntx, Role entity)
		{
			lock (SyncRoot)
			{
				var roleRepo = RDBContext.CreateRoleRepo();
				foreach (var c in DataList.Where(d => d.ParentID == entity.ID).ToArray())
					roleRepo.RepoRemove(cntx, c);
				var usersInRoleRepo = RDBContext.CreateUsersInRoleRepo();
				foreach (var c in UsersInRoleRepo.DataList.Where(d => d.RoleID == entity.ID).ToArray())
					usersInRoleRepo.RepoRemove(cntx, c);

				// The stored role's delegates and queries are detached before it leaves the list.
				// No event is raised when the ID is not found.
				int foundIndex = DataList.FindIndex(d => d.ID == entity.ID);
				if (foundIndex != -1)
				{
					DataList[foundIndex].AutoLoadApplication_Ref = null;
					DataList[foundIndex].AutoLoadUpperRef = null;
					DataList[foundIndex].RoleEnum = null;
					DataList[foundIndex].UsersInRoleEnum = null;
					DataList.RemoveAt(foundIndex);
					RDBContext.OnEntityUpdated(EntitySetType.Role, OperationStatus.ItemRemoved, entity);
				}
			}
		}

		/// <summary>
		/// Returns null when no stored role has the ID; SingleOrDefault throws if more than one
		/// does.
		/// </summary>
		public override Role RepoLookupByKey(CallContext cntx, int _ID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ID == _ID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}
		/// <summary>
		/// Loads the role with its description, then its application and ancestors, then its
		/// descendants. It takes no lock itself; each lookup inside it locks on its own.
		/// </summary>
		public override Role RepoLoadEntityGraphRecurs(CallContext cntx, int _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			var e = RepoLookupByKey(cntx, _ID);
			if (e == null) return null;
			e.Description = RepoLoadEntityDescription(cntx, _ID).Item1;
			e.IsDescriptionLoaded = true;
			RepoLoadDependOnsRecurs(cntx, e, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, e, excludedSets, futherDrillSets);

			return e;
		}

		public override List<Role> RepoLookupByNature(CallContext cntx, string _RoleName, string _ApplicationID, int? _ParentID)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.RoleName == _RoleName && d.ApplicationID == _ApplicationID && d.ParentID == _ParentID).Select(d => d.ShallowCopy()).ToList();
			}
		}

		/// <summary>
		/// The flag tells a missing role apart from a role whose description is null.
		/// </summary>
		public override Tuple<string, bool> RepoLoadEntityDescription(CallContext cntx, int _ID)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				return e == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(e.Description, true);
			}
		}

		/// <summary>
		/// Writes straight into the stored role; an unknown ID is ignored.
		/// </summary>
		public override void RepoUpdateEntityDescription(CallContext cntx, int _ID, string data)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == _ID).SingleOrDefault();
				if (e != null)
				{
					e.Description = data;
					e.IsDescriptionModified = false;
					e.IsDescriptionLoaded = true;
				}
			}
		}

		public override Application_ LoadUpperApplication_Ref(CallContext cntx, Role entity)
		{
			lock (SyncRoot)
			{
				return Application_Repo.DataList.Where(d => d.ID == entity.ApplicationID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		public override Role LoadUpperUpperRef(CallContext cntx, Role entity)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ID == entity.ParentID).Select(d => d.ShallowCopy()).SingleOrDefault();
			}
		}

		/// <summary>
		/// Walks upward from the role. It loads the application unless Application_ is excluded.
		/// When futherDrillSets has an Application_ entry, it also loads the application's
		/// dependents, with Role and that entry's RelatedSets added to the exclusions so the walk
		/// does not come back down into roles. It then follows the parent chain to the root,
		/// loading each parent's description once and reusing references already set.
		/// </summary>
		public void RepoLoadDependOnsRecurs(CallContext cntx, Role entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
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
							List<EntitySetType> sets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
							sets.Add(EntitySetType.Role);
							if (relatedSets.RelatedSets != null && relatedSets.RelatedSets.Length > 0) sets.AddRange(relatedSets.RelatedSets);

							repo.RepoLoadDependentsRecurs(cntx, entity.Application_Ref, sets.ToArray(), futherDrillSets);
						}
					}
				}
			}
			// the parent role is walked up only; a drill into its dependents would come back to this set
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.Role))
			{
				if (entity.UpperRef == null) entity.UpperRef = LoadUpperUpperRef(cntx, entity);
				if (entity.UpperRef != null)
				{
					if (!entity.UpperRef.IsDescriptionLoaded)
					{
						entity.UpperRef.Description = RepoLoadEntityDescription(cntx, entity.UpperRef.ID).Item1;
						entity.UpperRef.IsDescriptionLoaded = true;
					}
					RepoLoadDependOnsRecurs(cntx, entity.UpperRef, excludedSets, futherDrillSets);
				}
			}
		}

		/// <summary>
		/// Direct children, optionally narrowed by the query provider, which gets these children as
		/// its source. A query the provider cannot build throws.
		/// </summary>
		private IEnumerable<Role> _QueryLowerRoles(CallContext cntx, Role entity, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var items = DataList.Where(d => d.ParentID == entity.ID);
				if (queryptr != null)
				{
					var provider = queryptr.Provider as RoleRepoBase.QueryProvider;
					provider.Source = items;
					items = provider.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				return items.Select(d => d.ShallowCopy()).ToList();
			}
		}
		public override IEnumerable<Role> RepoQueryAllLowerRoles(CallContext cntx, Role entity, SortToken queryptr)
		{
			return _QueryLowerRoles(cntx, entity, queryptr);
		}

		private IEnumerable<UsersInRole> _QueryLowerUsersInRoles(CallContext cntx, Role entity, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var items = UsersInRoleRepo.DataList.Where(d => d.RoleID == entity.ID);
				if (queryptr != null)
				{
					var provider = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
					provider.Source = items;
					items = provider.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				return items.Select(d => d.ShallowCopy()).ToList();
			}
		}
		public override IEnumerable<UsersInRole> RepoQueryAllLowerUsersInRoles(CallContext cntx, Role entity, SortToken queryptr)
		{
			return _QueryLowerUsersInRoles(cntx, entity, queryptr);
		}

		/// <summary>
		/// Stores the loaded children in ChangedRoles and ChangedUsersInRoles, the same properties
		/// _repoAddOrUpdate saves from, so a loaded graph can be sent back. No children leave an
		/// empty array, not null. Each child loads its references with Role excluded, which stops
		/// it from walking back up to this role.
		/// </summary>
		public void RepoLoadDependentsRecurs(CallContext cntx, Role entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if (entity == null) return;

			if (excludedSets == null || !excludedSets.Contains(EntitySetType.Role))
			{
				var items = _QueryLowerRoles(cntx, entity, null).ToArray();
				foreach (var item in items)
				{
					item.Description = RepoLoadEntityDescription(cntx, item.ID).Item1;
					item.IsDescriptionLoaded = true;
					var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
					exclsets.Add(EntitySetType.Role);
					RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
					RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
				}
				entity.ChangedRoles = items;
			}
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.UsersInRole))
			{
				var items = _QueryLowerUsersInRoles(cntx, entity, null).ToArray();
				var repo = new UsersInRoleRepo();
				foreach (var item in items)
				{
					var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
					exclsets.Add(EntitySetType.Role);
					repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
					repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
				}
				entity.ChangedUsersInRoles = items;
			}
		}

		private static EntityAbs<Role> _node(Role e)
		{
			return new EntityAbs<Role>() { DataBehind = e.ShallowCopy() };
		}

		public override IEnumerable<EntityAbs<Role>> RepoLoadRoots(CallContext cntx)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ParentID == null).Select(d => _node(d)).ToList();
			}
		}

		/// <summary>
		/// Returns null for a root node or for a parent missing from the list.
		/// </summary>
		public override EntityAbs<Role> RepoLoadParent(CallContext cntx, EntityAbs<Role> node)
		{
			lock (SyncRoot)
			{
				var p = DataList.Where(d => d.ID == node.DataBehind.ParentID).SingleOrDefault();
				return p == null ? null : _node(p);
			}
		}

		public override IEnumerable<EntityAbs<Role>> RepoLoadChildren(CallContext cntx, EntityAbs<Role> node)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.ParentID == node.DataBehind.ID).Select(d => _node(d)).ToList();
			}
		}

		/// <summary>
		/// uplev ancestors are chained through UpperNode and lowlev levels of descendants through
		/// ChildNodes; a negative level means all of them.
		/// </summary>
		public override EntityAbs<Role> RepoLoadHierarchyRecurs(CallContext cntx, Role entity, int uplev, int lowlev)
		{
			lock (SyncRoot)
			{
				var e = DataList.Where(d => d.ID == entity.ID).SingleOrDefault();
				if (e == null) return null;
				var node = _node(e);
				var curr = node;
				// Climbs at most uplev parents, or up to the root when uplev is negative. With
				// uplev 2, the node gets its parent as UpperNode, and that parent gets its own
				// parent. The loop stops early at a root.
				for (int lev = 0; uplev < 0 || lev < uplev; lev++)
				{
					var p = DataList.Where(d => d.ID == curr.DataBehind.ParentID).SingleOrDefault();
					if (p == null) break;
					curr.UpperNode = _node(p);
					curr = curr.UpperNode;
				}
				_loadChildNodes(node, lowlev);
				return node;
			}
		}
		/// <summary>
		/// With lowlev 1 only direct children are loaded, and with 0 none. A negative value never
		/// reaches 0 as it is decremented, so the whole subtree is loaded. Nodes at the depth limit
		/// keep ChildNodes unset, while leaves inside it get an empty list.
		/// </summary>
		private void _loadChildNodes(EntityAbs<Role> node, int lowlev)
		{
			if (lowlev == 0) return;
			node.ChildNodes = DataList.Where(d => d.ParentID == node.DataBehind.ID).Select(d => _node(d)).ToList();
			foreach (var c in node.ChildNodes)
				_loadChildNodes(c, lowlev - 1);
		}

		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = DataList.Select(d => d);
				if (queryptr == null)
				{
					return dataSet1.Count();
				}

				var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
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
		/// The maxcount cap is applied after the query. ToList runs inside the lock, so results are
		/// never read from the live list after the lock is released.
		/// </summary>
		public override IEnumerable<Role> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				IEnumerable<Role> repoResult1 = DataList.Select(d => d);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		/// <summary>
		/// A null wrapper leaves that key unconstrained, so two null wrappers match every role. The
		/// query is deferred, and its callers count or materialize it inside the lock.
		/// </summary>
		private IEnumerable<Role> _constrained(RoleSetConstraints constraints)
		{
			return DataList.Where(d => (constraints.ApplicationIDWrap != null ? d.ApplicationID == constraints.ApplicationIDWrap.KeyValue : true) &&
				(constraints.ParentIDWrap != null ? d.ParentID == constraints.ParentIDWrap.KeyValue : true));
		}

		public override long RepoConstraintQueryCount(CallContext cntx, RoleSetConstraints constraints, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var dataSet1 = _constrained(constraints);
				if (queryptr == null)
				{
					return dataSet1.Count();
				}
				var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
				qp1.Source = dataSet1;
				dataSet1 = qp1.GenQuery(cntx, null, out bool synSucc);
				if (synSucc) return dataSet1.Count();
				else throw new Exception("syntax error");
			}
		}

		/// <summary>
		/// Counts matches for each constraint set and reports only the non-empty ones by index:
		/// counts 0, 4 and 2 give entries for indexes 1 and 2.
		/// </summary>
		public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, RoleSetConstraints[] cnstSets, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				var counts = new List<ConstraintsPtr>();
				for (int i = 0; i < cnstSets.Length; i++)
				{
					var dataSet1 = _constrained(cnstSets[i]);
					if (queryptr != null)
					{
						var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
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

		public override IEnumerable<Role> RepoConstraintQueryAll(CallContext cntx, RoleSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			lock (SyncRoot)
			{
				var repoResult1 = _constrained(constraints);
				if (queryptr != null)
				{
					var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
					qp1.Source = repoResult1;
					repoResult1 = qp1.GenQuery(cntx, null, out bool synSucc);
					if (!synSucc) throw new Exception("syntax error");
				}
				if (maxcount != null) repoResult1 = repoResult1.Take(maxcount.Value);
				return repoResult1.Select(d => d.ShallowCopy(false)).ToList();
			}
		}

		public override RolePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Role prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");

				// pagesize is a divisor, so it must be above zero. With 23 matches, pagesize 10
				// and no maxblocks, there are three pages spanning items 0–9, 10–19 and 20–22,
				// IsLastBlock is true and the last page is flagged. With maxblocks 2, 23 exceeds
				// 20, so only two full pages are returned, IsLastBlock is false and TotalPages
				// stays 3.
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

				var blocks = new RolePageBlock();
				blocks.TotalEntities = totalItems;
				blocks.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if (blockCount > 0)
				{
					var termids = new List<Role>();
					for (int i = 0; i < blockCount; i++)
					{
						var itemsOnPage = i < blockCount - 1 ? pagesize : oddItems == 0 ? pagesize : oddItems;
						// Each page records only its first and last item, found by position, and
						// the query is re-enumerated for each Skip.
						var frId = i == 0 ? dataset.Take(1).Single() : dataset.Skip(i * pagesize).Take(1).Single();
						termids.Add(frId.ShallowCopy(false));
						var toId = dataset.Skip(i * pagesize + itemsOnPage - 1).Take(1).Single();
						termids.Add(toId.ShallowCopy(false));
					}

					var blist = new List<RolePage>();
					for (int i = 0; i < termids.Count; i += 2)
					{
						var pblock = new RolePage(0);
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
					// With no matches, the block holds one empty page and counts as the last
					// block.
					blocks.BlockCount = 0;
					blocks.IsLastBlock = true;
					blocks.Pages = new RolePage[] { new RolePage(0) };
				}
				return blocks;
			}
		}

		/// <summary>
		/// The provider receives prevlast, and the first pagesize items are taken under the lock.
		/// The ShallowCopy step runs later, when the caller enumerates, over that already taken
		/// list.
		/// </summary>
		public override IEnumerable<Role> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Role prevlast)
		{
			lock (SyncRoot)
			{
				var dataset = DataList.Select(d => d);
				var qp1 = queryptr.Provider as RoleRepoBase.QueryProvider;
				qp1.Source = dataset;
				dataset = qp1.GenQuery(cntx, prevlast, out bool synSucc);
				if (!synSucc) throw new Exception("syntax error");
				var toReturn = dataset.Take(pagesize).ToList();
				return toReturn.Select(d => d.ShallowCopy(false));
			}
		}

	}
}
