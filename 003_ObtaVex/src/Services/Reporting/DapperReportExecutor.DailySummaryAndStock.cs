/*
 * Loads daily date-level summaries and streams stock report rows. LoadDailyDateSummaryAsync picks
 * a SQL builder by report key, runs the query on its own connection and copies each raw row into a
 * DailySalesSummaryRow. Both stock methods get SQL from StockReportSqlBuilder, read raw rows
 * through StreamQueryAsync and yield each row after MapStockReportRow converts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    public async Task<List<DailySalesSummaryRow>> LoadDailyDateSummaryAsync(
        string reportKey,
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        // The key must match exactly, including case, so "dailysalessummary" throws; an unknown
        // key fails here, before any connection is opened.
        var (sql, queryParameters) = reportKey switch
        {
            "DailySalesSummary" => DailyDateSummarySqlBuilder.BuildSalesQuery(parameters),
            "DailyPurchaseSummary" => DailyDateSummarySqlBuilder.BuildPurchaseQuery(parameters),
            "DailySalesReturnSummary" => DailyDateSummarySqlBuilder.BuildSalesReturnQuery(parameters),
            "DailyPurchaseReturnSummary" => DailyDateSummarySqlBuilder.BuildPurchaseReturnQuery(parameters),
            "DailyReceiptSummary" => DailyDateSummarySqlBuilder.BuildReceiptQuery(parameters),
            "DailyPaymentSummary" => DailyDateSummarySqlBuilder.BuildPaymentQuery(parameters),
            "DailyTransactionSummary" => DailyDateSummarySqlBuilder.BuildCombinedQuery(parameters),
            _ => throw new InvalidOperationException($"Daily date summary is not implemented for '{reportKey}'.")
        };

        // await using disposes the connection when the method returns or throws.
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        // Putting the token in CommandDefinition lets Dapper cancel the running query as well as
        // the open.
        var command = new CommandDefinition(sql, queryParameters, cancellationToken: cancellationToken);
        var rows = await connection.QueryAsync<DailyDateSummarySqlRow>(command);

        // Each of the seven report kinds, including purchases, receipts and payments, is copied
        // into the same row type field for field.
        return rows
            .Select(row => new DailySalesSummaryRow
            {
                EntryType = row.EntryType,
                Date = row.Date,
                CashBillCount = row.CashBillCount,
                CashAmount = row.CashAmount,
                CreditBillCount = row.CreditBillCount,
                CreditAmount = row.CreditAmount
            })
            .ToList();
    }

    /// <summary>
    /// EnumeratorCancellation makes a token given through WithCancellation reach the streamed
    /// query.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamBatchStockDetailAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, queryParameters) = StockReportSqlBuilder.BuildBatchStockDetailQuery(parameters);

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, queryParameters, cancellationToken))
        {
            yield return MapStockReportRow(row);
        }
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamExpiredStockAsync(
        ReportQueryParameters parameters,
        DateTime expiryUpto,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // expiryUpto goes only to the SQL builder; the mapping below is the same as for batch
        // stock detail.
        var (sql, queryParameters) = StockReportSqlBuilder.BuildExpiredStockQuery(parameters, expiryUpto);

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, queryParameters, cancellationToken))
        {
            yield return MapStockReportRow(row);
        }
    }
}
