/*
 * Keeps EventStackFrame records in a static in-memory list and runs the repository operations over
 * it: add-or-update, remove, key lookup, queries, constraint filters and paging. The list and the
 * SyncRoot lock are static, so all instances share the same data, and the public operations that
 * read or change the list lock on SyncRoot. Each frame points to one EventLocation through
 * EventID. Writes check that such a location exists in EventLocationRepo's list, and each stored
 * frame gets a lazy loader delegate that finds its location there. Queries give a filtered source
 * to the QueryProvider of a SortToken, run the query it generates, and return copies or stored
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
    public class EventStackFrameRepo : EventStackFrameRepoBase
    {
        /// <summary>
        /// Static lock object used by the public methods, so concurrent calls on any instance are
        /// serialized over the shared lists.
        /// </summary>
        private static Object SyncRoot = new Object();
        internal static List<EventStackFrame> _dataList = null;

        #region Internal methods
        /// <summary>
        /// Creates the backing list on first access; _dataList is read directly by InitRelationship
        /// and ResetRelationship, which do nothing when the list was never created.
        /// </summary>
        internal static List<EventStackFrame> DataList
        {
            get
            {
                if (_dataList == null) _dataList = new List<EventStackFrame>();
                return _dataList;
            }
        }

        /// <summary>
        /// Rebinds every stored frame's loader delegate to EventLocationRepo's list and clears its
        /// cached DistinctString. This runs without taking SyncRoot.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList == null) return;

            foreach (var d in _dataList.Select(d => d))
            {
                // EventID is copied into a local, so the lambda uses the key as it was at this
                // call even if d.EventID changes later.
                var e_EventID = d.EventID;
                d.AutoLoadEventLocationRef = () => EventLocationRepo.DataList.SingleOrDefault(x => x.EventID == e_EventID);

                //  Re-init
                d.DistinctString = null;
            }
        }

        /// <summary>
        /// Clears the cached DistinctString, the loaded EventLocationRef and the loader delegate on
        /// every stored frame. Calling InitRelationship afterwards restores the delegates but
        /// leaves EventLocationRef null.
        /// </summary>
        internal static void ResetRelationship()
        {
            if (_dataList == null) return;

            foreach (var d in _dataList.Select(d => d))
            {
                //  Reset
                d.DistinctString = null;
                d.EventLocationRef = null;
                d.AutoLoadEventLocationRef = null;
            }
        }
        #endregion

        #region Repo methods
        public override string NextJoin(string membname, string psetid)
        {
            return null;
        }

        /// <summary>
        /// The store is a process-local list with nothing external to probe, so existence is
        /// reported unconditionally.
        /// </summary>
        public override bool RepoDoesExist(CallContext cntx)
        {
            return true;
        }

        public override EventStackFrameUpdateResult RepoAddOrUpdate(CallContext cntx, EventStackFrame entity)
        {
            lock (SyncRoot)
            {
                return _repoAddOrUpdate(cntx, entity);
            }
        }

        /// <summary>
        /// Runs under SyncRoot and works in order: cascade-save the attached location, check the
        /// foreign key, then insert or match by the composite key (ID, EventID). The early returns
        /// leave the caller's IsPersisted and IsEntityChanged flags untouched.
        /// </summary>
        private EventStackFrameUpdateResult _repoAddOrUpdate(CallContext cntx, EventStackFrame entity)
        {
            var result = new EventStackFrameUpdateResult
            {
                UpdatedItem = entity
            };

            // The related location is saved first only when it is new or changed, so that its
            // resulting EventID can be copied onto this frame before the key check below.
            if (entity.EventLocationRef != null && (entity.EventLocationRef.IsEntityChanged || entity.EventLocationRef.IsPersisted == false))
            {
                var eventLocationRepo = RDBContext.CreateEventLocationRepo();

                var lresult = eventLocationRepo.RepoAddOrUpdate(cntx, entity.EventLocationRef);

                // A conflict, or a save with no UpdatedItem, stops this save and reports this
                // frame as the conflict item.
                if (lresult.ConflictItem != null || lresult.UpdatedItem == null)
                {
                    result.OpStatus |= OpStatus.ConstraintsConflicted;
                    result.ConflictItem = entity;
                    return result;
                }

                // Any failure bit from the location save becomes ConstraintsConflicted here, and
                // RelatedOpStatus keeps the location's own flags so the caller can see which step
                // failed.
                if ((lresult.OpStatus & OpStatus.FrienldyError) != 0 || (lresult.OpStatus & OpStatus.NotAuthorized) != 0 ||
                    (lresult.OpStatus & OpStatus.ConstraintsConflicted) != 0 || (lresult.OpStatus & OpStatus.Errors) != 0)
                {
                    result.OpStatus |= OpStatus.ConstraintsConflicted;
                    result.RelatedOpStatus = lresult.OpStatus;
                    return result;
                }

                // ForeignKeyUpdated is raised only when the location was newly inserted. An
                // EventID that changes on an update of an existing location is copied without that
                // flag.
                if (entity.EventID != lresult.UpdatedItem.EventID)
                {
                    entity.EventID = lresult.UpdatedItem.EventID;
                    if ((lresult.OpStatus & OpStatus.Inserted) != 0) result.OpStatus |= OpStatus.ForeignKeyUpdated;
                }
            }

            // SingleOrDefault throws InvalidOperationException if more than one location shares
            // this EventID, and zero matches makes the key invalid.
            var valid = EventLocationRepo.DataList.Where(d => d.EventID == entity.EventID).SingleOrDefault() != null;
            if (valid == false)
            {
                // With IgnoreInvalideItems set, an unmatched foreign key is reported with the
                // invalid-key bit 0x20 (NotAuthorized) instead of throwing.
                if (cntx.IgnoreInvalideItems)
                {
                    result.OpStatus |= OpStatus.NotAuthorized;
                    return result;
                }
                else throw new Exception("Foreign key invalid!");
            }

            entity.NormalizeValues();
            // NormalizeValues runs before the lookup, so the key comparison uses normalized
            // values. Two stored frames with the same (ID, EventID) make SingleOrDefault throw.
            var existed = DataList.Where(d => d.ID == entity.ID && d.EventID == entity.EventID).SingleOrDefault();

            if (existed == null)
            {
                // When EventID is null or empty, a new GUID string is assigned before copying, so
                // the stored copy always has a non-empty EventID.
                if (string.IsNullOrEmpty(entity.EventID)) entity.EventID = Guid.NewGuid().ToString();
                // A copy is stored instead of the caller's instance, so later edits the caller
                // makes to its object do not reach the list. The OnEntityUpdated notification
                // below still passes the caller's instance.
                var copy = entity.ShallowCopy(true, false, true);
                DataList.Add(copy);

                // Same captured-key pattern as InitRelationship, so a freshly inserted copy can
                // lazy-load its location without a re-init.
                var e_EventID = copy.EventID;
                copy.AutoLoadEventLocationRef = () => EventLocationRepo.DataList.SingleOrDefault(d => d.EventID == e_EventID);
                copy.IsPersisted = true;
                copy.IsEntityChanged = false;
                copy.DistinctString = null;

                result.OpStatus |= OpStatus.Inserted;

                RDBContext.OnEntityUpdated(EntitySetType.EventStackFrame, result.OpStatus, entity);
            }
            else
            {
                var updated = false;

                if (entity.IsPersisted || cntx.OverrideExisting || updated == false)
                {
                    for (var i = 0; i < DataList.Count; i++)
                    {
                        // Rescans with the same composite key that produced existed, so the loop
                        // stops at that stored row. The result is marked UnChanged unless
                        // PrimaryKeyUpdated was set.
                        if (DataList[i].ID == entity.ID && DataList[i].EventID == entity.EventID)
                        {
                            if (entity.ID != existed.ID)
                            {
                                entity.ID = existed.ID;
                                result.OpStatus |= OpStatus.PrimaryKeyUpdated;
                            }

                            if (updated)
                            {
                                EventStackFrame.MergeChanges(entity, existed);

                                result.OpStatus |= OpStatus.Updated;
                                RDBContext.OnEntityUpdated(EntitySetType.EventStackFrame, result.OpStatus, entity);
                            }
                            else if ((result.OpStatus & OpStatus.PrimaryKeyUpdated) == 0)
                                result.OpStatus |= OpStatus.UnChanged;

                            break;
                        }
                    }
                }
                else
                {
                    // This path falls through to the flag reset below, so an Ignored item is still
                    // marked persisted and unchanged on the caller's side.
                    if (cntx.IgnoreInvalideItems) result.OpStatus |= OpStatus.Ignored;
                    else throw new Exception("Overwriting existing entity is not allowed");
                }
            }

            // Reached after insert, match or Ignored, so the caller's instance ends marked as
            // saved with its cached DistinctString cleared.
            entity.IsPersisted = true;
            entity.IsEntityChanged = false;
            entity.DistinctString = null;

            return result;
        }

        public override void RepoRemove(CallContext cntx, EventStackFrame entity)
        {
            lock (SyncRoot)
            {
                _repoRemove(cntx, entity);
            }
        }

        /// <summary>
        /// Removes only the first row whose (ID, EventID) matches. When nothing matches it does
        /// nothing and sends no notification.
        /// </summary>
        private void _repoRemove(CallContext cntx, EventStackFrame entity)
        {
            //  Remove from RDB
            int index = -1;
            for (var i = 0; i < DataList.Count; i++)
            {
                if (DataList[i].ID == entity.ID && DataList[i].EventID == entity.EventID)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                // The loader delegate is cleared before removal, so a removed row that is still
                // held elsewhere no longer reaches EventLocationRepo's list.
                DataList[index].AutoLoadEventLocationRef = null;
                DataList.RemoveAt(index);

                RDBContext.OnEntityUpdated(EntitySetType.EventStackFrame, OpStatus.Deleted, entity);
            }
        }

        public override EventStackFrame RepoLookupByKey(CallContext cntx, int _ID, string _EventID)
        {
            lock (SyncRoot)
            {
                // Returns a shallow copy, not the stored object, and null when no row matches. A
                // duplicate key makes SingleOrDefault throw.
                return DataList.Where(d => d.ID == _ID && d.EventID == _EventID).Select(d => d.ShallowCopy(false, false, false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// The lookup takes the lock itself, but loading the related objects afterwards runs
        /// outside it. A null lookup result passes through the loaders unchanged because they
        /// return early on null.
        /// </summary>
        public override EventStackFrame RepoLoadEntityGraphRecurs(CallContext cntx, int _ID, string _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            var result = RepoLookupByKey(cntx, _ID, _EventID);

            RepoLoadDependOnsRecurs(cntx, result, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, result, excludedSets, futherDrillSets);
            return result;
        }

        public override List<EventStackFrame> RepoLookupByNature(CallContext cntx, int _ID, string _EventID)
        {
            lock (SyncRoot)
            {
                // Same key filter as RepoLookupByKey, but it returns every match as a list of
                // copies and an empty list instead of null.
                return DataList.Where(d => d.ID == _ID && d.EventID == _EventID).Select(d => d.ShallowCopy(false, false, false)).ToList();
            }
        }

        /// <summary>
        /// Reads EventLocationRepo's list under this class's SyncRoot and returns a shallow copy of
        /// the location, or null when no location has the frame's EventID.
        /// </summary>
        public override EventLocation LoadUpperEventLocationRef(CallContext cntx, EventStackFrame entity)
        {
            lock (SyncRoot)
            {
                //  No distinct field, no need to reload!
                return EventLocationRepo.DataList.Where(d => d.EventID == entity.EventID).Select(d => d.ShallowCopy(false, false, false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// A null excludedSets means no set is excluded. The location is loaded only when it is not
        /// already attached, and then its own depend-ons are loaded recursively.
        /// </summary>
        public void RepoLoadDependOnsRecurs(CallContext cntx, EventStackFrame entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (entity == null) return;

            if (excludedSets == null || excludedSets.Contains(EntitySetType.EventLocation) == false)
            {
                var repoEventLocationRepo = new EventLocationRepo();
                if (entity.EventLocationRef == null)
                {
                    //  Note: one-to-one
                    entity.EventLocationRef = (EventLocation)LoadUpperEventLocationRef(cntx, entity);
                }

                repoEventLocationRepo.RepoLoadDependOnsRecurs(cntx, entity.EventLocationRef, excludedSets, futherDrillSets);

                //  Futher drill sets?
                if (futherDrillSets != null)
                {
                    // SingleOrDefault throws if futherDrillSets lists EventLocation more than
                    // once.
                    var futherSetRelation = futherDrillSets.Where(d => d.SetType == EntitySetType.EventLocation).SingleOrDefault();
                    if (futherSetRelation != null)
                    {
                        // EventStackFrame is added to the exclusions so that loading the
                        // location's dependents does not come back into frames. The relation's
                        // RelatedSets are excluded as well.
                        var newexcludedSets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                        newexcludedSets.Add(EntitySetType.EventStackFrame);
                        if (futherSetRelation.RelatedSets != null && futherSetRelation.RelatedSets.Length > 0)
                            newexcludedSets.AddRange(futherSetRelation.RelatedSets);

                        repoEventLocationRepo.RepoLoadDependentsRecurs(cntx, entity.EventLocationRef, newexcludedSets.ToArray(), futherDrillSets);
                    }
                }
            }
        }

        public void RepoLoadDependentsRecurs(CallContext cntx, EventStackFrame entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            //  one-to-one relationship, nothing todo!
        }

        /// <summary>
        /// A null queryptr counts the whole list. Otherwise queryptr.Provider must be a
        /// QueryProvider, because the as cast yields null for any other type and setting Source
        /// then throws NullReferenceException.
        /// </summary>
        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                var source = DataList.Select(d => d);

                if (queryptr == null)
                    return source.Count();

                var queryProvider = queryptr.Provider as QueryProvider;
                // Source must be set before GenQuery, because the generated query is built over
                // whatever source the shared provider holds at that moment.
                queryProvider.Source = source;

                var pquery = queryProvider.GenQuery(cntx, null, out var parsesuccess);
                if (parsesuccess)
                {
                    return pquery.Count();
                }
                else throw new Exception("syntax error");
            }
        }

        public override IEnumerable<EventStackFrame> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, false);
        }

        /// <summary>
        /// With shallowCopy false the results are the stored objects themselves, as RepoQuery
        /// returns them. RepoQueryAll passes true and returns copies. ToList runs inside the lock,
        /// so the list is enumerated while locked.
        /// </summary>
        private IEnumerable<EventStackFrame> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    var nquery = DataList.Select(d => shallowCopy ? d.ShallowCopy(false, false, false) : d);
                    if (maxcount != null) nquery = nquery.Take(maxcount.Value);

                    return nquery.ToList();
                }
                else
                {
                    var source = DataList.Select(d => d);

                    var queryProvider = queryptr.Provider as QueryProvider;
                    queryProvider.Source = source;

                    var pquery = queryProvider.GenQuery(cntx, null, out var parsesuccess);
                    if (parsesuccess)
                    {
                        // Take is applied before the copy projection, so only up to maxcount rows
                        // are copied.
                        if (maxcount != null) pquery = pquery.Take(maxcount.Value);

                        return pquery.Select(d => shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                    }
                    else throw new Exception("syntax error");
                }
            }
        }

        public override IEnumerable<EventStackFrame> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx, queryptr, maxcount, true);
        }

        public override long RepoConstraintQueryCount(CallContext cntx, EventStackFrameSetConstraints constraints, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                // A null EventIDWrap leaves the list unfiltered; otherwise only frames whose
                // EventID equals the wrapped key value are counted.
                var source = DataList.Where(d => constraints.EventIDWrap != null ? d.EventID == constraints.EventIDWrap.KeyValue : true);

                if (queryptr == null)
                    return source.Count();

                var queryProvider = queryptr.Provider as QueryProvider;
                queryProvider.Source = source;

                var pquery = queryProvider.GenQuery(cntx, null, out var parsesuccess);
                if (parsesuccess)
                {
                    return pquery.Count();
                }
                else throw new Exception("syntax error");
            }
        }

        /// <summary>
        /// Returns pointers only for constraint sets with at least one match. For example, sets
        /// matching 2, 0 and 5 rows give {FkeysIndex 0, ItemCount 2} and {FkeysIndex 2, ItemCount
        /// 5}.
        /// </summary>
        public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, EventStackFrameSetConstraints[] cnstSets, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                var cptrs = new List<ConstraintsPtr>();

                for (int i = 0; i < cnstSets.Length; i++)
                {
                    var constraints = cnstSets[i];

                    var source = DataList.Where(d => constraints.EventIDWrap != null ? d.EventID == constraints.EventIDWrap.KeyValue : true);

                    if (queryptr == null)
                    {
                        var matchcount = source.Count();
                        if (matchcount > 0) cptrs.Add(new ConstraintsPtr { FkeysIndex = i, ItemCount = matchcount });
                    }
                    else
                    {

                        var queryProvider = queryptr.Provider as QueryProvider;
                        // The one provider is given a new Source on each iteration before
                        // GenQuery, so each set's count covers only that set's filtered rows.
                        queryProvider.Source = source;

                        var pquery = queryProvider.GenQuery(cntx, null, out var parsesuccess);
                        if (parsesuccess)
                        {
                            var matchcount = pquery.Count();
                            if (matchcount > 0) cptrs.Add(new ConstraintsPtr { FkeysIndex = i, ItemCount = matchcount });
                        }
                        else throw new Exception("syntax error");
                    }
                }

                return cptrs.ToArray();
            }
        }

        public override IEnumerable<EventStackFrame> RepoConstraintQuery(CallContext cntx, EventStackFrameSetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
        }

        /// <summary>
        /// Same as _Query but filtered by EventIDWrap first. The shallowCopy flag has the same
        /// meaning, so RepoConstraintQuery returns stored objects and RepoConstraintQueryAll
        /// returns copies.
        /// </summary>
        private IEnumerable<EventStackFrame> _ConstraintQuery(CallContext cntx, EventStackFrameSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    var result = DataList.Where(d =>
                             constraints.EventIDWrap != null ? d.EventID == constraints.EventIDWrap.KeyValue : true
                            ).Select(d => shallowCopy ? d.ShallowCopy(false, false, false) : d);

                    if (maxcount != null) result = result.Take(maxcount.Value);
                    return result.ToList();
                }

                var query = DataList.Where(d =>
                             constraints.EventIDWrap != null ? d.EventID == constraints.EventIDWrap.KeyValue : true
                            );

                var queryProvider = queryptr.Provider as QueryProvider;
                queryProvider.Source = query;

                var pquery = queryProvider.GenQuery(cntx, null, out var parsesuccess);
                if (parsesuccess)
                {
                    if (maxcount != null) pquery = pquery.Take(maxcount.Value);

                    return pquery.Select(d => shallowCopy ? d.ShallowCopy(false, false, false) : d).ToList();
                }
                else throw new Exception("syntax error");
            }
        }

        public override IEnumerable<EventStackFrame> RepoConstraintQueryAll(CallContext cntx, EventStackFrameSetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
        }

        /// <summary>
        /// Builds page descriptors holding only the first and last item of each page. queryptr must
        /// be non-null, and a pagesize of zero throws DivideByZeroException at the first modulo.
        /// </summary>
        public override EventStackFramePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, EventStackFrame prevlast, int? maxblocks = null)
        {
            lock (SyncRoot)
            {
                var source = DataList.Select(d => d);
                var queryProvider = queryptr.Provider as QueryProvider;
                queryProvider.Source = source;

                // prevlast is passed to GenQuery, so the generated query can continue after the
                // previous block's last item.
                var pquery = queryProvider.GenQuery(cntx, prevlast, out var parsesuccess);
                if (!parsesuccess) throw new Exception("syntax error");

                var count = pquery.Count();
                int numberOfFullBlockCount;
                int remainder;
                bool relaif;
                if (maxblocks != null)
                {
                    // When more rows remain than maxblocks pages can hold, the block is capped at
                    // maxblocks full pages and not marked last. For example, count 25, pagesize 10
                    // and maxblocks 2 give 2 pages with remainder 0.
                    if (count > (maxblocks * pagesize))
                    {
                        numberOfFullBlockCount = maxblocks.Value;
                        remainder = 0;
                        relaif = false;
                    }
                    else
                    {
                        remainder = count % pagesize;
                        // Rounds the page count up. For example, count 25 and pagesize 10 give
                        // remainder 5 and 3 pages, the last holding 5 items.
                        numberOfFullBlockCount = remainder != 0 ? (count / pagesize) + 1 : (count / pagesize);
                        relaif = true;
                    }
                }
                else
                {
                    remainder = count % pagesize;
                    numberOfFullBlockCount = remainder != 0 ? (count / pagesize) + 1 : (count / pagesize);
                    relaif = true;
                }

                var pageBlock = new EventStackFramePageBlock();
                pageBlock.TotalEntities = count;
                // TotalPages covers the whole query result, even when this block is capped by
                // maxblocks.
                pageBlock.TotalPages = count % pagesize == 0 ? count / pagesize : (count / pagesize) + 1;

                if (numberOfFullBlockCount > 0)
                {
                    var pageTokens = new List<EventStackFrame>();

                    for (int i = 0; i < numberOfFullBlockCount; i++)
                    {
                        // Every page spans pagesize rows except a short final page. For count 25
                        // and pagesize 10, the last-item offsets are 9, 19 and 24.
                        var inc = i < numberOfFullBlockCount - 1 ? pagesize : (remainder == 0 ? pagesize : remainder);

                        //  Page first item
                        var item_f = i == 0 ? pquery.Take(1).Single() : pquery.Skip(i * pagesize).Take(1).Single();
                        pageTokens.Add(item_f.ShallowCopy(false, false, false));

                        //  Page last item
                        var item_l = pquery.Skip((i * pagesize) + inc - 1).Take(1).Single();
                        pageTokens.Add(item_l.ShallowCopy(false, false, false));
                    }

                    var pages = new List<EventStackFramePage>();

                    // pageTokens holds a first/last pair for each page, so stepping by two
                    // rebuilds one page from each pair.
                    for (int i = 0; i < pageTokens.Count; i += 2)
                    {
                        var page = new EventStackFramePage(0);
                        page.Index_ = i / 2;
                        page.FirstItem = pageTokens[i];
                        page.LastItem = pageTokens[i + 1];

                        pages.Add(page);
                    }

                    pageBlock.IsLastBlock = relaif;
                    if (maxblocks != null && !pageBlock.IsLastBlock) pageBlock.IsLastBlock = (pageTokens.Count < maxblocks);

                    if (pageBlock.IsLastBlock && pages.Count > 0)
                        pages[pages.Count - 1].IsLastPage = true;

                    pageBlock.Pages = pages.ToArray();
                    pageBlock.BlockCount = pages.Count;
                }
                else
                {
                    // An empty result still returns one blank placeholder page, with BlockCount 0
                    // and IsLastBlock true.
                    pageBlock.BlockCount = 0;
                    pageBlock.IsLastBlock = true;
                    pageBlock.Pages = new EventStackFramePage[] { new EventStackFramePage(0) };
                }

                return pageBlock;
            }
        }
        /// <summary>
        /// Returns at most pagesize rows after prevlast. For example, 25 matches and pagesize 10
        /// give the first 10. queryptr must be non-null.
        /// </summary>
        public override IEnumerable<EventStackFrame> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, EventStackFrame prevlast)
        {
            lock (SyncRoot)
            {
                var source = DataList.Select(d => d);
                var queryProvider = queryptr.Provider as QueryProvider;
                queryProvider.Source = source;

                var pquery = queryProvider.GenQuery(cntx, prevlast, out var parsesuccess);
                if (!parsesuccess) throw new Exception("syntax error");

                var count = pquery.Count();
                var items = count > pagesize ? pquery.Select(d => d).Take(pagesize).ToList() : pquery.ToList();

                // The item list is built inside the lock, but the ShallowCopy projection runs
                // lazily when the caller enumerates, after the lock is released.
                return items.Select(d => d.ShallowCopy(false, false, false));
            }
        }
        #endregion
    }
}
