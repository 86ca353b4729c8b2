/*
 * Serves the same inherited operations through IUserService2 and reports any handled exception as
 * a SOAP fault whose reason holds each type name and message in the inner-exception chain.
 */
using GarreLix.RDB.Data.AspNetMember;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace GarreLix.RDB.Data.AspNetMember
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple,
IncludeExceptionDetailInFaults = false)]
    public class UserService2 : UserServiceImpl, IUserService2
    {
        internal override void HandleException(Exception e)
        {
            string exceptionStr = "";
            while (e != null)
            {
                exceptionStr += e.GetType().Name + "\r\n";
                exceptionStr += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            // Reached even when the exception passed in is null, so the method never returns
            // normally; the fault reason is then empty.
            throw new FaultException(exceptionStr);
        }
    }
}
