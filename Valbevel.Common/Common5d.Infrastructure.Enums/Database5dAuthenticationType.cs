/*
 * Ways of authenticating to SQL Server, each with a Russian caption in its Description attribute.
 */
using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
    public enum Database5dAuthenticationType
    {
        [Description("Проверка подлинности SQL Server")] SQLServerAuthentication,
        [Description("Проверка подлинности Windows")] SQLServerIntegrated
    }
}
