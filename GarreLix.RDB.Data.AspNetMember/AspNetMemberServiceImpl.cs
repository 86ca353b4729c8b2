using System;
using System.IO;
using System.ServiceModel;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Management service over the process-wide repository family; subclasses supply
    /// HandleException.
    /// </summary>
    public abstract class AspNetMemberServiceImpl : MarshalByRefObject
    {
        private static readonly Lazy<AspNetMemberRepoBase> _repoFamily = new Lazy<AspNetMemberRepoBase>(() => new Demo.AspNetMemberRepo());

        /// <summary>
        /// The family every service and controller uses, created on first use.
        /// </summary>
        public static AspNetMemberRepoBase RepoFamily
        {
            get { return _repoFamily.Value; }
        }

        internal abstract void HandleException(Exception e);

        /// <summary>
        /// stand-in: no sign-in service is rebuilt. The credentials are not checked; the caller gets
        /// an initialized CallContext.
        /// </summary>
        public CallContext SignInService(CallContext cntx, CallerCredentials credentials)
        {
            return InitializeCallContext(cntx);
        }

        /// <summary>
        /// A context without a CallerID gets a new one, which keys the caller's queued updates.
        /// </summary>
        public CallContext InitializeCallContext(CallContext cntx)
        {
            try
            {
                if (cntx == null) cntx = new CallContext();
                if (string.IsNullOrEmpty(cntx.CallerID)) cntx.CallerID = Guid.NewGuid().ToString();
                RepoFamily.InitOperationContext(cntx);
                return cntx;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        public DBInformation GetDatabaseInfo(CallContext cntx)
        {
            try
            {
                RepoLoader.SetupRepoDatabase(cntx, RepoFamily);
                return RepoFamily.GetRepoInformation(cntx);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        public bool CreateDatabase(CallContext cntx)
        {
            try
            {
                RepoLoader.SetupRepoDatabase(cntx, RepoFamily);
                RepoFamily.RepoCreateDatabase(cntx);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool LoadDatabase(CallContext cntx)
        {
            try
            {
                RepoLoader.SetupRepoDatabase(cntx, RepoFamily);
                RepoFamily.LoadDatabase(RepoLoader.DataPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SaveDatabase(CallContext cntx)
        {
            try
            {
                RepoLoader.SetupRepoDatabase(cntx, RepoFamily);
                Directory.CreateDirectory(RepoLoader.DataPath);
                RepoFamily.SaveDatabase(RepoLoader.DataPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The caller's duplex callback channel receives the change notices of the subscribed sets.
        /// </summary>
        public void SubscribeToUpdates(CallContext cntx, string ownerID, string subscribeID, SetSubscription[] sets)
        {
            try
            {
                var callback = OperationContext.Current.GetCallbackChannel<IServiceNotificationCallback>();
                RepoFamily.RepoSubscribeToUpdates(cntx, ownerID, subscribeID, callback, sets);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        public void UnsubscribeToUpdates(CallContext cntx, string ownerID, string subscribeID)
        {
            try
            {
                RepoFamily.RepoUnsubscribeToUpdates(cntx, ownerID, subscribeID);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }
    }
}
