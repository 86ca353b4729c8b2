/*
 * An in-memory store for the membership tables that keeps each table as a list in its own
 * repository and moves the lists to and from XML files with DataContractSerializer. LoadDatabase
 * reads one file per table from a folder, replacing that table's list, and only after every file
 * has been read does it rebuild the relationships of all ten repositories. SaveDatabase writes the
 * lists back to the same file names, but only once a load has run in the process. The static
 * _dbUserLoaded flag is shared by every instance and links the two methods. GetRepoInformation
 * reports the flag together with row counts. The connection and transaction methods do nothing, so
 * the lists change in place and persist only through SaveDatabase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.AspNetMember.Demo
{
    public class AspNetMemberRepo : AspNetMemberRepoBase
    {
        /// <summary>
        /// File extension shared by LoadDatabase, SaveDatabase and the file check in
        /// GetRepoInformation, so changing it changes what all three look for and write; for
        /// example, the Role table maps to "Role.xtable".
        /// </summary>
        protected string DataFileExt { get { return ".xtable"; } }
		
		/// <summary>
		/// GetRepoInformation copies this value into IsDBUserPersistable.
		/// </summary>
		public override bool IsRepoUserPersistable { get { return true /*repository is persistable*/; } }

		/// <summary>
		/// The new instance has its own child repositories, but it shares the static _dbUserLoaded
		/// flag, so a load done through any instance allows saves through all of them.
		/// </summary>
		public override AspNetMemberRepoBase CreateNewRepo() { return new AspNetMemberRepo(); }
		
        public override void InitOperationContext(CallContext cntx)
        {
            // No operation context is used by this repository; none of the methods below read
            // CurrentOpContext.
            cntx.CurrentOpContext = null;
        }

        /// <summary>
        /// Builds a status snapshot from the file system and the in-memory lists; it does not read
        /// any file contents.
        /// </summary>
        public override DBInformation GetRepoInformation(CallContext cntx) 
        {
            DBInformation retVal = new DBInformation();
            retVal.IsDBUserPersistable = IsRepoUserPersistable;

            char sep = System.IO.Path.DirectorySeparatorChar;
            // The data folder is always App_Data/AspNetMember/Data under the site root (the application folder outside ASP.NET), whatever
            // path LoadDatabase or SaveDatabase were given.
            string dbPath = System.IO.Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, @"App_Data" + sep + @"AspNetMember" + sep + @"Data");
            // If the folder is missing or has no top-level ".xtable" files, there is nothing to
            // load, so the data counts as loaded. Otherwise it counts as loaded only after
            // LoadDatabase has run in this process.
            if (!System.IO.Directory.Exists(dbPath) ||
                System.IO.Directory.GetFiles(dbPath, "*" + DataFileExt, System.IO.SearchOption.TopDirectoryOnly).Length == 0
                )
                retVal.IsDBUserLoaded = true;
            else
                retVal.IsDBUserLoaded = _dbUserLoaded;
            
            // Only three entity sets are filled in here, each reported as existing and counted
            // from its repository's current list, whether or not anything was loaded.
            retVal.Application_s.DoesSetExist = true;
            retVal.Application_s.EntityCount = Application_Repo.DataList.Count;
            
            retVal.UserProfileTypes.DoesSetExist = true;
            retVal.UserProfileTypes.EntityCount = UserProfileTypeRepo.DataList.Count;
            
            retVal.Users.DoesSetExist = true;
            retVal.Users.EntityCount = UserRepo.DataList.Count;
            
            return retVal;
        }

        /// <summary>
        /// Opening, beginning, committing, rolling back and closing are all no-ops, because the
        /// lists are edited directly in memory. A rollback therefore undoes nothing, and changes
        /// reach disk only through SaveDatabase.
        /// </summary>
        public override void OpenRepoConnection(CallContext cntx, string connStr = null) { /* nothing to do */ }

        public override void BeginRepoTransaction(CallContext cntx) {/* operation context cannot be changed */}

        public override void CommitRepoAction(CallContext cntx) { /* Operation Context cannot be changed */}

        public override void RollbackRepoAction(CallContext cntx) { /* Operation Context cannot be changed */ }

        public override void CloseRepoConnection(CallContext cntx) { /* nothing to do */ }

        public override IRepoSpecs GetRepoSpecs()
        {
            return new RepoSpecs();
        }

        /// <summary>
        /// There is no schema to create, because each table comes into being as a list, and on disk
        /// as a file the first time SaveDatabase writes it.
        /// </summary>
        public override void RepoCreateDatabase(CallContext cntx)
        {
            // no sql to execute/run
        }

        /// <summary>
        /// Static, so it is shared by all instances and stays set for the life of the process once
        /// any LoadDatabase call completes. SaveDatabase refuses to write until it is true.
        /// </summary>
        static bool _dbUserLoaded = false;
        /// <summary>
        /// Reads each table file that exists in dataPath, in a fixed order, then rebuilds every
        /// repository's relationships. A missing file leaves that table's list as it was, but its
        /// InitRelationship still runs. A deserialization error or I/O error escapes before any
        /// relationship is rebuilt and before the flag is set.
        /// </summary>
        public override void LoadDatabase(string dataPath) 
        {
            char sep = System.IO.Path.DirectorySeparatorChar;
            // Trailing separators are stripped so joining with sep gives exactly one separator.
            // For example, "C:\site\Data\" becomes "C:\site\Data", which yields
            // "C:\site\Data\Role.xtable".
            dataPath = dataPath.TrimEnd(sep);
            string fullFilename;
            System.IO.Stream stream;

            // The name part already ends in an underscore, so this file is "Application_.xtable".
            fullFilename = dataPath + sep + "Application_" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // Relationships are reset before the list is swapped, while they still refer
                    // to the old list. The cast with "as" yields null if the file holds a
                    // different type than List<Application_>.
                    Application_Repo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<Application_>));
                    Application_Repo._dataList = ser.ReadObject(stream) as List<Application_>;
                }
            }            
            // The same reset-then-replace step repeats for each remaining table, each reading its
            // own file and expecting its own list type.
            fullFilename = dataPath + sep + "EventLocation" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    EventLocationRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<EventLocation>));
                    EventLocationRepo._dataList = ser.ReadObject(stream) as List<EventLocation>;
                }
            }            
            fullFilename = dataPath + sep + "EventLog" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    EventLogRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<EventLog>));
                    EventLogRepo._dataList = ser.ReadObject(stream) as List<EventLog>;
                }
            }            
            fullFilename = dataPath + sep + "EventStackFrame" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    EventStackFrameRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<EventStackFrame>));
                    EventStackFrameRepo._dataList = ser.ReadObject(stream) as List<EventStackFrame>;
                }
            }            
            fullFilename = dataPath + sep + "Role" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    RoleRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<Role>));
                    RoleRepo._dataList = ser.ReadObject(stream) as List<Role>;
                }
            }            
            fullFilename = dataPath + sep + "UserAppMember" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    UserAppMemberRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<UserAppMember>));
                    UserAppMemberRepo._dataList = ser.ReadObject(stream) as List<UserAppMember>;
                }
            }            
            fullFilename = dataPath + sep + "UserProfile" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    UserProfileRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<UserProfile>));
                    UserProfileRepo._dataList = ser.ReadObject(stream) as List<UserProfile>;
                }
            }            
            fullFilename = dataPath + sep + "UserProfileType" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    UserProfileTypeRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<UserProfileType>));
                    UserProfileTypeRepo._dataList = ser.ReadObject(stream) as List<UserProfileType>;
                }
            }            
            // The User table reads "User.xtable", which is distinct from "UserProfile.xtable" and
            // "UsersInRole.xtable" above and below.
            fullFilename = dataPath + sep + "User" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    UserRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<User>));
                    UserRepo._dataList = ser.ReadObject(stream) as List<User>;
                }
            }            
            fullFilename = dataPath + sep + "UsersInRole" + DataFileExt;
            if (System.IO.File.Exists(fullFilename))
            {
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    UsersInRoleRepo.ResetRelationship();

                    var ser = new DataContractSerializer(typeof(List<UsersInRole>));
                    UsersInRoleRepo._dataList = ser.ReadObject(stream) as List<UsersInRole>;
                }
            }            
            
            // Relationships are rebuilt only after every list has been replaced, so whatever links
            // InitRelationship sets up see the newly loaded data of all tables. This runs even if
            // no files were found.
            Application_Repo.InitRelationship();

            EventLocationRepo.InitRelationship();

            EventLogRepo.InitRelationship();

            EventStackFrameRepo.InitRelationship();

            RoleRepo.InitRelationship();

            UserAppMemberRepo.InitRelationship();

            UserProfileRepo.InitRelationship();

            UserProfileTypeRepo.InitRelationship();

            UserRepo.InitRelationship();

            UsersInRoleRepo.InitRelationship();

            // Setting the flag here enables SaveDatabase and makes GetRepoInformation report the
            // data as loaded.
            _dbUserLoaded = true;
        }

        /// <summary>
        /// Writes every table to dataPath, one file per table, using the same names LoadDatabase
        /// reads. If no load has happened in this process it returns without writing anything, so
        /// empty lists are not saved over files that were never read.
        /// </summary>
        public override void SaveDatabase(string dataPath) 
        {
            if (!_dbUserLoaded)
                return;

            char sep = System.IO.Path.DirectorySeparatorChar;
            // Same trimming as in LoadDatabase, so both methods build identical file names from
            // the same path.
            dataPath = dataPath.TrimEnd(sep);
            // The folder itself is not created here. If it is missing, the FileStream constructor
            // throws, and the catch below rethrows the exception.
            try
            {
                string fullFilename;
                System.IO.Stream stream;
                
                fullFilename = dataPath + sep + "Application_" + DataFileExt;
                // FileMode.Create truncates an existing file or creates a new one, so each file
                // always holds exactly the current list; an empty list gives a file with an empty
                // collection.
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<Application_>));
                    // The serialized list is built from the ShallowCopy results of the stored
                    // entities rather than from the repository's own list. Entities are written in
                    // list order.
                    var coll = Application_Repo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                // Each remaining table is written the same way, in the same order as the load. A
                // failure partway leaves the earlier files already rewritten and the later ones
                // untouched.
                fullFilename = dataPath + sep + "EventLocation" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<EventLocation>));
                    var coll = EventLocationRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "EventLog" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<EventLog>));
                    var coll = EventLogRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "EventStackFrame" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<EventStackFrame>));
                    var coll = EventStackFrameRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "Role" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<Role>));
                    var coll = RoleRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "UserAppMember" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<UserAppMember>));
                    var coll = UserAppMemberRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "UserProfile" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<UserProfile>));
                    var coll = UserProfileRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "UserProfileType" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<UserProfileType>));
                    var coll = UserProfileTypeRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "User" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<User>));
                    var coll = UserRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                fullFilename = dataPath + sep + "UsersInRole" + DataFileExt;
                using (stream = new System.IO.FileStream(fullFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var ser = new DataContractSerializer(typeof(List<UsersInRole>));
                    var coll = UsersInRoleRepo.DataList.Select(d => d.ShallowCopy(true, false, false)).ToList();
                    ser.WriteObject(stream, coll);
                }
                
            }
            catch (System.UnauthorizedAccessException)
            {
                throw new System.UnauthorizedAccessException("Save operation is not allowed on this site!");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #region Repository CreateSpecificModelRepo methods

        /// <summary>
        /// Each factory sets RDBContext to this repository, so every child repository refers back
        /// to the instance that created it.
        /// </summary>
        public override Application_RepoBase CreateApplication_Repo() { return new Application_Repo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override EventLocationRepoBase CreateEventLocationRepo() { return new EventLocationRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override EventLogRepoBase CreateEventLogRepo() { return new EventLogRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override EventStackFrameRepoBase CreateEventStackFrameRepo() { return new EventStackFrameRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override RoleRepoBase CreateRoleRepo() { return new RoleRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override UserAppMemberRepoBase CreateUserAppMemberRepo() { return new UserAppMemberRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override UserProfileRepoBase CreateUserProfileRepo() { return new UserProfileRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override UserProfileTypeRepoBase CreateUserProfileTypeRepo() { return new UserProfileTypeRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        public override UserRepoBase CreateUserRepo() { return new UserRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        /// <summary>
        /// The ten factories match the ten tables loaded and saved above, so a new table needs a
        /// factory here as well as its own load and save blocks.
        /// </summary>
        public override UsersInRoleRepoBase CreateUsersInRoleRepo() { return new UsersInRoleRepo() { RDBContext = (AspNetMemberRepoBase)this }; }

        #endregion Repository CreateSpecificModelRepo methods
    }
}
