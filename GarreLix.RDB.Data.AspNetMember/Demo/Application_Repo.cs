/*
 * Keeps Application_ entities in a static in-memory list and serves add, update, remove, lookup,
 * query and paging over it, with most operations holding one static lock. Adds and updates match
 * stored rows by Name, while lookups and removals match by ID. Each stored application gets
 * deferred Where filters over the EventLog, Role, UserAppMember and UserProfile repositories'
 * static lists, keyed on its ID. After an application is saved, its pending child arrays are
 * passed to those repositories with the parent ID written in. Removal deletes the children first
 * and then the row. Query and paging methods hand the list to the caller's SortToken provider and
 * throw when it reports no skip-token support.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.ComponentModel;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
    public class Application_Repo : Application_RepoBase
    {
        /// <summary>
        /// SyncRoot is static, so every instance and every locked method here share one monitor. A
        /// save, a removal or a query on one instance waits for work on any other instance to
        /// finish.
        /// </summary>
        private static object SyncRoot = new Object();

        /// <summary>
        /// Backing store shared by all instances. It stays null until DataList is first read, and
        /// InitRelationship and ResetRelationship return early while it is null.
        /// </summary>
        internal static List<Application_> _dataList = null;
        internal static List<Application_> DataList
        {
            get
            {
                // Creates the list on first read, so callers of DataList never see null.
                return _dataList ?? (_dataList = new List<Application_>());
            }
        }

        /// <summary>
        /// Rewires the four child sequences of every loaded application. Each Where is deferred: it
        /// holds the child list object as it is at this call and filters that list's current
        /// contents each time the sequence is enumerated. The results are not snapshots.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList == null) return;
            foreach (var app in _dataList.Select(d => d))
            {
                // The ID is copied to a local so that each lambda filters on the value read here.
                // A later change to app.ID does not alter which children the sequence returns.
                var e_ID = app.ID ;
                app.EventLogEnum = EventLogRepo.DataList.Where(d => d.AppID == e_ID);
                app.RoleEnum = RoleRepo.DataList.Where(d => d.ApplicationID == e_ID);
                app.UserAppMemberEnum = UserAppMemberRepo.DataList.Where(d => d.ApplicationID == e_ID);
                app.UserProfileEnum = UserProfileRepo.DataList.Where(d => d.ApplicationID == e_ID);
                // Cleared so that the value is produced again after the relationships change.
                app.DistinctString = null;
            }
        }
        internal static void ResetRelationship()
        {
            if (_dataList == null) return;
            foreach (var d in _dataList.Select(d => d))
            {
            }
        }

        public override string NextJoin(string membname, string psetid)
        {
            // Returns null for any member name and property-set id.
            return null;
        }

        public override bool RepoDoesExist(CallContext cntx)
        {
            // Reports the repository as present without checking anything.
            return true;
        }





        public override Application_UpdateResult RepoAddOrUpdate(CallContext cntx, Application_ entity)
        {
            // The whole save runs under SyncRoot, including the child saves made by
            // _repoAddOrUpdate.
            lock (SyncRoot)
            {
                return _repoAddOrUpdate(cntx, entity);
            }
        }
        /// <summary>
        /// Upserts by Name. With no match, the entity is inserted. With a match, it may be merged,
        /// rekeyed, ignored or rejected. On every path that does not throw, the caller's entity is
        /// then marked persisted and its pending child arrays are saved through their own
        /// repositories. Those arrays are left holding only the children that failed.
        /// </summary>
        private Application_UpdateResult _repoAddOrUpdate(CallContext cntx, Application_ entity)
        {
            var res = new Application_UpdateResult() { UpdatedItem = entity };
            entity.NormalizeValues();
            // Name acts as the natural key. SingleOrDefault throws InvalidOperationException if
            // two stored rows share a Name.
            var orgentity = DataList.Where(d => d.Name == entity .Name).SingleOrDefault();
            if (orgentity == null)
            {
                // An ID supplied by the caller is kept. A new Guid string is created only when the
                // ID is null or empty.
                if(string.IsNullOrEmpty(entity.ID)) entity.ID  = Guid.NewGuid().ToString();
                // The list receives the result of ShallowCopy, not the caller's entity itself.
                orgentity = entity.ShallowCopy(true, false, true);
                DataList.Add(orgentity);
                // The lambdas capture this local ID, so the child filters stay tied to the key
                // assigned at insert time.
                var e_ID = orgentity.ID ;
                orgentity.EventLogEnum = EventLogRepo.DataList.Where(d => d.AppID == e_ID);
                orgentity.RoleEnum = RoleRepo.DataList.Where(d => d.ApplicationID == e_ID);
                orgentity.UserAppMemberEnum = UserAppMemberRepo.DataList.Where(d => d.ApplicationID == e_ID);
                orgentity.UserProfileEnum = UserProfileRepo.DataList.Where(d => d.ApplicationID == e_ID);
                orgentity.IsPersisted = true; orgentity.IsEntityChanged = false;
                orgentity.DistinctString = null;
                res.OpStatus |= OpStatus.Inserted;
                // The notification carries the caller's entity, not the instance placed in the
                // list.
                this.RDBContext.OnEntityUpdated(EntitySetType.Application_, res.OpStatus, entity);
            }
            else
            {
                // Overwriting an existing row is allowed when the entity is already persisted,
                // when the context overrides, or when its display-name flag is not set. For
                // example, an unsaved entity with a modified display name and a Name already in
                // use falls to the else branch unless OverrideExisting is set.
                var nameModified = entity.IsDisplayNameModified;
                if (entity.IsPersisted || cntx.OverrideExisting || !nameModified)
                {
                    // Finds the same stored row again by Name and stops at the first match.
                    for (int i = 0; i < DataList.Count; i++)
                    {
                        if (DataList[i].Name == entity.Name)
                        {
                            // The stored key wins. The caller's ID is replaced, and the
                            // PrimaryKeyUpdated flag tells the caller that its key changed. The
                            // child saves below then use the stored ID.
                            if (entity.ID != orgentity.ID)
                            {
                                entity.ID = orgentity.ID;
                                res.OpStatus |= OpStatus.PrimaryKeyUpdated;
                            }
                            // Changes are merged only when the display-name flag is set. Otherwise
                            // the status is UnChanged, or only PrimaryKeyUpdated if the ID was
                            // rewritten. For example, an unmodified entity carrying a different ID
                            // returns PrimaryKeyUpdated without Updated.
                            if (nameModified)
                            {
                                Application_.MergeChanges(entity, orgentity);
                                orgentity.IsDisplayNameModified = false;
                                res.OpStatus |= OpStatus.Updated;
                                this.RDBContext.OnEntityUpdated(EntitySetType.Application_, res.OpStatus, entity);
                            }
                            else if((res.OpStatus & OpStatus.PrimaryKeyUpdated) == 0)
                                res.OpStatus |= OpStatus.UnChanged;
                            break;
                        }
                    }
                }
                else
                {
                    // With IgnoreInvalideItems set, the status is Ignored and execution continues.
                    // The entity is still flagged persisted below, and its children are still
                    // saved.
                    if (cntx.IgnoreInvalideItems)
                        res.OpStatus |= OpStatus.Ignored;
                    else
                        throw new Exception("Overwriting existing entity is not allowed");
                }
            }
            // Runs after every non-throwing path, so the caller's instance always leaves this
            // method marked persisted and unchanged.
            entity.IsPersisted = true;entity.IsEntityChanged = false;
            entity.DistinctString = null;
            entity.IsDisplayNameModified = false;

            // Each child block walks a list copy of its array with cursor j, while i only counts
            // iterations. An item saved with no conflict and a non-null UpdatedItem is removed at
            // j, so the next item slides into j. A failed item stays, and j advances. For example,
            // with [a, b, c] where b conflicts: a is removed, b is kept (j becomes 1), and c is
            // removed, leaving [b].
            var j = 0;
            if (entity.ChangedEventLogs != null)
            {
                j = 0;
                var changedEventLogs = new List<EventLog>(entity.ChangedEventLogs);
                var eventLogRepo = RDBContext.CreateEventLogRepo();
                for (int i = 0; i < entity.ChangedEventLogs.Length; i++)
                {
                    var eptr = changedEventLogs[j];
                                    // The parent key, possibly just adopted from the stored row,
                                    // is written into the child before it is saved.
                                    eptr.AppID = entity.ID ;
                var newres = eventLogRepo.RepoAddOrUpdate(cntx, eptr);
                    if (newres.ConflictItem == null && newres.UpdatedItem != null) changedEventLogs.RemoveAt(j);
                    else j++;
                }
                entity.ChangedEventLogs = changedEventLogs.ToArray();
                // Null rather than an empty array when every child was saved, so a later save
                // skips this block.
                if (changedEventLogs.Count == 0) entity.ChangedEventLogs = null;
            }

            if (entity.ChangedRoles != null)
            {
                j = 0;
                // Same pattern as the event logs, with each role's ApplicationID set from the
                // entity.
                var changedRoles = new List<Role>(entity.ChangedRoles);
                var roleRepo = RDBContext.CreateRoleRepo();
                for (int i = 0; i < entity.ChangedRoles.Length; i++)
                {
                    var sptr = changedRoles[j];
                                    sptr.ApplicationID = entity.ID ;
                var newres = roleRepo.RepoAddOrUpdate(cntx, sptr);
                    if (newres.ConflictItem == null && newres.UpdatedItem != null) changedRoles.RemoveAt(j);
                    else j++;
                }
                entity.ChangedRoles = changedRoles.ToArray();
                if (changedRoles.Count == 0) entity.ChangedRoles = null;
            }

            if (entity.ChangedUserAppMembers != null)
            {
                j = 0;
                // Same pattern for user-app members, linked by ApplicationID.
                var changedUserAppMembers = new List<UserAppMember>(entity.ChangedUserAppMembers);
                var userAppMemberRepo = RDBContext.CreateUserAppMemberRepo();
                for (int i = 0; i < entity.ChangedUserAppMembers.Length; i++)
                {
                    var eptr = changedUserAppMembers[j];
                                    eptr.ApplicationID = entity.ID ;
                var newres = userAppMemberRepo.RepoAddOrUpdate(cntx, eptr);
                    if (newres.ConflictItem == null && newres.UpdatedItem != null) changedUserAppMembers.RemoveAt(j);
                    else j++;
                }
                entity.ChangedUserAppMembers = changedUserAppMembers.ToArray();
                if (changedUserAppMembers.Count == 0) entity.ChangedUserAppMembers = null;
            }

            if (entity.ChangedUserProfiles != null)
            {
                j = 0;
                // Same pattern for user profiles, linked by ApplicationID.
                var changedUserProfiles = new List<UserProfile>(entity.ChangedUserProfiles);
                var userProfileRepo = RDBContext.CreateUserProfileRepo();
                for (int i = 0; i < entity.ChangedUserProfiles.Length; i++)
                {
                    var eptr = changedUserProfiles[j];
                                    eptr.ApplicationID = entity.ID ;
                var newres = userProfileRepo.RepoAddOrUpdate(cntx, eptr);
                    if (newres.ConflictItem == null && newres.UpdatedItem != null) changedUserProfiles.RemoveAt(j);
                    else j++;
                }
                entity.ChangedUserProfiles = changedUserProfiles.ToArray();
                if (changedUserProfiles.Count == 0) entity.ChangedUserProfiles = null;
            }
            return res;
        }

        public override void RepoRemove(CallContext cntx, Application_ entity)
        {
            // Removal, including the cascade to children, runs under SyncRoot.
            lock (SyncRoot)
            {
                _repoRemove(cntx, entity);
            }
        }
        /// <summary>
        /// Cascades by ID. Event logs, roles, user-app members and user profiles are removed
        /// through their own repositories before the application row. If no stored row has the ID,
        /// the children are still removed, but no row is dropped and no event is raised.
        /// </summary>
        private void _repoRemove(CallContext cntx, Application_ entity)
        {
            {
                var eventLogRepo = this.RDBContext.CreateEventLogRepo();
                // ToArray captures the matches before any removal runs, so the loop enumerates a
                // fixed array rather than the child list that the removals act on.
                var dependents = EventLogRepo.DataList.Where(d => d.AppID == entity.ID).ToArray();
                foreach (var d in dependents)
                    eventLogRepo.RepoRemove(cntx, d);
            }
            {
                var roleRepo = this.RDBContext.CreateRoleRepo();
                var dependents = RoleRepo.DataList.Where(d => d.ApplicationID == entity.ID).ToArray();
                foreach (var d in dependents)
                    roleRepo.RepoRemove(cntx, d);
            }
            {
                var userAppMemberRepo = this.RDBContext.CreateUserAppMemberRepo();
                var dependents = UserAppMemberRepo.DataList.Where(d => d.ApplicationID == entity.ID).ToArray();
                foreach (var d in dependents)
                    userAppMemberRepo.RepoRemove(cntx, d);
            }
            {
                var userProfileRepo = this.RDBContext.CreateUserProfileRepo();
                var dependents = UserProfileRepo.DataList.Where(d => d.ApplicationID == entity.ID).ToArray();
                foreach (var d in dependents)
                    userProfileRepo.RepoRemove(cntx, d);
            }
            {
                // Unlike the upsert, which matches by Name, the row to drop is matched by ID.
                var idx = -1;
                for (int i = 0; i < DataList.Count; i++)
                {
                    if (DataList[i].ID == entity.ID)
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx != -1)
                {
                    // The stored row's child sequences are cleared before it leaves the list.
                    DataList[idx].EventLogEnum = null;
                    DataList[idx].RoleEnum = null;
                    DataList[idx].UserAppMemberEnum = null;
                    DataList[idx].UserProfileEnum = null;
                    DataList.RemoveAt(idx);
                    // The Deleted notification carries the caller's entity, not the removed stored
                    // instance.
                    this.RDBContext.OnEntityUpdated(EntitySetType.Application_, OpStatus.Deleted, entity);
                }
            }
        }
        
        public override Application_ RepoLookupByKey(CallContext cntx, string _ID)
        {
            Application_ res;
            lock (SyncRoot)
            {
                // Returns a ShallowCopy of the stored row. Returns null when no row has the ID,
                // and throws if several do.
                res = DataList.Where(d => d.ID == _ID).Select(d => d.ShallowCopy()).SingleOrDefault();
            }
            return res;
        }

        /// <summary>
        /// Looks the entity up by key, then loads related sets into it. If the key is not found,
        /// entity is null: RepoLoadDependOnsRecurs does nothing and RepoLoadDependentsRecurs
        /// returns at once, so the result is null.
        /// </summary>
        public override Application_ RepoLoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            var entity = this.RepoLookupByKey(cntx, _ID);
            RepoLoadDependOnsRecurs(cntx, entity, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, entity, excludedSets, futherDrillSets);
            return entity;
        }

        public override List<Application_> RepoLookupByNature(CallContext cntx, string _Name)
        {
            List<Application_> res;
            lock (SyncRoot)
            {
                // Matches by Name and returns shallow copies. The list is empty, not null, when
                // nothing matches.
                res = DataList.Where(d => d.Name == _Name).Select(d => d.ShallowCopy()).ToList();
            }
            return res;
        }







        /// <summary>
        /// Empty body: does nothing for any arguments, including a null entity.
        /// </summary>
        public void RepoLoadDependOnsRecurs(CallContext cntx, Application_ entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) { }



        /// <summary>
        /// Returns the stored child instances. RepoQueryAllLowerEventLogs returns shallow copies
        /// instead.
        /// </summary>
        public override IEnumerable<EventLog> RepoQueryLowerEventLogs(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerEventLogs(cntx, entity, queryptr, false);
        }
        /// <summary>
        /// Without a token, returns every event log whose AppID matches. With a token, the filtered
        /// sequence becomes the provider's Source, and GenQuery runs with no previous-last item.
        /// The result is built with ToList while the lock is held, so the caller never enumerates
        /// the shared list afterwards.
        /// </summary>
        private IEnumerable<EventLog> _QueryLowerEventLogs(CallContext cntx, Application_ entity, SortToken queryptr, bool shallowCopy)
        {
            IEnumerable<EventLog> items;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return EventLogRepo.DataList.Where(d => d.AppID == entity.ID)
                        .Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                }
                items = EventLogRepo.DataList.Where(d => d.AppID == entity.ID);
                // The provider object belongs to the token. Source must be set before GenQuery,
                // because the query is built over whatever Source holds.
                var provider = queryptr.Provider as EventLogRepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                    return items.Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                else
                    throw new Exception("syntax error");
            }
        }
        public override IEnumerable<EventLog> RepoQueryAllLowerEventLogs(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerEventLogs(cntx, entity, queryptr, true);
        }

        public override IEnumerable<Role> RepoQueryLowerRoles(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerRoles(cntx, entity, queryptr, false);
        }
        /// <summary>
        /// Same flow as _QueryLowerEventLogs, filtering roles on ApplicationID.
        /// </summary>
        private IEnumerable<Role> _QueryLowerRoles(CallContext cntx, Application_ entity, SortToken queryptr, bool shallowCopy)
        {
            IEnumerable<Role> items;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return RoleRepo.DataList.Where(d => d.ApplicationID == entity.ID)
                        .Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                }
                items = RoleRepo.DataList.Where(d => d.ApplicationID == entity.ID);
                var provider = queryptr.Provider as RoleRepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                    return items.Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                else
                    throw new Exception("syntax error");
            }
        }
        public override IEnumerable<Role> RepoQueryAllLowerRoles(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerRoles(cntx, entity, queryptr, true);
        }

        public override IEnumerable<UserAppMember> RepoQueryLowerUserAppMembers(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerUserAppMembers(cntx, entity, queryptr, false);
        }
        /// <summary>
        /// Same flow, filtering user-app members on ApplicationID.
        /// </summary>
        private IEnumerable<UserAppMember> _QueryLowerUserAppMembers(CallContext cntx, Application_ entity, SortToken queryptr, bool shallowCopy)
        {
            IEnumerable<UserAppMember> items;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return UserAppMemberRepo.DataList.Where(d => d.ApplicationID == entity.ID)
                        .Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                }
                items = UserAppMemberRepo.DataList.Where(d => d.ApplicationID == entity.ID);
                var provider = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                    return items.Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                else
                    throw new Exception("syntax error");
            }
        }
        public override IEnumerable<UserAppMember> RepoQueryAllLowerUserAppMembers(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerUserAppMembers(cntx, entity, queryptr, true);
        }

        public override IEnumerable<UserProfile> RepoQueryLowerUserProfiles(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerUserProfiles(cntx, entity, queryptr, false);
        }
        /// <summary>
        /// Same flow, filtering user profiles on ApplicationID.
        /// </summary>
        private IEnumerable<UserProfile> _QueryLowerUserProfiles(CallContext cntx, Application_ entity, SortToken queryptr, bool shallowCopy)
        {
            IEnumerable<UserProfile> items;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return UserProfileRepo.DataList.Where(d => d.ApplicationID == entity.ID)
                        .Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                }
                items = UserProfileRepo.DataList.Where(d => d.ApplicationID == entity.ID);
                var provider = queryptr.Provider as UserProfileRepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                    return items.Select(d => shallowCopy ? d.ShallowCopy() : d).ToList();
                else
                    throw new Exception("syntax error");
            }
        }
        public override IEnumerable<UserProfile> RepoQueryAllLowerUserProfiles(CallContext cntx, Application_ entity, SortToken queryptr)
        {
            return _QueryLowerUserProfiles(cntx, entity, queryptr, true);
        }

        /// <summary>
        /// For each child set not named in excludedSets, takes shallow copies of the children and
        /// fills their separately loaded fields through the child repository. It then recurses into
        /// each child's own relations and stores the array in the entity's Changed* property. A
        /// later RepoAddOrUpdate of this entity would therefore send these children back as pending
        /// saves.
        /// </summary>
        public void RepoLoadDependentsRecurs(CallContext cntx, Application_ entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (entity == null) return;
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.EventLog_))
            {
                var items = _QueryLowerEventLogs(cntx, entity, null, true).ToArray();
                var repo = new EventLogRepo();
                foreach (var item in items)
                {
                    // Item1 of each returned tuple holds the field value, and the matching
                    // Is...Loaded flag records that it was fetched.
                    item.ExceptionInfo = repo.RepoLoadEntityExceptionInfo(cntx, item.ID).Item1;
                    item.IsExceptionInfoLoaded = true;
                    item.MessageLong = repo.RepoLoadEntityMessageLong(cntx, item.ID).Item1;
                    item.IsMessageLongLoaded = true;
                    // A new list is built for each item, so adding Application_ never changes the
                    // caller's array. For example, [Role_] becomes [Role_, Application_] for the
                    // parent walk, which keeps the recursion from climbing back to this
                    // application. The dependents walk keeps the original exclusions.
                    var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                    exclsets.Add(EntitySetType.Application_);
                    repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
                    repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
                }
                entity.ChangedEventLogs = items;
            }
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Role_))
            {
                var items = _QueryLowerRoles(cntx, entity, null, true).ToArray();
                var repo = new RoleRepo();
                foreach (var item in items)
                {
                    item.Description = repo.RepoLoadEntityDescription(cntx, item.ID).Item1;
                    item.IsDescriptionLoaded = true;
                    var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                    exclsets.Add(EntitySetType.Application_);
                    repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
                    repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
                }
                entity.ChangedRoles = items;
            }
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.UserAppMember_))
            {
                var items = _QueryLowerUserAppMembers(cntx, entity, null, true).ToArray();
                var repo = new UserAppMemberRepo();
                foreach (var item in items)
                {
                    // User-app members are keyed by ApplicationID together with UserID, so the
                    // comment is loaded with both.
                    item.Comment = repo.RepoLoadEntityComment(cntx, item.ApplicationID, item.UserID).Item1;
                    item.IsCommentLoaded = true;
                    var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                    exclsets.Add(EntitySetType.Application_);
                    repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
                    repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
                }
                entity.ChangedUserAppMembers = items;
            }
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.UserProfile_))
            {
                var items = _QueryLowerUserProfiles(cntx, entity, null, true).ToArray();
                var repo = new UserProfileRepo();
                foreach (var item in items)
                {
                    // Both value fields are loaded for each profile before its relations are
                    // walked.
                    item.BinaryValue = repo.RepoLoadEntityBinaryValue(cntx, item.ID).Item1;
                    item.IsBinaryValueLoaded = true;
                    item.StringValue = repo.RepoLoadEntityStringValue(cntx, item.ID).Item1;
                    item.IsStringValueLoaded = true;
                    var exclsets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                    exclsets.Add(EntitySetType.Application_);
                    repo.RepoLoadDependOnsRecurs(cntx, item, exclsets.ToArray(), futherDrillSets);
                    repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
                }
                entity.ChangedUserProfiles = items;
            }
        }





        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                // With no token, counts every stored application. Otherwise it counts what the
                // provider's query yields.
                var items = DataList.Select(d => d);
                if (queryptr == null)
                    return items.Count();
                var provider = queryptr.Provider as Application_RepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                    return items.Count();
                else
                    throw new Exception("syntax error");
            }
        }

        /// <summary>
        /// Returns stored instances (shallowCopy false). RepoQueryAll runs the same query but
        /// returns shallow copies.
        /// </summary>
        public override IEnumerable<Application_> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, false);
        }


        private IEnumerable<Application_> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                IEnumerable<Application_> items;
                if (queryptr == null)
                {
                    // Select and Take are lazy, so with maxcount only the first maxcount items are
                    // copied, and ToList runs them under the lock.
                    items = DataList.Select(d => shallowCopy ? d.ShallowCopy() : d);
                    if (maxcount != null)
                        items = items.Take(maxcount.Value);
                    return items.ToList();
                }
                items = DataList.Select(d => d);
                var provider = queryptr.Provider as Application_RepoBase.QueryProvider;
                provider.Source = items;
                // With a token, maxcount limits the sequence after the provider's query, so it
                // caps the filtered and ordered items rather than the raw list.
                items = provider.GenQuery(cntx, null, out var doesSupportSkipToken);
                if (doesSupportSkipToken)
                {
                    if (maxcount != null)
                        items = items.Take(maxcount.Value);
                    return items.Select(d => shallowCopy ?  d.ShallowCopy() : d).ToList();
                }
                else
                    throw new Exception("syntax error");
            }
        }

        public override IEnumerable<Application_> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, true);
        }

        /// <summary>
        /// Describes pages without returning their contents. queryptr is dereferenced, so it must
        /// not be null. prevlast is passed to GenQuery together with the token. Each page is given
        /// by shallow copies of its first and last items. maxblocks caps how many pages one call
        /// returns.
        /// </summary>
        public override Application_PageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Application_ prevlast, int? maxblocks = null)
        {
            lock (SyncRoot)
            {
                var items = DataList.Select(d => d);
                var provider = queryptr.Provider as Application_RepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, prevlast, out var doesSupportSkipToken);
                if (!doesSupportSkipToken)
                    throw new Exception("syntax error");
                var cnt = items.Count();
                int pagecnt;
                int lastpagecnt;
                bool islastblock;
                if (maxblocks != null)
                {
                    // For example, with pagesize 10, 23 items and maxblocks 2: 23 exceeds 20, so
                    // two full pages are described, lastpagecnt is 0 and the block is not the
                    // last.
                    if (cnt > maxblocks.Value * pagesize)
                    {
                        pagecnt = maxblocks.Value;
                        lastpagecnt = 0;
                        islastblock = false;
                    }
                    else
                    {
                        // For example, with pagesize 10 and 23 items: lastpagecnt is 3 and pagecnt
                        // rounds up to 3. With 20 items, lastpagecnt is 0 and pagecnt is 2.
                        lastpagecnt = cnt % pagesize;
                        pagecnt = lastpagecnt != 0 ? (cnt / pagesize + 1) : cnt / pagesize;
                        islastblock = true;
                    }
                }
                else
                {
                    lastpagecnt = cnt % pagesize;
                    pagecnt = lastpagecnt != 0 ? (cnt / pagesize + 1) : cnt / pagesize;
                    islastblock = true;
                }
                var retitem = new Application_PageBlock();
                retitem.TotalEntities = cnt;
                // TotalPages counts pages over every matched item, even when this block is capped
                // by maxblocks.
                retitem.TotalPages = cnt % pagesize == 0 ? cnt / pagesize : cnt / pagesize + 1;
                if(pagecnt > 0)
                {
                    var bepairs = new List<Application_>();
                    for (int i = 0; i < pagecnt; i++)
                    {
                        // Size of page i. Every page but the final one is full. The final one
                        // holds lastpagecnt items, or a full page when that is 0. With pagesize 10
                        // and 23 items, page 2 has 3 items, running from index 20 to index 22.
                        var cntx1 = (i < pagecnt - 1 ) ? pagesize : lastpagecnt == 0 ? pagesize : lastpagecnt;
                        // Single after Take(1) throws if the computed position lies past the end
                        // of the sequence.
                        var fitem = i == 0 ? items.Take(1).Single() : items.Skip(i * pagesize).Take(1).Single();
                        bepairs.Add(fitem.ShallowCopy());
                        var litem = items.Skip(i * pagesize + cntx1 - 1).Take(1).Single();
                        bepairs.Add(litem.ShallowCopy());
                    }
                    var pages = new List<Application_Page>();
                    // bepairs holds two entries per page, first item then last item, so pair i/2
                    // becomes page i/2.
                    for (int i = 0; i < bepairs.Count; i += 2)
                    {
                        var curpage = new Application_Page(0);
                        curpage.Index_ = i / 2;
                        curpage.FirstItem = bepairs[i];
                        curpage.LastItem = bepairs[i + 1];
                        pages.Add(curpage);
                    }
                    retitem.IsLastBlock = islastblock;
                    if (maxblocks != null && !retitem.IsLastBlock)
                        retitem.IsLastBlock = bepairs.Count < maxblocks.Value;
                    // Only the final page of the final block is flagged as the last page.
                    if (retitem.IsLastBlock && pages.Count > 0) pages[pages.Count - 1].IsLastPage = true;
                    retitem.Pages = pages.ToArray();
                    retitem.BlockCount = pages.Count;
                }
                else
                {
                    // With no matching items, the block reports zero pages and is last, but Pages
                    // still holds one empty Application_Page.
                    retitem.BlockCount = 0;
                    retitem.IsLastBlock = true;
                    retitem.Pages = new Application_Page[] { new Application_Page(0) };
                }                
                return retitem;
            }
        }
        /// <summary>
        /// Returns the next page. The provider's query receives prevlast, and at most pagesize
        /// items are taken from its result. The list is built under the lock, but the ShallowCopy
        /// projection is lazy and runs when the caller enumerates the result.
        /// </summary>
        public override IEnumerable<Application_> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Application_ prevlast)
        {
            lock (SyncRoot)
            {
                var items = DataList.Select(d => d);
                var provider = queryptr.Provider as Application_RepoBase.QueryProvider;
                provider.Source = items;
                items = provider.GenQuery(cntx, prevlast, out var doesSupportSkipToken);
                if (!doesSupportSkipToken)
                    throw new Exception("syntax error");
                // Taking pagesize items when there are more, or all of them otherwise, yields the
                // same items as a plain Take(pagesize).
                var items1 = items.Count() > pagesize ? items.Select(d => d).Take(pagesize).ToList() : items.ToList();
                return items1.Select(d => d.ShallowCopy());
            }
        }

    }
}
