/*
 * Runs example/web.sh on a free loopback port, serving a copied example/Web whose bin holds the
 * module's files. It then walks the page through three states. First the page shows no errors;
 * next a 404 shows up as the last error; finally the restart post redirects to the root and the
 * page is clean again. Request retries while the server starts or its application reloads. The
 * finally block kills the server's whole process group.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VALRELIO.Runtime.Diagnostics.Tests
{
    /// <summary>
    /// The report page in its real host, example/web.sh's fastcgi-mono-server4 behind nginx on
    /// loopback, serving a copy of example/Web whose application folder is this test's.
    /// </summary>
    public class HostTests : TestApplication
    {
        [Fact]
        public void Page_ShowsAFailedRequestAsTheLastError_AndRestartSendsToTheRootWithAFreshApplication()
        {
            // The example folder is reached from the test's build output, four levels up.
            string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
            string web = Folder("Web");
            foreach (string file in new[] { "web.config", "Global.asax", "index.html" })
            {
                File.Copy(Path.Combine(example, "Web", file), Path.Combine(web, file));
            }
            // The server loads the module from the copy's bin, so the module, its config, the
            // runtime and the native library are copied there.
            foreach (string file in new[] { "VALRELIO.Runtime.Diagnostics.dll", "VALRELIO.Runtime.Diagnostics.dll.config", "VALRELIO.Runtime.dll", "libadvapi32.so" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder("Web", "bin"), file));
            }
            // Port 0 makes the system pick a free port. The listener is stopped at once so that
            // the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // setsid makes the server the leader of a process group, which the test ends whole.
            var start = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(example, "web.sh") + "\" " + port + " \"" + web + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The services check gets a file that does not exist. The page is still expected to
            // report no errors below.
            start.EnvironmentVariables["VALRELIO_SERVICES_FILE"] = Path.Combine(Root, "no-such-file");
            var log = new StringBuilder();
            using (Process server = Process.Start(start))
            {
                // Server output is collected so that a failing first request can show it in the
                // assertion message.
                server.OutputDataReceived += (sender, e) => log.AppendLine(e.Data);
                server.ErrorDataReceived += (sender, e) => log.AppendLine(e.Data);
                server.BeginOutputReadLine();
                server.BeginErrorReadLine();
                try
                {
                    // The first request gets 60 seconds, because the server and its application
                    // are still starting.
                    string page = Request(port, "/VALRELIO.URL.Diagnostics", null, 60);
                    Assert.True(page.StartsWith("200 ") && page.Contains("自检未能发现错误，如有问题请查看日志文档"), page + log);

                    // The missing page answers 404. The next page is expected to show that
                    // request's HttpException as the last error, HTML-encoded.
                    Assert.StartsWith("404 ", Request(port, "/nothing.aspx"));
                    page = Request(port, "/VALRELIO.URL.Diagnostics");
                    Assert.Contains("最后一次捕获到的异常:", page);
                    Assert.Contains("System.Web.HttpException (0x80004005): The file &#39;/nothing.aspx&#39; does not exist.<br />", page);

                    // Posting act=1 (the restart form's hidden field) answers 302 to the site
                    // root, without a trailing slash.
                    Assert.Equal("302 http://127.0.0.1:" + port, Request(port, "/VALRELIO.URL.Diagnostics", "act=1"));
                    // Requesting the root after the restart brings up a fresh application.
                    Assert.StartsWith("200 <!DOCTYPE html>", Request(port, "/"));
                    // This request gets 60 seconds again, because nginx may answer 502 or 504
                    // while the application reloads. The fresh application must no longer show the
                    // earlier error.
                    page = Request(port, "/VALRELIO.URL.Diagnostics", null, 60);
                    Assert.DoesNotContain("最后一次捕获到的异常:", page);
                    Assert.Contains("自检未能发现错误，如有问题请查看日志文档", page);
                }
                finally
                {
                    // setsid made the server's process id its group id, so the negative id signals
                    // every process in the group. The wait is then bounded at ten seconds.
                    Process.Start("kill", "-TERM -- -" + server.Id).WaitForExit();
                    server.WaitForExit(10000);
                }
            }
        }

        /// <summary>
        /// The status, then the body, or the address of a redirect; a post where form is given.
        /// For up to the given seconds, tries again while the server does not answer or its
        /// application is unloading (502 or 504 from nginx).
        /// </summary>
        static string Request(int port, string path, string form = null, int seconds = 0)
        {
            // With seconds 0 the deadline is already past. A failed connection then throws, and a
            // 502 or 504 is returned as it is.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
                // Redirects are not followed, so that Describe can report a 302 and its Location.
                request.AllowAutoRedirect = false;
                request.Timeout = 20000;
                string answer = null;
                try
                {
                    if (form != null)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        // The form is ASCII, one byte per character, so form.Length is also its
                        // byte count.
                        using (Stream body = request.GetRequestStream()) { body.Write(Encoding.ASCII.GetBytes(form), 0, form.Length); }
                    }
                    using (var response = (HttpWebResponse)request.GetResponse()) { answer = Describe(response); }
                }
                catch (WebException e) when (e.Response != null)
                {
                    // An error status such as 404 or 502 comes as a WebException that carries a
                    // response. It is described like any other answer.
                    using (var response = (HttpWebResponse)e.Response) { answer = Describe(response); }
                }
                catch (WebException) when (DateTime.UtcNow < deadline)
                {
                }
                // An answer is returned unless it is a 502 or 504 before the deadline. A swallowed
                // connection failure leaves answer null, so the loop sleeps a second and tries
                // again.
                if (answer != null && (DateTime.UtcNow >= deadline || !(answer.StartsWith("502 ") || answer.StartsWith("504 ")))) { return answer; }
                Thread.Sleep(1000);
            }
        }

        static string Describe(HttpWebResponse response)
        {
            // A 302 yields its Location. Any other status yields the numeric code, a space, then
            // the body read as UTF-8.
            if ((int)response.StatusCode == 302) { return "302 " + response.Headers["Location"]; }
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return (int)response.StatusCode + " " + reader.ReadToEnd();
            }
        }
    }
}
