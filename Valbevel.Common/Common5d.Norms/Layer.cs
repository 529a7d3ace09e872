using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A Layer node of the structure parameter: one layer of a compound structure with its
    /// properties (width, material parameters and user parameters).
    /// </summary>
    public class Layer
    {
        [XmlAttribute("LayerId")]
        public string LayerId { get; set; }

        [XmlAttribute("Function")]
        public string Function { get; set; }

        [XmlAttribute("MaterialName")]
        public string MaterialName { get; set; }

        [XmlElement("Property")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        [XmlIgnore]
        public bool HasUserParameters => Parameters != null && Parameters.Any(p => p != null && p.IsUserParameter);
    }
}
