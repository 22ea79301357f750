/*
 * Reports problems with the local MSMQ and MSDTC Windows services for a diagnostic run.
 * InnerReportResult opens a connection to the service control manager through the nested
 * ServiceManager wrapper. For each service name it then reads the configuration and current status
 * through Advapi32 calls. A disabled start type, a manual MSDTC or a stopped state each becomes a
 * row of service name, display name and message. Initialize must run before any query, and the
 * manager handle it opens is shared by both queries and released by Dispose or the finalizer; a
 * failure for one service becomes a single error row instead of stopping the loop.
 */
using System;
using Microsoft.Win32;
using System.Data;
using System.Collections.Generic;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    internal class Checking_010_WindowsService : AbstractDiagnosticInstrument
    {
        /// <summary>
        /// Services are checked in this order, and their rows appear in the same order. MSDTC is
        /// also held to the stricter manual-start rule below.
        /// </summary>
        static readonly string[] KnownWellServiceNames = new[] { "MSMQ", "MSDTC" };

        protected override string GetTitle()
        {
            return "检查服务系统状态是否正常";
        }
        
        protected override string GetProcessMethod()
        {
            return "以下服务状态不正确，请按错误信息中的提示修改";
        }


        public override int Priority
        {
            // The literal 010 is decimal 10 in C#, not octal, and matches the number in the class
            // name.
            get { return 010; }
        }

        /// <summary>
        /// Three string columns. InnerReportResult adds rows by position, so the column order must
        /// stay name, display name, error.
        /// </summary>
        protected override DataTable CreateDataTable()
        {
            var dt = new DataTable();
            var c1 = dt.Columns.Add();
            c1.ColumnName = "ServiceName";
            c1.Caption = "服务名称";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "DisplayName";
            c1.Caption = "服务显示名称";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "Error";
            c1.Caption = "错误信息";
            c1.DataType = typeof(string);

            return dt;
        }

        /// <summary>
        /// Owns one service control manager handle, opened by Initialize. Each query opens and
        /// closes its own service handle against it.
        /// </summary>
        private class ServiceManager : IDisposable
        {
            /// <summary>
            /// Win32 error code for a buffer that is too small. The size probe in
            /// GetLocalServiceAttribute treats it as the expected result of its first call.
            /// </summary>
            const int ERROR_INSUFFICIENT_BUFFER = 0x7A;
            const int SC_MANAGER_CONNECT = 0x0001;
            const int SERVICE_ALL_ACCESS = 0xF01FF;
            /// <summary>
            /// Access rights requested per query: configuration reads need only query-config
            /// rights, and status reads need only query-status rights.
            /// </summary>
            const int SERVICE_QUERY_CONFIG = 0x0001;
            const int SERVICE_QUERY_STATUS = 0x0004;


            [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "OpenSCManager",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr OpenSCManager(
                string lpMachineName, string lpDatabaseName, int dwDesiredAccess);


            [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "OpenService",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr OpenService(
                IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

            [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "QueryServiceConfig",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            public static extern bool QueryServiceConfig(
                IntPtr hService, IntPtr QueryServiceConfig, int cbBufSize, out int pcbBytesNeeded);


            [System.Runtime.InteropServices.DllImport(
                "advapi32.dll", EntryPoint = "QueryServiceStatus",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode,
                SetLastError = true)]
            public static extern bool QueryServiceStatus(IntPtr hService,
                                                         out SERVICE_STATUS_PROCESS status);


            [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle",
                CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            [System.Runtime.ConstrainedExecution.ReliabilityContract(
                System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
                System.Runtime.ConstrainedExecution.Cer.Success)]
            public static extern bool CloseServiceHandle(IntPtr handle);


            /// <summary>
            /// Sequential layout mirrors the native configuration record. PtrToStructure fills the
            /// string fields by reading the Unicode strings that the native pointers in the buffer
            /// point to.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
                CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            public class QUERY_SERVICE_CONFIG
            {
                public int dwServiceType;
                public int dwStartType;
                public int dwErrorControl;

                public string lpBinaryPathName;
                public string lpLoadOrderGroup;
                public int dwTagId;

                public string lpDependencies;
                public string lpServiceStartName;
                public string lpDisplayName;
            }




            public struct SERVICE_STATUS_PROCESS
            {

                public int dwServiceType;
                public int dwCurrentState;
                public int dwControlsAccepted;
                public int dwWin32ExitCode;
                public int dwServiceSpecificExitCode;
                public int dwCheckPoint;
                public int dwWaitHint;
                public int dwProcessId;
                public int dwServiceFlags;
            }



            IntPtr hSCManager;


            /// <summary>
            /// Connects to the local machine's default service database with connect-only rights.
            /// On failure it throws a Win32Exception carrying the last Win32 error, which
            /// SetLastError on the import preserves.
            /// </summary>
            internal void Initialize()
            {
                this.hSCManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (this.hSCManager == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            #region Dispose

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }


            /// <summary>
            /// Closes the manager handle at most once; zeroing it makes a repeated Dispose a no-op.
            /// </summary>
            void Dispose(bool disposing)
            {
                if (this.hSCManager != IntPtr.Zero)
                {
                    CloseServiceHandle(this.hSCManager);
                    this.hSCManager = IntPtr.Zero;
                }
            }

            ~ServiceManager()
            {
                this.Dispose(false);
            }

            #endregion


            /// <summary>
            /// Reads a service's configuration with a two-call pattern. A probe with no buffer
            /// reports the size needed, then a second call fills a buffer of that size, which is
            /// copied into a managed QUERY_SERVICE_CONFIG.
            /// </summary>
            internal QUERY_SERVICE_CONFIG GetLocalServiceAttribute(string serviceName)
            {
                var query_service_config = new QUERY_SERVICE_CONFIG();

                // Guards against Initialize not having been called or the manager already being
                // disposed.
                if (this.hSCManager == IntPtr.Zero)
                {
                    throw new Exception();
                }
                else
                {
                    return this.OpenServiceForFunc(serviceName, SERVICE_QUERY_CONFIG, hService =>
                    {
                        int bytesNeeded;

                        // The probe is expected to fail with ERROR_INSUFFICIENT_BUFFER while
                        // setting bytesNeeded. Any other error means the query itself failed.
                        if (!QueryServiceConfig(hService, IntPtr.Zero, 0, out bytesNeeded))
                        {
                            if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                            {
                                throw new System.ComponentModel.Win32Exception();
                            }
                        }

                        IntPtr ptr = IntPtr.Zero;

                        try
                        {
                            ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytesNeeded);
                            if (!QueryServiceConfig(hService, ptr, bytesNeeded, out bytesNeeded))
                            {
                                throw new System.ComponentModel.Win32Exception();
                            }
                            // The copy must happen before the finally block frees the buffer,
                            // because the string pointers in the buffer point into that same
                            // unmanaged memory.
                            System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, query_service_config);
                            return query_service_config;
                        }
                        finally
                        {
                            // Frees only when allocation succeeded, so a failed AllocHGlobal
                            // leaves nothing to release.
                            if (ptr != IntPtr.Zero)
                            {
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                            }
                        }
                    });
                }
            }


            /// <summary>
            /// Opens the named service with the given rights, runs the callback on the handle, and
            /// closes the handle afterwards even when the callback throws. A missing service or
            /// denied access makes OpenService return zero, which throws a Win32Exception before
            /// the callback runs.
            /// </summary>
            TResult OpenServiceForFunc<TResult>(string serviceName, int desiredAccess, Func<IntPtr, TResult> callback)
            {
                var hService = ServiceManager.OpenService(this.hSCManager, serviceName, desiredAccess);

                if (hService == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                try
                {
                    return callback(hService);
                }
                finally
                {
                    ServiceManager.CloseServiceHandle(hService);
                }
            }


            /// <summary>
            /// Reads the current state of the named service. InnerReportResult checks the
            /// dwCurrentState field of the returned struct.
            /// </summary>
            internal SERVICE_STATUS_PROCESS QueryServiceStatus(string serviceName)
            {
                return this.OpenServiceForFunc(serviceName, SERVICE_QUERY_STATUS, hService =>
                {
                    SERVICE_STATUS_PROCESS status;

                    if (!QueryServiceStatus(hService, out status))
                    {
                        throw new System.ComponentModel.Win32Exception();
                    }

                    return status;
                });
            }
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            // The using block closes the manager handle even when Initialize or a query throws. An
            // Initialize failure is not caught in this method and ends the check.
            using (var mngr = new ServiceManager())
            {
                mngr.Initialize();
                var list = new List<Tuple<string, string, string>>();

                foreach (var serviceName in KnownWellServiceNames)
                {
                    try
                    {
                        // Both queries run before any row is added, so a failure in either
                        // produces only the single error row from the catch.
                        ServiceManager.QUERY_SERVICE_CONFIG serviceConfig = mngr.GetLocalServiceAttribute(serviceName);
                        ServiceManager.SERVICE_STATUS_PROCESS serviceStatus = mngr.QueryServiceStatus(serviceName);
                        
                        // The enum values line up with the Win32 codes: start type 4 is Disabled
                        // and 3 is Manual, and current state 1 is Stopped.
                        var start = (System.ServiceProcess.ServiceStartMode)serviceConfig.dwStartType;
                        var status = (System.ServiceProcess.ServiceControllerStatus)serviceStatus.dwCurrentState;

                        // Automatic, boot and system start types add no row. Manual is flagged
                        // only for MSDTC, so a manual MSMQ passes this step.
                        switch (start)
                        {
                            case System.ServiceProcess.ServiceStartMode.Disabled:
                                list.Add(Tuple.Create(serviceName, serviceConfig.lpDisplayName, "服务被禁用，此服务为GTP平台必须的服务，请在服务管理器中把【启动类型】设置为【自动启动】，并将服务状态设置为【启动】"));
                                break;
                            case System.ServiceProcess.ServiceStartMode.Manual:
                                if (serviceName == "MSDTC")
                                {
                                    list.Add(Tuple.Create(serviceName, serviceConfig.lpDisplayName, "分布式协调器服务启动状态应设置为【自动启动】，否则会导致所有需要启用分布式事务的地方全部执行失败"));
                                }
                                break;
                        }

                        // Checked independently of the start type, so a disabled and stopped MSDTC
                        // yields two rows, one per problem.
                        switch (status)
                        {
                            case System.ServiceProcess.ServiceControllerStatus.Stopped:
                                list.Add(Tuple.Create(serviceName, serviceConfig.lpDisplayName, "服务当前状态为【停止】，请确保平台启动时本服务处于【启动】状态"));
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // The display name column gets "-" because the configuration holding it
                        // may not have been read.
                        list.Add(Tuple.Create(serviceName, "-", "查找服务出错，可能是指定的服务不存在或是未正确安装。原始错误信息是：" + e.Message));
                    }
                }

                // Rows are copied into result.Data only after every service has been checked.
                if (list.Count > 0)
                {
                    var t = result.Data;
                    list.ForEach(tuple => t.Rows.Add(new object[] {tuple.Item1, tuple.Item2, tuple.Item3}));
                }
            }
        }
    }
}
