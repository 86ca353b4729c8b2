/*
 * Serves the role pages of the member data area through an MVC controller. Each page action builds
 * a call context with InitCallContext, sets ViewBag title and header from a localized format
 * string filled with "Roles" or "Role", stores the context as JSON in ViewBag.Context and renders
 * a view. The filtered actions reuse the MainView and EditView templates and carry the filter in
 * ViewBag. UpdateFileDescription reads the first uploaded file as UTF-8 text and stores it as the
 * description of the role given by the ID request parameter.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.View.Controllers
{
    using System;
    using System.Text;
    using System.Web.Mvc;
    
    using GarreLix.RDB.Data.AspNetMember;
    
    public class RoleController
        : AspNetMemberBaseController
    {
        /// <summary>
        /// Each read returns the result of a fresh CreateNewRepo call, made while holding a lock on
        /// this controller instance; UpdateFileDescription reads it once into a local so that
        /// context setup and role repo creation act on the same object.
        /// </summary>
        public AspNetMemberRepoBase datastore {
            get {
                lock (this)
                {
                    return AspNetMemberServiceImpl.RepoFamily.CreateNewRepo();
                }
            }
        }
        public ActionResult MainView()
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            // The format string has one placeholder, so with the fallback text shown the title
            // becomes "Roles View".
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Roles");
            ViewBag.Header = ViewBag.Title;
            // The view receives the call context only as this JSON string.
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        public ActionResult QueryComposer()
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Roles");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        /// Subset View
        public ActionResult MainFilteredView(System.String filter)
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Header=string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Roles");
            // The filter is appended in parentheses with no space, so filter "admin" gives "Roles
            // Subset View(admin)"; a null or empty filter leaves the title equal to the header.
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();
            // Renders the MainView template, and the set ViewBag.Filter is what distinguishes this
            // subset page from the full MainView page.
            var r = View("MainView");
            return r;
        }
        public ActionResult SelectView(System.String filter)
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Header=string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Roles");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();
            // Unlike MainFilteredView, this renders its own SelectView template, with the same
            // header, title and filter handling.
            return View();
        }
        public ActionResult EditView()
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "Roles");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        /// Subset EditView
        public ActionResult EditFilteredView(System.String filter)
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Header=string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "Roles");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = callCtx.ToJson();
            // Shares the EditView template and passes the filter through ViewBag.Filter, as
            // MainFilteredView does for MainView.
            var r = View("EditView");
            return r;
        }
        public ActionResult EntityView()
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Role");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        public ActionResult NewEntity()
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "Role");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        public ActionResult LoadEntityView(int ID)
        {
            GarreLix.RDB.Data.AspNetMember.CallContext callCtx=this.InitCallContext();
            ViewBag.Title = string.Format(GarreLix.RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Role");
            ViewBag.Header = ViewBag.Title;
            // The ID from the route or query is passed to the view unchanged, with no lookup here.
            ViewBag.ID = ID;
            ViewBag.Context = callCtx.ToJson();
            return View();
        }
        
        #region UploadFileData
        public ActionResult UpdateFileDescription()
        {
            // int.Parse throws if the ID parameter is missing or not an integer, so the upload
            // path is never reached in that case.
            int ID=int.Parse(Request.Params["ID"]);
            ViewBag.ID = ID;
            ViewBag.Title=GarreLix.RDB.View.Resources.ResourceUtils.GetString("7b529232414ab0f64e068e1b78475d34", "Upload file data");
            ViewBag.Header = ViewBag.Title;
            // With no posted file, only ID, title and header are set and the view is returned
            // without storing anything.
            if(Request.Files != null && Request.Files.Count > 0) {
                var callCtx = InitCallContext();
                var repo = datastore;
                // The call context is attached to the repo before the role repo is created from
                // it.
                repo.InitOperationContext(callCtx);
                var tRepo = repo.CreateRoleRepo();
                var inputStream = Request.Files[0].InputStream;
                // Only the first posted file is read, into a buffer sized by its reported
                // ContentLength.
                int bufferLen = Request.Files[0].ContentLength;
                byte[] array = new byte[bufferLen];
                inputStream.Read(array, 0, bufferLen);
                // The bytes are decoded as UTF-8 and written as the description of role ID.
                tRepo.RepoUpdateEntityDescription(callCtx, ID, System.Text.Encoding.UTF8.GetString(array));
            }
            return View();
        }
        #endregion
    }
}
#pragma warning restore 1591
