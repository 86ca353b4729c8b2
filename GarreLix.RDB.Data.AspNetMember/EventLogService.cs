/*
 * Two service classes share EventLogServiceImpl and differ only in how they turn a failure into a
 * reply to the client. Both walk the exception chain, trace each level with its stack trace, and
 * gather type names and messages into one text. EventLogService throws that text as an HTTP 400
 * web fault, and EventLogService2 throws it as a SOAP fault.
 */
using System;
using System.ServiceModel;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Net;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;


namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// PerCall creates a fresh instance for each request, so calls share no instance state.
    /// Exception details stay out of faults apart from the text built below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class EventLogService : EventLogServiceImpl, IEventLogService
    {        
        internal override void HandleException(Exception e)
        {
            String r = "";
            // Runs from the outer exception inward. For a two-level chain, r ends with four lines:
            // outer type, outer message, inner type, inner message.
            while (e != null)
            {
                r += e.GetType().Name + "\r\n";
                r += e.Message + "\r\n";                
                // Stack traces reach only the trace listeners, never the caller.
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // WebFaultException sends the text as the body with HTTP 400, so REST-style callers of
            // IEventLogService get the type and message of every nested error.
            throw new WebFaultException<String>(r,HttpStatusCode.BadRequest);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class EventLogService2 : EventLogServiceImpl, IEventLogService2
    {        
        internal override void HandleException(Exception e)
        {
            String r = "";
            while (e != null)
            {
                r += e.GetType().Name + "\r\n";
                r += e.Message + "\r\n";                
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // Sends the same text as the SOAP fault reason to IEventLogService2 callers.
            // HandleException therefore never returns normally.
            throw new FaultException(r);
        }
    }
}
