using System;
using System.Web.Mvc;
using System.Web;
using System.Security.Cryptography;

using GarreLix.RDB.Data.AspNetMember;
using GarreLix.RDB.View.Resources;


///
/// This controller exposes view/download operations with attached binary file BinaryValue
///
namespace GarreLix.RDB.View.Controllers
{
	///
	/// This controller exposes operations for the repo root object UserProfile
	///
	public class UserProfileController : AspNetMemberBaseController
    {
        public AspNetMemberRepoBase datastore
        {
            get
            {
                lock (this)
                {
                    return AspNetMemberServiceImpl.RepoFamily.CreateNewRepo();
                }
            }
        }

		///
		/// View routine MainView, top view for the user profile management
		///
		/// HTML response
		public ActionResult MainView()
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserProfiles");
            ViewBag.Header = ViewBag.Title;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();
        }

		///
		/// by intention empty query editor 
		///
        public ActionResult QueryComposer()
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserProfiles");
            ViewBag.Header = ViewBag.Title;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();
        }

		///
		/// View routine MainFilteredView, top view for user profile management with a filter
		///
		/// <param name="filter"> The filter expression applied in the query </param>
		/// <returns> HTML response </returns>
		public ActionResult MainFilteredView(string filter)
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();
            
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "UserProfiles");
            ViewBag.Title = ViewBag.Header + ( ( !string.IsNullOrEmpty(filter) ) ? ("(" + filter + ")" ) : "");
            ViewBag.Filter = filter;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();
            
			return View("MainView");
        }

		///
		/// View routine SelectView, view for user profile management
		///
		/// <param name="filter"> The filter expression applied in the query </param>
		/// <returns> HTML response </returns>
		public ActionResult SelectView(string filter)
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();
            
            ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "UserProfiles");
            ViewBag.Title = ViewBag.Header + ( ( !string.IsNullOrEmpty(filter) ) ? ("(" + filter + ")" ) : "");
            ViewBag.Filter = filter;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();
            
			return View();
        }

		///
		/// View routine EditView, view for the user profile object manipulation
		///
		/// <returns> HTML response </returns>
        public ActionResult EditView()
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "UserProfiles");
            ViewBag.Header = ViewBag.Title;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();
        }

		///
		/// View routine EditFilteredView, view for the user profile object manipulation
		///
        /// <param name="filter">The Filter</param>
		/// <returns> HTML response </returns>
		public ActionResult EditFilteredView(string filter)
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();
            
            ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "UserProfiles");
            ViewBag.Title = ViewBag.Header + ( ( !string.IsNullOrEmpty(filter) ) ? ("(" + filter + ")" ) : "");
            ViewBag.Filter = filter;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();
            
			return View("EditView");
        }

		///
		/// View routine UserProfile.View with an empty form
		///
		///<returns> A HTML view </returns>
        public ActionResult EntityView()
        {
            // in this method, all actions are executed
            // in an own context
            CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserProfile");
            ViewBag.Header = ViewBag.Title;
            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();
        }

		///
		/// View routine to prepare the web view for creation of new entities of type UserProfile
		///
		/// <returns> HTML response </returns>
        public ActionResult NewEntity()
        {
			// in this method, all actions are executed
			// in an own context
			CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "UserProfile");
            ViewBag.Header = ViewBag.Title;

            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();

        }

		///
		/// View routine to prepare the Web UI for loading an entity of type UserProfile
		///
		/// <param name="ID"> Object ID </param>
		/// <returns> HTML response </returns>
        public ActionResult LoadEntityView(long ID)
        {
			// in this method, all actions are executed
			// in an own context
			CallContext ctx = InitCallContext();

            ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "UserProfile");
            ViewBag.Header = ViewBag.Title;
            ViewBag.ID = ID;

            // add call context to UI, this allows URL links to propagate
            // the call context. Some web apps may need this
            ViewBag.Context = ctx.ToJson();

            return View();
        }

		///
		/// Download the binary content of the object UserProfile
		///
        /// <param name="ID">The record reference ID</param>
        /// <returns>The HTML View</returns>
        public ActionResult LoadBinaryValue( long ID )
        {
			CallContext ctx = InitCallContext();

			AspNetMemberRepoBase datastore1			= datastore;
			datastore1.InitOperationContext( ctx );
			UserProfileRepoBase ClassObj = datastore1.CreateUserProfileRepo();
			Tuple<byte[], bool> Op = ClassObj.RepoLoadEntityBinaryValue(ctx, ID);
			
			if ( Op.Item2 && Op.Item1 != null )
			{		    
				// if client has set eTag on its cache based on the same content hash ...
				MD5 md5hasher = new MD5CryptoServiceProvider();
				string eTag = Convert.ToBase64String(md5hasher.ComputeHash(Op.Item1));
						
				int iStatusCode;
				string sStatusDescription;
						
				bool bNotChanged = CheckClientCache(null, eTag, out iStatusCode, out sStatusDescription);
						
				// signal to client, that ETag is part of response
				SetClientCacheHeader(null, eTag, HttpCacheability.Public, true);

				if ( bNotChanged )
				{
					// the HTTP response header has been set within CheckClientCache, only the response content is missing
					// http://www.w3.org/Protocols/rfc2616/rfc2616-sec6.html

					Response.StatusCode = iStatusCode;
					Response.StatusDescription = sStatusDescription;

					return Content("");
				}
 			
				// ... otherwise return the content
				return this.File(Op.Item1, "application/octet-stream");
			}

            // this message indicates to the client that no file is ready
            return new HttpStatusCodeResult(404, "Not Found");

       }
       		    		
		/// <returns> The HTML view </returns>
        public ActionResult UpdateFileBinaryValue()
		{
			long ID = long.Parse(Request.Params["ID"]);

			ViewBag.ID = ID;
			ViewBag.Title = ResourceUtils.GetString("7b529232414ab0f64e068e1b78475d34", "Upload file data");
			ViewBag.Header = ViewBag.Title;
			
       	    if ( Request.Files != null && Request.Files.Count > 0) 
		    {
				CallContext ctx = InitCallContext();

				AspNetMemberRepoBase datastore1			= datastore;
				datastore1.InitOperationContext( ctx );
				UserProfileRepoBase ClassObj = datastore1.CreateUserProfileRepo();

	            System.IO.Stream UploadFileStream = Request.Files[0].InputStream;
                int UploadFileLength = Request.Files[0].ContentLength;

                // Create a byte array of file stream length
                byte[] FileByteArray = new byte[UploadFileLength];
                //Read block of bytes from stream into the byte array
                UploadFileStream.Read(FileByteArray, 0, UploadFileLength);
                
                ClassObj.RepoUpdateEntityBinaryValue(ctx, ID, FileByteArray);		    		   
		    }
            
            return View();
       }

		/// <returns> The HTML view </returns>
        public ActionResult UpdateFileStringValue()
		{
			long ID = long.Parse(Request.Params["ID"]);

			ViewBag.ID = ID;
			ViewBag.Title = ResourceUtils.GetString("7b529232414ab0f64e068e1b78475d34", "Upload file data");
			ViewBag.Header = ViewBag.Title;
			
       	    if ( Request.Files != null && Request.Files.Count > 0) 
		    {
				CallContext ctx = InitCallContext();

				AspNetMemberRepoBase datastore1			= datastore;
				datastore1.InitOperationContext( ctx );
				UserProfileRepoBase ClassObj = datastore1.CreateUserProfileRepo();

	            System.IO.Stream UploadFileStream = Request.Files[0].InputStream;
                int UploadFileLength = Request.Files[0].ContentLength;

                // Create a byte array of file stream length
                byte[] FileByteArray = new byte[UploadFileLength];
                //Read block of bytes from stream into the byte array
                UploadFileStream.Read(FileByteArray, 0, UploadFileLength);
                
                ClassObj.RepoUpdateEntityStringValue(ctx, ID, System.Text.UTF8Encoding.UTF8.GetString(FileByteArray));		    		   
		    }
            
            return View();
       }
    }
}
