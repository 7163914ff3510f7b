/*
 * Streams report rows for two reports, building SQL with the report's builder and mapping each
 * database row to a ReportDisplayRow as it is read rather than after the whole result is loaded.
 * The invoice detail register runs a sales query and then a sales-return query, each only when its
 * flag is set, so all sales rows come before any return rows. The cancellation token reaches the
 * queries through EnumeratorCancellation.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    /// <summary>
    /// If both flags are false, the sequence is empty and no query runs.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamInvoiceDetailRegisterAsync(
       ReportQueryParameters parameters,
       [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Sales
        if (parameters.IncludeSales)
        {
            var (sql, dynamicParameters) = InvoiceDetailRegisterSqlBuilder.BuildSalesQuery(parameters);
            // The await using scope ends with this block, so this enumerator is disposed before
            // the return query starts.
            await using var enumerator = StreamQueryAsync<InvoiceDetailSqlRow>(
                sql,
                dynamicParameters,
                cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                yield return MapInvoiceDetailRow(enumerator.Current);
            }
        }

        // Sales Return
        if (parameters.IncludeSalesReturn)
        {
            var (sql, dynamicParameters) = InvoiceDetailRegisterSqlBuilder.BuildSalesReturnQuery(parameters);
            await using var enumerator = StreamQueryAsync<InvoiceDetailSqlRow>(
                sql,
                dynamicParameters,
                cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                yield return MapInvoiceDetailRow(enumerator.Current);
            }
        }
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamMinStockAlertAsync(
    ReportQueryParameters parameters,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This report runs a single query with no flag checks.
        var (sql, dynamicParameters) = StockReportSqlBuilder.BuildMinStockAlertQuery(parameters);

        await using var enumerator = StreamQueryAsync<StockReportSqlRow>(
            sql,
            dynamicParameters,
            cancellationToken).GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            yield return MapStockReportRow(enumerator.Current);
        }
    }
}
