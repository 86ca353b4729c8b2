/*
 * Keeps User records in a static in-memory list and serves add, update, remove, lookup, query and
 * paging requests against it, with one static lock held around the list work. Add or update finds
 * the stored user by Username. It merges the modified fields into that stored object, or stores a
 * shallow copy as a new row. It then passes the entity's changed app-member, profile and role
 * children to their own repositories, stamped with the user's ID. Removal deletes those children
 * before the user, and graph loading fills the same changed-child arrays that add or update later
 * pushes back. Queries return either the stored objects or shallow copies, optionally filtered by
 * the query provider carried on a SortToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
  
public class  UserRepo : UserRepoBase
   { 
      /// <summary>
      /// Static and shared by every UserRepo instance. The public add, remove, lookup, query and
      /// paging methods take it, so list reads and writes in those methods do not interleave with
      /// each other.
      /// </summary>
      private static Object SyncRoot = new Object();
      /// <summary>
      /// Stays null until DataList is first read. InitRelationship and ResetRelationship test this
      /// field rather than the property, so they do nothing before any user has been stored.
      /// </summary>
      internal static List<User> _dataList = null;
      internal static List<User> DataList
      {
         get
         {
            // Creates the list on first read and returns the same instance afterwards.
            return _dataList ?? (_dataList = new List<User>());
         }
      }

      /// <summary>
      /// Gives each stored user deferred LINQ queries over the child repositories' static lists,
      /// matched on UserID. The queries run only when enumerated, so later adds and removes in
      /// those lists show up without calling this again. It does not take SyncRoot.
      /// </summary>
      internal static void InitRelationship()
      {
         if (_dataList == null) return;

         foreach (var userRow in 
                     (from d in _dataList 
                     select d))
         {
            // The query captures userRow and reads userRow.ID each time it is enumerated. A later
            // change to the stored row's ID therefore changes which children it finds.
            userRow.UserAppMemberEnum = from d in UserAppMemberRepo.DataList where d.UserID==userRow.ID select d;

            userRow.UserProfileEnum = from d in UserProfileRepo.DataList where d.UserID==userRow.ID select d;

            userRow.UsersInRoleEnum = from d in UsersInRoleRepo.DataList where d.UserID==userRow.ID select d;

userRow.DistinctString = null;
         }
      }

      internal static void ResetRelationship()
      {
         if (_dataList == null) return;

         foreach (var userRow in 
                     (from d in _dataList 
                     select d))
         {
         }
      }


    

      /// <summary>
      /// Returns null for every member name and set ID.
      /// </summary>
      public override string NextJoin(string membname, string psetid)
      {
         
         return null;
      }

      /// <summary>
      /// Reports the store as present for any context, since the data lives in the static list.
      /// </summary>
      public override bool RepoDoesExist(CallContext cntx)
      {
         
         return true;
      }

      /// <summary>
      /// Holds SyncRoot for the whole add-or-update, including the calls into the child
      /// repositories. This way the Username lookup and the insert or merge cannot interleave with
      /// another locked call on this class.
      /// </summary>
      public override UserUpdateResult RepoAddOrUpdate(CallContext  cntx, User entity)
      {
         lock(SyncRoot)
         {
            return _repoAddOrUpdate(cntx, entity);
         }
      }

      /// <summary>
      /// Converts each date to UTC and cuts it to millisecond precision by formatting it as text
      /// and parsing it back with a "+00:00" offset. For example, 12:00:00.1234567 UTC becomes
      /// 12:00:00.123 UTC. Null nullable dates are left as they are.
      /// </summary>
      public static void NormalizeDateTime(User entity)
      {
         DateTime dateTime;

      	dateTime = entity.CreateOn;
         // ToUniversalTime treats a Local or Unspecified Kind as local time, so an Unspecified
         // value is shifted by the machine's offset. A value that is already Utc is not converted
         // again.
         if(dateTime.Kind != DateTimeKind.Utc) dateTime = dateTime.ToUniversalTime();
         var timeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
         // Parsing a string that carries an offset gives a Local-kind DateTime. The
         // ToUniversalTime call turns it back into the same instant with Kind set to Utc.
         entity.CreateOn = DateTime.Parse(timeString + "+00:00").ToUniversalTime();

      	if(entity.FailedPasswordAnswerAttemptWindowStart!=null)
      	{
      		dateTime = entity.FailedPasswordAnswerAttemptWindowStart.Value;
         	if(dateTime.Kind != DateTimeKind.Utc) dateTime = dateTime.ToUniversalTime();
         	timeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        	entity.FailedPasswordAnswerAttemptWindowStart = DateTime.Parse(timeString + "+00:00").ToUniversalTime();
      	}

      	if(entity.FailedPasswordAttemptWindowStart!=null)
      	{
      		dateTime = entity.FailedPasswordAttemptWindowStart.Value;
         	if(dateTime.Kind != DateTimeKind.Utc) dateTime = dateTime.ToUniversalTime();
         	timeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        	entity.FailedPasswordAttemptWindowStart = DateTime.Parse(timeString + "+00:00").ToUniversalTime();
      	}

      	if(entity.LastLoginDate!=null)
      	{
      		dateTime = entity.LastLoginDate.Value;
         	if(dateTime.Kind != DateTimeKind.Utc) dateTime = dateTime.ToUniversalTime();
         	timeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        	entity.LastLoginDate = DateTime.Parse(timeString + "+00:00").ToUniversalTime();
      	}

      	if(entity.LastPasswordChangedDate!=null)
      	{
      		dateTime = entity.LastPasswordChangedDate.Value;
         	if(dateTime.Kind != DateTimeKind.Utc) dateTime = dateTime.ToUniversalTime();
         	timeString = dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        	entity.LastPasswordChangedDate = DateTime.Parse(timeString + "+00:00").ToUniversalTime();
      	}
      }

      /// <summary>
      /// Matches on Username, not ID. A new name inserts a shallow copy of the entity. An existing
      /// name merges into the stored object, or else ignores or throws, depending on the entity's
      /// flags and the context. Either way the caller's entity is then marked persisted and clean,
      /// and its changed children are passed to their repositories. The result's UpdatedItem is the
      /// caller's entity, not the stored object.
      /// </summary>
      private UserUpdateResult _repoAddOrUpdate(CallContext cntx, User entity)
      {
         var result = new UserUpdateResult
         {
            UpdatedItem = entity
         };


         // Runs before the lookup and the copy, so both the stored row and the caller's entity end
         // up with the normalized values.
         NormalizeDateTime(entity);
          entity.NormalizeValues();

         // Username is the identity key here. SingleOrDefault returns null when no stored user has
         // this name and throws when more than one does.
         User oldEntity =
                  (from d in DataList 
                  where d.Username == entity.Username
                  select d).SingleOrDefault();


         if (oldEntity == null)
         {
            
            string _ID;
            // Only a null or empty ID is replaced with a new GUID string. A caller-supplied ID is
            // kept on insert.
            if (string.IsNullOrEmpty(entity.ID)) entity.ID = Guid.NewGuid().ToString();
            // Insert New Item
            {
               // The list keeps a shallow copy, not the caller's object. Later changes to the
               // caller's entity do not reach the stored row unless it is passed through this
               // method again.
               oldEntity = entity.ShallowCopy(true, false, true);


               DataList.Add(oldEntity);
               
               // The new ID is copied into a local, and the deferred child queries below filter on
               // that local.
               _ID = oldEntity.ID;
               oldEntity.UserAppMemberEnum = from d in UserAppMemberRepo.DataList where d.UserID==_ID select d;

               oldEntity.UserProfileEnum = from d in UserProfileRepo.DataList where d.UserID==_ID select d;

               oldEntity.UsersInRoleEnum = from d in UsersInRoleRepo.DataList where d.UserID==_ID select d;

               oldEntity.IsPersisted = true;
               oldEntity.IsEntityChanged = false;
               oldEntity.DistinctString = null;
               result.OpStatus |= OpStatus.Inserted;
               // The caller's entity is handed to the update event, not the stored copy.
               RDBContext.OnEntityUpdated(EntitySetType.User, result.OpStatus, entity);
            }
         }
         else
         {
            // Checks IsModified flag, skip updating object if no change happend. 
            bool modified = entity.IsPasswordModified ||
                                            entity.IsPasswordFormatModified ||
                                            entity.IsPasswordQuestionModified ||
                                            entity.IsPasswordAnswerModified ||
                                            entity.IsFirstNameModified ||
                                            entity.IsLastNameModified ||
                                            entity.IsIsAnonymousModified ||
                                            entity.IsIsApprovedModified ||
                                            entity.IsPasswordSaltModified ||
                                            entity.IsStatusModified ||
                                            entity.IsEmailModified ||
                                            entity.IsTimeZoneModified ||
                                            entity.IsFailedPasswordAnswerAttemptCountModified ||
                                            entity.IsFailedPasswordAnswerAttemptWindowStartModified ||
                                            entity.IsFailedPasswordAttemptCountModified ||
                                            entity.IsFailedPasswordAttemptWindowStartModified ||
                                            entity.IsLastLoginDateModified ||
                                            entity.IsLastPasswordChangedDateModified;

            // An update goes ahead when the caller's entity is already marked persisted, when the
            // context allows overwriting, or when no field is flagged modified. An unpersisted
            // entity that carries changes and collides with an existing Username goes to the else
            // branch instead.
            if (entity.IsPersisted || cntx.OverrideExisting || !modified)
            {

               // Walks the list only to reach the stored row with this Username; oldEntity already
               // refers to it. The loop stops at the first match.
               for (var idx = 0; idx < DataList.Count; idx++)
               {
                  if(DataList[idx].Username == entity.Username)
                  {
                     // When the Username matches but the IDs differ, the stored ID wins. The
                     // caller's entity is rewritten and the result gains PrimaryKeyUpdated, so
                     // later child stamping uses the stored ID.
                     if(entity.ID != oldEntity.ID)
                     {
                        entity.ID = oldEntity.ID;
                        result.OpStatus |= OpStatus.PrimaryKeyUpdated;
                     }
                     if(modified)
                     {
                        // Entity is ready for update, even during newDataMode
                        User.MergeChanges(entity, oldEntity);
                        // MergeChanges has just copied the flagged fields onto the stored row, and
                        // the stored row's flags are cleared here. The next call therefore sees
                        // only new changes.
                        oldEntity.IsPasswordModified=false;
                        oldEntity.IsPasswordFormatModified=false;
                        oldEntity.IsPasswordQuestionModified=false;
                        oldEntity.IsPasswordAnswerModified=false;
                        oldEntity.IsFirstNameModified=false;
                        oldEntity.IsLastNameModified=false;
                        oldEntity.IsIsAnonymousModified=false;
                        oldEntity.IsIsApprovedModified=false;
                        oldEntity.IsPasswordSaltModified=false;
                        oldEntity.IsStatusModified=false;
                        oldEntity.IsEmailModified=false;
                        oldEntity.IsTimeZoneModified=false;
                        oldEntity.IsFailedPasswordAnswerAttemptCountModified=false;
                        oldEntity.IsFailedPasswordAnswerAttemptWindowStartModified=false;
                        oldEntity.IsFailedPasswordAttemptCountModified=false;
                        oldEntity.IsFailedPasswordAttemptWindowStartModified=false;
                        oldEntity.IsLastLoginDateModified=false;
                        oldEntity.IsLastPasswordChangedDateModified=false;
                        result.OpStatus |= OpStatus.Updated;
                        // Raised only when at least one field was flagged modified.
                        RDBContext.OnEntityUpdated(EntitySetType.User, result.OpStatus, entity);

                     }
                     else if((result.OpStatus & OpStatus.PrimaryKeyUpdated) == 0)
                     {
                           // UnChanged is reported only when nothing was merged and the ID was not
                           // rewritten.
                           result.OpStatus |= OpStatus.UnChanged;
                     }
                     break;
                  }
               }
            }
            else
            {
                // With IgnoreInvalideItems set, the result is marked Ignored and execution
                // continues. The flag reset and the child passes below still run in that case.
                if (cntx.IgnoreInvalideItems) result.OpStatus |= OpStatus.Ignored; else throw new Exception("Overwriting existing entity is not allowed");
            }
         }
         
         // Runs on every path that does not throw. After it, the caller's entity counts as
         // persisted with no modified fields, which lets it pass the check above on a later call.
         entity.IsPersisted = true;
         entity.IsEntityChanged = false;
         entity.DistinctString = null;
         entity.IsPasswordModified=false;
         entity.IsPasswordFormatModified=false;
         entity.IsPasswordQuestionModified=false;
         entity.IsPasswordAnswerModified=false;
         entity.IsFirstNameModified=false;
         entity.IsLastNameModified=false;
         entity.IsIsAnonymousModified=false;
         entity.IsIsApprovedModified=false;
         entity.IsPasswordSaltModified=false;
         entity.IsStatusModified=false;
         entity.IsEmailModified=false;
         entity.IsTimeZoneModified=false;
         entity.IsFailedPasswordAnswerAttemptCountModified=false;
         entity.IsFailedPasswordAnswerAttemptWindowStartModified=false;
         entity.IsFailedPasswordAttemptCountModified=false;
         entity.IsFailedPasswordAttemptWindowStartModified=false;
         entity.IsLastLoginDateModified=false;
         entity.IsLastPasswordChangedDateModified=false;
      	// Update UserAppMember[0..*,uk_Userappmember_Userid_Applicationid] repeated
if(entity.ChangedUserAppMembers!=null)
{
// __idx is a cursor into the working list. The loop runs once per original child. A child that
// saves is removed, so the next one slides into the same slot; a child that fails moves the cursor
// on. Example with children a, b, c where b fails: a is removed, leaving [b,c] with __idx 0. Then
// b fails and __idx becomes 1. Then c is removed, leaving [b].
int __idx=0;
var __tmplst = new List<UserAppMember>(entity.ChangedUserAppMembers);
// The child repository comes from the RDBContext factory, not from a direct constructor call.
var UserAppMemberRepoBase = RDBContext.CreateUserAppMemberRepo();
for(int __x = 0; __x < entity.ChangedUserAppMembers.Length; __x++)
{
var __repItem = __tmplst[__idx];
// Stamps the child with the final user ID, which may be a new GUID or the stored ID that replaced
// the caller's. This links the child to the stored user.
__repItem.UserID = entity.ID;
var __addOrUpdate=UserAppMemberRepoBase.RepoAddOrUpdate(cntx, __repItem);
// A child counts as saved only when its repository reports no ConflictItem and returns a non-null
// UpdatedItem.
if((__addOrUpdate.ConflictItem==null)&&(__addOrUpdate.UpdatedItem!=null)  )  __tmplst.RemoveAt(__idx); else __idx++;
}
// The leftover list is stored and replaced with null only when it is empty, so children that failed
// are kept on the entity.
entity.ChangedUserAppMembers = __tmplst.ToArray();
// Reset IsChanged flag
if (__tmplst.Count == 0) entity.ChangedUserAppMembers=null;
}

      	// Update UserProfile[0..*,uk_Userproperty_Userid_Propname] repeated
if(entity.ChangedUserProfiles!=null)
{
// Profiles use the same cursor-and-remove pattern as app memberships. Saved items are dropped and
// failures stay on the entity.
int __idx=0;
var __tmplst = new List<UserProfile>(entity.ChangedUserProfiles);
var UserProfileRepoBase = RDBContext.CreateUserProfileRepo();
for(int __x = 0; __x < entity.ChangedUserProfiles.Length; __x++)
{
var __repItem = __tmplst[__idx];
__repItem.UserID = entity.ID;
var __addOrUpdate=UserProfileRepoBase.RepoAddOrUpdate(cntx, __repItem);
if((__addOrUpdate.ConflictItem==null)&&(__addOrUpdate.UpdatedItem!=null)  )  __tmplst.RemoveAt(__idx); else __idx++;
}
// The leftover profiles are stored back. The array becomes null only when every profile saved.
entity.ChangedUserProfiles = __tmplst.ToArray();
// Reset IsChanged flag
if (__tmplst.Count == 0) entity.ChangedUserProfiles=null;
}

      	// Update UsersInRole[0..*,uk_Usersinrole_Userid_Rolename] repeated
if(entity.ChangedUsersInRoles!=null)
{
// Role links use the same cursor-and-remove pattern, keyed by the user's final ID.
int __idx=0;
var __tmplst = new List<UsersInRole>(entity.ChangedUsersInRoles);
var UsersInRoleRepoBase = RDBContext.CreateUsersInRoleRepo();
for(int __x = 0; __x < entity.ChangedUsersInRoles.Length; __x++)
{
var __repItem = __tmplst[__idx];
__repItem.UserID = entity.ID;
var __addOrUpdate=UsersInRoleRepoBase.RepoAddOrUpdate(cntx, __repItem);
if((__addOrUpdate.ConflictItem==null)&&(__addOrUpdate.UpdatedItem!=null)  )  __tmplst.RemoveAt(__idx); else __idx++;
}
// The leftover role links are stored back. The array becomes null only when every link saved.
entity.ChangedUsersInRoles = __tmplst.ToArray();
// Reset IsChanged flag
if (__tmplst.Count == 0) entity.ChangedUsersInRoles=null;
}


         
         // OpStatus can combine flags, for example Updated together with PrimaryKeyUpdated.
         return result;
      }
      
      /// <summary>
      /// Holds SyncRoot across both the child deletions and the user deletion.
      /// </summary>
      public override void RepoRemove(CallContext cntx, User entity)
      {
         lock(SyncRoot)
         {
            _repoRemove(cntx, entity);
         }
      }

      /// <summary>
      /// Deletes dependents before the user itself. It matches on ID, unlike add or update, which
      /// matches on Username.
      /// </summary>
      private void _repoRemove(CallContext cntx, User entity)
      {

      	var UserAppMemberRepoBase = RDBContext.CreateUserAppMemberRepo();
      	// ToArray takes a snapshot, so the child repository can remove items from its list while
      	// this loop walks the copy.
      	UserAppMember[] __userappmemberDependentList = (from d in UserAppMemberRepo.DataList where d.UserID == entity.ID select d).ToArray();
				// Each dependent is removed through its own repository's RepoRemove.
				foreach(var eUser in __userappmemberDependentList) UserAppMemberRepoBase.RepoRemove(cntx, eUser);
				var UserProfileRepoBase = RDBContext.CreateUserProfileRepo();
      	UserProfile[] __profileDependentList = (from d in UserProfileRepo.DataList where d.UserID == entity.ID select d).ToArray();
				foreach(var eUser in __profileDependentList) UserProfileRepoBase.RepoRemove(cntx, eUser);
				var UsersInRoleRepoBase = RDBContext.CreateUsersInRoleRepo();
      	UsersInRole[] __userinroleDependentList = (from d in UsersInRoleRepo.DataList where d.UserID == entity.ID select d).ToArray();
				foreach(var eUser in __userinroleDependentList) UsersInRoleRepoBase.RepoRemove(cntx, eUser);


         // Retrieve item from list.


			int idx = -1;
         // Finds the first stored user with the same ID. idx stays -1 when there is none.
         for (var i=0; i < DataList.Count; i++)
         {
            if (DataList[i].ID == entity.ID)
            {
               idx = i;
               break;
            }
         }
				// When no stored user has the ID, nothing is removed and no event is raised. The
				// child deletions above still happened.
				if(idx != -1)
         {
            // The deferred child queries on the stored object are dropped before it leaves the
            // list, so anyone still holding it no longer sees live child data.
            DataList[idx].UserAppMemberEnum = null;
            DataList[idx].UserProfileEnum = null;
            DataList[idx].UsersInRoleEnum = null;

            DataList.RemoveAt(idx);
            // The event carries the caller's entity, not the removed stored object.
            RDBContext.OnEntityUpdated(EntitySetType.User, OpStatus.Deleted, entity);
         }
      }

      /// <summary>
      /// Retrives item from list.
      /// </summary>
      public override User RepoLookupByKey(CallContext cntx,string _ID)
      {
         User result;

         lock (SyncRoot)
         {
            // Returns a shallow copy or null. SingleOrDefault throws if two stored users share the
            // ID.
            result =
                   (from d in DataList 
                   where d.ID == _ID 
                   select d.ShallowCopy()).SingleOrDefault();

         }
         return result;
      }

      /// <summary>
      /// When the key is not found, entity is null. The parent loader does nothing, the dependents
      /// loader returns at its null check, and null is returned.
      /// </summary>
      public override User RepoLoadEntityGraphRecurs(CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
      {
         var entity = RepoLookupByKey(cntx, _ID);
         RepoLoadDependOnsRecurs(cntx, entity, excludedSets, futherDrillSets);
         RepoLoadDependentsRecurs(cntx, entity, excludedSets, futherDrillSets);
         return entity;
      }


      /// <summary>
      /// Retrives item from list.
      /// </summary>
      public override List<User> RepoLookupByNature(CallContext cntx, string _Username)
      {
         List<User> result;

         lock (SyncRoot)
         {
            // Returns shallow copies of every user with this Username, or an empty list when there
            // is none.
            result =
                   (from d in DataList 
                   where d.Username == _Username 
                   select d.ShallowCopy()).ToList();

         }

         return result;
      }

		/// <summary>
      /// Retrive parent dependency
		/// There is no Parent in this repository
      /// </summary>
      public void RepoLoadDependOnsRecurs(CallContext cntx, User entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
      {
      }
         
      /// <summary>
      /// Retrives Dependent List through UserAppMember(ApplicationID, UserID) FK uk_userappmember_userid_applicationid.UserId
      /// </summary>
		
      public override IEnumerable<UserAppMember> RepoQueryLowerUserAppMembers(CallContext cntx, User entity, SortToken queryptr)
      {
         // Passing false returns the stored child objects themselves, not copies.
         return _QueryLowerUserAppMembers(cntx, entity, queryptr, false);
      }
		
      /// <summary>
      /// The result is built and turned into a list while the lock is held. When shallowCopy is
      /// false the stored dependent
      /// objects themselves are returned. A provider that reports the query as not queryable causes
      /// an exception.
      /// </summary>
      private IEnumerable<UserAppMember> _QueryLowerUserAppMembers(CallContext cntx, User entity, SortToken queryptr, bool shallowCopy)
      {
         IEnumerable<UserAppMember> result;

         lock (SyncRoot)
         {
            // Without a SortToken, the UserID filter is built as a deferred query and becomes a
            // list at the end of the lock block.
            if (queryptr == null)
            {
               result = 
                   (from d in UserAppMemberRepo.DataList
                   where d.UserID == entity.ID
                   select shallowCopy == false ? d : d.ShallowCopy());
            }
            else
            {
               var selector = UserAppMemberRepo.DataList.Where(d => d.UserID == entity.ID);
               // The token's provider must be a UserAppMemberRepoBase.QueryProvider. The as cast
               // yields null for any other type, and the next line then throws.
               var provider = queryptr.Provider as UserAppMemberRepoBase.QueryProvider;
               // Setting Source changes the provider object held by the token, so the token's
               // provider is left pointing at this filtered list.
               provider.Source = selector;
					bool queryable;
               // null is passed where the paging methods pass the previous block's last item.
               result = provider.GenQuery(cntx, null, out queryable);
					if(queryable)
					   result = from d in result select shallowCopy == false ? d : d.ShallowCopy();
					else throw new Exception("syntax error");
            }
            // The result becomes a list before the lock is released, so callers never enumerate
            // the live list outside the lock.
            result = result.ToList();
         }

         return result;
      }
		
      public override IEnumerable<UserAppMember> RepoQueryAllLowerUserAppMembers(CallContext cntx, User entity, SortToken queryptr)
      {
         // Passing true returns shallow copies, so the caller can change them without touching the
         // stored rows.
         return _QueryLowerUserAppMembers(cntx, entity, queryptr, true);
      }
         
      /// <summary>
      /// Retrives Dependent List through UserProfile(UserID, PropName) FK uk_userproperty_userid_propname.UserId
      /// </summary>
		
      public override IEnumerable<UserProfile> RepoQueryLowerUserProfiles(CallContext cntx, User entity, SortToken queryptr)
      {
         // Returns the stored profile objects themselves.
         return _QueryLowerUserProfiles(cntx, entity, queryptr, false);
      }
		
      /// <summary>
      /// Uses the same filter, provider and copy rules as the app-member query, applied to
      /// UserProfileRepo.DataList.
      /// </summary>
      private IEnumerable<UserProfile> _QueryLowerUserProfiles(CallContext cntx, User entity, SortToken queryptr, bool shallowCopy)
      {
         IEnumerable<UserProfile> result;

         lock (SyncRoot)
         {
            if (queryptr == null)
            {
               result = 
                   (from d in UserProfileRepo.DataList
                   where d.UserID == entity.ID
                   select shallowCopy == false ? d : d.ShallowCopy());
            }
            else
            {
               var selector = UserProfileRepo.DataList.Where(d => d.UserID == entity.ID);
               var provider = queryptr.Provider as UserProfileRepoBase.QueryProvider;
               provider.Source = selector;
					bool queryable;
               result = provider.GenQuery(cntx, null, out queryable);
					if(queryable)
					   result = from d in result select shallowCopy == false ? d : d.ShallowCopy();
					else throw new Exception("syntax error");
            }
            result = result.ToList();
         }

         return result;
      }
		
      /// <summary>
      /// Returns shallow copies of the user's profiles.
      /// </summary>
      public override IEnumerable<UserProfile> RepoQueryAllLowerUserProfiles(CallContext cntx, User entity, SortToken queryptr)
      {
         return _QueryLowerUserProfiles(cntx, entity, queryptr, true);
      }
         
      /// <summary>
      /// Retrives Dependent List through UsersInRole(UserID, RoleName) FK uk_usersinrole_userid_rolename.UserId
      /// </summary>
		
      public override IEnumerable<UsersInRole> RepoQueryLowerUsersInRoles(CallContext cntx, User entity, SortToken queryptr)
      {
         // Returns the stored role-link objects themselves.
         return _QueryLowerUsersInRoles(cntx, entity, queryptr, false);
      }
		
      /// <summary>
      /// Uses the same filter, provider and copy rules as the app-member query, applied to
      /// UsersInRoleRepo.DataList.
      /// </summary>
      private IEnumerable<UsersInRole> _QueryLowerUsersInRoles(CallContext cntx, User entity, SortToken queryptr, bool shallowCopy)
      {
         IEnumerable<UsersInRole> result;

         lock (SyncRoot)
         {
            if (queryptr == null)
            {
               result = 
                   (from d in UsersInRoleRepo.DataList
                   where d.UserID == entity.ID
                   select shallowCopy == false ? d : d.ShallowCopy());
            }
            else
            {
               var selector = UsersInRoleRepo.DataList.Where(d => d.UserID == entity.ID);
               var provider = queryptr.Provider as UsersInRoleRepoBase.QueryProvider;
               provider.Source = selector;
					bool queryable;
               result = provider.GenQuery(cntx, null, out queryable);
					if(queryable)
					   result = from d in result select shallowCopy == false ? d : d.ShallowCopy();
					else throw new Exception("syntax error");
            }
            result = result.ToList();
         }

         return result;
      }
		
      /// <summary>
      /// Returns shallow copies of the user's role links.
      /// </summary>
      public override IEnumerable<UsersInRole> RepoQueryAllLowerUsersInRoles(CallContext cntx, User entity, SortToken queryptr)
      {
         return _QueryLowerUsersInRoles(cntx, entity, queryptr, true);
      }
         
      /// <summary>
      /// For each child set not excluded, it loads shallow copies, fills their separately loaded
      /// fields, and recurses into the child repository. It then stores the array in the entity's
      /// changed-child arrays. Those are the arrays add or update sends back to the child
      /// repositories, so saving a loaded graph writes these children again.
      /// </summary>
      public void RepoLoadDependentsRecurs(CallContext cntx, User entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
      {
      	if(entity == null) return;
      	if(excludedSets==null || !excludedSets.Contains(EntitySetType.UserAppMember))
      	{
         	// Uses copies, so filling fields on the loaded children does not change the stored
         	// rows.
         	var List_UserAppMember = _QueryLowerUserAppMembers(cntx, entity, null, true).ToArray();
				// This child repository is created directly, not through the RDBContext factory
				// that add, update and remove use.
				var UserAppMemberRepoBase = new UserAppMemberRepo();
            foreach (var e_UserAppMember in List_UserAppMember)
            {
               // Only the first tuple item, the value, is kept. IsCommentLoaded then marks the
               // field as filled.
               e_UserAppMember.Comment = UserAppMemberRepoBase.RepoLoadEntityComment(cntx, e_UserAppMember.ApplicationID, e_UserAppMember.UserID).Item1;
               e_UserAppMember.IsCommentLoaded = true;
               
               // A fresh exclusion list is built for each child and User is added, so the child's
               // parent loading does not come back to load this user. The dependents call below
               // gets the caller's original exclusions.
               List<EntitySetType> excludedTree = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
               excludedTree.Add(EntitySetType.User);
					UserAppMemberRepoBase.RepoLoadDependOnsRecurs(cntx, e_UserAppMember, excludedTree.ToArray(), futherDrillSets);
         		UserAppMemberRepoBase.RepoLoadDependentsRecurs(cntx, e_UserAppMember, excludedSets, futherDrillSets);
            }
         	entity.ChangedUserAppMembers = List_UserAppMember;
      	}


      	if(excludedSets==null || !excludedSets.Contains(EntitySetType.UserProfile))
      	{
         	// Profiles are copies as well, and both stored value fields are loaded for each one
         	// before it recurses.
         	var List_Profile = _QueryLowerUserProfiles(cntx, entity, null, true).ToArray();
				var UserProfileRepoBase = new UserProfileRepo();
            foreach (var e_Profile in List_Profile)
            {
               e_Profile.BinaryValue = UserProfileRepoBase.RepoLoadEntityBinaryValue(cntx, e_Profile.ID).Item1;
               e_Profile.IsBinaryValueLoaded = true;
               e_Profile.StringValue = UserProfileRepoBase.RepoLoadEntityStringValue(cntx, e_Profile.ID).Item1;
               e_Profile.IsStringValueLoaded = true;
               
               List<EntitySetType> excludedTree = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
               excludedTree.Add(EntitySetType.User);
					// User is excluded from the profile's parent loading for the same reason as
					// with app members.
					UserProfileRepoBase.RepoLoadDependOnsRecurs(cntx, e_Profile, excludedTree.ToArray(), futherDrillSets);
         		UserProfileRepoBase.RepoLoadDependentsRecurs(cntx, e_Profile, excludedSets, futherDrillSets);
            }
         	entity.ChangedUserProfiles = List_Profile;
      	}


      	if(excludedSets==null || !excludedSets.Contains(EntitySetType.UsersInRole))
      	{
         	// Role links need no extra field loading and go straight to the recursive loads.
         	var List_UserInRole = _QueryLowerUsersInRoles(cntx, entity, null, true).ToArray();
				var UsersInRoleRepoBase = new UsersInRoleRepo();
            foreach (var e_UserInRole in List_UserInRole)
            {
               
               List<EntitySetType> excludedTree = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
               excludedTree.Add(EntitySetType.User);
					UsersInRoleRepoBase.RepoLoadDependOnsRecurs(cntx, e_UserInRole, excludedTree.ToArray(), futherDrillSets);
         		UsersInRoleRepoBase.RepoLoadDependentsRecurs(cntx, e_UserInRole, excludedSets, futherDrillSets);
            }
         	entity.ChangedUsersInRoles = List_UserInRole;
      	}

      }

      

      /// <summary>
      /// Counts all stored users, or only those the token's provider keeps. A provider that reports
      /// the query as not queryable causes an exception.
      /// </summary>
      public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
      {
         long result;
         lock (SyncRoot)
         {
            var selector = (from d in DataList select d);
				// Starts true for the plain count. It is overwritten by GenQuery whenever a token
				// is given.
				bool queryable = queryptr == null;
				if(queryptr == null)
					result = selector.Count();
				else
				{
               // The provider must be a UserRepoBase.QueryProvider, or the cast yields null and
               // the next line throws.
               var provider = queryptr.Provider as UserRepoBase.QueryProvider;
               provider.Source = selector;
            	selector = provider.GenQuery(cntx, null, out queryable);
					if(queryable) result = selector.Count();
					else throw new Exception("syntax error");
				}
         }
         return result;
      }


      /// <summary>
      /// Passes false, so the caller gets the stored User objects.
      /// </summary>
      public override IEnumerable<User> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
      {
         return _Query(cntx, queryptr, maxcount, false);
      }

		/// <summary>
		/// When queryptr is given, the provider filters the stored objects and copying happens
		/// afterwards. RepoQuery passes false and receives stored objects, while RepoQueryAll
		/// passes true and receives copies. Take and the query run while the lock is held, and
		/// the result is returned as a list.
		/// </summary>
		private IEnumerable<User> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
      {
         IEnumerable<User> result;

         lock (SyncRoot)
         {
            // Without a token, copying is built into the selector. With a token, raw stored
            // objects go to the provider first and copying happens after filtering.
            var selector = (queryptr == null) ? 
                   (from d in DataList 
                   select shallowCopy == false ? d : d.ShallowCopy()) : 
                   (from d in DataList 
                   select d);
			   bool queryable = queryptr == null;
				if(queryptr != null)
				{
               var provider = queryptr.Provider as UserRepoBase.QueryProvider;
               provider.Source = selector;
            	selector = provider.GenQuery(cntx, null, out queryable);

					if(queryable)
					   result = from d in selector select shallowCopy == false ? d : d.ShallowCopy();
					else throw new Exception("syntax error");
					
				}
				else
				   result = selector;

            // Take runs after filtering and copying. A maxcount of 0 gives an empty list.
            if(maxcount!=null) result = result.Take(maxcount.Value);
            result = result.ToList();
         }

         return result;
      }

		/// <summary>
		/// Passes true, so the caller gets shallow copies.
		/// </summary>
		public override IEnumerable<User> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
      {
         return _Query(cntx, queryptr, maxcount, true);
      }

		
      /// <summary>
      /// queryptr must be non-null, because its provider is used straight away. pagesize must be
      /// non-zero, because it is used as a divisor. Groups the provider's result into pages of
      /// pagesize items and returns a shallow copy of the first and last item of each page.
      /// </summary>
      public override UserPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, User prevlast, int? maxblocks = null)
      {
         IEnumerable<User> result;
         UserPageBlock pageblock; 
         lock (SyncRoot)
         {
            var selector = (from d in DataList select d);
            var provider = queryptr.Provider as UserRepoBase.QueryProvider;
            provider.Source = selector;
				bool queryable;
            // prevlast is handed to the provider, which shapes the result relative to it.
            result = provider.GenQuery(cntx, prevlast, out queryable);
				if(!queryable) throw new Exception("syntax error");

            int totalItems, totalpages, remain;
            bool islastblock;
            
            // Count enumerates the provider's result. The Skip and Take calls below enumerate it
            // again for each page.
            totalItems = result.Count();
            
            if(maxblocks != null)
            {
            	// Example with pagesize 10 and maxblocks 5: 73 items exceed 50, so 5 pages are
            	// made and the block is not last. With 43 items, 5 pages are made, the last has 3
            	// items, and the block is last.
            	if(totalItems > maxblocks*pagesize)
            	{
               		totalpages = maxblocks.Value;
               		remain = 0;
						islastblock = false;
            	}
            	else
            	{
		            remain = totalItems % pagesize;
					// Rounds up, so for example 43 items at 10 per page give 5 pages.
					totalpages = remain != 0 ? (totalItems / pagesize) + 1 : (totalItems / pagesize);
					islastblock = true;
            	}
            }
            else
            {
            	remain = totalItems % pagesize;
				totalpages = remain != 0 ? (totalItems / pagesize) + 1 : (totalItems / pagesize);
				islastblock = true;
            }
            pageblock = new UserPageBlock();
            pageblock.TotalEntities = totalItems;
            // Counts pages over all items, ignoring maxblocks. 73 items at 10 per page give 8
            // pages even when only 5 are built.
            pageblock.TotalPages = (totalItems % pagesize) == 0 ? (totalItems / pagesize) : (totalItems / pagesize + 1);
            
            
            
            
            if(totalpages > 0)
			{
				var pairs = new List<User>();
				for(int i=0; i<totalpages; i++)
				{
					// j is the size of page i: pagesize for every page except the last, which
					// holds remain items when remain is non-zero. For 43 items the last page has
					// j=3, and its last item is at index 4*10+3-1=42.
					var j = i < (totalpages - 1) ? pagesize : remain == 0 ? pagesize : remain;  
					var firstitem =  i == 0 ? (from d in result.Take(1) select d).Single() : (from d in result.Skip(i*pagesize).Take(1) select d).Single();
					// Two entries are added per page, first then last, and the loop below reads
					// them back two at a time.
					pairs.Add(firstitem.ShallowCopy()); //--- First
					var lastitem = (from d in result.Skip(i*pagesize+j-1).Take(1) select d).Single();	
					pairs.Add(lastitem.ShallowCopy()); //--- Last
				}
				
				var plist = new List<UserPage>();
				for(int i=0; i<pairs.Count; i+=2)
				{
					var p = new UserPage(0);
					// Halving the pair position gives the page index, so the pair at 4 is page 2.
					p.Index_ = i/2;
					p.FirstItem = pairs[i]; 
					p.LastItem = pairs[i+1]; 
					plist.Add(p);
				}
				pageblock.IsLastBlock = islastblock;

				if(maxblocks != null && pageblock.IsLastBlock == false)
				   pageblock.IsLastBlock = pairs.Count < maxblocks;

				// Only when the block is last does its final page get IsLastPage.
				if(pageblock.IsLastBlock && plist.Count > 0)
					plist[plist.Count-1].IsLastPage = true;

				pageblock.Pages = plist.ToArray();
				pageblock.BlockCount = plist.Count;
			}
			else
			{
					// With no matching items, the block reports zero pages. It still returns one
					// UserPage(0), so Pages is not empty in either branch.
					pageblock.BlockCount = 0;
					pageblock.IsLastBlock = true;
					pageblock.Pages  = new UserPage[] { new UserPage(0) } ;
			}
         }

         return pageblock;
      }

      /// <summary>
      /// queryptr must be non-null. Returns at most pagesize items from the provider's result as
      /// shallow copies.
      /// </summary>
      public override IEnumerable<User> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, User prevlast)
      {
         IEnumerable<User> result;

         lock (SyncRoot)
         {
            var selector = (from d in DataList select d);
            var provider = queryptr.Provider as UserRepoBase.QueryProvider;
            provider.Source = selector;
				bool queryable;
            result = provider.GenQuery(cntx, prevlast, out queryable);
				if(!queryable) throw new Exception("syntax error");
            // Count() and the later Take or ToList each enumerate the provider's result inside the
            // lock.
            var list =     
               result.Count() > pagesize? (from d in result.Take(pagesize) select d).ToList() : 
               result.ToList();
            // The list is already built, but the copying Select is deferred. Copies are made
            // outside the lock, and fresh copies are made each time the result is enumerated.
            result = from d in list select d.ShallowCopy();  
         }
         return result;
      }
   }
}
