/*
 * Checks that each data source known to the provider factory can be opened. InnerReportResult
 * loads the runtime configuration by calling its private initializers through reflection, then
 * builds the database configuration and provider factory the same way from the data source
 * section. It tries to open a connection for each provider and records the source name and
 * innermost error message of each failure as a table row. Renaming any of the private members
 * these lookups name by string breaks the check at run time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.Core.Loaders;
using VALRELIO.Runtime.DataService;
using System.Linq;

namespace VALRELIO.Runtime.Diagnostics.Internal
{
    public class Checking_020_DataSource : AbstractDiagnosticInstrument
    {
        protected override string GetTitle()
        {
            return "以下数据库配置不正确:";
        }

        protected override string GetProcessMethod()
        {
            return "请重新配置错误的数据库，并确认与数据库服务器已经保持连通，以免影响程序正常执行";
        }

        /// <summary>
        /// Two string columns, filled by position with the source name and the error message.
        /// </summary>
        protected override System.Data.DataTable CreateDataTable()
        {
            var dt = new System.Data.DataTable();
            var c1 = dt.Columns.Add();
            c1.ColumnName = "ProviderName";
            c1.Caption = "数据库名称";
            c1.DataType = typeof(string);

            c1 = dt.Columns.Add();
            c1.ColumnName = "ErrorMessage";
            c1.Caption = "错误信息";
            c1.DataType = typeof(string);

            return dt;
        }

        protected override void InnerReportResult(DiagnositcResult result)
        {
            // Configuration loading errors are not caught here, so they end the check instead of
            // becoming rows.
            var config = GetVALRELIOConfiguration();
            var section = config.GetSection<DataSourceConfigSection>();
            var providers = GetDbProviders(section);
            var errorProviderNames = new List<Tuple<string, string>>();

            CheckConnection(providers, errorProviderNames);

            if (errorProviderNames.Count > 0)
            {
                var t = result.Data;
                errorProviderNames.ForEach(tuple => t.Rows.Add(new object[] { tuple.Item1, tuple.Item2 }));
            }
        }


        /// <summary>
        /// Builds a configuration through its non-public constructor and applies three files in
        /// order. First comes section.config from the business directory, then VALRELIO.config only
        /// when the VALRELIO directory is set and gives a rooted path, then biz.config from the
        /// business config directory.
        /// </summary>
        static VALRELIOConfiguration GetVALRELIOConfiguration()
        {
            var config = (VALRELIOConfiguration)Activator.CreateInstance(typeof(VALRELIOConfiguration), true);
            var bizDir = EnvironmentContext.BizDirectory;
           

            var sectionConfig = Path.Combine(bizDir, "section.config");
            string valrelioConfig = null;

            if (!string.IsNullOrEmpty(EnvironmentContext.VALRELIODirectory))
            {
                valrelioConfig = Path.Combine(EnvironmentContext.VALRELIODirectory, "VALRELIO.config");
            }
            

            var bizConfig = Path.Combine(EnvironmentContext.BizConfigDirectory, "biz.config");

            // GetMethod returns null when no non-public instance method has this name, and the
            // Invoke that follows would then throw.
            var initMethod = typeof(VALRELIOConfiguration).GetMethod("InitSectionConfiguration", BindingFlags.NonPublic | BindingFlags.Instance);
            initMethod.Invoke(config, new object[] { sectionConfig });
            
            if (valrelioConfig != null && Path.IsPathRooted(valrelioConfig))
            {
                initMethod = typeof(VALRELIOConfiguration).GetMethod("InitVALRELIOConfiguration", BindingFlags.NonPublic | BindingFlags.Instance);
                initMethod.Invoke(config, new object[] { valrelioConfig });
            }

            initMethod = typeof(VALRELIOConfiguration).GetMethod("InitConfiguration", BindingFlags.NonPublic | BindingFlags.Instance);
            initMethod.Invoke(config, new object[] { bizConfig });
            return config;
        }

        /// <summary>
        /// Opens each provider's connection once. A provider that fails adds one tuple, and the
        /// loop continues with the next provider.
        /// </summary>
        static void CheckConnection(IGTPDbProvider[] dbProviders, List<Tuple<string, string>> errorProviderNames)
        {
            foreach (var provider in dbProviders)
            {
                IDbConnection conn = null;

                try
                {
                    conn = ConnectionHelper.GetConnection(provider);
                    conn.Open();
                }
                catch (Exception ex)
                {
                    // GetBaseException walks to the innermost exception, so a wrapped driver error
                    // is reported by its own message.
                    ex = ex.GetBaseException() ?? ex;
                    errorProviderNames.Add(new Tuple<string, string>(provider.DataSourceName, ex.Message));
                }
                finally
                {
                    // Runs whether or not Open succeeded. conn stays null only when GetConnection
                    // itself threw.
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the provider list without the normal startup path. The private InitDataSource
        /// fills DatabaseConfig from the section, the factory is initialized with it, and one
        /// provider is requested per name from the factory's internal name list, in that list's
        /// order.
        /// </summary>
        static IGTPDbProvider[] GetDbProviders(DataSourceConfigSection section)
        {
            var config = (DatabaseConfig)Activator.CreateInstance(typeof(DatabaseConfig), true);
            var m = typeof(DatabaseConfig).GetMethod("InitDataSource", BindingFlags.NonPublic | BindingFlags.Instance);

            m.Invoke(config, new object[] { section });


            var factory = (VALRELIODbProviderFactory)Activator.CreateInstance(typeof(VALRELIODbProviderFactory), true);

            // The parameter type list selects the Init overload that takes a DatabaseConfig.
            m = typeof(VALRELIODbProviderFactory).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Instance, null,
                                                       new Type[] { typeof(DatabaseConfig) }, null);

            m.Invoke(factory, new object[] { config });

            // The property is looked up by this exact spelling, so it must match the factory's
            // member name.
            var p = typeof(VALRELIODbProviderFactory).GetProperty("InternalDataSouceNames", BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var names = (string[])p.GetValue(factory, null);
            var dbProviders = names.Select(name => factory.GetVALRELIODbProvider(name)).ToArray();

            return dbProviders;
        }

        static BusinessAssemblyInfo GetBusinessAssemblyInfo(Assembly asm)
        {
            if (asm == null)
            {
                return null;
            }

            var stream = asm.GetManifestResourceStream("BusinessAssemblyInfo.xml");

            if (stream == null)
            {
                var resNames = asm.GetManifestResourceNames();
                var name = resNames.FirstOrDefault(resName => resName.EndsWith("BusinessAssemblyInfo.xml", StringComparison.OrdinalIgnoreCase) ||
                                                              string.Compare(resName, "BusinessAssemblyInfo.xml", true) == 0);
                if (name == null)
                {
                    return null;
                }

                stream = asm.GetManifestResourceStream(name);
            }

            if (stream == null)
            {
                return null;
            }
            else
            {
                var serializer = new XmlSerializer(typeof(BusinessAssemblyInfo));
                return (BusinessAssemblyInfo)serializer.Deserialize(stream);
            }
        }

        public override int Priority
        {
            // Decimal 20, matching the class name.
            get { return 020; }
        }
    }
}
