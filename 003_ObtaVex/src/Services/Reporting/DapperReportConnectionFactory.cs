/*
 * Creates Npgsql connections from the configured connection string and registers each with
 * ReportQuerySession whenever its state changes to Open.
 */
using System.Data;
using System.Data.Common;
using Npgsql;

namespace ObtaVex.Services.Reporting;

public sealed class DapperReportConnectionFactory
{
    public NpgsqlConnection CreateConnection()
    {
        var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        connection.StateChange += (_, args) =>
        {
            if (args.CurrentState == ConnectionState.Open)
                ReportQuerySession.Register(connection);
        };
        return connection;
    }
}
