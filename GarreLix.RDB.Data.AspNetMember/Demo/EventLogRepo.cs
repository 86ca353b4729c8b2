/*
 * Keeps event log entries in a static in-memory list that every instance of this repository
 * shares, and implements the base repository's save, remove, lookup, query, count and paging
 * operations over that list. Saves, removals, lookups and queries run under the static SyncRoot
 * lock, taken either with lock or with Monitor.Enter and a taken flag. Each entry is tied to an
 * application through AppID and to event locations whose EventID equals its ID. A save writes a
 * changed application first, then the entry, then its changed locations; a removal drops the
 * locations before the entry. Queries set the list as the caller's query provider Source, call
 * GenQuery, and materialize the results under the lock.
 */
namespace GarreLix.RDB.Data.AspNetMember.Demo
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

	public class EventLogRepo : EventLogRepoBase
	{

    /// <summary>
    /// Static, so one lock guards DataList for all instances; every Monitor.Enter in this class and
    /// the lock blocks use it.
    /// </summary>
    private static object SyncRoot = new object();
      /// <summary>
      /// Created lazily by DataList, so it stays null until something is stored; InitRelationship
      /// and ResetRelationship return at once while it is null.
      /// </summary>
      internal static List<EventLog> _dataList = null;
    internal static List<EventLog> DataList { get { return _dataList ?? (_dataList = new List<EventLog>()); } }
    internal static void InitRelationship()
    {
      if (_dataList == null) return;
      // Binds each stored entry's relation accessors; entries added later by a save get the same
      // binding in _repoAddOrUpdate.
      foreach (var entity in (from d in _dataList select d))
      {
        {
      // AppID is copied into a local before the lambda captures it, so the loader looks up the
      // AppID the entry had at bind time even if the field changes later.
      var e_AppID = entity.AppID;
      entity.AutoLoadApplication_Ref = () => (from d in Application_Repo.DataList where d.ID == e_AppID select d).SingleOrDefault();
        }
        {
      var e_ID = entity.ID;
      // The location query is deferred, so it runs against EventLocationRepo.DataList each time it
      // is enumerated and sees locations added after binding.
      entity.EventLocationEnum = (from d in EventLocationRepo.DataList where d.EventID == e_ID select d);
        }
        entity.DistinctString = null;
      }
    }
    /// <summary>
    /// Undoes InitRelationship by clearing the loaders, the loaded application and DistinctString
    /// on every stored entry.
    /// </summary>
    internal static void ResetRelationship()
    {
      if (_dataList == null) return;
      foreach (var entity in (from d in _dataList select d))
      {
        entity.DistinctString = null;
        entity.Application_Ref = null;
        entity.AutoLoadApplication_Ref = null;
      }
    }

    public override string NextJoin(string membname, string psetid)
    {
    // Returns null for any member name and set id.
    return null;
    }

    public override Boolean RepoDoesExist(CallContext cntx)
    {
      // The list is created on demand, so the store is reported as present on every call.
      return true;
    }

    /// <summary>
    /// The whole save, including the nested application and location saves, runs while SyncRoot is
    /// held.
    /// </summary>
    public override EventLogUpdateResult RepoAddOrUpdate(CallContext cntx, EventLog entity)
    {
      lock (SyncRoot)
      {
      return _repoAddOrUpdate(cntx, entity);
      }
    }

    private EventLogUpdateResult _repoAddOrUpdate(CallContext cntx, EventLog entity)
    {
      // UpdatedItem is the caller's object; OpStatus flags are ORed in as the steps run, and early
      // returns keep the flags set so far.
      var retv = new EventLogUpdateResult() { UpdatedItem = entity };

      var ent_Application_Ref = entity.Application_Ref;

      // The related application is saved first only when it is loaded and either changed or not
      // yet persisted; an untouched reference skips this.
      if (ent_Application_Ref != null && (ent_Application_Ref.IsEntityChanged || !ent_Application_Ref.IsPersisted))
      {
        var applicationRepo = RDBContext.CreateApplication_Repo();
        var Application_UpdRet = applicationRepo.RepoAddOrUpdate(cntx, ent_Application_Ref);

        // A conflict or a missing result from the application save stops the entry save before
        // anything is stored, and the entry itself is reported as the conflict item.
        if (Application_UpdRet.ConflictItem != null || Application_UpdRet.UpdatedItem == null)
        {
          retv.OpStatus |= OpStatus.ConstraintsConflicted;
          retv.ConflictItem = entity;
          return retv;
        }

        // Any of these four flags from the application save also stops here; RelatedOpStatus
        // carries its status so the caller can tell why.
        if ((Application_UpdRet.OpStatus & OpStatus.Ignored) != 0 || (Application_UpdRet.OpStatus & OpStatus.NotAuthorized) != 0 ||
              (Application_UpdRet.OpStatus & OpStatus.ConstraintsConflicted) != 0 || (Application_UpdRet.OpStatus & OpStatus.Errors) != 0)
        {
          retv.OpStatus |= OpStatus.ConstraintsConflicted;
          retv.RelatedOpStatus = Application_UpdRet.OpStatus;
          return retv;
        }

        // The saved application may carry a different ID than the entry had, for example a newly
        // generated one. The entry is repointed so the foreign key check below finds it. When the
        // application was inserted (0x01), 0x80 is set here.
        if (entity.AppID != Application_UpdRet.UpdatedItem.ID)
        {
          entity.AppID = Application_UpdRet.UpdatedItem.ID;
          if ((Application_UpdRet.OpStatus & OpStatus.Inserted) != 0) retv.OpStatus |= OpStatus.ForeignKeyUpdated;
        }
      }

      // A null AppID passes; a non-null one must match a stored application. If two applications
      // share that ID, SingleOrDefault throws.
      if(entity.AppID != null && (Application_Repo.DataList.Where(d => d.ID == entity.AppID).SingleOrDefault() == null))
      {
        // With IgnoreInvalideItems the entry is not stored and NotAuthorized is returned;
        // otherwise the save throws.
        if(cntx.IgnoreInvalideItems)
        {
          retv.OpStatus |= OpStatus.NotAuthorized;
          return retv;
        }
        else throw new Exception("Foreign key invalid!");
      }

      //copy changes to memory version
      entity.NormalizeValues();

      // Looks up the stored entry by ID; a null or empty ID on the caller's object finds none
      // unless a stored entry has that same ID.
      var serv = DataList.Where(d => d.ID == entity.ID).SingleOrDefault();
      if (serv == null)
          {
        // A missing ID is filled with a new GUID string on the caller's object, so the stored copy
        // and the caller share the key.
        if(string.IsNullOrEmpty(entity.ID)) entity.ID = Guid.NewGuid().ToString();
    // The list holds the result of ShallowCopy, not the caller's object, so later changes to the
    // caller's object do not reach the store without another save.
    serv = entity.ShallowCopy(true, false, true);
    DataList.Add(serv);

    {
    var e_AppID = serv.AppID;
    // Same lazy application binding as InitRelationship, applied to the newly stored copy.
    serv.AutoLoadApplication_Ref = () => (from d in Application_Repo.DataList where d.ID == e_AppID select d).SingleOrDefault();
    }
    {
    var e_ID = serv.ID;
  

    // Same deferred location query as InitRelationship, keyed by the ID captured just above.
    serv.EventLocationEnum = (from d in EventLocationRepo.DataList where d.EventID == e_ID select d);
    }


      serv.IsPersisted = true;
      serv.IsEntityChanged = false;
      serv.DistinctString = null;
      retv.OpStatus |= OpStatus.Inserted;
      // The notification carries the caller's object, not the stored copy.
      RDBContext.OnEntityUpdated(EntitySetType.EventLog, retv.OpStatus, entity);
    }
    else
    {
    // entityIsNew is false here, so the condition below holds and the existing-entry path is
    // taken.
    var entityIsNew = false;
    
      if(entity.IsPersisted || cntx.OverrideExisting || !entityIsNew)
      {
      // Walks the list to the stored entry with the same ID and stops at the first match.
      for(var __Index = 0 ; __Index < DataList.Count ; __Index++)
      {
      if(DataList[__Index].ID == entity.ID)
      {
      if(entity.ID != serv.ID)
      {
      entity.ID = serv.ID;
      // PrimaryKeyUpdated keeps UnChanged from being set below.
      retv.OpStatus |= OpStatus.PrimaryKeyUpdated;
      }
      if(entityIsNew)
      {
        if(!entity.IsExceptionInfoLoaded)
         entity.ExceptionInfo = serv.ExceptionInfo;
        if(!entity.IsMessageLongLoaded)
         entity.MessageLong = serv.MessageLong;
    EventLog.MergeChanges(entity, serv);
        retv.OpStatus |= OpStatus.Updated;
        RDBContext.OnEntityUpdated(EntitySetType.EventLog, retv.OpStatus, entity);
      }
        else if((retv.OpStatus & OpStatus.PrimaryKeyUpdated) == 0) retv.OpStatus |= OpStatus.UnChanged;
        break;
      }
      }
      }
      else
      {
        if (cntx.IgnoreInvalideItems)
          retv.OpStatus |= OpStatus.Ignored;
        else throw new Exception("Overwriting existing entity is not allowed");
      }
    }

      // These flags are set on the caller's object after either branch.
      entity.IsPersisted = true;
      entity.IsEntityChanged = false;

      entity.DistinctString = null;

      // Changed locations are saved after the entry so each can take the entry's final ID,
      // including a GUID assigned above.
      if (entity.ChangedEventLocations != null)
      {
        int __Index = 0;
        // Works on a copy of the array so failed saves can stay in the list while saved ones are
        // dropped.
        var NewChangedEventLocations = new List<EventLocation>(entity.ChangedEventLocations);
        // This local shadows the class name; RepoAddOrUpdate below is called on this instance.
        var EventLocationRepo  = RDBContext.CreateEventLocationRepo();

        // Loops once per original location while __Index points into the shrinking list. Example
        // with a, b, c where b conflicts: a saves and is removed, b fails and __Index becomes 1, c
        // saves and is removed, leaving only b.
        for (var _Index = 0 ; _Index < entity.ChangedEventLocations.Length ; _Index++)
          {
          var d = NewChangedEventLocations[__Index];
          // Points every location at this entry before saving it.
          d.EventID = entity.ID;
          var eLocationUpdRet = EventLocationRepo.RepoAddOrUpdate(cntx, d);
          if (eLocationUpdRet.ConflictItem != null || eLocationUpdRet.UpdatedItem == null)
          {
            __Index++;
          }
          else NewChangedEventLocations.RemoveAt(__Index);
          }

        // Locations that failed to save stay on the entry so a later save can retry them.
        entity.ChangedEventLocations = NewChangedEventLocations.ToArray();
        // When every location saved, ChangedEventLocations is null after
        // a save.
        if (NewChangedEventLocations.Count == 0) entity.ChangedEventLocations = null;
      }

      return retv;
    }

    //-----------------------
    public override void RepoRemove(CallContext cntx, EventLog entity)
    {
      // Removal of the entry and its locations runs while SyncRoot is held.
      lock (SyncRoot)
      {
      _repoRemove(cntx, entity);
      }
    }
    private void _repoRemove(CallContext cntx, EventLog entity)
    {

    { //--EventLocation
    var eventLocationRepo = RDBContext.CreateEventLocationRepo();
    // The matching locations are collected with ToArray first, so the removals below do not happen
    // while this query is enumerating the list.
    var eventLocations = EventLocationRepo.DataList.Where(d => d.EventID == entity.ID).ToArray();
    foreach(var d in eventLocations)
    eventLocationRepo.RepoRemove(cntx, d);
    }

      int ind = -1;
      for (int i = 0; i < DataList.Count; i++)
          {
        // Matches by ID only; the caller's object need not be the stored instance.
        if (DataList[i].ID == entity.ID)
          {
            ind = i;
            break;
          }
        }
      if (ind != -1)
      {
        // The loaders are cleared on the stored object before it leaves the list.
        DataList[ind].AutoLoadApplication_Ref = null;
        DataList[ind].EventLocationEnum = null;
        DataList.RemoveAt(ind);
        // The notification and removal happen only when a stored entry matched; an unknown ID does
        // nothing.
        RDBContext.OnEntityUpdated(EntitySetType.EventLog, OpStatus.Deleted , entity);
      }

    }

		/// <summary>
		/// Returns the result of ShallowCopy rather than the stored object, or null for an unknown
		/// ID; two stored entries with the same ID make SingleOrDefault throw.
		/// </summary>
		public override EventLog RepoLookupByKey(CallContext cntx, string _ID) {
      bool isLocked = false;
      try
      {
      // The taken flag lets the finally block release the lock only when it was acquired.
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      var foundDatas = from d in DataList where 
	  d.ID == _ID
      select d.ShallowCopy();
      return foundDatas.SingleOrDefault();
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
		}

    /// <summary>
    /// Loads one entry with both long text fields and its related application and locations. An
    /// unknown key gives null.
    /// </summary>
    public override EventLog RepoLoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
    {
    // The lookup, the two text loads and the relation loads each take the lock on their own, so
    // the lock is not held across the whole graph load.
    var entity = RepoLookupByKey(cntx , _ID);
    if (entity == null) return null;

        entity.ExceptionInfo = RepoLoadEntityExceptionInfo(cntx, _ID).Item1;
        entity.IsExceptionInfoLoaded = true;

        entity.MessageLong = RepoLoadEntityMessageLong(cntx, _ID).Item1;
        entity.IsMessageLongLoaded = true;
      RepoLoadDependOnsRecurs(cntx, entity, excludedSets, futherDrillSets);
      RepoLoadDependentsRecurs(cntx, entity, excludedSets, futherDrillSets);
      return entity;
    }

    /// <summary>
    /// Same match as RepoLookupByKey but returns all matches as a list, so duplicate IDs do not
    /// throw and an unknown ID gives an empty list.
    /// </summary>
    public override List<EventLog> RepoLookupByNature(CallContext cntx, string _ID)
    {
      bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      var foundDatas = from d in DataList where
	  d.ID == _ID
      select d.ShallowCopy();
      return foundDatas.ToList();
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    public override Tuple<string , bool> RepoLoadEntityExceptionInfo(CallContext cntx, String _ID)
    {
       bool isLocked = false;
       try
      {
       System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
       var foundDatas = from d in DataList where d.ID == _ID select d;
       var _fd = foundDatas.SingleOrDefault();
       // The bool tells an unknown ID apart from a stored entry whose ExceptionInfo is null:
       // (null, false) versus (null, true).
       return _fd == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(_fd.ExceptionInfo, true);
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }
    public override Tuple<string, bool> RepoLoadEntityMessageLong(CallContext cntx, String _ID)
    {
       bool isLocked = false;
       try
      {
       System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
       var foundDatas = from d in DataList where d.ID == _ID select d;
       var _fd = foundDatas.SingleOrDefault();
       // Same pair as RepoLoadEntityExceptionInfo, for MessageLong.
       return _fd == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(_fd.MessageLong, true);
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    /// <summary>
    /// Reads the application list under this repository's SyncRoot and returns a copy of the
    /// application whose ID equals the entry's AppID, or null.
    /// </summary>
    public override Application_ LoadUpperApplication_Ref(CallContext cntx , EventLog entity)
    {
      bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      var foundDatas = from d in Application_Repo.DataList where 
	  d.ID == entity.AppID
      select d.ShallowCopy();
      return foundDatas.SingleOrDefault();
      }
      finally
      {
      if(isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    /// <summary>
    /// Loads the parent application unless Application is in excludedSets, then recurses into that
    /// application's own parents.
    /// </summary>
    public void RepoLoadDependOnsRecurs(CallContext cntx, EventLog entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
    {
       if (entity == null) return;

       if (excludedSets == null || !excludedSets.Contains(EntitySetType.Application))
          {
            var applicationRepo = new Application_Repo();
            // An already loaded reference is kept, so only a missing one is fetched.
            if (entity.AppID != null  && entity.Application_Ref == null) entity.Application_Ref = LoadUpperApplication_Ref(cntx, entity);
            if (entity.Application_Ref != null)
            {
          applicationRepo.RepoLoadDependOnsRecurs(cntx, entity.Application_Ref, excludedSets, futherDrillSets);
      if (futherDrillSets != null)
      {
      // More than one drill entry for Application makes SingleOrDefault throw.
      var futherDrillAtThisSet = futherDrillSets.Where(d => d.SetType == EntitySetType.Application).SingleOrDefault();
      if (futherDrillAtThisSet != null)
      {
      var exSets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
      // EventLog is excluded so the application's dependents load does not come back down to event
      // logs; RelatedSets adds further exclusions.
      exSets.Add(EntitySetType.EventLog);
      if (futherDrillAtThisSet.RelatedSets != null && futherDrillAtThisSet.RelatedSets.Length > 0)
      exSets.AddRange(futherDrillAtThisSet.RelatedSets);
                applicationRepo.RepoLoadDependentsRecurs(cntx, entity.Application_Ref, exSets.ToArray(), futherDrillSets);
      }
      }
      }
      }

    }

    public override IEnumerable<EventLocation> RepoQueryLowerEventLocations(CallContext cntx, EventLog entity, SortToken queryptr)
    {
    // Passes false, so the results are the stored location objects themselves.
    return _QueryLowerEventLocations(cntx, entity, queryptr, false);
    }
    
    /// <summary>
    /// The results are built into a list while the lock is held. A query provider that is not an
    /// EventLocationRepoBase.QueryProvider gives null and throws at qp.Source.
    /// </summary>
    private IEnumerable<EventLocation> _QueryLowerEventLocations(CallContext cntx, EventLog entity, SortToken queryptr, bool shallowCopy)
    {
    bool isLocked = false;
    try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      // Without a queryptr every location whose EventID equals this entry's ID is returned.
      if (queryptr == null)
        {
        return (from d in EventLocationRepo.DataList where 
	        d.EventID == entity.ID
        select shallowCopy? d.ShallowCopy(): d).ToList();
        }

      IEnumerable<EventLocation> queryable = from d in EventLocationRepo.DataList where
	      d.EventID == entity.ID
      select d;
      var qp = queryptr.Provider as EventLocationRepoBase.QueryProvider;
      qp.Source = queryable;
      bool doNormalQuery;
      // GenQuery applies the provider's filtering to Source; a false doNormalQuery ends in an
      // exception.
      queryable = qp.GenQuery(cntx, null , out doNormalQuery);
      if(doNormalQuery)
      {
      return (from d in queryable select shallowCopy? d.ShallowCopy(): d).ToList();
      }
      else throw new Exception("syntax error");
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }
    
    public override IEnumerable<EventLocation> RepoQueryAllLowerEventLocations(CallContext cntx, EventLog entity, SortToken queryptr)
    {
    // Passes true, so the results are copies of the stored locations.
    return _QueryLowerEventLocations(cntx, entity, queryptr, true);
    }
    /// <summary>
    /// Loads the locations unless EventLocation is in excludedSets, then loads each location's
    /// parents and children.
    /// </summary>
    public void RepoLoadDependentsRecurs(CallContext cntx, EventLog entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
    {   
      if(excludedSets == null || !excludedSets.Contains(EntitySetType.EventLocation))
      {
      var foundDatas =  _QueryLowerEventLocations(cntx, entity, null , true).ToArray();
      var childRepo = new EventLocationRepo();
      foreach (var d in foundDatas)
      {
        var exSets = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
        // EventLog is added only for the parent pass so it does not reload this entry; the child
        // pass gets the original excludedSets.
        exSets.Add(EntitySetType.EventLog);
        childRepo.RepoLoadDependOnsRecurs(cntx, d, exSets.ToArray(), futherDrillSets);
        childRepo.RepoLoadDependentsRecurs(cntx, d, excludedSets, futherDrillSets);
      }
      // The loaded copies land in ChangedEventLocations, so a later RepoAddOrUpdate of this entry
      // passes each of them to the location repository's save.
      entity.ChangedEventLocations = foundDatas;
      }
      
    }

    public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
    {
     bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      // Without a queryptr the count covers the whole list; otherwise it counts what GenQuery
      // leaves.
      IEnumerable<EventLog> queryable = from d in DataList select d;
      if (queryptr == null)
        {
        return queryable.Count();
        }
      // The provider must be an EventLogRepoBase.QueryProvider; qp.Source fails with any other
      // provider.
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      qp.Source = queryable;
      bool doNormalQuery;
      queryable = qp.GenQuery(cntx, null , out doNormalQuery);
      if(doNormalQuery)
      {
        return queryable.Count();
      }
      else throw new Exception("syntax error");
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    public override IEnumerable<EventLog> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
    {
      // Passes false, so callers get the stored objects themselves.
      return _Query(cntx, queryptr, maxcount, false);
    }

      /// <summary>
      /// shallowCopy false returns the live stored objects. With or without a queryptr the results
      /// are materialized under the lock.
      /// </summary>
      private IEnumerable<EventLog> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
      {
         bool isLocked = false;

        try
      {
        System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
          if (queryptr == null)
          {
            var tmp = from d in DataList
                      select shallowCopy? d.ShallowCopy():d;
            if (maxcount.HasValue)
              tmp = tmp.Take(maxcount.Value);
            return tmp.ToList();
          }
          IEnumerable<EventLog> queryable = from d in DataList select d;
          var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
          qp.Source = queryable;
          bool doNormalQuery;
          queryable = qp.GenQuery(cntx, null, out doNormalQuery);
          if (doNormalQuery)
          {
            if (maxcount.HasValue)
              queryable = queryable.Take(maxcount.Value);
            return (from d in queryable
                   select shallowCopy? d.ShallowCopy(): d).ToList();
          }
          else throw new Exception("syntax error");
        }
        finally
        {
          if (isLocked)
            System.Threading.Monitor.Exit(SyncRoot);
        }
      }

    public override IEnumerable<EventLog> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
    {
      // Passes true, so callers get copies.
      return _Query(cntx, queryptr, maxcount, true);
    }
    public override long RepoConstraintQueryCount(CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr)
    {
       bool isLocked = false;
       try
      {
       System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      // A null AppIDWrap applies no filter; otherwise only entries whose AppID equals KeyValue
      // count.
      IEnumerable<EventLog> queryable =  from d in DataList
                  
                  where (constraints.AppIDWrap != null ? d.AppID == constraints.AppIDWrap.KeyValue  : true)
          
          select d;
      if (queryptr == null)
        {
        return queryable.Count();
        }
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      qp.Source = queryable;
      bool doNormalQuery;
      queryable = qp.GenQuery(cntx, null , out doNormalQuery);
      if(doNormalQuery)
      return queryable.Count();
      else throw new Exception("syntax error");
      }
      finally
      {
       if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, EventLogSetConstraints[] cnstSets, SortToken queryptr)
    {
    bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
        var retVal = new List<ConstraintsPtr>();
        // Each constraint set is counted separately and reported only when it matches something.
        // Example: counts 2, 0 and 5 give pointers with FkeysIndex 0 and 2 and ItemCount 2 and 5.
        for(int i = 0 ; i < cnstSets.Length ; i++)
        {
      var constraints = cnstSets[i];
      var queryable = from d in DataList where (constraints.AppIDWrap != null ? d.AppID == constraints.AppIDWrap.KeyValue  : true)
                  
                  select d;
      if (queryptr == null)
        {
      var cnt = queryable.Count();
      if(cnt > 0) retVal.Add(new ConstraintsPtr() { FkeysIndex=i, ItemCount=cnt });
      }
      else
      {
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      // The same provider is reused for each set; Source is replaced on every pass.
      qp.Source = queryable;
      bool doNormalQuery;
      queryable = qp.GenQuery(cntx, null , out doNormalQuery);
      if(doNormalQuery)
      {
      var cnt = queryable.Count();
      if(cnt > 0) retVal.Add(new ConstraintsPtr() { FkeysIndex=i, ItemCount=cnt });
      }
      else throw new Exception("syntax error");
      }
        }
      return retVal.ToArray();
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    public override IEnumerable<EventLog> RepoConstraintQuery(CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr, int? maxcount = null)
    {
      // Passes false, so callers get the stored objects themselves.
      return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
    }
    private IEnumerable<EventLog> _ConstraintQuery(CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
    {
       bool isLocked = false;
       try
      {
       System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      if (queryptr == null)
        {
    // Same AppIDWrap filter as RepoConstraintQueryCount, with copies made only when shallowCopy is
    // true.
    var queryable =  from d in DataList
                 where (constraints.AppIDWrap != null ? d.AppID == constraints.AppIDWrap.KeyValue  : true)
           
        select shallowCopy? d.ShallowCopy():d;
        if (maxcount.HasValue) queryable = queryable.Take(maxcount.Value);
        return queryable.ToList();
        }
      IEnumerable<EventLog> queryable2 =  from d in DataList
                 where (constraints.AppIDWrap != null ? d.AppID == constraints.AppIDWrap.KeyValue  : true)
      
          select d;
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      qp.Source = queryable2;
      bool doNormalQuery;
      queryable2 = qp.GenQuery(cntx, null , out doNormalQuery);
      if(doNormalQuery)
      {
        if (maxcount.HasValue) queryable2 = queryable2.Take(maxcount.Value);
      return (from d in queryable2
      select shallowCopy? d.ShallowCopy():d).ToList();
      }
      else throw new Exception("syntax error");
      }
      finally
      {
      if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

  public override IEnumerable<EventLog> RepoConstraintQueryAll(CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr, int? maxcount = null)
  {
  // Passes true, so callers get copies.
  return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
  }
  
  /// <summary>
  /// queryptr must not be null, and pagesize must be positive, since cnt % pagesize throws for
  /// zero. prevlast is passed to GenQuery.
  /// </summary>
  public override EventLogPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, EventLog prevlast , int? maxblocks = null)
  {
   bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      IEnumerable<EventLog> queryable = from d in DataList select d;
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      qp.Source = queryable;
      bool doNormalQuery;
      queryable = qp.GenQuery(cntx, prevlast , out doNormalQuery);
      if(!doNormalQuery) throw new Exception("syntax error");
      var cnt = queryable.Count();
      int totalpg ,remainder;
      bool lastBlockStatus;
      if (maxblocks.HasValue)
        {
        // Example with 25 items and pagesize 10: without maxblocks, remainder is 5 and totalpg is
        // 3; with maxblocks 2, 25 exceeds 20, so totalpg is 2, remainder is 0 and the block is not
        // the last.
        if (cnt > maxblocks.Value * pagesize)
          {
          totalpg = maxblocks.Value;
          remainder = 0;
          lastBlockStatus = false;
          }
        else
          {
          remainder = cnt % pagesize;
          totalpg = remainder != 0? cnt / pagesize + 1 : cnt / pagesize;
          lastBlockStatus = true;
          }
        }
      else
        {
        remainder = cnt % pagesize;
        totalpg = remainder != 0 ? cnt / pagesize + 1 : cnt / pagesize;
        lastBlockStatus = true;
        }
      var retVal = new EventLogPageBlock();
      retVal.TotalEntities = cnt;
      // TotalPages counts every page of the query, even when maxblocks limits how many pages this
      // block describes.
      retVal.TotalPages =  cnt%pagesize == 0? cnt/pagesize: cnt/pagesize+1;
      if (totalpg > 0)
      {
      var foundPgdBoundaryItems = new List<EventLog>();
      for(int i = 0 ; i < totalpg ; i++)
      {
      // Every page holds pagesize items except a short last one. With 25 and 10, page 2 takes 5
      // items, so its first item is at index 20 and its last at index 24.
      var took = i < totalpg-1 ? pagesize : (remainder == 0 ? pagesize : remainder);
      var firstItem = i == 0 ? queryable.Take(1).Single() : queryable.Skip(i * pagesize).Take(1).Single();
      // Boundary items are stored in pairs, first then last, so page k uses positions 2k and 2k+1
      // below.
      foundPgdBoundaryItems.Add(firstItem.ShallowCopy());
      var lastItem = queryable.Skip(i * pagesize + took - 1).Take(1).Single();
      foundPgdBoundaryItems.Add(lastItem.ShallowCopy());
      }
      var pgList = new List<EventLogPage>();
      for(int i = 0 ; i < foundPgdBoundaryItems.Count; i+=2)
        {
        var pg = new EventLogPage(0);
        pg.Index_ = i / 2;
        pg.FirstItem = foundPgdBoundaryItems[i];
        pg.LastItem = foundPgdBoundaryItems[i + 1];
        pgList.Add(pg);
        }
      
      retVal.IsLastBlock = lastBlockStatus;
      if (maxblocks.HasValue && !retVal.IsLastBlock)
        retVal.IsLastBlock = foundPgdBoundaryItems.Count < maxblocks.Value;
      if (retVal.IsLastBlock && pgList.Count > 0) pgList[pgList.Count - 1].IsLastPage = true;

      retVal.Pages = pgList.ToArray();
      retVal.BlockCount = pgList.Count;
      }
      else
      {
      retVal.BlockCount = 0;
      retVal.IsLastBlock = true;
      // An empty result still gives one blank page, with BlockCount 0 and IsLastBlock true.
      retVal.Pages = new EventLogPage[] { new EventLogPage(0) };
      }
      return retVal;
      }
      finally
      {
       if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    }

    public override IEnumerable<EventLog> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, EventLog prevlast)
    {
    bool isLocked = false;
      try
      {
      System.Threading.Monitor.Enter(SyncRoot, ref isLocked);
      IEnumerable<EventLog> queryable = from d in DataList select d;
      // queryptr must not be null; prevlast is passed to GenQuery.
      var qp = queryptr.Provider as EventLogRepoBase.QueryProvider;
      qp.Source = queryable;
      bool doNormalQuery;
      queryable = qp.GenQuery(cntx, prevlast , out doNormalQuery);
      if(!doNormalQuery) throw new Exception("syntax error");
      // Takes at most pagesize items; the count is checked first, so a short result is taken
      // whole.
      var temp = queryable.Count() > pagesize ? queryable.Select(d=>d).Take(pagesize).ToList() : queryable.ToList();
      // The list is built under the lock, but the copies are made when the caller enumerates the
      // result, after the lock is released.
      return temp.Select(d=>d.ShallowCopy());
      }
      finally
      {
       if (isLocked)
      System.Threading.Monitor.Exit(SyncRoot);
      }
    
    }
      
  }
}
