/*
 * Serves the diagnostics page over HTTP. A POST whose act field is 1, sent by the restart button
 * this page renders, redirects to the site root and unloads the application domain. Any other
 * request initializes EnvironmentContext, runs the diagnostics, and writes the resource prefix,
 * the restart form, the last captured exception if there is one, one collapsible block per result,
 * and the resource suffix. RenderReportHead opens each block and RenderReportTail closes it, so
 * the tags these two open and close must stay matched.
 */
using System;
using System.CodeDom;
using System.Web;
using System.Web.UI;
using System.Reflection;
using System.Web.Hosting;

namespace VALRELIO.Runtime.Diagnostics
{
    using System.Resources;

    
    public class ReportHandler : IHttpHandler
    {
        /// <summary>
        /// The handler keeps no per-request state in fields, so one instance can serve many
        /// requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var response = context.Response;
            var request = context.Request;

            // Matches the hidden input named act with value 1 in the form rendered below.
            // GetLeftPart(Authority) keeps only scheme, host and port, so the path and query are
            // dropped from the redirect.
            if (request.Form["act"] == "1")
            {
                // The redirect is sent first: Mono's host unloads at once and would lose it.
                response.Redirect(request.Url.GetLeftPart(UriPartial.Authority), false);
                response.Flush();
                HttpRuntime.UnloadAppDomain();
                return;
            }

            EnvironmentContext.Initialize();

            response.Write(RenderResource.ResultPrefix);

            // Read from application state under LastError, and null when nothing was stored there.
            var lastException = (Exception)context.Application["LastError"];
            var results = VALRELIO.Runtime.Diagnostics.DiagnosticReportManager.DiagnosticReport();
            var htmlWriter = new HtmlTextWriter(response.Output);
            // Attributes added to an HtmlTextWriter apply to the next RenderBeginTag, so each
            // group of AddAttribute calls must come directly before its tag.
            htmlWriter.AddAttribute("method", "post");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Form);


            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, "1");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, "act");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "submit");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, "重新启动Runtime运行环境");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            htmlWriter.RenderEndTag();

            if (lastException != null)
            {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "block");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

                // The click attributes added here attach to the H1 below, which toggles the div
                // that carries the same id.
                var id = RenderEventHandler(htmlWriter);
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "title");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.H1);
                htmlWriter.WriteEncodedText("最后一次捕获到的异常:");
                htmlWriter.RenderEndTag();

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, id);
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "background-color: #ffffcc");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                // For type load failures each loader exception is shown, since these carry the
                // per-type causes that the outer exception only summarizes.
                if (lastException is System.Reflection.ReflectionTypeLoadException)
                {
                    var tlex = lastException as System.Reflection.ReflectionTypeLoadException;
                    var subExcs = tlex.LoaderExceptions;

                    Array.ForEach(subExcs, (exception => htmlWriter.Write(FormatPlainTextAsHtml(exception.ToString()))));
                }
                else
                {
                    htmlWriter.Write(FormatPlainTextAsHtml(lastException.ToString()));
                }
                htmlWriter.RenderEndTag();

                htmlWriter.RenderEndTag();
            }

            // When the exception block was written but results is empty, the ForEach below renders
            // nothing more.
            if (results.Count == 0 && lastException == null)
            {
                htmlWriter.Write("自检未能发现错误，如有问题请查看日志文档");
            }
            else
            {
                results.ForEach(result => RenderResult(htmlWriter, result));
            }
            
            response.Write(RenderResource.ResultSuffix);
        }

        /// <summary>
        /// The reflection lookup runs on every call and is resolved by method name and a single
        /// string parameter.
        /// </summary>
        static string FormatPlainTextAsHtml(string s)
        {
            Type httpReqType = typeof(HttpUtility);
            MethodInfo mInfo = httpReqType.GetMethod("FormatPlainTextAsHtml", BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(String) }, null);
            // Mono's System.Web lacks the method: encode the text and keep its line breaks.
            if (mInfo == null) return HttpUtility.HtmlEncode(s).Replace("\n", "<br />");

            return (String)mInfo.Invoke(null, new String[] { s });
        }

        static void RenderResult(HtmlTextWriter writer, DiagnositcResult result)
        {
            var dt = result.Data;

            // Results without a table or with no columns render nothing. A table with columns but
            // no rows still renders its head and an empty body.
            if (dt == null)
            {
                return;
            }
            var columCount = dt.Columns.Count;

            if (columCount == 0)
            {
                return;
            }

            RenderReportHead(writer, result);

            RenderReportBody(writer, result);

            RenderReportTail(writer, result);
        }


        /// <summary>
        /// Closes, innermost first, the table, the id div and the block div opened by
        /// RenderReportHead. The three calls must match its three open tags.
        /// </summary>
        static void RenderReportTail(HtmlTextWriter writer, DiagnositcResult result)
        {
            writer.RenderEndTag();

            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes one row per data row and one cell per column, in column order, using each value's
        /// ToString text.
        /// </summary>
        static void RenderReportBody(HtmlTextWriter writer, DiagnositcResult result)
        {
            var dt = result.Data;
            var columCount = dt.Columns.Count;
            var rowCount = dt.Rows.Count;

            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

            for (var index = 0; index < rowCount; index++)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                var dr = dt.Rows[index];

                for (var column = 0; column < columCount; column++)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(dr[column]);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }

        /// <summary>
        /// Opens the block div, the id div and the table, and leaves all three open for the body
        /// and the tail.
        /// </summary>
        static void RenderReportHead(HtmlTextWriter writer,DiagnositcResult result)
        {
            var dt = result.Data;
            var columCount = dt.Columns.Count;

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "block");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            var id = RenderEventHandler(writer);

            writer.RenderBeginTag(HtmlTextWriterTag.H1);
            writer.Write(result.Title);
            writer.RenderEndTag();
            

            writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.RenderBeginTag(HtmlTextWriterTag.H2);
            writer.Write(result.GenericProcessMethod);
            writer.RenderEndTag();
            //write table header

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            // A header row is written only for tables with two or more columns, so a one-column
            // table gets none.
            if (columCount > 1)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Thead);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                for (var index = 0; index < columCount; index++)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.WriteEncodedText(dt.Columns[index].Caption);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Adds a pointer cursor and an onclick that calls showHide with a fresh GUID, then returns
        /// that GUID so the caller can set it as the id of the element to toggle. The attributes
        /// land on whatever tag the caller begins next.
        /// </summary>
        static string RenderEventHandler(HtmlTextWriter writer)
        {
            var id = Guid.NewGuid().ToString();

            writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, "pointer");
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "showHide('" + id + "')");
            return id;
        }
    }
}
