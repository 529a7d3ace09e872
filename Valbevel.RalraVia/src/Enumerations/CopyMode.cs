/*
 * Ways of picking copy targets: all similar elements without norms, all similar elements, or
 * manual choice, each with a Russian Description label.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum CopyMode
    {
        [Description("Выбрать все аналогичные элементы без сметных норм")]
        AutoSelect,
        [Description("Выбрать все аналогичные элементы")]
        AutoSelectAll,
        [Description("Указать вручную")]
        ManualSelect
    }
}
