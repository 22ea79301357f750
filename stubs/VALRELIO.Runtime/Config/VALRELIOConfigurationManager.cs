// Stand-in for the VALRELIO runtime platform: the platform's folders, product code and mode, read
// from the host's appSettings; a host or a test may set each of them.
using System;
using System.Configuration;
using System.IO;

namespace VALRELIO.Runtime.Config
{
    public static class VALRELIOConfigurationManager
    {
        static string appDirectory, valrelioDirectory, productCode, bizConfigDirectory;
        static bool? isIntegration;

        /// <summary>appSettings VALRELIO.AppDirectory; else the application's base directory.</summary>
        public static string AppDirectory
        {
            get { return appDirectory ?? SettingPath("VALRELIO.AppDirectory") ?? AppDomain.CurrentDomain.BaseDirectory; }
            set { appDirectory = value; }
        }

        /// <summary>appSettings VALRELIO.Directory, the platform's folder; else null.</summary>
        public static string VALRELIODirectory
        {
            get { return valrelioDirectory ?? SettingPath("VALRELIO.Directory"); }
            set { valrelioDirectory = value; }
        }

        /// <summary>appSettings VALRELIO.ProductCode; else null.</summary>
        public static string ProductCode
        {
            get { return productCode ?? ConfigurationManager.AppSettings["VALRELIO.ProductCode"]; }
            set { productCode = value; }
        }

        /// <summary>appSettings VALRELIO.BizConfigDirectory; else Biz\Config under the application directory.</summary>
        public static string BizConfigDirectory
        {
            get { return bizConfigDirectory ?? SettingPath("VALRELIO.BizConfigDirectory") ?? Path.Combine(AppDirectory, "Biz", "Config"); }
            set { bizConfigDirectory = value; }
        }

        /// <summary>appSettings VALRELIO.IsIntegration, true or false; else false.</summary>
        public static bool IsIntegration
        {
            get { return isIntegration ?? string.Equals(ConfigurationManager.AppSettings["VALRELIO.IsIntegration"], "true", StringComparison.OrdinalIgnoreCase); }
            set { isIntegration = value; }
        }

        /// <summary>The full path of a setting, a relative one taken against the application's base directory.</summary>
        internal static string SettingPath(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }
    }
}
