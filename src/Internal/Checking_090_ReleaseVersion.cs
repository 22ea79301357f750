/*
 * Lists dlls from Biz\Assembly\System and the bin directory whose DebuggableAttribute disables the
 * JIT optimizer. Paths from both folders are merged with Union, and each file is loaded with
 * Assembly.LoadFile. Matching paths become table rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using VALRELIO.Runtime.Core.Loaders;
using System.Data;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    public class Checking_090_ReleaseVersion : AbstractDiagnosticInstrument
    {
        #region IDiagnosticInstrument 成员

        protected override string GetTitle()
        {
            return "以下程序集不是Release版本:";
        }

        protected override string GetProcessMethod()
        {
            return "如果是开发环境下调试程序可以跳过，正式运行环境或性能测试时请先替换成Release版本后再重启网站";
        }

        protected override DataTable CreateDataTable()
        {
            DataTable data = new DataTable();
            DataColumn column = data.Columns.Add();
            column.ColumnName = "DllFileName";
            column.Caption = "程序集名称";
            column.DataType = typeof(string);
            return data;
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            string bizDir = EnvironmentContext.BizDirectory;
            string directory = Path.Combine(bizDir, "Assembly", "System");
            // Union removes only identical path strings, and both searches are non-recursive.
            string[] fileNames = Directory.GetFiles(directory, "*.dll").Union(Directory.GetFiles(EnvironmentContext.BinDirectory, "*.dll")).ToArray();
            List<string> list = fileNames.Select(file =>
            {
                try
                {
                    Assembly asm = Assembly.LoadFile(file);
                    DebuggableAttribute dbgAttr = (DebuggableAttribute)Attribute.GetCustomAttribute(asm, typeof(DebuggableAttribute));
                    // An assembly with no DebuggableAttribute is treated as optimized and is not
                    // reported.
                    if (dbgAttr == null) { return null; }
                    // IsJITOptimizerDisabled is set for debug builds, and that is the condition
                    // reported here.
                    if (dbgAttr.IsJITOptimizerDisabled)
                    {
                        return file;
                    }
                }
                catch (Exception)
                {
                }
                // Reached when optimization is enabled, or when loading the file or reading its
                // attribute fails; these files are not reported.
                return null;
            }).Where(f => f != null).ToList();
            if (list.Count > 0)
            {
                DataTable data = result.Data;
                // Each reported path becomes a one-column row of the table from CreateDataTable.
                list.ForEach(file =>
                {
                    data.Rows.Add(new object[] { file });
                });
            }
        }

        public override int Priority
        {
            get { return 90; }
        }

        #endregion
    }
}
