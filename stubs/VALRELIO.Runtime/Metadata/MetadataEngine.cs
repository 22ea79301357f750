// Stand-in for the VALRELIO runtime platform: the metadata engine over the application's metadata
// folder, Biz\Metadata, one XML file an object, its full name the file's name without .xml.
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.Metadata.Engine
{
    public interface IMetadataEngine
    {
        string[] GetFullNames();
        MetadataObject GetObject(string fullName);
    }

    public static class MetadataEngineFactory
    {
        internal static IMetadataEngine CreateMeatadataEngine()
        {
            return new MetadataEngine(new FileMetadataContainer(Path.Combine(VALRELIOConfigurationManager.AppDirectory, "Biz", "Metadata")));
        }
    }

    class MetadataEngine : IMetadataEngine
    {
        internal MetadataEngine(IMetadataContainer container)
        {
            Container = container;
        }

        internal IMetadataContainer Container { get; private set; }

        public string[] GetFullNames()
        {
            return Container.GetFullNames();
        }

        public MetadataObject GetObject(string fullName)
        {
            return Container.GetObject(fullName);
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine.Containers
{
    public interface IMetadataContainer
    {
        string[] GetFullNames();
        MetadataObject GetObject(string fullName);
    }

    class FileMetadataContainer : IMetadataContainer
    {
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(MetadataObject));
        readonly string directory;

        internal FileMetadataContainer(string directory)
        {
            this.directory = directory;
        }

        public string[] GetFullNames()
        {
            return Directory.GetFiles(directory, "*.xml").Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        /// <summary>Throws when the file is not well-formed or does not match the model.</summary>
        public MetadataObject GetObject(string fullName)
        {
            using (var stream = File.OpenRead(Path.Combine(directory, fullName + ".xml")))
            {
                return (MetadataObject)serializer.Deserialize(stream);
            }
        }
    }
}
