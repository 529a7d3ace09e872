/*
 * Norm base used for export, with Cyrillic Description labels that match the member names.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum NormsExportTypeBase
    {
        [Description("ГЭСН")]GESN,
        [Description("ФЕР")]FER,
        [Description("ТЕР")]TER
    }
}
