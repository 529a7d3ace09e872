/*
 * Grouping order for summing exported norms: floors then constructions, constructions then floors,
 * only one of the two, or neither.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum NormsExportSumMode
    {
        [Description("Этажи, конструкции")]FloorsConstruct,
        [Description("Конструкции, этажи")]ConstructFloors,
        [Description("Только этажи")]OnlyFloors,
        [Description("Только конструкции")]OnlyConstruct,
        [Description("Не учитывать этажи и конструкции")]IgnoreAll
    }
}
