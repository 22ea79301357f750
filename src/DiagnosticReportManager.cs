/*
 * Runs every diagnostic instrument found in this assembly and turns the ones that report problems
 * into a plain-text report. DiagnosticReport creates the instruments, orders them by Priority and
 * keeps only results that have rows. DiagnosticReportString renders those results in order through
 * RenderResult, which writes the head, body and tail.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using VALRELIO.Runtime.Common;
using System.IO;

namespace VALRELIO.Runtime.Diagnostics
{
	public static class DiagnosticReportManager
	{
		public static List<DiagnositcResult> DiagnosticReport()
		{
			// Types come from RuntimeResolver, using a predicate built from its helpers together
			// with IDiagnosticInstrument. Each type is then created through its parameterless
			// constructor.
			Type[] types = RuntimeResolver.ResolveRuntimeTypes(
                Assembly.GetExecutingAssembly(),
                RuntimeResolver.IsAssignableTo(RuntimeResolver.CanCreateInstance(RuntimeResolver.Predicate), typeof(IDiagnosticInstrument)));
			List<IDiagnosticInstrument> instruments = new List<IDiagnosticInstrument>();
            foreach (Type type in types)
            {
                instruments.Add((IDiagnosticInstrument)Activator.CreateInstance(type));
            }
			// Lower Priority runs and prints first; the checks use 10 to 100.
			// Subtraction is fine for these small values but would overflow for extremes.
			instruments.Sort((x, y) => x.Priority - y.Priority);
			List<DiagnositcResult> results = new List<DiagnositcResult>();
			foreach (IDiagnosticInstrument item in instruments)
			{
				// An instrument that throws is skipped, as are null results, results without a
				// table and tables with no rows. The list therefore holds only checks that found
				// something.
				try
				{
					DiagnositcResult result = item.ReportResult();
					if (result == null) { continue; }
					if (result.Data == null) { continue; }
					if (result.Data.Rows.Count == 0) { continue; }
					results.Add(result);
				}
				catch { }
			}
			return results;
		}

        public static string DiagnosticReportString()
        {
            using (StringWriter writer = new StringWriter())
            {
                List<DiagnositcResult> results = DiagnosticReport();
                // An empty list yields a single fixed message instead of any report sections.
                if (results.Count == 0)
                {
                    writer.Write("自检未能发现错误，如有问题请查看日志文档");
                }
                else
                {
                    results.ForEach((result) => {
                        RenderResult(writer, result);
                    });
                }
                writer.Flush();
                return writer.ToString();
            }
        }

        private static void RenderResult(TextWriter writer, DiagnositcResult result)
        {
            RenderReportHead(writer, result);
            RenderReportBody(writer, result);
            RenderReportTail(writer, result);
        }

        private static void RenderReportTail(TextWriter writer, DiagnositcResult result)
        {
        }

        /// <summary>
        /// Writes each row on its own line, with the column values in column order separated by
        /// tabs; a row holding a and b becomes "a\tb".
        /// </summary>
        private static void RenderReportBody(TextWriter writer, DiagnositcResult result)
        {
            DataTable data = result.Data;
            int columns = data.Columns.Count;
            int rows = data.Rows.Count;
            for (int i = 0; i < rows; i++)
            {
                DataRow row = data.Rows[i];
                for (int k = 0; k < columns; k++)
                {
                    if (k > 0) { writer.Write('\t'); }
                    writer.Write(row[k]);
                }
                writer.WriteLine();
            }
        }

        private static void RenderReportHead(TextWriter writer, DiagnositcResult result)
        {
            // The title is followed by an empty line that separates the heading from the rows.
            writer.WriteLine(result.Title);
            writer.WriteLine();
        }
	}
}
