using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using Npgsql;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// EF6 configuration of the 5D database: MS SQL Server through System.Data.SqlClient and PostgreSQL through Npgsql.
    /// </summary>
    public class DbConfig5d : DbConfiguration
    {
        public DbConfig5d()
        {
            SetProviderFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
            SetProviderFactory("Npgsql", NpgsqlFactory.Instance);
            SetProviderServices("Npgsql", NpgsqlServices.Instance);
        }
    }
}
