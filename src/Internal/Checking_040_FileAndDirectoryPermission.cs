/*
 * Lists log and storage paths on which no Allow rule grants full control. The checkPermission
 * lambda inspects one path and adds it to a shared list when it lacks full control or, if the path
 * is missing, when it cannot be created. The lambda is applied to the log directory and then to
 * the or-m directory, each followed by everything beneath it. The list then becomes the table
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Data;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_040_FileAndDirectoryPermission : AbstractDiagnosticInstrument
    {
        #region IDiagnosticInstrument 成员

        protected override DataTable CreateDataTable()
        {
            DataTable data = new DataTable();
            DataColumn column = data.Columns.Add();
            column.ColumnName = "FileName";
            column.Caption = "文件夹或文件名称";
            column.DataType = typeof(string);
            return data;
        }

        public override int Priority
        {
            get { return 40; }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            string directryPath = EnvironmentContext.LogBaseDirectory;
            List<string> list = new List<string>();
            // Existing directories and files have their ACL read. A missing path is created, and
            // if creation fails the path is recorded.
            Action<string> checkPermission = fileOrDir =>
            {
                CommonObjectSecurity cos = null;
                if (Directory.Exists(fileOrDir))
                {
                    cos = Directory.GetAccessControl(fileOrDir);
                }
                else if (File.Exists(fileOrDir))
                {
                    cos = File.GetAccessControl(fileOrDir);
                }
                else
                {
                    // After a successful creation cos stays null, so the new directory's rights
                    // are not inspected.
                    try
                    {
                        Directory.CreateDirectory(fileOrDir);
                    }
                    catch (Exception)
                    {
                        list.Add(fileOrDir);
                    }
                    
                }
                if (cos != null)
                {
                    // Rules are read both explicit and inherited, with identities given as
                    // NTAccount.
                    AuthorizationRuleCollection arc = cos.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                    bool rtn = false;
                    // An Allow rule that contains every FullControl bit ends the loop with rtn
                    // true. A rule granting only Read and Write does not.
                    foreach (FileSystemAccessRule ar in arc)
                    {
                        //只做Allow的权限判断
                        if (ar.AccessControlType == AccessControlType.Allow)
                        {
                            //允许完全控制
                            rtn = (ar.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl;
                            if (rtn)
                            {
                                break;
                            }
                        }
                    }
                    // A path with no qualifying Allow rule is recorded, including a path with no
                    // rules at all.
                    if (!rtn)
                    {
                        list.Add(fileOrDir);
                    }
                }
            };

            checkPermission(directryPath);
            // A root that was recorded is not walked, so its contents are not checked one by one.
            if (!list.Contains(directryPath))
            {
                IterateSelfAndSubDirectory(directryPath, fileOrDir => {
                    checkPermission(fileOrDir);
                });
            }
            string orDirectory = string.Empty;
            // In integration mode the base directory sits under the data folder for the product
            // code; otherwise it is the application directory. In both cases or-m is appended.
            if (EnvironmentContext.IsIntegration)
            {
                orDirectory = Path.Combine(EnvironmentContext.VALRELIODirectory, "data", EnvironmentContext.ProductCode, @"FileStorage\DataFiles\");
            }
            else
            {
                orDirectory = EnvironmentContext.AppDirectory;
            }
            orDirectory = Path.Combine(orDirectory, "or-m");
            checkPermission(orDirectory);
            if (!list.Contains(orDirectory))
            {
                IterateSelfAndSubDirectory(orDirectory, fileOrDir =>
                {
                    checkPermission(fileOrDir);
                });
            }
            
            if (list.Count > 0)
            {
                DataTable data = result.Data;
                list.ForEach(file =>
                {
                    // Each recorded path becomes a one-column row.
                    data.Rows.Add(new object[] { file });
                });
            }
        }
        protected override string GetProcessMethod()
        {
            return "请在资源管理器中选中下列文件或文件夹，右键菜单选择【属性】，打开【安全】选项卡，确保Everyone拥有所有权限，如果没有Everyone,需要先添加再授权。如果选项卡不能打开请转到上级目录再试";
        }

        protected override string GetTitle()
        {
            return "以下文件或文件夹需要设置为Everyone完全访问权限，若是svn相关的文件或文件夹最好是能清理掉:";
        }
        #endregion
    }
}
