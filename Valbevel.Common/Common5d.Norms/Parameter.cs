using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A Parameter node of an element, or a Property node of a layer or a material. Material
    /// parameters carry their own properties; the structure parameter ("Структура") carries the
    /// layers.
    /// </summary>
    public class Parameter
    {
        private const string _estimateNoName = "Смета №";
        private const string _textType = "Text";

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("Unit")]
        public string Unit { get; set; }

        /// <summary>
        /// "1" for a parameter set by the user (in the plug-in or the estimating program).
        /// </summary>
        [XmlAttribute("User")]
        public string User { get; set; }

        [XmlElement("Property")]
        public List<Parameter> Properties { get; set; } = new List<Parameter>();

        [XmlElement("Layer")]
        public List<Layer> Layers { get; set; } = new List<Layer>();

        [XmlIgnore]
        public bool IsUserParameter => int.TryParse(User, out int user) && user == 1;

        /// <summary>
        /// Value of the user text parameter "Смета №"; the last one wins. Empty when there is none.
        /// </summary>
        internal static string FindEstimateNo(IEnumerable<Parameter> parameters)
        {
            var estimateNo = string.Empty;
            if (parameters == null)
            {
                return estimateNo;
            }

            foreach (var parameter in parameters)
            {
                if (parameter != null
                    && parameter.IsUserParameter
                    && string.Equals(parameter.Type, _textType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(parameter.Name, _estimateNoName, StringComparison.CurrentCultureIgnoreCase)
                    && parameter.Value != null)
                {
                    estimateNo = parameter.Value;
                }
            }

            return estimateNo;
        }
    }
}
