/*
 * Reports dlls in Biz\Assembly\System that have no partner sharing their module name. A module
 * name is the lower-cased file name without extension, cut at its last ".biz" or, failing that, at
 * its last ".metadata". Module names that occur only once are listed by full path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Reflection;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_080_MetadataCouple : AbstractDiagnosticInstrument
    {
        protected override DataTable CreateDataTable()
        {
            DataTable data = new DataTable();
            DataColumn column = data.Columns.Add();
            column.ColumnName = "FileName";
            column.Caption = "程序集名称";
            column.DataType = typeof(string);
            return data;
        }

        public override int Priority
        {
            get { return 80; }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            string bizDir = EnvironmentContext.BizDirectory;
            string directory = Path.Combine(bizDir, "Assembly", "System");
            string[] files = Directory.GetFiles(directory, "*.dll");
            List<string> fileNameList =  files.Select(file => {
                string name = Path.GetFileNameWithoutExtension(file).ToLower();
                // For example, Order.Biz.dll gives order.biz, which is cut at index 5 to order.
                // Order.Metadata.dll also gives order, so the pair forms one group of two and is
                // not reported.
                int index = name.LastIndexOf(".biz", StringComparison.CurrentCultureIgnoreCase);
                if (index < 0)
                {
                    index = name.LastIndexOf(".metadata", StringComparison.CurrentCultureIgnoreCase);
                }
                // A name with neither suffix stays whole. It is reported unless another file
                // reduces to the same name.
                return new { ModuleName = index < 0 ? name : name.Substring(0, index), FileName = file};
            }).GroupBy(item => item.ModuleName).Where(g => g.Count() < 2).Select(g => Path.GetFullPath(g.First().FileName)).ToList();

            if (fileNameList.Count > 0) {
                DataTable data = result.Data;
                fileNameList.ForEach(file => { data.Rows.Add(new object[] { file }); });
            }
        }

        protected override string GetProcessMethod()
        {
            return "一些metadata的程序集可以没有对应的biz程序集，但是所有的biz程序集一定需要有一个与之对应的metadata程序集";
        }

        protected override string GetTitle()
        {
            return "以下程序集缺少与之对应的metadata或biz:";
        }
    }
}
