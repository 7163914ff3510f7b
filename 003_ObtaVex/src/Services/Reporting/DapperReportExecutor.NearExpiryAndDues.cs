/*
 * Streams report rows for stock nearing expiry and for outstanding receivables or payables. The
 * near-expiry path gets SQL and parameters from StockReportSqlBuilder for a window starting today,
 * reads StockReportSqlRow results through StreamQueryAsync, and maps each one with
 * MapStockReportRow. Receivables and payables both go through StreamOutstandingAsync and differ
 * only in the payable flag.
 */
#nullable enable

using System.Runtime.CompilerServices;
using Dapper;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Dapper-based report row streamers.
/// </summary>
public sealed partial class DapperReportExecutor
{
    public IAsyncEnumerable<ReportDisplayRow> StreamNearExpiryAsync(
        ReportQueryParameters parameters,
        int monthsAhead,
        CancellationToken cancellationToken = default)
    {
        // The body below is an async iterator, so it does not run until enumeration begins, and
        // today's date is read then, not at this call.
        return StreamStockNearExpiryInternalAsync(parameters, monthsAhead, cancellationToken);

        async IAsyncEnumerable<ReportDisplayRow> StreamStockNearExpiryInternalAsync(
            ReportQueryParameters parameters,
            int monthsAhead,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var asOf = DateTime.Today;
            // Zero or negative months fall back to three, so -1 gives today plus three months and
            // 6 gives today plus six.
            var endExclusive = asOf.AddMonths(monthsAhead > 0 ? monthsAhead : 3);
            var (sql, dynamicParameters) = StockReportSqlBuilder.BuildNearExpiryQuery(parameters, asOf, endExclusive);
            await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dynamicParameters, cancellationToken).ConfigureAwait(false))
            {
                yield return MapStockReportRow(row);
            }
        }
    }

    public IAsyncEnumerable<ReportDisplayRow> StreamOutstandingReceivablesAsync(
        ReportQueryParameters parameters,
        bool historicalAsOf = false,
        CancellationToken cancellationToken = default)
    {
        return StreamOutstandingAsync(parameters, payable: false, historicalAsOf, cancellationToken);
    }

    public IAsyncEnumerable<ReportDisplayRow> StreamOutstandingPayablesAsync(
        ReportQueryParameters parameters,
        bool historicalAsOf = false,
        CancellationToken cancellationToken = default)
    {
        return StreamOutstandingAsync(parameters, payable: true, historicalAsOf, cancellationToken);
    }
}
