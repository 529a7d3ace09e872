// Stand-in for Npgsql.NpgsqlServices of the EntityFramework6.Npgsql package (EF6's PostgreSQL provider, not served
// here): only the database-exists check behind Database.Exists(); the members EF6 makes abstract are not supported.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;

namespace Npgsql
{
    public class NpgsqlServices : DbProviderServices
    {
        public static NpgsqlServices Instance { get; } = new NpgsqlServices();

        /// <summary>
        /// Connects to the server's maintenance database "postgres" with the same credentials and looks the
        /// connection's database up in pg_database. A failure here makes EF6 try opening the connection itself.
        /// </summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout,
            Lazy<StoreItemCollection> storeItemCollection)
        {
            var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            var database = builder.Database;
            builder.Database = "postgres";
            using (var maintenance = new NpgsqlConnection(builder.ConnectionString))
            using (var command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", maintenance))
            {
                command.Parameters.AddWithValue("name", database);
                if (commandTimeout.HasValue)
                    command.CommandTimeout = commandTimeout.Value;
                maintenance.Open();
                return command.ExecuteScalar() != null;
            }
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            throw new NotSupportedException();
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            throw new NotSupportedException();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest,
            DbCommandTree commandTree)
        {
            throw new NotSupportedException();
        }
    }
}
