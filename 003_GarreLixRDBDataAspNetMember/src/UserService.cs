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
      IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserService : UserServiceImpl, IUserService
    {
        internal override void HandleException(Exception e)
        {
            string exceptionStr = "";
            while (e != null)
            {
                exceptionStr += e.GetType().Name + "\r\n";
                exceptionStr += e.Message + "\r\n";
                exceptionStr += e.StackTrace + "\r\n";
                e = e.InnerException;
            }
            throw new WebFaultException<string>(exceptionStr, System.Net.HttpStatusCode.BadRequest);
        }
    } 
}
