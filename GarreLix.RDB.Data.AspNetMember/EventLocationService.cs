/*
 * Two per-call WCF service classes share EventLocationServiceImpl and differ only in how
 * HandleException reports a failure to the caller. Each walks the exception chain, writes every
 * level with its stack trace to the trace log, and rethrows only type names and messages: the
 * first as an HTTP 400 web fault, the second as a plain fault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Status Code 로
    /// WebFaultException<> 처리 기본, 
    /// FaultException<> 처리 추가.
    /// </summary>
    [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.PerCall,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode =
         AspNetCompatibilityRequirementsMode.Allowed)]
    public class EventLocationService : EventLocationServiceImpl, IEventLocationService
    {
        /// <summary>
        /// Never returns normally; it always ends by throwing.
        /// </summary>
        internal override void HandleException(Exception e)
        {
            string s = "";

            // Walks outer to inner, so an exception wrapping one inner yields four lines: outer
            // type, outer message, inner type, inner message.
            while (e != null)
            {
                s += e.GetType().Name + "\r\n";
                s += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);

                e = e.InnerException;
            }

            // Every failure reaches the client as HTTP 400, whatever the original exception type.
            throw new WebFaultException<string>(s, System.Net.HttpStatusCode.BadRequest);
        }
    }
    [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.PerCall,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode =
         AspNetCompatibilityRequirementsMode.Allowed)]
    public class EventLocationService2 : EventLocationServiceImpl, IEventLocationService2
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

            // No HTTP status is chosen here; the collected text becomes the fault's reason.
            throw new FaultException(s);
        }
    }
}
