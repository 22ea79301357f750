/*
 * Lists dlls in Biz\Assembly\System that carry no readable BusinessAssemblyInfo.xml resource. Each
 * file is loaded with Assembly.LoadFile and passed to GetBusinessAssemblyInfo. A file that fails
 * to load, lacks the resource or fails to deserialize is kept, and the kept paths become table
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using System.Reflection;
using VALRELIO.Runtime.Core.Loaders;
using System.IO;
using System.Xml.Serialization;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    public class Checking_070_MetadataDll : AbstractDiagnosticInstrument
    {
        #region IDiagnosticInstrument 成员

        protected override string GetTitle()
        {
            return "以下程序集不是元数据工成生成的程序集，不能放在Biz\\Assembly目录下:";
        }

        protected override string GetProcessMethod()
        {
            return "可在资源管理器中选中下列文件直接删除";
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
            // Only the top level of the directory is searched. A missing directory throws, which
            // ends this check.
            string[] files = Directory.GetFiles(directory, "*.dll");
            // The selector returns null for accepted assemblies and the path for rejected ones;
            // the Where then drops the nulls.
            List<string> list = files.Select(file => {
                BusinessAssemblyInfo info = null;
                try
                {
                    Assembly asm = Assembly.LoadFile(file);
                    info =  GetBusinessAssemblyInfo(asm);
                }
                catch (Exception)
                {
                }
                // Load, lookup and deserialization errors all leave info null, so only an assembly
                // with a deserialized info is accepted.
                if (info != null) { return null; }
 
                return file;
            }).Where(f => f != null).ToList();

            if (list.Count > 0)
            {
                DataTable data = result.Data;
                list.ForEach(file =>
                {
                    data.Rows.Add(new object[] { file });
                });
            }
        }

        private static BusinessAssemblyInfo GetBusinessAssemblyInfo(Assembly asm)
        {
            if (asm == null) { return null; }
            // The exact resource name is tried first.
            Stream s = asm.GetManifestResourceStream("BusinessAssemblyInfo.xml");
            if (s == null)
            {
                string[] names = asm.GetManifestResourceNames();
                // Otherwise the first resource whose name ends with BusinessAssemblyInfo.xml,
                // ignoring case, is used, so a namespace-prefixed name such as
                // "Module.BusinessAssemblyInfo.xml" also matches.
                string resName = names.FirstOrDefault(resName0 => resName0.EndsWith("BusinessAssemblyInfo.xml", StringComparison.OrdinalIgnoreCase) || string.Compare(resName0, "BusinessAssemblyInfo.xml", true) == 0);
                if (resName == null) { return null; }
                s = asm.GetManifestResourceStream(resName);
            }
            if (s == null) { return null; }
            // The resource stream is disposed after deserialization, whether it succeeds or
            // throws.
            XmlSerializer seri = new XmlSerializer(typeof(BusinessAssemblyInfo));
            using (s)
            {
                return (BusinessAssemblyInfo)seri.Deserialize(s);
            }
        }

        public override int Priority
        {
            get { return 70; }
        }

        #endregion
    }
}
