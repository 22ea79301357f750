// Stand-in for the VALRELIO runtime platform: the BusinessAssemblyInfo.xml resource that the metadata
// project embeds in each business assembly, read with XmlSerializer.
using System.Xml.Serialization;

namespace VALRELIO.Runtime.Core.Loaders
{
    [XmlRoot("BusinessAssemblyInfo")]
    public class BusinessAssemblyInfo
    {
    }
}
