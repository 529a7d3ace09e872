/*
 * Stores and reads exchange records in the 5D database with plain ADO.NET commands on the EF
 * context's own connection, choosing the SQL dialect by the database type given at construction.
 * Each public method passes Run a SQL text, its named parameters and a callback that executes the
 * command. Run first runs the create-if-absent statement, so no setup call is needed before the
 * first save or read. The context owns the connection (second base argument true), so disposing
 * the context disposes it too.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using Npgsql;
using Valbevel.Common5d.Infrastructure.Enums;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// The 5D database on MS SQL Server or PostgreSQL. Besides Database.Exists() it keeps the exchanges: the
    /// estimate's exchange XML of a document with its estimate number, description and date, in a table
    /// created when absent.
    /// </summary>
    [DbConfigurationType(typeof(DbConfig5d))]
    public class Database5dContext : DbContext
    {
        /// <summary>
        /// Both create statements can run again and again: the MS SQL one checks OBJECT_ID for a
        /// user table, the PostgreSQL one uses IF NOT EXISTS, so running one before every command
        /// does not fail once the table exists.
        /// </summary>
        private const string CreateMsSql = "IF OBJECT_ID(N'Exchange5d', N'U') IS NULL CREATE TABLE Exchange5d ("
            + "Id int IDENTITY PRIMARY KEY, DocumentId nvarchar(450) NOT NULL, EstimateNo nvarchar(450) NULL, "
            + "Description nvarchar(max) NULL, Created datetime2 NOT NULL, ExchangeXml nvarchar(max) NOT NULL)";
        private const string CreatePostgreSql = "CREATE TABLE IF NOT EXISTS Exchange5d ("
            + "Id serial PRIMARY KEY, DocumentId text NOT NULL, EstimateNo text NULL, "
            + "Description text NULL, Created timestamp NOT NULL, ExchangeXml text NOT NULL)";

        /// <summary>
        /// Picks both the connection class and the create statement; any value other than
        /// PostgreSql is handled as MS SQL Server.
        /// </summary>
        private readonly Database5dType _dbType;

        public Database5dContext(string connectionString, Database5dType dbType, string contextKey)
            : base(dbType == Database5dType.PostgreSql
                ? new NpgsqlConnection(connectionString)
                : new SqlConnection(connectionString), true)
        {
            _dbType = dbType;
        }

        public void SaveExchange(string documentId, string estimateNo, string description, string xml)
        {
            // DateTime.Now stamps the row with this machine's local time; a null estimate number
            // or description reaches Run and is stored as SQL NULL.
            Run(command => command.ExecuteNonQuery(),
                "INSERT INTO Exchange5d (DocumentId, EstimateNo, Description, Created, ExchangeXml) "
                + "VALUES (@documentId, @estimateNo, @description, @created, @xml)",
                ("documentId", documentId), ("estimateNo", estimateNo), ("description", description),
                ("created", DateTime.Now), ("xml", xml));
        }

        /// <summary>
        /// The document's stored exchanges, newest first.
        /// </summary>
        public List<Exchange5d> GetExchanges(string documentId)
        {
            // Columns are read by position, so the SELECT order must match indices 0 to 3;
            // ExchangeXml is not read here but fetched by Id through GetExchangeXml.
            return Run(command =>
            {
                var exchanges = new List<Exchange5d>();
                using (var reader = command.ExecuteReader())
                {
                    // reader[1] and reader[2] with "as string" turn a DBNull estimate number or
                    // description into null rather than throwing.
                    while (reader.Read())
                        exchanges.Add(new Exchange5d
                        {
                            Id = reader.GetInt32(0),
                            EstimateNo = reader[1] as string,
                            Description = reader[2] as string,
                            Created = reader.GetDateTime(3)
                        });
                }
                return exchanges;
            }, "SELECT Id, EstimateNo, Description, Created FROM Exchange5d WHERE DocumentId = @documentId "
                + "ORDER BY Id DESC", ("documentId", documentId));
        }

        /// <summary>
        /// The XML of the exchange with this Id; null when there is none.
        /// </summary>
        public string GetExchangeXml(int id)
        {
            // ExecuteScalar gives null when no row matches, and "as string" keeps that null as the
            // result.
            return Run(command => command.ExecuteScalar() as string,
                "SELECT ExchangeXml FROM Exchange5d WHERE Id = @id", ("id", id));
        }

        /// <summary>
        /// Creates the table when absent, then runs the SQL with its parameters on the context's connection,
        /// opening and closing it unless it is open already.
        /// </summary>
        private T Run<T>(Func<DbCommand, T> run, string sql, params (string Name, object Value)[] parameters)
        {
            var connection = Database.Connection;
            // Remembers whether Run itself opened the connection, so finally closes only that case
            // and leaves a connection opened elsewhere open.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
                connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // One command object runs the create statement first and is then reused for
                    // sql; parameters are added only afterwards, so the create statement runs
                    // without them.
                    command.CommandText = _dbType == Database5dType.PostgreSql ? CreatePostgreSql : CreateMsSql;
                    command.ExecuteNonQuery();
                    command.CommandText = sql;
                    foreach (var (name, value) in parameters)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = name;
                        // DBNull.Value is how a parameter carries SQL NULL, so null arguments are
                        // mapped to it.
                        parameter.Value = value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    // The callback runs while the command and connection are still open;
                    // GetExchanges reads all rows inside it, so nothing returned depends on the
                    // reader.
                    return run(command);
                }
            }
            finally
            {
                if (opened)
                    connection.Close();
            }
        }
    }
}
