// Stand-in for the VALRELIO runtime platform: the metadata model, with its validation rules,
//   <Metadata FullName="Sales.Order" Caption="Order" BaseObject="Sales.Document" />
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using VALRELIO.Runtime.Metadata.Validation;

namespace VALRELIO.Runtime.Metadata.Model
{
    [XmlRoot("Metadata")]
    public class MetadataObject
    {
        [XmlAttribute]
        public string FullName { get; set; }

        [XmlAttribute, Required]
        public string Caption { get; set; }

        /// <summary>The full name of the object that this one is built on, if any.</summary>
        [XmlAttribute, MetadataReference]
        public string BaseObject { get; set; }
    }
}
