/*
 * Shared helpers for the member controllers. They build a CallContext from the request's client
 * address and languages, and handle HTTP conditional GETs: CheckClientCache tests the request's
 * validators, and SetClientCacheHeader writes the ETag and Last-Modified values that later
 * requests send back.
 */
using System;
using System.Web;
using System.Web.Mvc;

using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.View.Controllers
{
    public abstract class AspNetMemberBaseController : Controller
    {
        protected CallContext InitCallContext()
        {
            CallContext cntx = new CallContext();
            cntx.CallerID = Request.UserHostAddress ?? "";
            // Languages are comma-joined, for example "en-US,fr"; when the client sends none the
            // field is null, not empty.
            cntx.AcceptLanguages = Request.UserLanguages == null ? null : string.Join(",", Request.UserLanguages);
            return cntx;
        }

        protected bool CheckClientCache(DateTime? lastModified, string eTag, out int statusCode, out string statusDescription)
        {
            statusCode = 200;
            statusDescription = "OK";
            string match = Request.Headers["If-None-Match"];
            string since = Request.Headers["If-Modified-Since"];
            DateTime sinceTime;
            // An ETag match wins whenever both the tag and If-None-Match exist; only otherwise are
            // dates compared. HTTP dates have whole seconds, so a 1 s margin is allowed: a change
            // at 10:00:00.5 against a header of 10:00:00 still counts as unchanged.
            bool notChanged = eTag != null && match != null ? match.Trim('"') == eTag
                : lastModified.HasValue && since != null && DateTime.TryParse(since, out sinceTime) && lastModified.Value.ToUniversalTime() <= sinceTime.ToUniversalTime().AddSeconds(1);
            if (notChanged)
            {
                statusCode = 304;
                statusDescription = "Not Modified";
            }
            return notChanged;
        }

        protected void SetClientCacheHeader(DateTime? lastModified, string eTag, HttpCacheability cacheability, bool revalidate)
        {
            HttpCachePolicyBase cache = Response.Cache;
            cache.SetCacheability(cacheability);
            if (lastModified.HasValue)
                cache.SetLastModified(lastModified.Value.ToUniversalTime());
            if (eTag != null)
                cache.SetETag("\"" + eTag + "\"");
            if (revalidate)
                cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
        }
    }
}
