/*
 * Hosts the role operations as a per-call WCF service that reports exceptions to the client as an
 * HTTP 400 web fault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.AspNetMember
{
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.PerCall,
		  ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false ),
	AspNetCompatibilityRequirements( RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed )]

	public class RoleService : RoleServiceImpl, IRoleService
	{
		internal override void HandleException( Exception e )
		{
			var s = "";
			// Walks from the outermost to the innermost exception; the client text gets only the
			// type and message of each, while the trace output also keeps stack traces.
			while ( e != null )
			{
				s += e.GetType().Name + "\r\n";
				s += e.Message + "\r\n";
				System.Diagnostics.Trace.TraceError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
				e = e.InnerException;
			}
			throw new WebFaultException<string>( s, System.Net.HttpStatusCode.BadRequest );
		}
	}
}
