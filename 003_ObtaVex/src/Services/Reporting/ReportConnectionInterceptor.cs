/*
 * Hooks EF Core connection events so that every opened connection, sync or async, is handed to
 * ReportQuerySession.Register before the base handler runs. The shared Instance lets one
 * interceptor be added to report DbContext options.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ObtaVex.Services.Reporting;

/// <summary>Registers report DbContext connections with the report query session.</summary>
public sealed class ReportConnectionInterceptor : DbConnectionInterceptor
{
    public static readonly ReportConnectionInterceptor Instance = new();

    public override void ConnectionOpened(System.Data.Common.DbConnection connection, ConnectionEndEventData eventData)
    {
        ReportQuerySession.Register(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override System.Threading.Tasks.Task ConnectionOpenedAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEndEventData eventData,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ReportQuerySession.Register(connection);
        return base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }
}
