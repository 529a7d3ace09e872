using System;
using Npgsql;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Infrastructure.Utils;
using Valbevel.RalraVia.ViewModels;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    /// <summary>
    /// The 5D database mode against a real PostgreSQL server, reached through RALRAVIA_PG (a Npgsql connection
    /// string without a database; bash .ci/run starts a server and sets it). The settings are the ones
    /// DbConnectionSettingsViewModel builds, opened as the export and import jobs open them.
    /// </summary>
    public class Database5dTests
    {
        private static readonly string PwdKey = Environment.MachineName + " # " + Environment.UserName;

        [Fact]
        public void ExchangeIsWrittenAndReadBack()
        {
            var documentId = Guid.NewGuid().ToString();
            const string xml = "<Elements><Element Name=\"Стена\" /></Elements>";

            using (var context = Database5dExchange.Open(DbSettings()))
            {
                context.SaveExchange(documentId, "12-3", "Первая выгрузка", xml);
                var exchange = Assert.Single(context.GetExchanges(documentId));

                Assert.Equal("12-3", exchange.EstimateNo);
                Assert.Equal("Первая выгрузка", exchange.Description);
                Assert.Equal(DateTime.Today, exchange.Created.Date);
                Assert.Equal(xml, context.GetExchangeXml(exchange.Id));
            }
        }

        [Fact]
        public void PasswordComesBack()
        {
            var settings = new DbConnectionSettingsViewModel(Database5dType.PostgreSql, "Server=db;Uid=estimator");
            settings.Password = new System.Net.NetworkCredential(string.Empty, "секрет;=").SecurePassword;
            var connectionString = settings.GetConnectionString(out var encrPwd);

            var restored = new DbConnectionSettingsViewModel(Database5dType.PostgreSql, connectionString + "Pwd=" + encrPwd);

            Assert.Equal("секрет;=", new System.Net.NetworkCredential(string.Empty, restored.Password).Password);
        }

        /// <summary>
        /// The plug-in's settings for the server of RALRAVIA_PG, as the view model writes them; the 5D database is
        /// made when absent.
        /// </summary>
        private static Settings DbSettings()
        {
            var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("RALRAVIA_PG")
                ?? throw new InvalidOperationException("RALRAVIA_PG is not set: run bash .ci/run"));
            using (var connection = new NpgsqlConnection(server.ConnectionString + ";Database=postgres"))
            {
                connection.Open();
                try
                {
                    new NpgsqlCommand("CREATE DATABASE " + Database5dConstants.Database5dName, connection).ExecuteNonQuery();
                }
                catch (PostgresException e) when (e.SqlState == "42P04")
                {
                }
            }
            var settings = new DbConnectionSettingsViewModel(Database5dType.PostgreSql,
                $"Server={server.Host};Port={server.Port};Uid={server.Username};Pwd={StringEncryptor.Encrypt(server.Password, PwdKey)}");
            return new Settings
            {
                Interop5dType = NormsInteropType.Interop5dEMK,
                Db5dType = Database5dType.PostgreSql,
                Db5dConnectionString = settings.GetConnectionString(out var encrPwd),
                Db5dPwd = encrPwd
            };
        }
    }
}
