/*
 * Validates every metadata object known to the engine stored under "Engine" in
 * EnvironmentContext.UserData, and turns each validation finding into a row of full name, error
 * type, node path and message.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.Core.Loaders;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Validation.ValidatorUtils;
using VALRELIO.Runtime.Validation;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_100_ValidateMetadata : AbstractDiagnosticInstrument
    {
        protected override System.Data.DataTable CreateDataTable()
        {
            var dt = new System.Data.DataTable();
            var c1 = dt.Columns.Add();
            c1.ColumnName = "MetadataName";
            c1.Caption = "元数据名称";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "ErrorType";
            c1.Caption = "错误类型";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "Path";
            c1.Caption = "出错节点";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "Error";
            c1.Caption = "错误信息";
            c1.DataType = typeof(string);

            return dt;
        }

        public override int Priority
        {
            get { return 100; }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            // Precondition: an IMetadataEngine must already be stored under this key. Otherwise
            // this line or the next one fails before any row is added.
            var engine = (IMetadataEngine)EnvironmentContext.UserData["Engine"];
            var dt = result.Data;
            var names = engine.GetFullNames();

            foreach (var name in names)
            {
                try
                {
                    var md = engine.GetObject(name);
                    // Each finding adds one row, and the ValidationUri key identifies the node
                    // that failed.
                    var validationResult = MetadataValidationUtils.ValidateFromAttributes(md, engine);

                    if (validationResult.Count > 0)
                    {
                        foreach (var r in validationResult)
                        {
                            dt.Rows.Add(new object[] {md.FullName, r.Type, r.ValidationUri.Key, r.Message});
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        protected override string GetTitle()
        {
            return "以下元数据未通过校验：";
        }

        protected override string GetProcessMethod()
        {
            return "下列元数据校验未通过，请打开相关元数据项目修改校验未通过的元数据项，重新校验完全通过后再发布到当前应用中";
        }
    }
}
