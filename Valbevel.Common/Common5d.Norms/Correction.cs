/*
 * Holds a Correction node's attributes as raw strings filled by XmlSerializer.
 * Norm.GetCorrectionString takes Code, or else Name, as the title and reads the six coefficients
 * Salary through LaborMachinist, leaving out any that parse to 1.
 */
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A Correction node of a norm. Coefficients are kept as written; a missing coefficient
    /// means 1.
    /// </summary>
    public class Correction
    {
        [XmlAttribute("Code")]
        public string Code { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Reason")]
        public string Reason { get; set; }

        [XmlAttribute("Salary")]
        public string Salary { get; set; }

        [XmlAttribute("Machine")]
        public string Machine { get; set; }

        [XmlAttribute("Machinist")]
        public string Machinist { get; set; }

        [XmlAttribute("Material")]
        public string Material { get; set; }

        [XmlAttribute("Labor")]
        public string Labor { get; set; }

        [XmlAttribute("LaborMachinist")]
        public string LaborMachinist { get; set; }

        /// <summary>
        /// Reason and ToVolume are written back on serialization but are not among the values
        /// GetCorrectionString reads.
        /// </summary>
        [XmlAttribute("ToVolume")]
        public string ToVolume { get; set; }
    }
}
