/*
 * Serves the pages of an event-log web UI. Each action builds a call context, fills ViewBag with a
 * localized title and header, the context as JSON and, where given, a filter or ID, then renders a
 * view. The actions only set ViewBag and choose a template. MainFilteredView and EditFilteredView
 * reuse the MainView and EditView templates.
 */
using System.Text;
using System.Web;
using System.Web.Mvc;

using GarreLix.RDB.Data.AspNetMember;

using GarreLix.RDB.View.Resources;
using GarreLix.RDB.View.Controllers;

namespace GarreLix.RDB.View.Controllers
{
    public class EventLogController : AspNetMemberBaseController
    {
        /// <summary>
        /// Each read returns a new repository from CreateNewRepo, so a caller that needs one
        /// repository across several calls must keep the returned instance.
        /// </summary>
        public AspNetMemberRepoBase datastore
        {
            get
            {
                // Locking on the controller instance serializes repository creation among threads
                // that read this property on the same controller.
                lock (this)
                {
                    return AspNetMemberServiceImpl.RepoFamily.CreateNewRepo();
                }
            }
        }

        #region Public action methods

        public ActionResult MainView()
        {
            CallContext callCtx = InitCallContext();

            // The looked-up format's {0} is filled with the plural "EventLogs"; the entity-level
            // actions further down use the singular "EventLog".
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLogs");
            ViewBag.Header = ViewBag.Title;
            // The call context is serialized so the view can embed it as JSON.
            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        public ActionResult QueryComposer()
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLogs");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        public ActionResult MainFilteredView(string filter)
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventLogs");
            // A non-empty filter is appended in parentheses: filter "open" gives the header
            // followed by "(open)". A null or empty filter leaves the title equal to the header.
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();

            // Renders the MainView template rather than one named after this action, so MainView
            // has to cope with ViewBag.Filter being set.
            return View("MainView");
        }

        public ActionResult SelectView(string filter)
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventLogs");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();

            // Unlike MainFilteredView, this renders the view named after the action itself.
            return View();
        }

        public ActionResult EditView()
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "EventLogs"); ;
            ViewBag.Header = ViewBag.Title;

            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        public ActionResult EditFilteredView(string filter)
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "EventLogs");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();

            // Reuses the EditView template, which therefore also sees ViewBag.Filter when it is
            // reached through this action.
            return View("EditView");
        }

        public ActionResult EntityView()
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLog");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        public ActionResult NewEntity()
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "EventLog");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        public ActionResult LoadEntityView(string ID)
        {
            CallContext callCtx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLog");
            ViewBag.Header = ViewBag.Title;
            // The ID goes to the view as given, which is null when the request supplies none.
            ViewBag.ID = ID;
            ViewBag.Context = callCtx.ToJson();

            return View();
        }

        #endregion
    }
}
