/*
 * Configures the web application at startup. It registers the MVC routes, prepares the member
 * repository database, and, when a NotificationPort setting is present, opens a net.tcp service
 * host on the loopback address, which is closed when the application ends.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.View
{
    public class MvcApplication : HttpApplication
    {
        private static ServiceHost notificationHost;

        protected void Application_Start()
        {
            // Registered before the default route, so .svc requests are not taken as
            // controller/action paths.
            RouteTable.Routes.IgnoreRoute("{resource}.svc/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "AspNetMember", action = "MainView", id = UrlParameter.Optional });
            RepoLoader.SetupRepoDatabase(new CallContext(), AspNetMemberServiceImpl.RepoFamily);
            string port = ConfigurationManager.AppSettings["NotificationPort"];
            // With no port configured, no notification host is created and Application_End has
            // nothing to close.
            if (!string.IsNullOrEmpty(port))
            {
                notificationHost = new ServiceHost(typeof(AspNetMemberService3), new Uri("net.tcp://127.0.0.1:" + port + "/AspNetMemberService3"));
                notificationHost.Open();
            }
        }

        protected void Application_End()
        {
            if (notificationHost != null)
                notificationHost.Close();
        }
    }
}
