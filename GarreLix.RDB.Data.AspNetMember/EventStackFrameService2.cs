/*
 * Handles exceptions for the second service contract like the first service does. It logs every
 * exception in the inner chain with its stack trace, then raises a SOAP-style fault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Web;
using System.Runtime.Caching;

namespace GarreLix.RDB.Data.AspNetMember
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    public class EventStackFrameService2 : EventStackFrameServiceImpl, IEventStackFrameService2
    {
        internal override void HandleException(Exception e)
        {
            var tmsg = "";
            while (e != null)
            {
                tmsg += e.GetType().Name + "\r\n";
                tmsg += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }

            // A plain FaultException sets no HTTP status code of its own; the client receives a
            // fault whose reason is the collected text.
            throw new FaultException(tmsg);
        }
    }
}
