using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A Norm node of an element. Numbers are kept as the text of the node, so a round trip does
    /// not depend on the culture the node was written in.
    /// </summary>
    public class Norm
    {
        /// <summary>
        /// Number of the marker norm that excludes an element or a layer from the estimate.
        /// </summary>
        private const int _ignoredNormNumber = 0;

        /// <summary>
        /// Id of the layer the norm belongs to; absent for a norm of the whole element.
        /// </summary>
        [XmlAttribute("LayerId")]
        public string LayerId { get; set; }

        [XmlAttribute("Code")]
        public string Code { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Number")]
        public string Number { get; set; }

        /// <summary>
        /// Part of the estimate the norm belongs to.
        /// </summary>
        [XmlAttribute("NormType")]
        public string NormType { get; set; }

        [XmlAttribute("Unit")]
        public string Unit { get; set; }

        [XmlAttribute("Formula")]
        public string Formula { get; set; }

        /// <summary>
        /// The formula as it was set in the norm, before the plug-in's changes.
        /// </summary>
        [XmlAttribute("FormulaNrm")]
        public string FormulaNrm { get; set; }

        [XmlAttribute("Volume")]
        public string Volume { get; set; }

        [XmlAttribute("Price")]
        public string Price { get; set; }

        [XmlAttribute("SectionId")]
        public string SectionId { get; set; }

        [XmlAttribute("SectionNum")]
        public string SectionNum { get; set; }

        [XmlAttribute("FormulaVol")]
        public string FormulaVol { get; set; }

        [XmlAttribute("Equipment")]
        public string Equipment { get; set; }

        [XmlAttribute("BillName")]
        public string BillName { get; set; }

        [XmlAttribute("BillMode")]
        public string BillMode { get; set; }

        [XmlAttribute("NormLink")]
        public string NormLink { get; set; }

        [XmlAttribute("NormFadd")]
        public string NormFadd { get; set; }

        [XmlAttribute("BillComm")]
        public string BillComm { get; set; }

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

        [XmlArray("Corrections")]
        [XmlArrayItem("Correction")]
        public List<Correction> Corrections { get; set; }

        [XmlArray("Resources")]
        [XmlArrayItem("Resource")]
        public List<Resource> Resources { get; set; }

        [XmlIgnore]
        public bool HasCorrection => Corrections?.Count > 0;

        [XmlIgnore]
        public bool HasResources => Resources?.Count > 0;

        /// <summary>
        /// XmlSerializer fills absent lists with empty ones; like the plug-in, the Corrections and
        /// Resources children are written only when they have items.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCorrections() => HasCorrection;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeResources() => HasResources;

        /// <summary>
        /// The marker norm that excludes its element (or its layer) from the estimate.
        /// </summary>
        [XmlIgnore]
        public bool IsIgnored => int.TryParse(Number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                                 && number == _ignoredNormNumber;

        /// <summary>
        /// One line for all corrections, e.g. "ТЧ-1 п.3: ОЗП=1,15, ЭМ=1,2; ТЧ-2: МАТ=0,9". Each
        /// correction is named by its code (or its name) and lists the coefficients other than 1.
        /// </summary>
        public string GetCorrectionString()
        {
            if (!HasCorrection)
            {
                return string.Empty;
            }

            var items = Corrections
                .Where(c => c != null)
                .Select(DescribeCorrection)
                .Where(s => !string.IsNullOrEmpty(s));
            return string.Join("; ", items);
        }

        private static string DescribeCorrection(Correction correction)
        {
            var factors = new List<string>();
            AddFactor(factors, "ОЗП", correction.Salary);
            AddFactor(factors, "ЭМ", correction.Machine);
            AddFactor(factors, "ЗПМ", correction.Machinist);
            AddFactor(factors, "МАТ", correction.Material);
            AddFactor(factors, "ТЗ", correction.Labor);
            AddFactor(factors, "ТЗМ", correction.LaborMachinist);

            var title = !string.IsNullOrWhiteSpace(correction.Code) ? correction.Code.Trim() : correction.Name?.Trim();
            var factorsText = string.Join(", ", factors);
            if (string.IsNullOrEmpty(title))
            {
                return factorsText;
            }

            return factors.Count > 0 ? title + ": " + factorsText : title;
        }

        /// <summary>
        /// A coefficient that is missing, unreadable or 1 (to 6 decimals) changes nothing and is
        /// left out.
        /// </summary>
        private static void AddFactor(List<string> factors, string caption, string text)
        {
            if (!TryParseDouble(text, out double value) || Math.Round(value, 6) == 1)
            {
                return;
            }

            factors.Add(caption + "=" + value.ToString("0.######", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Accepts both '.' and ',' as the decimal mark, since values are written in the culture
        /// of the machine that wrote them.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
