/*
 * Serves the second member contract with the same per-call, multi-threaded WCF settings and the
 * same walk down the exception chain, but reports failures as a plain fault instead of an HTTP
 * status.
 */
namespace GarreLix.RDB.Data.AspNetMember
{
    using GarreLix.RDB.Data.AspNetMember;
    using System;
    using System.Data.SqlClient;
    using System.Runtime.Caching;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using System.Web;

    [ServiceBehavior(InstanceContextMode=InstanceContextMode.PerCall, ConcurrencyMode=ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults=false)]
    [AspNetCompatibilityRequirements(RequirementsMode=AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserAppMemberService2 : UserAppMemberServiceImpl, IUserAppMemberService2
    {
        internal override void HandleException(Exception e)
        {
            string exceptionDetails = "";
            while (e != null)
            {
                exceptionDetails = exceptionDetails + e.GetType().Name + "\r\n";
                exceptionDetails = exceptionDetails + e.Message + "\r\n";
                // Each level's stack trace goes only to the trace log, so the fault text carries
                // just type names and messages.
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // The joined text becomes the fault reason the client sees.
            throw new FaultException(exceptionDetails);
        }
    }
}
