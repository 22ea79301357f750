// Stand-in for the VALRELIO runtime platform: where the platform writes its logs.
using System.IO;
using VALRELIO.Runtime.Config;

namespace VALRELIO.Runtime.Common.Logging
{
    public static class VALRELIOLogManager
    {
        static string baseLogPath;

        /// <summary>appSettings VALRELIO.LogPath; else Log under the application directory.</summary>
        public static string BaseLogPath
        {
            get { return baseLogPath ?? VALRELIOConfigurationManager.SettingPath("VALRELIO.LogPath") ?? Path.Combine(VALRELIOConfigurationManager.AppDirectory, "Log"); }
            set { baseLogPath = value; }
        }
    }
}
