// Stand-in for the VALRELIO runtime platform: its configuration. section.config registers the
// sections, VALRELIO.config and biz.config hold them:
//   section.config: <sections><section name="dataSources" type="TYPE, ASSEMBLY" /></sections>
//   biz.config:     <configuration><dataSources>...</dataSources></configuration>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace VALRELIO.Runtime.Config
{
    public class VALRELIOConfiguration
    {
        readonly Dictionary<string, Type> sectionTypes = new Dictionary<string, Type>();
        readonly Dictionary<string, XmlElement> sections = new Dictionary<string, XmlElement>();

        internal VALRELIOConfiguration()
        {
        }

        internal void InitSectionConfiguration(string path)
        {
            foreach (XmlElement section in Load(path).SelectNodes("/sections/section"))
            {
                sectionTypes[section.GetAttribute("name")] = Type.GetType(section.GetAttribute("type"), true);
            }
        }

        /// <summary>The platform's own configuration; it may be missing.</summary>
        internal void InitVALRELIOConfiguration(string path)
        {
            if (File.Exists(path)) { InitConfiguration(path); }
        }

        /// <summary>Each child of the root is a section; a later file's section replaces an earlier one's.</summary>
        internal void InitConfiguration(string path)
        {
            foreach (XmlElement section in Load(path).DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                sections[section.Name] = section;
            }
        }

        /// <summary>The section registered for T, or null when no file holds it.</summary>
        public T GetSection<T>()
        {
            foreach (var registered in sectionTypes)
            {
                XmlElement section;
                if (registered.Value == typeof(T) && sections.TryGetValue(registered.Key, out section))
                {
                    var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(registered.Key));
                    return (T)serializer.Deserialize(new XmlNodeReader(section));
                }
            }
            return default(T);
        }

        static XmlDocument Load(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }
    }
}
