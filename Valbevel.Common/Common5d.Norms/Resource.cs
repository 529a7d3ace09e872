using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A Resource node of a norm.
    /// </summary>
    public class Resource
    {
        [XmlAttribute("Code")]
        public string Code { get; set; }

        /// <summary>
        /// Code of the base resource; equals Code when the resource was not replaced.
        /// </summary>
        [XmlAttribute("Basecode")]
        public string Basecode { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Usage per unit of the norm: a number or a formula.
        /// </summary>
        [XmlAttribute("Norm")]
        public string Norm { get; set; }

        [XmlAttribute("Formula")]
        public string Formula { get; set; }

        /// <summary>
        /// Usage calculated by Formula.
        /// </summary>
        [XmlAttribute("Fnorm")]
        public string Fnorm { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Price")]
        public string Price { get; set; }

        [XmlAttribute("CostDirect")]
        public string CostDirect { get; set; }

        [XmlAttribute("CostSalary")]
        public string CostSalary { get; set; }

        [XmlAttribute("CostMachine")]
        public string CostMachine { get; set; }

        [XmlAttribute("CostMachinist")]
        public string CostMachinist { get; set; }

        [XmlAttribute("CostMaterial")]
        public string CostMaterial { get; set; }

        [XmlAttribute("NoCorrect")]
        public string NoCorrect { get; set; }

        [XmlAttribute("FormulaRes")]
        public string FormulaRes { get; set; }

        [XmlAttribute("Equipment")]
        public string Equipment { get; set; }

        [XmlAttribute("BillName")]
        public string BillName { get; set; }

        [XmlAttribute("BillMode")]
        public string BillMode { get; set; }

        [XmlAttribute("BillComm")]
        public string BillComm { get; set; }

        /// <summary>
        /// A resource with a formula shows the calculated usage (Fnorm) rather than Norm.
        /// </summary>
        [XmlIgnore]
        public bool MustHaveCalculatedValue => !string.IsNullOrWhiteSpace(Formula);
    }
}
