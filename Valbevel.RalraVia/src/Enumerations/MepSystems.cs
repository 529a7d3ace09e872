/*
 * Three MEP system kinds, mechanisms, pipes and electrical networks, each tagged with a Russian
 * Description label.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum MepSystems
    {
        [Description("Механизмы")]
        Mechanical,
        [Description("Трубы")]
        Piping,
        [Description("Электросети")]
        Electrical
    }
}
