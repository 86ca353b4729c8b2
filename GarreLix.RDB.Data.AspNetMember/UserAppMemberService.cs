/*
 * Exposes the member service contract over WCF with one instance per call, and overrides the
 * inherited exception handling so that failures become an HTTP 400 reply whose text body lists
 * every exception in the chain.
 */
using GarreLix.RDB.Data.AspNetMember;
using System;
using System.Data.SqlClient;
using System.Net;
using System.Runtime.Caching;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;

namespace GarreLix.RDB.Data.AspNetMember
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall
        , ConcurrencyMode = ConcurrencyMode.Multiple
        , IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode
      = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserAppMemberService : UserAppMemberServiceImpl, IUserAppMemberService
    {
        #region Override exception handler
        internal override void HandleException(Exception e)
        {
            string exceptionDetails = "";
            // Walks from the outermost exception inward, so an outer exception that wraps one
            // inner exception yields four lines, with the outer type and message first.
            while (e != null)
            {
                exceptionDetails += e.GetType().Name + "\r\n";
                exceptionDetails += e.Message + "\r\n";
                System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                e = e.InnerException;
            }
            throw new WebFaultException<string>(exceptionDetails, HttpStatusCode.BadRequest);
        }
        #endregion
    }
}
