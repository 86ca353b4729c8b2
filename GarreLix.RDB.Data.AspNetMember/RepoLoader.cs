using System;
using System.IO;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Prepares the repository family for a call: binds the call to it and, before the first
    /// repository call of the process, loads the stored data from DataPath.
    /// </summary>
    public static class RepoLoader
    {
        private static readonly object syncRoot = new object();
        private static volatile bool dbLoaded = false;

        /// <summary>
        /// App_Data/AspNetMember/Data under the site root, or under the application base folder
        /// outside ASP.NET, where HostingEnvironment.ApplicationPhysicalPath is null.
        /// </summary>
        public static string DataPath
        {
            get
            {
                string root = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(root, "App_Data", "AspNetMember", "Data");
            }
        }

        public static void SetupRepoDatabase(CallContext cntx, AspNetMemberRepoBase family)
        {
            cntx.CurrentDBContext = family;
            if (dbLoaded) return;
            lock (syncRoot)
            {
                if (!dbLoaded)
                {
                    family.LoadDatabase(DataPath);
                    dbLoaded = true;
                }
            }
        }
    }
}
