/*
 * Service endpoint for the shared repository operations, with one instance per call and concurrent
 * calls allowed, that turns each caught exception into a fault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace GarreLix.RDB.Data.AspNetMember
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    public class Application_Service2 : Application_ServiceImpl, IApplication_Service2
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
            // The fault carries only type names and messages, outer exception first. Stack traces
            // go only to the trace log, in line with IncludeExceptionDetailInFaults being false.
            throw new FaultException(tmsg);
        }
    }
}
