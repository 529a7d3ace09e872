using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// One element node of the exchange XML (Document/Elements/Element): the attributes that
    /// describe the model element, its parameters (with the layer structure) and its norms.
    /// </summary>
    [XmlRoot("Element")]
    public class Element
    {
        [XmlAttribute("CategoryName")]
        public string CategoryName { get; set; }

        [XmlAttribute("CategoryId")]
        public string CategoryId { get; set; }

        [XmlAttribute("FamilyName")]
        public string FamilyName { get; set; }

        [XmlAttribute("TypeName")]
        public string TypeName { get; set; }

        /// <summary>
        /// UniqueId of the element; for an element of a linked model "linkInstance#element".
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("LevelId")]
        public string LevelId { get; set; }

        [XmlAttribute("ParentId")]
        public string ParentId { get; set; }

        [XmlAttribute("ParentType")]
        public string ParentType { get; set; }

        /// <summary>
        /// Colour marks; the attribute is left out when it is 0.
        /// </summary>
        [XmlAttribute("Colors")]
        [DefaultValue(0)]
        public int Colors { get; set; }

        /// <summary>
        /// "1" when the element changed in the model since its norms were set.
        /// </summary>
        [XmlAttribute("Updated")]
        public string Updated { get; set; }

        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        [XmlArray("Norms")]
        [XmlArrayItem("Norm")]
        public List<Norm> Norms { get; set; }

        [XmlIgnore]
        public bool HasNorms => Norms?.Count > 0;

        /// <summary>
        /// XmlSerializer fills absent lists with empty ones; the Norms child is written back only
        /// when there are norms, so a node without norms keeps its form.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeNorms() => HasNorms;

        /// <summary>
        /// The estimate number is the user text parameter "Смета №".
        /// </summary>
        [XmlIgnore]
        public bool HasEstimateNo => !string.IsNullOrWhiteSpace(Parameter.FindEstimateNo(Parameters));
    }
}
