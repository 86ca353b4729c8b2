/*
 * Converts an exception passed to HandleException into an HTTP 400 reply. It walks the exception
 * and each inner exception, writes every level with its stack trace to the trace log, and sends
 * the client only type names and messages.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using System.ServiceModel.Activation;
using System.Web;
using System.Runtime.Caching;

namespace GarreLix.RDB.Data.AspNetMember
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    public class EventStackFrameService : EventStackFrameServiceImpl, IEventStackFrameService
    {
        internal override void HandleException(Exception e)
        {
            var tmsg = "";
            // For a two-level chain, tmsg ends as four lines: outer type, outer message, inner
            // type, inner message.
            while (e != null)
            {
                tmsg += e.GetType().Name + "\r\n";
                tmsg += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }

            // HandleException never returns normally, and the reply body carries tmsg.
            throw new WebFaultException<string>(tmsg, HttpStatusCode.BadRequest);
        }

    }
}
