/*
 * Starts the site as a child process through start.sh on a free loopback port and waits until it
 * serves a page, so that the xUnit test can drive its HTML pages, SOAP services and file endpoints
 * over real HTTP. The constructor, the test and Dispose all share baseUrl and the single
 * HttpClient. Dispose kills the process after each test instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using GarreLix.RDB.Data.AspNetMember;
using Xunit;

namespace GarreLix.RDB.Tests
{
    public class SiteTests : IDisposable
    {
        private readonly Process site;
        private readonly string baseUrl;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        public SiteTests()
        {
            int port = FreePortPair();
            baseUrl = "http://127.0.0.1:" + port + "/";
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent directories until start.sh is found. TrimEnd('/') makes
            // GetDirectoryName drop a whole level rather than only a trailing slash.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            var start = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = root, UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            site = Process.Start(start);
            // Polls once per second. Failed requests are swallowed only until the five-minute
            // deadline, after which the AggregateException escapes and construction fails.
            for (var until = DateTime.Now.AddMinutes(5); ; Thread.Sleep(1000))
            {
                try
                {
                    if (http.GetAsync(baseUrl + "AspNetMember/MainView").Result.StatusCode == HttpStatusCode.OK)
                        break;
                }
                catch (AggregateException) when (DateTime.Now < until) { }
            }
        }

        /// <summary>
        /// Returns a port whose successor was also bindable when checked. For example, if the OS
        /// assigns 50000 and 50001 is busy, the SocketException is caught and the loop asks for a
        /// new port.
        /// </summary>
        private static int FreePortPair()
        {
            for (;;)
            {
                // Port 0 lets the OS choose a free port. The finally releases it on both success
                // and retry.
                var a = new TcpListener(IPAddress.Loopback, 0);
                a.Start();
                int port = ((IPEndPoint)a.LocalEndpoint).Port;
                try
                {
                    var b = new TcpListener(IPAddress.Loopback, port + 1);
                    b.Start();
                    b.Stop();
                    return port;
                }
                catch (SocketException) { }
                finally { a.Stop(); }
            }
        }

        public void Dispose()
        {
            // Sends kill's default signal, then allows up to 30 seconds for the site to exit.
            Process.Start("kill", site.Id.ToString()).WaitForExit();
            site.WaitForExit(30000);
        }

        private T Soap<T>(string svc)
        {
            // Raises the reply size limit to 1 << 24, which is 16,777,216 bytes.
            return new ChannelFactory<T>(new BasicHttpBinding { MaxReceivedMessageSize = 1 << 24 }, baseUrl + svc).CreateChannel();
        }

        [Fact]
        public void ScreensServicesUploadAndDownload()
        {
            foreach (var page in new[] { "AspNetMember/Monitoring", "EventLocation/MainView", "EventLog/SelectView", "EventStackFrame/EditView",
                "Role/MainFilteredView?filter=ID%20%3E%201", "UserAppMember/NewEntity", "UserProfile/EntityView" })
            {
                var html = http.GetStringAsync(baseUrl + page).Result;
                Assert.Contains("<h1>", html);
            }
            // The query decodes to "ID > 1", which the page shows HTML-encoded in its title.
            Assert.Contains("Roles Subset View(ID &gt; 1)", http.GetStringAsync(baseUrl + "Role/MainFilteredView?filter=ID%20%3E%201").Result);

            var cntx = new CallContext { CallerID = "site-test" };
            var manager = Soap<IAspNetMemberService2>("AspNetMemberService2.svc");
            long usersBefore = manager.GetDatabaseInfo(cntx).Users.EntityCount;

            var key = Guid.NewGuid().ToString();
            var profiles = Soap<IUserProfileService2>("UserProfileService2.svc");
            var profile = new UserProfile
            {
                PropName = "avatar",
                Application_Ref = new Application_ { ID = key, Name = "app-" + key },
                UserProfileTypeRef = new UserProfileType(),
                UserRef = new User { ID = key, Username = "user-" + key, Status = "OK" }
            };
            // Adding a profile with a brand-new User and Application_ is expected to create that
            // user as well, as the count check below confirms.
            var added = profiles.AddOrUpdateEntities(cntx, profiles.GetSetInfo(cntx, null), new[] { profile });
            long id = added.ChangedEntities.Single().UpdatedItem.ID;
            Assert.Equal(usersBefore + 1, manager.GetDatabaseInfo(cntx).Users.EntityCount);

            var data = new byte[] { 1, 2, 3, 250 };
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(data), "file", "data.bin");
            Assert.Equal(HttpStatusCode.OK, http.PostAsync(baseUrl + "UserProfile/UpdateFileBinaryValue?ID=" + id, form).Result.StatusCode);

            var download = http.GetAsync(baseUrl + "UserProfile/LoadBinaryValue?ID=" + id).Result;
            Assert.Equal(data, download.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal(data, profiles.LoadEntityBinaryValue(cntx, id));
            var again = new HttpRequestMessage(HttpMethod.Get, baseUrl + "UserProfile/LoadBinaryValue?ID=" + id);
            // Echoing the ETag from the first download must yield 304, so the unchanged binary
            // value is not resent.
            again.Headers.IfNoneMatch.Add(download.Headers.ETag);
            Assert.Equal(HttpStatusCode.NotModified, http.SendAsync(again).Result.StatusCode);
        }
    }
}
