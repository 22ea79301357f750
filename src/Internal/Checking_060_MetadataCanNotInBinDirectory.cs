/*
 * Diagnostic check that reports metadata and business assemblies placed in the web bin directory.
 * It scans the DLLs under EnvironmentContext.BinDirectory and keeps those whose names end in
 * .metadata.dll or .biz.dll, excluding the runtime's own. It writes each kept path as a row of the
 * result table, alongside a title and a remedy text naming the Biz assembly folders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    class Checking_060_MetadataCanNotInBinDirectory : AbstractDiagnosticInstrument
    {
        protected override DataTable CreateDataTable()
        {
            var table = new DataTable();
            var fileColumn = table.Columns.Add();
            fileColumn.ColumnName = "FileName";
            fileColumn.Caption = "程序集名称";
            fileColumn.DataType = typeof(string);
            return table;
        }
        /// <summary>
        /// 检测优先级为60，在web.config检测之前。因为程序集不正确web.config 会导致误报
        /// </summary>
        public override int Priority
        {
            get { return 60; }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            List<string> fileFounded = new List<string>();
            AbstractDiagnosticInstrument.IterateSelfAndSubDirectory(EnvironmentContext.BinDirectory, "*.dll", file =>
            {
                var fileName = Path.GetFileName(file);
                // Suffix tests ignore case, so Order.Biz.dll matches.
                // VALRELIO.Runtime.Core.Metadata.dll also matches but is then skipped by the
                // prefix test below.
                if (fileName.EndsWith(".metadata.dll", StringComparison.CurrentCultureIgnoreCase)
                    || fileName.EndsWith(".biz.dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    //过滤通用开发平台的公共文件
                    if (fileName.StartsWith("valrelio.runtime.", StringComparison.CurrentCultureIgnoreCase)) return;
                    fileFounded.Add(file);
                }
            });

            if (fileFounded.Count > 0)
            {
                var table = result.Data;
                fileFounded.ForEach(file =>
                {
                    // Adds one row per kept file to the result's data, holding the path as the
                    // helper passed it.
                    table.Rows.Add(file);
                });
            }
        }

        protected override string GetTitle()
        {
            return "程序集位置放置错误:";
        }
        protected override string GetProcessMethod()
        {
            return
                "以下程序集不应该出现在web\\bin目录下。\r\n应该放置到Biz\\Assembly\\System目录下。\r\n如果是二次开发的程序集应放置到Biz\\Assembly\\User目录下";
        }
    }
}
