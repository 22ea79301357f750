// Stand-in for the VALRELIO runtime platform: the data-source section,
//   <dataSources><dataSource name="Main" providerName="Mono.Data.Sqlite" connectionString="..." /></dataSources>
// where providerName is an ADO.NET provider's invariant name.
using System.Collections.Generic;
using System.Xml.Serialization;
using VALRELIO.Runtime.Core.Databases;

namespace VALRELIO.Runtime.Config.Runtime
{
    public class DataSourceConfigSection
    {
        [XmlElement("dataSource")]
        public List<DataSourceElement> DataSources { get; set; }
    }

    public class DataSourceElement : IGTPDbProvider
    {
        [XmlAttribute("name")]
        public string DataSourceName { get; set; }

        [XmlAttribute("providerName")]
        public string ProviderName { get; set; }

        [XmlAttribute("connectionString")]
        public string ConnectionString { get; set; }
    }
}
