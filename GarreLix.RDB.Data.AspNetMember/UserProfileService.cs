/*
 * Exposes the profile operations of UserProfileServiceImpl as a per-call WCF service. An exception
 * passed to HandleException becomes an HTTP 400 fault whose body lists every exception in its
 * inner chain.
 */
namespace GarreLix.RDB.Data.AspNetMember
{
    using System;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Web;

    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UserProfileService : UserProfileServiceImpl, IUserProfileService
    {
        internal override void HandleException(Exception ex)
        {
            string errMessage = "";
            // Walks the InnerException chain from the outermost exception inward, adding a
            // type-name line and a message line for each and tracing its stack; a null ex leaves
            // the message empty.
            while (ex != null)
            {
                errMessage = errMessage + ex.GetType().Name + "\r\n";
                errMessage = errMessage + ex.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
                ex = ex.InnerException;
            }
            // Always throws, so HandleException never returns normally.
            throw new WebFaultException<string>(errMessage, HttpStatusCode.BadRequest);
        }
    }
}
