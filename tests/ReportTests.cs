/*
 * Covers the report's output forms and the user data it keeps. These are the plain-text string, a
 * console host in its own process, and the page rendered by ReportHandler into a writer. A last
 * error held in application state and EnvironmentContext.UserData's choice between request and
 * thread are tested too. Shared state, such as application state, HttpContext.Current and thread
 * data, is put back in finally or at the end.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using Xunit;

namespace VALRELIO.Runtime.Diagnostics.Tests
{
    public class ReportTests : TestApplication
    {
        /// <summary>
        /// This metadata has no Caption, which breaks Required. It has no BaseObject, and the
        /// reference rule accepts null, so exactly one rule fails.
        /// </summary>
        const string RuleBreakingMetadata = "<Metadata FullName=\"Sales.Line\" />";

        [Fact]
        public void PlainTextReport_PrintsEachCheckWithFindingsAsTitleBlankLineAndTabSeparatedRows()
        {
            Write(RuleBreakingMetadata, "Biz", "Metadata", "Sales.Line.xml");

            string newLine = Environment.NewLine;
            // A check with findings prints its title, a blank line, then one tab-separated line
            // per finding: name, rule, property and message.
            Assert.Contains("以下元数据未通过校验：" + newLine + newLine + "Sales.Line\tRequired\tCaption\tThe Caption field is required." + newLine,
                DiagnosticReportManager.DiagnosticReportString());
        }

        [Fact]
        public void PlainTextReport_WithNothingFound_IsTheNoErrorsMessage()
        {
            // A console host whose bin holds the module alone, as the test's own bin holds
            // assemblies that check 060 reports.
            string bin = Folder("bin");
            // The console host's bin gets only the module and the runtime, so the bin-folder check
            // finds nothing there.
            foreach (string file in new[] { "VALRELIO.Runtime.Diagnostics.dll", "VALRELIO.Runtime.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));
            }
            string program = Path.Combine(bin, "Report.exe");
            // The program writes through a StreamWriter, whose default encoding is UTF-8. This
            // matches the UTF-8 decoding set on the process's output below.
            Compile(program, "class Report { static void Main() { var output = new System.IO.StreamWriter(System.Console.OpenStandardOutput());"
                + " output.Write(VALRELIO.Runtime.Diagnostics.DiagnosticReportManager.DiagnosticReportString()); output.Flush(); } }",
                references: new[] { Path.Combine(bin, "VALRELIO.Runtime.Diagnostics.dll") });
            // The value ".." is taken against the program's base directory, so the application
            // directory becomes the folder that holds bin.
            File.WriteAllText(program + ".config", "<configuration><appSettings><add key=\"VALRELIO.AppDirectory\" value=\"..\" /></appSettings></configuration>");

            // The program runs in its own mono process, so its base directory and config are this
            // bin's, not the test runner's.
            var start = new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (Process process = Process.Start(start))
            {
                // Equal, not StartsWith, so the output must be the message alone, with no trailing
                // newline.
                Assert.Equal("自检未能发现错误，如有问题请查看日志文档", process.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void Page_HoldsTheRestartFormTheLastErrorByItsLoaderExceptionsAndATablePerCheck()
        {
            Write(RuleBreakingMetadata, "Biz", "Metadata", "Sales.Line.xml");
            var output = new StringWriter();
            // The context is built by hand, and the response writes into the StringWriter that the
            // test reads back.
            var context = new HttpContext(new HttpRequest("", "http://localhost/VALRELIO.URL.Diagnostics", ""), new HttpResponse(output));
            // The page is expected to show the exception's loader exceptions, HTML-encoded, and
            // not its own message.
            context.Application["LastError"] = new ReflectionTypeLoadException(new Type[0], new Exception[] { new FileNotFoundException("Could not load <Sales.Biz>") }, "not shown");
            try
            {
                new ReportHandler().ProcessRequest(context);
            }
            finally
            {
                // Application state belongs to the whole application, not this context, so the
                // entry is removed for other tests.
                context.Application.Remove("LastError");
            }

            string page = output.ToString();
            Assert.StartsWith("<!DOCTYPE html", page);
            // The restart form posts act with value 1.
            Assert.Contains("<input type=\"hidden\" value=\"1\" name=\"act\" /><input type=\"submit\"", page);
            Assert.Contains("System.IO.FileNotFoundException: Could not load &lt;Sales.Biz&gt;", page);
            Assert.DoesNotContain("not shown", page);
            Assert.Contains("<td>元数据名称</td><td>错误类型</td><td>出错节点</td><td>错误信息</td>", page);
            Assert.Contains("<td>Sales.Line</td><td>Required</td><td>Caption</td><td>The Caption field is required.</td>", page);
            Assert.EndsWith("</html>", page);
        }

        [Fact]
        public void UserData_BelongsToTheRequest_OrElseToTheThread()
        {
            // Without an HttpContext, UserData belongs to the thread, so another thread reads null
            // for the same key.
            EnvironmentContext.UserData["Key"] = "thread";
            object seenByAnotherThread = "unset";
            var thread = new Thread(() => seenByAnotherThread = EnvironmentContext.UserData["Key"]);
            thread.Start();
            thread.Join();
            Assert.Null(seenByAnotherThread);

            // Once HttpContext.Current is set, UserData is the request's. The request starts
            // without the thread's value and keeps its own under the Items key
            // "__DiagnosticItemKey".
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            try
            {
                Assert.Null(EnvironmentContext.UserData["Key"]);
                EnvironmentContext.UserData["Key"] = "request";
                Assert.Equal("request", ((IDictionary)HttpContext.Current.Items["__DiagnosticItemKey"])["Key"]);
            }
            finally
            {
                // Clearing Current returns this thread to its own data, which still holds
                // "thread". The key is then removed so that it does not reach later tests on this
                // thread.
                HttpContext.Current = null;
            }
            Assert.Equal("thread", EnvironmentContext.UserData["Key"]);
            EnvironmentContext.UserData.Remove("Key");
        }
    }
}
