/*
 * Norm export formats: XML, a format labelled АРПС 1.10, and Excel XLS.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum NormsExportFormat
    {
        [Description("XML")]Xml,
        [Description("АРПС 1.10")]Arps,
        [Description("Excel (XLS)")]Xls
    }
}
