/*
 * Reports referenced assemblies that cannot be loaded. DllReferenceChecker walks the bin and biz
 * directories, loads each managed dll and tries to load each of its references, recording every
 * failure as an encoded name pair. InnerReportResult merges both lists and splits each pair into
 * the table's two columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_030_DllReference : AbstractDiagnosticInstrument
    {
        #region IDiagnosticInstrument 成员

        protected override DataTable CreateDataTable()
        {
            DataTable data = new DataTable();
            DataColumn column = data.Columns.Add();
            column.ColumnName = "AssemblyName";
            column.Caption = "程序集名称";
            column.DataType = typeof(string);
            column = data.Columns.Add();
            column.ColumnName = "ReferenceAssemblyName";
            column.Caption = "需要引用的程序集";
            column.DataType = typeof(string);
            return data;
        }

        public override int Priority
        {
            get { return 30; }
        }

        /// <summary>
        /// Because it is nested in a subclass, it can call the base class's protected static
        /// directory walker.
        /// </summary>
        private class DllReferenceChecker : MarshalByRefObject
        {
            /// <summary>
            /// Joins the assembly full name and the failing reference's full name into one string,
            /// so pairs can be deduplicated and later split back into two columns.
            /// </summary>
            public const string Splitter = "#$%";

            public List<string> Check(string binDir)
            {
                List<string> refFiles = new List<string>();
                IterateSelfAndSubDirectory(binDir, "*.dll", file =>
                {
                    AssemblyName name;
                    Assembly asm;
                    try
                    {
                        // GetAssemblyName throws BadImageFormatException for files that are not
                        // assemblies, and the catch below turns that into a skip.
                        name = AssemblyName.GetAssemblyName(file);
                        asm = Assembly.Load(name);
                    }
                    catch (BadImageFormatException)
                    {
                        // A dll that is not a managed assembly has no references to check.
                        return;
                    }
                    AssemblyName[] names = asm.GetReferencedAssemblies();
                    foreach (AssemblyName item in names)
                    {
                        try
                        {
                            // Any exception from loading the reference counts as a failure.
                            Assembly.Load(item);
                        }
                        catch (Exception)
                        {
                            // Failures for references whose names start with System. or Microsoft.
                            // are not reported.
                            if (item.Name.StartsWith("System.") || item.Name.StartsWith("Microsoft.")) { continue; }
                            refFiles.Add(name.FullName + Splitter + item.FullName);
                        }
                    }
                });
                return refFiles;
            }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            DllReferenceChecker checker = new DllReferenceChecker();
            List<string> refFiles = checker.Check(EnvironmentContext.BinDirectory);
            string bizDir = EnvironmentContext.BizDirectory;
            List<string> bizRefFiles = checker.Check(bizDir);

            // Union drops pairs that were reported identically from both directories.
            refFiles = refFiles.Union(bizRefFiles).ToList();
            if (refFiles.Count > 0)
            {
                DataTable data = result.Data;
                refFiles.ForEach(file =>
                {
                    // Splitting one entry yields two values, the assembly and its reference, which
                    // fill the two columns in order.
                    data.Rows.Add(file.Split(new string[] { DllReferenceChecker.Splitter }, StringSplitOptions.RemoveEmptyEntries));
                });
            }
        }

        protected override string GetTitle()
        {
            return "以下程序集存在引用错误，需要引用的程序集版本信息不正确，或者不存在:";
        }

        protected override string GetProcessMethod()
        {
            return "请确保所有GTP开头的程序集一定存在，一些第三方程序集引用不存在可能不会影响程序正常启动。如果最后的异常不是因为这个原因造成的，可以忽略不管。";
        }

        #endregion
    }
}
