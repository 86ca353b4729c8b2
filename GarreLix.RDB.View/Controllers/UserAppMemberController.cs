/*
 * Controller actions for the UserAppMember pages. Most actions call InitCallContext, set a
 * localized Title and Header with ResourceUtils.GetString (a resource key plus fallback format
 * text), store the context as JSON in ViewBag, and return a view. The filtered actions reuse the
 * MainView and EditView templates and pass the filter along. UpdateFileComment reads the record
 * keys from the request and, only when a file was posted, writes that file's text as the record's
 * comment through a UserAppMember repository.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using System.IO;
using GarreLix.RDB.Data.AspNetMember;
using GarreLix.RDB.View.Resources;
namespace GarreLix.RDB.View.Controllers
{
    public class UserAppMemberController: AspNetMemberBaseController {
        /// <summary>
        /// Each read of this property calls CreateNewRepo again while holding a lock on the
        /// controller instance, so UpdateFileComment reads it once into a local and uses that copy
        /// throughout.
        /// </summary>
        public AspNetMemberRepoBase datastore {
            get {
                lock (this) {
                    return AspNetMemberServiceImpl.RepoFamily.CreateNewRepo();
                }
            }
        }

        public ActionResult MainView()
        {
            CallContext context = InitCallContext();
            // The fallback format receives "UserAppMembers" as {0}, giving "UserAppMembers View"
            // when the resource key has no entry.
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserAppMembers");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        // view for performing queries in 3 query modes
        public ActionResult QueryComposer()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserAppMembers");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }


        public ActionResult MainFilteredView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "UserAppMembers");
            // The filter is appended in parentheses only when it is non-empty. With the fallback
            // text and filter "abc", Title becomes "UserAppMembers Subset View(abc)". A null or
            // empty filter leaves Title equal to Header.
            ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            // Renders the shared MainView template; ViewBag.Filter is the only difference from the
            // unfiltered MainView action.
            return View("MainView");
        }


        // view used for searching records
        public ActionResult SelectView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "UserAppMembers");
            ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult EditView()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "UserAppMembers");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult EditFilteredView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "UserAppMembers");
            ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            // Renders the shared EditView template, with ViewBag.Filter set, as MainFilteredView
            // does for MainView.
            return View("EditView");
        }

        public ActionResult EntityView()
        {
            CallContext context = InitCallContext();
            // Uses the singular name, unlike the list views above.
            ViewBag.Title =  string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserAppMember");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult NewEntity()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "UserAppMember");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult LoadEntityView(string ApplicationID, string UserID)
        {
            CallContext context = InitCallContext();
            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserAppMember");
            ViewBag.Header = ViewBag.Title;
            // Both key parts reach the view unchanged; nothing here checks them or loads the
            // record.
            ViewBag.ApplicationID = ApplicationID;
            ViewBag.UserID = UserID;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult UpdateFileComment()
        {
            // Request.Params combines query string, form, cookie and server variables, so the keys
            // can arrive by any of these routes.
            string id = Request.Params["ApplicationID"];

            ViewBag.ApplicationID = id;

            string id2 = Request.Params["UserID"];

            ViewBag.UserID = id2;

            ViewBag.Title = ResourceUtils.GetString("7b529232414ab0f64e068e1b78475d34", "Upload file data");
            ViewBag.Header = ViewBag.Title;

            // With no posted file, the action only renders the upload view. When files are posted,
            // only the first one is used.
            if (Request.Files != null && Request.Files.Count > 0)
            {
                CallContext context = InitCallContext();
                AspNetMemberRepoBase repo = datastore;
                // The call context is applied to the repository before the UserAppMember
                // repository is created from it.
                repo.InitOperationContext(context);

                UserAppMemberRepoBase UserAppMemberRepo = repo.CreateUserAppMemberRepo();
                Stream fileStream = Request.Files[0].InputStream;
                int fileLength = Request.Files[0].ContentLength;
                // The buffer is sized from the reported ContentLength, so a zero-length upload
                // yields an empty comment string.
                byte[] fileData = new byte[fileLength];
                fileStream.Read(fileData, 0, fileLength);

                // update record comment with the uploaded file text
                UserAppMemberRepo.RepoUpdateEntityComment(context, id, id2,
                    System.Text.Encoding.UTF8.GetString(fileData));
            }
            // expect view with HTML for AJAX direct upload by user
            return View();
        }
    }
}
