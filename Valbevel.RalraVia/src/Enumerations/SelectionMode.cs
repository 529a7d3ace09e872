/*
 * Element selection filters by norm state: all, with norms, without norms, added, changed, or
 * changed and added, each with a Russian Description label.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum SelectionMode
    {
        [Description("Выбрать все")]SelectAll,
        [Description("Выбрать со сметными нормами")]SelectWith,
        [Description("Выбрать без сметных норм")]SelectWithout,
        [Description("Выбрать добавленные")]SelectAdded,
        [Description("Выбрать изменённые")]SelectChanged,
        [Description("Выбрать изменённые и добавленные")]SelectChangedAndAdded
    }
}
