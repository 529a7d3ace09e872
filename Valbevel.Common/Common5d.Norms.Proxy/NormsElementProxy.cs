using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Valbevel.Common5d.Norms.Extensions;

namespace Valbevel.Common5d.Norms.Proxy
{
    /// <summary>
    /// What is kept of an element of a linked model on the host element that links it: its id,
    /// colour marks, norms, user parameters and layers with their user parameters. A list of these
    /// is stored as XML.
    /// </summary>
    public class NormsElementProxy
    {
        // For XmlSerializer.
        private NormsElementProxy()
        {
        }

        public NormsElementProxy(Element element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            Id = element.Id;
            Colors = element.Colors;
            Norms = element.Norms ?? new List<Norm>();
            UserParameters = element.Parameters?
                .Where(p => p != null && p.IsUserParameter)
                .ToList() ?? new List<Parameter>();
            Layers = element.GetLayers()
                .Select(l => new Layer
                {
                    LayerId = l.LayerId,
                    Function = l.Function,
                    MaterialName = l.MaterialName,
                    Parameters = l.Parameters?.Where(p => p != null && p.IsUserParameter).ToList() ?? new List<Parameter>()
                })
                .ToList();
        }

        /// <summary>
        /// Id of the element node: "linkInstance#element".
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Colors")]
        [DefaultValue(0)]
        public int Colors { get; set; }

        [XmlArray("Norms")]
        [XmlArrayItem("Norm")]
        public List<Norm> Norms { get; set; } = new List<Norm>();

        [XmlArray("UserParameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> UserParameters { get; set; } = new List<Parameter>();

        [XmlArray("Layers")]
        [XmlArrayItem("Layer")]
        public List<Layer> Layers { get; set; } = new List<Layer>();

        /// <summary>
        /// The user text parameter "Смета №" among the user parameters; empty when there is none.
        /// </summary>
        [XmlIgnore]
        public string EstimateNo => Parameter.FindEstimateNo(UserParameters);
    }
}
