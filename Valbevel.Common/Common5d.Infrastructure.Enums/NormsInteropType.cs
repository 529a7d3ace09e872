using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
    /// <summary>
    /// How norms are exchanged with the estimating program: not set, by files, or through the 5D database.
    /// </summary>
    public enum NormsInteropType
    {
        [Description("Не задан")] None,
        [Description("Обмен файлами")] Standalone,
        [Description("База данных 5D")] Interop5dEMK
    }
}
