/*
 * Holds EventLocation entities in one static in-memory list and runs the repository's insert,
 * update, remove, lookup, query, count, constraint-match and paging operations over it. Being
 * static, the list and its lock are shared by every instance of the class. A location is tied to
 * its parent EventLog by having the same key (EventID equals the log's ID), and to its
 * EventStackFrame children by their EventID. Saving cascades: a new or changed parent is saved
 * first, then the location, then its pending changed stack frames. Removing deletes the children
 * first. The non-"All" query variants return the stored objects, while lookups and the "All"
 * variants return shallow copies.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
    public class EventLocationRepo : EventLocationRepoBase
    {
        /// <summary>
        /// A static lock shared by all instances. The data methods hold it while they read or
        /// change DataList.
        /// </summary>
        private static Object SyncRoot = new Object();

        /// <summary>
        /// Stays null until DataList is first read. InitRelationship and ResetRelationship do
        /// nothing while it is null.
        /// </summary>
        internal static List<EventLocation> _dataList = null;

        internal static List<EventLocation> DataList
        {
            get
            {
                // On first access, creates the list with an empty initializer, so the store starts
                // with no locations.
                return _dataList ?? (_dataList = new List<EventLocation>
                {

                });
            }
        }

        /// <summary>
        /// Links every stored location to related data. AutoLoadEventLogRef becomes a delegate that
        /// finds the parent EventLog by ID. EventStackFrameEnum becomes a deferred query over the
        /// stack-frame store. The cached DistinctString is cleared.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList == null) return;
            foreach (var entity in _dataList.Select(d => d))
            {
                // Copies the key into a local so the lambdas capture its value now. A later change
                // to entity.EventID does not redirect them. The deferred query runs again on each
                // enumeration, so it sees frames added later.
                var e_EventID = entity.EventID;
                // SingleOrDefault returns null when no log matches and throws if more than one log
                // has the same ID.
                entity.AutoLoadEventLogRef = () => EventLogRepo.DataList.Where(d => d.ID == e_EventID).SingleOrDefault();
                entity.EventStackFrameEnum = EventStackFrameRepo.DataList.Where(d => d.EventID == e_EventID);
                entity.DistinctString = null;
            }
        }

        /// <summary>
        /// Clears the parent link, its loader delegate and DistinctString on each stored item.
        /// EventStackFrameEnum is left as it is.
        /// </summary>
        internal static void ResetRelationship()
        {
            if (_dataList == null) return;
            foreach (var entity in _dataList.Select(d => d))
            {
                entity.DistinctString = null;
                entity.EventLogRef = null; entity.AutoLoadEventLogRef = null;
            }
        }
        /// <summary>
        /// This store has no join path to report, so it always returns null.
        /// </summary>
        public override string NextJoin(string membname, string psetid)
        {
            return null;
        }
        /// <summary>
        /// Check for repository existance.
        /// </summary>  
        public override Boolean RepoDoesExist(CallContext cntx)
        {
            // The in-memory store always exists once the class is loaded.
            return true;
        }

        /// <summary>
        /// Insert or update an existing EventLocation.
        /// </summary>
        public override EventLocationUpdateResult RepoAddOrUpdate(CallContext cntx, EventLocation entity)
        {
            // The whole save runs while this lock is held, including the cascaded parent and child
            // saves made through the other repositories.
            lock (SyncRoot)
            {
                return _repoAddOrUpdate(cntx, entity);
            }
        }

        /// <summary>
        /// Builds the result around the caller's entity. It may save the parent, checks the foreign
        /// key, then inserts a copy or handles an existing key, and finally saves the pending child
        /// frames. The early returns leave DataList unchanged and do not mark the entity persisted.
        /// </summary>
        private EventLocationUpdateResult _repoAddOrUpdate(CallContext cntx, EventLocation entity)
        {
            var result = new EventLocationUpdateResult { UpdatedItem = entity };
            // insert or update eventlog parent entity
            if (entity.EventLogRef != null && (entity.EventLogRef.IsEntityChanged || !entity.EventLogRef.IsPersisted))
            {
                // Runs only when a parent EventLog is attached and is either unsaved or changed.
                // The parent is saved first so that its key exists before the location refers to
                // it.
                var repo = this.RDBContext.CreateEventLogRepo();
                var upres = repo.RepoAddOrUpdate(cntx, entity.EventLogRef);
                // The parent save failed outright. The location is reported as the conflict item,
                // with AbortedOpError set.
                if (upres.ConflictItem != null || upres.UpdatedItem == null)
                {
                    result.OpStatus |= DbOperationFlag.AbortedOpError;
                    result.ConflictItem = entity;
                    return result;
                }
                // Any of these four abort flags on the parent's result also aborts this save.
                // RelatedOpStatus passes the parent's flags back so the caller can see the cause.
                if ((upres.OpStatus & DbOperationFlag.AbortedOnConflict) != 0 ||
                    (upres.OpStatus & DbOperationFlag.AbortedOnUnresolvedDependences) != 0 ||
                    (upres.OpStatus & DbOperationFlag.AbortedOpError) != 0 ||
                    (upres.OpStatus & DbOperationFlag.RelatedOpAbort) != 0)
                {
                    result.OpStatus |= DbOperationFlag.AbortedOpError;
                    result.RelatedOpStatus = upres.OpStatus;
                    return result;
                }
                // The location's key must match the parent's ID, so it takes the ID the parent
                // save returned. DefKeyValUpdated is set only when the key changed and the parent
                // was newly inserted. For example, a location with an empty EventID whose parent
                // was just inserted with a new ID takes that ID and gets DefKeyValUpdated.
                if (entity.EventID != upres.UpdatedItem.ID) {entity.EventID  = upres.UpdatedItem.ID; if ((upres.OpStatus & DbOperationFlag.Insert) != 0) result.OpStatus |= DbOperationFlag.DefKeyValUpdated;}
            }
            // Foreign-key check: a parent EventLog with this ID must already be stored, even when
            // no EventLogRef is attached. IgnoreInvalideItems decides between returning
            // IgnoredOnInvalidConstr and throwing.
            if (EventLogRepo.DataList.Where(d => d.ID == entity.EventID).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    result.OpStatus |= DbOperationFlag.IgnoredOnInvalidConstr;
                    return result;
                }
                else
                    throw new Exception("Foreign key invalid!");
            }
            // Normalization runs before the key lookup and before copying, so the stored copy
            // holds the normalized values.
            entity.NormalizeValues();
            // Finds the stored item with the same key. SingleOrDefault throws if the list ever
            // holds two items with the same key.
            var curItem = DataList.Where(d => d.EventID == entity.EventID).SingleOrDefault();
            if (curItem == null)
            {
                // An empty or null key is replaced by a new GUID string before storing.
                if (string.IsNullOrEmpty(entity.EventID)) entity.EventID = Guid.NewGuid().ToString();
                // The store keeps a copy, not the caller's object. Later edits to the caller's
                // object reach DataList only through another save.
                curItem = entity.ShallowCopy(true, false, true);//For in-memory data store, repository keeps their own entity copy
                DataList.Add(curItem);
                // Gives the new copy the same parent and child links that InitRelationship sets.
                var e_EventID = curItem.EventID;
                curItem.AutoLoadEventLogRef = () => EventLogRepo.DataList.Where(d => d.ID == e_EventID).SingleOrDefault();
                curItem.EventStackFrameEnum = EventStackFrameRepo.DataList.Where(d => d.EventID == e_EventID);
                // Marks the stored copy as persisted and unchanged, so it matches the store.
                curItem.IsPersisted = true; curItem.IsEntityChanged = false; curItem.DistinctString = null;
                result.OpStatus |= DbOperationFlag.Insert;
                // Listeners are given the caller's entity, not the stored copy.
                RDBContext.OnEntityUpdated(EntitySetType.EventLocation, result.OpStatus, entity);
            }
            else
            {
                var isChanged = false;
                // An unsaved entity that collides with a stored key is refused, or flagged Existed
                // when invalid items are ignored, only if OverrideExisting is off and isChanged is
                // true.
                if (!entity.IsPersisted && !cntx.OverrideExisting && isChanged)
                {
                    if (cntx.IgnoreInvalideItems)
                        result.OpStatus |= DbOperationFlag.Existed;
                    else
                        throw new Exception("Overwriting existing entity is not allowed");
                }
                else
                {
                    // Finds the stored item's position. When isChanged is true, the caller's
                    // changes are merged into curItem and Update is reported. Otherwise
                    // NoActionNeeded is set, unless a ShouldUpdate flag is already on the result.
                    for (int i = 0; i < DataList.Count; i++)
                        if (DataList[i].EventID == entity.EventID)
                        {
                            if (isChanged)
                            {
                                EventLocation.MergeChanges(entity, curItem);
                                result.OpStatus |= DbOperationFlag.Update;
                                RDBContext.OnEntityUpdated(EntitySetType.EventLocation, result.OpStatus, entity);
                            }
                            else if ((result.OpStatus & DbOperationFlag.ShouldUpdate) == 0)
                                result.OpStatus |= DbOperationFlag.NoActionNeeded;
                            break;
                        }
                }
            }
            // Reached after an insert or after the existing-key path. Only then is the caller's
            // entity marked as saved.
            entity.IsPersisted = true; entity.IsEntityChanged = false; entity.DistinctString = null;
            // Pending child frames are saved after the location so each one can take the
            // location's final key.
            if (entity.ChangedEventStackFrames != null)
            {
                var ari = 0;
                // A working copy, so that saved children can be removed while unsaved ones stay in
                // order.
                var orgChangeds = new List<EventStackFrame>(entity.ChangedEventStackFrames);
                var repo = this.RDBContext.CreateEventStackFrameRepo();
                // The loop runs once per original child. ari points at the next child still
                // unsaved: a successful save removes that child, so the next one moves into ari,
                // and a failure moves ari on. For example, with children A, B, C where only B
                // fails, the list ends as [B].
                for (int i = 0; i < entity.ChangedEventStackFrames.Length; i++)
                {
                    var child = orgChangeds[ari];
                    child.EventID = entity.EventID;
                    var upres = repo.RepoAddOrUpdate(cntx, child);
                    if (upres.ConflictItem ==null && upres.UpdatedItem!=null) orgChangeds.RemoveAt(ari); else ari++;
                }
                entity.ChangedEventStackFrames = orgChangeds.ToArray();
                // Set to null rather than an empty array once every child has been saved.
                if (orgChangeds.Count == 0) entity.ChangedEventStackFrames = null;
            }
            return result;
        }

        /// <summary>
        /// Remove an existing EventLocation.
        /// </summary>
        public override void RepoRemove(CallContext cntx, EventLocation entity)
        {
            // Removal, including the child cascade, runs while this lock is held.
            lock (SyncRoot)
            {
                _repoRemove(cntx, entity);
            }
        }

        /// <summary>
        /// Removes the location's stack frames through their own repository first. A missing
        /// location still has its children removed, but no event is raised.
        /// </summary>
        private void _repoRemove(CallContext cntx, EventLocation entity)
        {
            var repo = RDBContext.CreateEventStackFrameRepo();
            // ToArray takes a snapshot because each removal changes EventStackFrameRepo.DataList.
            foreach (var item in EventStackFrameRepo.DataList.Where(d => d.EventID == entity.EventID).ToArray())
                repo.RepoRemove(cntx, item);

            // Only the first stored item with a matching key is removed. Its delegates are cleared
            // first, so the removed object no longer reaches the other stores.
            int d_ind1 = -1;
            for (int i = 0; i < DataList.Count; i++)
                if (DataList[i].EventID == entity.EventID) { d_ind1 = i; break; }
            if (d_ind1 != -1)
            {
                DataList[d_ind1].AutoLoadEventLogRef = null; DataList[d_ind1].EventStackFrameEnum = null;
                DataList.RemoveAt(d_ind1);
                RDBContext.OnEntityUpdated(EntitySetType.EventLocation, DbOperationFlag.Remove, entity);
            }
        }

        /// <summary>
        /// EventLocation lookup by id
        /// </summary>  
        public override EventLocation RepoLookupByKey(CallContext cntx, string _EventID)
        {
            // Returns a shallow copy of the match, or null when none exists. It throws if two
            // stored items share the key.
            lock (SyncRoot)
            {
                return
                        (from s in
                                ((from d in DataList where d.EventID == _EventID select d))
                         select s.ShallowCopy(false, false, false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// EventLocation lookup by id recursively
        /// </summary>
        public override EventLocation RepoLoadEntityGraphRecurs(CallContext cntx, string _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            // Loads the location, then its parent side, then its child side. If the key is not
            // found, both loaders return at once and null is returned.
            var item = RepoLookupByKey(cntx, _EventID);
            RepoLoadDependOnsRecurs(cntx, item, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
            return item;
        }

        /// <summary>
        /// EventLocation lookup by nature
        /// </summary>
        public override List<EventLocation> RepoLookupByNature(CallContext cntx, string _EventID)
        {
            // Uses the same key filter as RepoLookupByKey but returns a list of copies, which is
            // empty when nothing matches.
            lock (SyncRoot)
            {
                return
                (from s in
                        ((from d in DataList where d.EventID == _EventID select d))
                 select s.ShallowCopy(false, false, false)).ToList();
            }
        }

        /// <summary>
        /// Load an EventLocation entity's parent EventLog entity
        /// </summary>
        public override EventLog LoadUpperEventLogRef(CallContext cntx, EventLocation entity)
        {
            // Returns a copy of the EventLog whose ID equals the location's EventID, or null.
            lock (SyncRoot)
            {
                return
                        (from s in
                                ((from d in EventLogRepo.DataList where d.ID == entity.EventID select d))
                         select s.ShallowCopy(false, false, false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// Walks the parent side unless EventLog is excluded. It reuses an attached EventLogRef or
        /// else loads a copy, and stops when there is none. It fills the lazily stored
        /// ExceptionInfo and MessageLong once each, guarded by their Loaded flags, then recurses
        /// through the parent's own parents.
        /// </summary>
        public void RepoLoadDependOnsRecurs(CallContext cntx, EventLocation entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (entity == null) return;

            if (excludedSets == null || !excludedSets.Contains(EntitySetType.EventLog))
            {
                var repo = new EventLogRepo();
                if (entity.EventLogRef == null) entity.EventLogRef = LoadUpperEventLogRef(cntx, entity);
                if (entity.EventLogRef == null) return;
                if (!entity.EventLogRef.IsExceptionInfoLoaded)
                { 
                    // The loader returns a tuple. Only its first item, the value itself, is kept.
                    entity.EventLogRef.ExceptionInfo = repo.RepoLoadEntityExceptionInfo(cntx, entity.EventLogRef.ID).Item1;
                    entity.EventLogRef.IsExceptionInfoLoaded = true;
                }
                if (!entity.EventLogRef.IsMessageLongLoaded)
                { 
                    entity.EventLogRef.MessageLong = repo.RepoLoadEntityMessageLong(cntx, entity.EventLogRef.ID).Item1;
                    entity.EventLogRef.IsMessageLongLoaded = true;
                }
                repo.RepoLoadDependOnsRecurs(cntx, entity.EventLogRef, excludedSets, futherDrillSets);
                if (futherDrillSets != null)
                {
                    // Drills down into the parent's children only if futherDrillSets has an entry
                    // for EventLog. SingleOrDefault throws if it has more than one.
                    EntitySetRelation futherDrillset = (from d in futherDrillSets where d.SetType == EntitySetType.EventLog select d).SingleOrDefault();
                    if (futherDrillset != null)
                    {
                        // Builds a new exclusion list so the caller's array is not changed. Adding
                        // EventLocation stops the drill from coming back into this set, and the
                        // entry's RelatedSets are excluded as well.
                        List<EntitySetType> excludeSets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                        excludeSets.Add(EntitySetType.EventLocation);
                        if (futherDrillset.RelatedSets != null && futherDrillset.RelatedSets.Length > 0) excludeSets.AddRange(futherDrillset.RelatedSets);
                        repo.RepoLoadDependentsRecurs(cntx, entity.EventLogRef, excludeSets.ToArray(), futherDrillSets);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored stack-frame objects, not copies.
        /// </summary>
        public override IEnumerable<EventStackFrame> RepoQueryLowerEventStackFrames(CallContext cntx, EventLocation entity, SortToken queryptr)
        {
            return _QueryLowerEventStackFrames(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Filters stack frames by the location's key. Without a query token the list is returned
        /// directly. Otherwise the filtered set becomes the provider's Source, and its generated
        /// query runs. A failed query throws "syntax error". Results are turned into a list inside
        /// the lock.
        /// </summary>
        private IEnumerable<EventStackFrame> _QueryLowerEventStackFrames(CallContext cntx, EventLocation entity, SortToken queryptr, bool shallowCopy)
        {
            IEnumerable<EventStackFrame> itemset;
            lock (SyncRoot)
            {
                if (queryptr == null)
                    return (from d in EventStackFrameRepo.DataList where d.EventID == entity.EventID select shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                itemset = from d in EventStackFrameRepo.DataList where d.EventID == entity.EventID select d; bool pass;
                var qp = queryptr.Provider as EventStackFrameRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, null, out pass);
                if (pass)
                    return (from d in itemset select shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                throw new Exception("syntax error");
            }
        }

        /// <summary>
        /// The same query as RepoQueryLowerEventStackFrames, but it returns shallow copies.
        /// </summary>
        public override IEnumerable<EventStackFrame> RepoQueryAllLowerEventStackFrames(CallContext cntx, EventLocation entity, SortToken queryptr)
        {
            return _QueryLowerEventStackFrames(cntx, entity, queryptr, true);
        }          

        /// <summary>
        /// Loads copies of the child frames. For each one it loads the parent side with
        /// EventLocation excluded, so it does not walk back here, and the child side with the
        /// original exclusions. The copies are then attached as ChangedEventStackFrames, so a later
        /// save of this entity writes them again.
        /// </summary>
        public void RepoLoadDependentsRecurs(CallContext cntx, EventLocation entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (entity == null) return;
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.EventStackFrame))
            {
                var items = _QueryLowerEventStackFrames(cntx, entity, null, true).ToArray();
                var repo = new EventStackFrameRepo();
                foreach (var item in items)
                {
                    List<EntitySetType> exceptSets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                    exceptSets.Add(EntitySetType.EventLocation);
                    repo.RepoLoadDependOnsRecurs(cntx, item, exceptSets.ToArray(), futherDrillSets);
                    repo.RepoLoadDependentsRecurs(cntx, item, excludedSets, futherDrillSets);
                }
                entity.ChangedEventStackFrames = items;
            }
        }

        /// <summary>
        /// Query count of EventLocation items
        /// </summary>
        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            // Counts every stored item, or only those the provider's query keeps when a token is
            // given.
            IEnumerable<EventLocation> itemset;
            lock (SyncRoot)
            {
                itemset = from d in DataList select d;
                if (queryptr == null)
                    return itemset.Count();
                bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, null, out pass);
                if (pass)
                    return itemset.Count();
                throw new Exception("syntax error");
            }
        }

        /// <summary>
        /// Query EventLocation entities
        /// </summary>
        public override IEnumerable<EventLocation> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            // Returns the stored objects, not copies.
            return _Query(cntx, queryptr, maxcount, false);
        }
        /// <summary>
        /// Without a token, maxcount limits the whole list. With a token, it limits the provider's
        /// result. For example, with five stored items and maxcount 2, two items come back.
        /// </summary>
        private IEnumerable<EventLocation> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            IEnumerable<EventLocation> itemset;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    itemset = from d in DataList select shallowCopy ? d.ShallowCopy(false, false, false) : d;
                    if (maxcount.HasValue) itemset = itemset.Take(maxcount.Value);
                    return itemset.ToList();
                }
                itemset = from d in DataList select d; bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, null, out pass);
                if (pass)
                {
                    if (maxcount.HasValue) itemset = itemset.Take(maxcount.Value);
                    return (from d in itemset select shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                }
                throw new Exception("syntax error");
            }
        }
        /// <summary>
        /// The same as RepoQuery, but it returns shallow copies.
        /// </summary>
        public override IEnumerable<EventLocation> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, true);
        }

        /// <summary>
        /// Query count of EventLocation items
        /// </summary>		    
        public override long RepoConstraintQueryCount(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr)
        {
            IEnumerable<EventLocation> itemset;
            lock (SyncRoot)
            {
                // A null EventIDWrap applies no key filter, so the count covers all items before
                // the provider runs.
                itemset = from d in DataList where
                                                            (constraints.EventIDWrap != null? 
                                                            d.EventID == constraints.EventIDWrap.KeyValue : true)  
                                                            select d;                if (queryptr == null)
                    return itemset.Count();
                bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, null, out pass);
                if (pass)
                    return itemset.Count();
                throw new Exception("syntax error");
            }
        }
        /// <summary>
        /// Counts the matches for each constraint set. Only sets with at least one match are
        /// returned, and FkeysIndex records their position in cnstSets. For example, with three
        /// sets where only the second matches two items, the result is one pointer with FkeysIndex
        /// 1 and ItemCount 2. A failed provider query throws and no partial results are returned.
        /// </summary>
        public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, EventLocationSetConstraints[] cnstSets, SortToken queryptr)
        {
            List<ConstraintsPtr> results;
            lock (SyncRoot)
            {
                results = new List<ConstraintsPtr>();
                for (int ei = 0; ei < cnstSets.Length; ei++)
                {
                    var constraints = cnstSets[ei];
                var itemset = from d in DataList where
                                                            (constraints.EventIDWrap != null? 
                                                            d.EventID == constraints.EventIDWrap.KeyValue : true)  
                                                            select d;
                    int itemCount;
                    if (queryptr == null)
                    {
                        itemCount = itemset.Count();
                        if (itemCount > 0) results.Add(new ConstraintsPtr{ FkeysIndex = ei, ItemCount = itemCount});
                    }
                    else
                    {
                        bool pass;
                        var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                        itemset = qp.GenQuery(cntx, null, out pass);
                        if (pass)
                        {
                            itemCount = itemset.Count();
                            if (itemCount > 0) results.Add(new ConstraintsPtr { FkeysIndex = ei, ItemCount = itemCount});
                        }
                        else throw new Exception("syntax error");
                    }
                }
                return results.ToArray();
            }
        }
        /// <summary>
        /// Query EventLocation items
        /// </summary>		    
        public override IEnumerable<EventLocation> RepoConstraintQuery(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
        }
        /// <summary>
        /// Works like _Query, but filters by the constraint key first. maxcount is applied after
        /// the provider runs.
        /// </summary>
        private IEnumerable<EventLocation> _ConstraintQuery(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            IEnumerable<EventLocation> itemset;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                itemset = from d in DataList where
                                                            (constraints.EventIDWrap != null? 
                                                            d.EventID == constraints.EventIDWrap.KeyValue : true)  
                                                            select shallowCopy ? d.ShallowCopy(false, false, false) : d;                  
                    if (maxcount.HasValue) itemset = itemset.Take(maxcount.Value);
                    return itemset.ToList();
                }
                itemset = from d in DataList where 
                                                            (constraints.EventIDWrap != null? 
                                                            d.EventID == constraints.EventIDWrap.KeyValue : true)  
                                                            select d; bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, null, out pass);
                if (pass)
                {
                    if (maxcount.HasValue) itemset = itemset.Take(maxcount.Value);
                    return (from d in itemset select shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                }
                throw new Exception("syntax error");
            }
        }
        /// <summary>
        /// The same as RepoConstraintQuery, but it returns shallow copies.
        /// </summary>
        public override IEnumerable<EventLocation> RepoConstraintQueryAll(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
        }

        /// <summary>
        /// Splits the query's result into pages and returns a copy of each page's first and last
        /// items. The token is required here, and prevlast is passed to the provider's query.
        /// </summary>
        public override EventLocationPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, EventLocation prevlast, int? maxblocks = null)
        {
            EventLocationPageBlock result;
            lock (SyncRoot)
            {
                var itemset = from d in DataList select d; bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, prevlast, out pass);
                if (!pass) throw new Exception("syntax error");
                // pagesize must be positive, because zero makes the modulo below throw.
                var totalitems = itemset.Count(); int maxpages, pageremain; bool lastblockloaded;
                if (maxblocks != null)
                {
                    // Past the block limit, only maxblocks full pages are described and the block
                    // is not the last. For example, 23 items with pagesize 10 and maxblocks 2
                    // gives 2 pages.
                    if (totalitems > maxblocks * pagesize)
                    {
                        maxpages = maxblocks.Value;
                        pageremain = 0;
                        lastblockloaded = false;
                    }
                    else
                    {
                        // Ceiling division. For example, 23 items with pagesize 10 gives
                        // pageremain 3 and 3 pages, the last holding 3 items.
                        pageremain = totalitems % pagesize;
                        maxpages = pageremain != 0 ? (totalitems / pagesize + 1) : totalitems / pagesize;
                        lastblockloaded = true;
                    }
                }
                else
                {
                    pageremain = totalitems % pagesize;
                    maxpages = pageremain != 0 ? (totalitems / pagesize + 1) : totalitems / pagesize;
                    lastblockloaded = true;
                }
                result = new EventLocationPageBlock();
                result.TotalEntities = totalitems;
                // TotalPages counts every page of the query, even when the block is cut short by
                // maxblocks.
                result.TotalPages = totalitems % pagesize == 0 ? totalitems / pagesize : (totalitems / pagesize + 1);
                if (maxpages > 0)
                {
                    var boundItems = new List<EventLocation>();
                    for (int i = 0; i < maxpages; i++)
                    {
                        var boundaries = 0;
                        // The number of items on page i. Every page is full except possibly the
                        // last.
                        if (i < maxpages - 1) boundaries = pagesize;
                        else boundaries = pageremain != 0 ? pageremain : pagesize;
                        // The first item is at index i*pagesize and the last at
                        // i*pagesize+boundaries-1. For example, for 23 items and pagesize 10, page
                        // 2 spans indexes 20 to 22.
                        var fitem = i == 0 ? itemset.Take(1).Single() : itemset.Skip(i * pagesize).Take(1).Single(); boundItems.Add(fitem.ShallowCopy(false, false, false));
                        var litem = itemset.Skip(i * pagesize + boundaries - 1).Take(1).Single(); boundItems.Add(litem.ShallowCopy(false, false, false));//store the first/last pair in seq
                    }

                    var pages = new List<EventLocationPage>();
                    // Pairs in boundItems alternate first and last, so page j/2 takes entries j
                    // and j+1.
                    for (int j = 0; j < boundItems.Count; j=j+2)
                    {
                        var item = new EventLocationPage(0);
                        item.Index_ = j/2;
                        item.FirstItem = boundItems[j];
                        item.LastItem = boundItems[j +1];
                        pages.Add(item);
                    }
                    result.IsLastBlock = lastblockloaded;
                    if (maxblocks.HasValue && !result.IsLastBlock)
                        result.IsLastBlock = boundItems.Count < maxblocks.Value;
                    // Only a final block marks its last page.
                    if (result.IsLastBlock && pages.Count > 0) pages[pages.Count - 1].IsLastPage = true;
                    result.Pages = pages.ToArray();
                    result.BlockCount = pages.Count;
                }
                else
                {
                    // With no items, a single empty placeholder page is returned.
                    result.BlockCount = 0;
                    result.IsLastBlock = true;
                    result.Pages = new EventLocationPage[] { new EventLocationPage(0) };
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the token's query after prevlast and returns at most pagesize items.
        /// </summary>
        public override IEnumerable<EventLocation> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, EventLocation prevlast)
        {
            IEnumerable<EventLocation> result;
            lock (SyncRoot)
            {
                var itemset = from d in DataList select d; bool pass;
                var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider; qp.Source = itemset;
                itemset = qp.GenQuery(cntx, prevlast, out pass);
                if (!pass) throw new Exception("syntax error");
                var tempitems = itemset.Count() > pagesize ? itemset.Select(d => d).Take(pagesize).ToList() : itemset.ToList();
                // The copies are made when the caller enumerates the result, which happens after
                // the lock is released.
                result = tempitems.Select(d => d.ShallowCopy(false, false, false));
            }
            return result;
        }
    }
}
