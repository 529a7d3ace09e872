/*
 * The two database servers DbConfig5d registers EF6 providers for, captioned by Description.
 */
using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
    public enum Database5dType
    {
        [Description("MS SQL Server")] MsSql,
        [Description("PostgreSQL")] PostgreSql
    }
}
