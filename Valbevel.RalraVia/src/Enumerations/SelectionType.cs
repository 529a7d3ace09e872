/*
 * Two selection styles: select everything at once, or select by filters.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum SelectionType
    {
        [Description("Выбрать все")]QuickSelection,
        [Description("Выбрать по фильтрам")]FilterSelection
    }
}
