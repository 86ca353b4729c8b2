/*
 * Two MVC actions each create a call context, set a localized title that is reused as the page
 * header, and pass the context to their default view as JSON. They differ only in the title
 * resource.
 */
using System.Web;
using System.Web.Mvc;
using GarreLix.RDB.View.Resources;
using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.View.Controllers
{
    public class AspNetMemberController : AspNetMemberBaseController
    {
        public ActionResult MainView()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "AspNetMember");
            ViewBag.Header = ViewBag.Title;
            // The view receives only the JSON form of the context, not the object itself.
            ViewBag.Context = context.ToJson();

            return View();
        }
        public ActionResult Monitoring()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("87c848092dbf2cb1abd264769ab3844f", "{0} Monioring Page"), "AspNetMember");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }
    }
}
