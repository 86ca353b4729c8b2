/*
 * Two WCF service classes share one base implementation and differ in how a failure reaches the
 * caller. Each HandleException walks the exception and its inner exceptions, logging each with its
 * stack trace while collecting type names and messages. The first class returns that text as an
 * HTTP 400 body, the second as a fault.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// With exception details off, callers see only the text HandleException builds.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserProfileTypeService : UserProfileTypeServiceImpl, IUserProfileTypeService
    {
        internal override void HandleException(Exception e)
        {
            string s = "";
            // Runs outermost to innermost; one inner exception gives four lines: outer type, outer
            // message, inner type, inner message. Stack traces reach only the trace log.
            while (e != null)
            {
                s += e.GetType().Name + "\r\n";
                s += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // Always throws, so the method never returns normally.
            throw new WebFaultException<string>(s, HttpStatusCode.BadRequest);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserProfileTypeService2 : UserProfileTypeServiceImpl, IUserProfileTypeService2
    {
        internal override void HandleException(Exception e)
        {
            string s = "";
            while (e != null)
            {
                s += e.GetType().Name + "\r\n";
                s += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // Same chain text, sent as the fault reason rather than with an HTTP status.
            throw new FaultException(s);
        }
    }
}
