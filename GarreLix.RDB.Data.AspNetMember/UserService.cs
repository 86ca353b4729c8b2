/*
 * Serves the inherited UserServiceImpl operations as a per-call WCF service and turns any
 * exception it handles into an HTTP 400 web fault listing the whole inner-exception chain.
 */
using GarreLix.RDB.Data.AspNetMember;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Security;

namespace GarreLix.RDB.Data.AspNetMember
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple,
      IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserService : UserServiceImpl, IUserService
    {
        internal override void HandleException(Exception e)
        {
            string exceptionStr = "";
            // Walks outermost first, so one wrapped inner exception yields four lines (outer type,
            // outer message, inner type, inner message), while stack traces go only to the trace
            // log.
            while (e != null)
            {
                exceptionStr += e.GetType().Name + "\r\n";
                exceptionStr += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            throw new WebFaultException<string>(exceptionStr, System.Net.HttpStatusCode.BadRequest);
        }
    } 
}
