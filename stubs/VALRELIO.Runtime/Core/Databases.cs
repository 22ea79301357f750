// Stand-in for the VALRELIO runtime platform: the configured data sources and their providers.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core.Databases;

namespace VALRELIO.Runtime.Core.Databases
{
    public interface IGTPDbProvider
    {
        string DataSourceName { get; }
        /// <summary>The ADO.NET provider's invariant name.</summary>
        string ProviderName { get; }
        string ConnectionString { get; }
    }

    public class DatabaseConfig
    {
        internal DatabaseConfig()
        {
        }

        internal List<DataSourceElement> DataSources { get; private set; }

        internal void InitDataSource(DataSourceConfigSection section)
        {
            DataSources = section.DataSources;
        }
    }

    public class VALRELIODbProviderFactory
    {
        readonly Dictionary<string, IGTPDbProvider> providers = new Dictionary<string, IGTPDbProvider>();

        internal VALRELIODbProviderFactory()
        {
        }

        internal void Init(DatabaseConfig config)
        {
            config.DataSources.ForEach(dataSource => providers[dataSource.DataSourceName] = dataSource);
        }

        internal string[] InternalDataSouceNames
        {
            get { return providers.Keys.ToArray(); }
        }

        public IGTPDbProvider GetVALRELIODbProvider(string name)
        {
            return providers[name];
        }
    }
}

namespace VALRELIO.Runtime.DataService
{
    public static class ConnectionHelper
    {
        /// <summary>The provider's connection with its connection string, not yet opened.</summary>
        public static IDbConnection GetConnection(IGTPDbProvider provider)
        {
            DbConnection connection = DbProviderFactories.GetFactory(provider.ProviderName).CreateConnection();
            connection.ConnectionString = provider.ConnectionString;
            return connection;
        }
    }
}
