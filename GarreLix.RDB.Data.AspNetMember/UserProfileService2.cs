/*
 * Same per-call profile service as UserProfileService, but HandleException reports the exception
 * chain as a FaultException rather than an HTTP status fault.
 */
namespace GarreLix.RDB.Data.AspNetMember
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Activation;

    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UserProfileService2 : UserProfileServiceImpl, IUserProfileService2
    {
        internal override void HandleException(Exception ex)
        {
            string errMessage = "";
            // Builds the same outermost-first list of type names and messages as
            // UserProfileService, tracing each stack trace.
            while (ex != null)
            {
                errMessage = errMessage + ex.GetType().Name + "\r\n";
                errMessage = errMessage + ex.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
                ex = ex.InnerException;
            }
            // The fault carries only type names and messages, while stack traces go only to the
            // trace log.
            throw new FaultException(errMessage);
        }
    }
}
