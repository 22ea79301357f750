/*
 * Exposes static lookups for diagnostics that must work before the runtime is fully started. These
 * are directory paths built from the configuration manager, the log manager and ASP.NET
 * HttpRuntime, start-up and integration flags, and a dictionary of user diagnostic data. Most
 * members read through to another class on every call. The reflection helper keeps a shared type
 * cache under a lock. UserData keeps one dictionary per web request or, outside a request, one per
 * thread.
 */
using System;
using System.Collections;
using System.IO;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Core;
using System.Web;
using System.Reflection;
namespace VALRELIO.Runtime.Diagnostics
{
    /// <summary>
    /// 诊断环境上下文
    /// </summary>
    /// <remarks>
    /// 用于在一些框架未初始化完成时返回某些信息(服务端可使用WebContext环境)
    /// </remarks>
    public static class EnvironmentContext
    {
        /// <summary>
        /// Maps type-name strings to resolved Type objects for GetProperty; it is shared across
        /// threads, so it is only touched inside the lock.
        /// </summary>
        private static Hashtable cache = new Hashtable();
        /// <summary>
        /// 用于返回QUERY\METHOD\REMOTING用户数据包
        /// </summary>
        /// <param name="type"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        /// <remarks>
        /// 这个方法的目的在于解除GTP.Runtime.Diagnostics与GTP.Runtime.DataService的依赖，因为在GTP.Runtime.DataService出现错误的时候，VALRELIO.Runtime.Diagnostics才有意义。
        /// 
        /// </remarks>
        private static object GetProperty(string type, string propertyName)
        {
            lock (typeof(EnvironmentContext))
            {
                // A miss and a cached null look the same, so a name that Type.GetType cannot
                // resolve is looked up again on each call.
                var typeInstance = (Type)cache[type];
                if (typeInstance == null)
                {
                    typeInstance = Type.GetType(type);
                    cache[type] = typeInstance;
                }
                PropertyInfo propertyInfo = typeInstance.GetProperty(propertyName);
                // GetValue with a null target reads a static property; a name with no matching
                // public property yields null instead of throwing.
                if (propertyInfo != null) return propertyInfo.GetValue(null, null);
                return null;
            }
        }

        /// <summary>
        /// 获取应用程序目录
        /// </summary>
        public static string AppDirectory
        {
            get { return VALRELIOConfigurationManager.AppDirectory ?? ""; }
        }
        /// <summary>
        /// 获取应用程序目录
        /// </summary>
        public static string VALRELIODirectory
        {
            get { return VALRELIOConfigurationManager.VALRELIODirectory ?? ""; }
        }
        /// <summary>
        /// 获取日志目录
        /// </summary>
        public static string LogBaseDirectory
        {
            get { return VALRELIOLogManager.BaseLogPath; }
        }

        /// <summary>
        /// 获取业务数据目录
        /// </summary>
        public  static string DataFiles { get {
            string productCode = VALRELIOConfigurationManager.ProductCode ?? "";
            // Example: with VALRELIODirectory D:\V and product code P1 this gives
            // D:\V\data\P1\FileStorage\DataFiles\. A null product code becomes empty and
            // Path.Combine skips empty parts, giving D:\V\data\FileStorage\DataFiles\.
            return System.IO.Path.Combine(VALRELIODirectory, "data", productCode, @"FileStorage\DataFiles\"); } 
        }
        /// <summary>
        /// 获取业务定义目录
        /// </summary>
        public static string BizDirectory
        {
            // Uses the raw configuration value, without the empty-string fallback that
            // AppDirectory applies.
            get { return Path.Combine(VALRELIOConfigurationManager.AppDirectory, "Biz"); }
        }

        /// <summary>
        /// 获取业务配置目录
        /// </summary>
        public static string BizConfigDirectory
        {
            get { return VALRELIOConfigurationManager.BizConfigDirectory; }
        }


        /// <summary>
        /// 获取应用程序目录
        /// </summary>
        public static string WebDirectory
        {
            // AppDomainAppPath is null outside an ASP.NET host, so non-web processes get the Web
            // folder under the configured application directory.
            get { return HttpRuntime.AppDomainAppPath ?? Path.Combine (VALRELIOConfigurationManager.AppDirectory, "Web"); }
        }

        /// <summary>
        /// 获取应用程序目录
        /// </summary>
        public static string BinDirectory
        {
            // Falls back to the AppDomain base directory when no web runtime bin path is
            // available, as in a non-web host (where HttpRuntime.BinDirectory may throw).
            get { return (HttpRuntime.AppDomainAppPath != null ? HttpRuntime.BinDirectory : null) ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// 获取是否公共开发平台是否已经启动
        /// </summary>
        public static bool RuntimeIsStarted
        {
            get { return RuntimeManager.IsStarted; }
        }

        /// <summary>
        /// 获取是否运行集成模式
        /// </summary>
        public static bool IsIntegration
        {
            get { return VALRELIOConfigurationManager.IsIntegration; }
        }

        /// <summary>
        /// 获取产品代码
        /// </summary>
        public  static string ProductCode
        {
            get { return VALRELIOConfigurationManager.ProductCode; }
        }


        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, starting as null, so the
        /// non-web branch of UserData never shares a dictionary between threads.
        /// </summary>
        [ThreadStatic]
        private static IDictionary _userData;
        /// <summary>
        /// 用于诊断扩展获取用户诊断信息上下文
        /// </summary>
        public static IDictionary UserData
        {
            get
            {
                IDictionary hash = null;

                // Inside a web request the dictionary is stored in HttpContext.Items under a fixed
                // key, so it lasts only for that request.
                if (HttpContext.Current != null)
                {
                    hash = (IDictionary)HttpContext.Current.Items["__DiagnosticItemKey"];
                    if (hash == null)
                    {
                        hash = new Hashtable ();
                        HttpContext.Current.Items["__DiagnosticItemKey"] = hash;
                    }
                }
                else
                {
                    // Outside a request each thread lazily creates its own Hashtable and keeps it
                    // until Initialize clears it on that thread.
                    hash = _userData;
                    if (hash == null)
                    {
                        hash = new Hashtable();
                        _userData = hash;
                    }
                }
                   
                return hash;
            }
        }
        /// <summary>
        /// 内部初始化，用于清空这只的内容，由GTP.Runtime.DataService.dll调用
        /// </summary>
        internal static void Initialize()
        {
            // Because the field is ThreadStatic, this clears only the calling thread's dictionary;
            // a dictionary held in a request's HttpContext.Items is left as it is.
            _userData = null;
        }
    }
}
