/*
 * Prepares the pages for event locations and leaves the data work to the views: every action calls
 * InitCallContext from the base controller, writes a title and header built by filling a
 * ResourceUtils format string with the entity name, and puts the call context serialized as JSON
 * into ViewBag.Context. The filtered actions also pass a filter string through ViewBag and reuse
 * the unfiltered MainView and EditView templates. Nothing is kept between requests; each action
 * fills only its own ViewBag.
 */
using System.Web.Mvc;

using GarreLix.RDB.Data.AspNetMember;
using GarreLix.RDB.View.Resources;

namespace GarreLix.RDB.View.Controllers {

    public class EventLocationController : AspNetMemberBaseController {

        /// <summary>
        /// With no view name given, MVC picks the template named after the action, so MainView and
        /// QueryComposer render different pages from the same ViewBag values.
        /// </summary>
        public ActionResult MainView() {
            CallContext callContext = InitCallContext();
            // List pages fill the format with the plural "EventLocations", while single-entity
            // pages use "EventLocation"; the header repeats the title unchanged.
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLocations");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        public ActionResult QueryComposer() {
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLocations");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        /// <summary>
        /// The header omits the filter and the title appends it with no space. If the resource
        /// returns "{0} Subset View" and filter is "x", the title is "EventLocations Subset
        /// View(x)". A null or empty filter leaves the title equal to the header.
        /// </summary>
        public ActionResult MainFilteredView(string filter) {
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventLocations");
            ViewBag.Title = ViewBag.Header + ((!string.IsNullOrEmpty(filter)) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();
            // Naming "MainView" explicitly lets the filtered and unfiltered lists share one
            // template, which can tell them apart by ViewBag.Filter.
            return View("MainView");
        }

        public ActionResult SelectView(string filter) {
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "EventLocations");
            ViewBag.Title = ViewBag.Header + ((!string.IsNullOrEmpty(filter)) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        public ActionResult EditView() {
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "EventLocations");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        public ActionResult EditFilteredView(string filter) {
            CallContext callContext = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "EventLocations");
            ViewBag.Title = ViewBag.Header + ((!string.IsNullOrEmpty(filter)) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callContext.ToJson();
            // Renders the EditView template, as MainFilteredView does for MainView.
            return View("EditView");
        }

		public ActionResult EntityView() {
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLocation");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        public ActionResult NewEntity() {
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "EventLocation"); ;
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

        public ActionResult LoadEntityView(string EventID) {
            CallContext callContext = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "EventLocation");
            ViewBag.Header = ViewBag.Title;
            // EventID reaches the view exactly as bound from the request; this action neither
            // checks nor loads it.
            ViewBag.EventID = EventID;
            ViewBag.Context = callContext.ToJson();
            return View();
        }

	}

}
