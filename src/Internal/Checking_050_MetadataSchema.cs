/*
 * Checks that every metadata object known to the engine's container can be loaded, recording a row
 * with the full name and exception message for each one that fails. The engine and its container
 * are reached through non-public members by reflection. Afterwards the engine is stored in
 * EnvironmentContext.UserData.
 */
using System;
using System.Data;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using System.Reflection;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_050_MetadataSchema : AbstractDiagnosticInstrument
    {
        protected override DataTable CreateDataTable()
        {
            DataTable dt = new DataTable();
            DataColumn col = dt.Columns.Add();
            col.ColumnName = "MetadataName";
            col.Caption = "元数据名称";
            col.DataType = typeof(string);
            col = dt.Columns.Add();
            col.ColumnName = "Error";
            col.Caption = "错误信息";
            col.DataType = typeof(string);
            return dt;
        }

        public override int Priority
        {
            get { return 50; }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            // CreateMeatadataEngine is looked up by that exact name, and the call takes no
            // arguments.
            MethodInfo method = typeof(MetadataEngineFactory).GetMethod("CreateMeatadataEngine", BindingFlags.Static | BindingFlags.NonPublic);
            IMetadataEngine engine = (IMetadataEngine)method.Invoke(null, null);

            PropertyInfo pinfo = engine.GetType().GetProperty("Container", BindingFlags.Instance | BindingFlags.NonPublic);
            IMetadataContainer container = (IMetadataContainer)pinfo.GetValue(engine, null);
            // The engine is cached at the end only if this method gets that far without throwing.
            string[] fullNames = container.GetFullNames();
            DataTable data = result.Data;
            foreach (var item in fullNames)
            {
                try
                {
                    // Only the exception matters here; the loaded object is discarded.
                    container.GetObject(item);
                }
                catch (Exception ex)
                {
                    // Each failing name adds one row, and the loop continues with the remaining
                    // names.
                    data.Rows.Add(new object[] { item, "元数据格式出错，错误原因是：" + ex.Message});
                }
            }
            //将引擎实例缓存下来。
            EnvironmentContext.UserData["Engine"] = engine;
        }

        protected override string GetProcessMethod()
        {
            return "下列元数据的格式不正确，请使用与当前Runtime匹配的SDK重新生成元数据。如果还有问题请联系技术平台解决";
        }

        protected override string GetTitle()
        {
            return "以下元数据XML文件结构与当前Runtime中使用的元数据定义不匹配：";
        }
    }
}
