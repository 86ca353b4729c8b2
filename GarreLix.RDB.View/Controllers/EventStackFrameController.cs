/*
 * Each action builds a call context, fills ViewBag with a localized title and header plus the
 * context as JSON, and renders a Razor view. Titles come from a resource lookup with an English
 * fallback format, with the entity name put into its {0} slot. The filtered actions add the filter
 * to the title, pass it on as ViewBag.Filter, and reuse the MainView or EditView template.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using GarreLix.RDB.View.Resources;
using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.View.Controllers
{
    public class EventStackFrameController : AspNetMemberBaseController
    {
		public ActionResult MainView()
		{
            // InitCallContext is inherited from the base controller, and the view receives only
            // its JSON form through ViewBag.Context.
            CallContext callContext = InitCallContext();
            // GetString takes a resource key and a fallback format; with the fallback this yields
            // "EventStackFrames View". Header then copies Title.
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventStackFrames");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();

			return View();
		}

		/// <summary>
		/// Sets the same title and context as MainView but renders its own QueryComposer view.
		/// </summary>
		public ActionResult QueryComposer() 
		{
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventStackFrames");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();

            return View();
		}

        public ActionResult MainFilteredView(string filter)
        {
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventStackFrames");
            // The filter is appended in parentheses with no space, so filter "x" gives
            // "EventStackFrames Subset View(x)"; a null or empty filter leaves Title equal to
            // Header.
            ViewBag.Title = ViewBag.Header + (String.IsNullOrEmpty(filter) ? "" : "(" + filter + ")");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();

            // Renders the shared MainView template; only this route sets ViewBag.Filter for it.
            return View("MainView");
        }

        /// <summary>
        /// Fills ViewBag the same way as MainFilteredView but renders the SelectView template.
        /// </summary>
        public ActionResult SelectView(string filter)
		{
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventStackFrames");
            ViewBag.Title = ViewBag.Header + (String.IsNullOrEmpty(filter) ? "" : "(" + filter + ")");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();

            return View();
		}

		public ActionResult EditView()
		{
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "EventStackFrames");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();

            return View();
		}

		public ActionResult EditFilteredView(string filter)
		{
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "EventStackFrames");
            ViewBag.Title = ViewBag.Header + (String.IsNullOrEmpty(filter) ? "" : "(" + filter + ")");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();

            // Reuses the EditView template with the filter applied.
            return View("EditView");

		}

		public ActionResult EntityView()
		{
            CallContext callContext = InitCallContext();
            // Uses the singular entity name because this view shows a single record.
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventStackFrame");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();

            return View();
		}

		public ActionResult NewEntity()
		{
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "EventStackFrame");
            ViewBag.Header =  ViewBag.Title;
            ViewBag.Context = callContext.ToJson();

            return View();
		}
		
		/// <summary>
		/// ID and EventID are passed to the view as given, without any lookup here.
		/// </summary>
		public ActionResult LoadEntityView(int ID, string EventID)
		{
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventStackFrame");
            ViewBag.Header = ViewBag.Title;
            ViewBag.ID = ID;
            ViewBag.EventID = EventID;
            ViewBag.Context = callContext.ToJson();

            return View();
		}
    }
}
