/*
 * Streams the current, historical and negative stock reports and a second outstanding report
 * overload. Each public method is a plain method that returns a local async iterator, and only the
 * local function carries the EnumeratorCancellation attribute. The token passed at the call and
 * any token given later through WithCancellation both reach StreamQueryAsync.
 * ConfigureAwait(false) on each stream lets enumeration resume without returning to the captured
 * synchronization context.
 */
#nullable enable

using System.Runtime.CompilerServices;
using Dapper;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    public IAsyncEnumerable<ReportDisplayRow> StreamStockCurrentAsync(
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        // Returns the iterator at once. No SQL is built or run until the caller enumerates it.
        return StreamStockCurrentInternalAsync(parameters, cancellationToken);

        async IAsyncEnumerable<ReportDisplayRow> StreamStockCurrentInternalAsync(
            ReportQueryParameters parameters,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Rows come back as StockReportSqlRow and go through the same mapper as the batch and
            // expiry stock reports.
            var (sql, dynamicParameters) = StockReportSqlBuilder.BuildCurrentStockQuery(parameters);
            await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dynamicParameters, cancellationToken).ConfigureAwait(false))
            {
                yield return MapStockReportRow(row);
            }
        }
    }

    public IAsyncEnumerable<ReportDisplayRow> StreamStockHistoricalAsync(
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        return StreamStockHistoricalInternalAsync(parameters, cancellationToken);

        async IAsyncEnumerable<ReportDisplayRow> StreamStockHistoricalInternalAsync(
            ReportQueryParameters parameters,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Same flow as the current stock stream; only the builder differs.
            var (sql, dynamicParameters) = StockReportSqlBuilder.BuildHistoricalStockValueQuery(parameters);
            await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dynamicParameters, cancellationToken).ConfigureAwait(false))
            {
                yield return MapStockReportRow(row);
            }
        }
    }

    public IAsyncEnumerable<ReportDisplayRow> StreamStockNegativeAsync(
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        return StreamStockNegativeInternalAsync(parameters, cancellationToken);

        async IAsyncEnumerable<ReportDisplayRow> StreamStockNegativeInternalAsync(
            ReportQueryParameters parameters,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Same row type and mapper, so the negative stock query must return the stock report
            // columns.
            var (sql, dynamicParameters) = StockReportSqlBuilder.BuildNegativeStockQuery(parameters);
            await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dynamicParameters, cancellationToken).ConfigureAwait(false))
            {
                yield return MapStockReportRow(row);
            }
        }
    }

    /// <summary>
    /// Unlike the overload in the register part, historicalAsOf comes before the token here.
    /// </summary>
    public IAsyncEnumerable<ReportDisplayRow> StreamOutstandingAsync(
        ReportQueryParameters parameters,
        bool payable,
        bool historicalAsOf = false,
        CancellationToken cancellationToken = default)
    {
        return StreamOutstandingInternalAsync(parameters, payable, historicalAsOf, cancellationToken);

        async IAsyncEnumerable<ReportDisplayRow> StreamOutstandingInternalAsync(
            ReportQueryParameters parameters,
            bool payable,
            bool historicalAsOf,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Drops any time of day, so 15:30 on a day becomes midnight of that day. When no as-of
            // date is set, today is used.
            var asOf = parameters.AsOfDate?.Date ?? DateTime.Today.Date;
            await foreach (var row in StreamOutstandingCoreAsync(
                    parameters,
                    asOf,
                    payable,
                    historicalAsOf,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                // Rows pass through unchanged because StreamOutstandingCoreAsync already yields
                // display rows.
                yield return row;
            }
        }
    }
}
