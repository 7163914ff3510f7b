/*
 * Runs the reporting queries behind the register, outstanding and stock reports. Static SQL
 * builders turn the report parameters into SQL text and DynamicParameters. The daily summary
 * loader reads its whole result and returns a list. Every other method is an async iterator: it
 * hands the builder's output to StreamQueryAsync and maps each row with a Map helper as it
 * arrives. Because these are iterators, neither the builder nor the query runs until the caller
 * starts enumerating. The EnumeratorCancellation attribute lets a token supplied through
 * WithCancellation reach the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reports.Sales;
using Dapper;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    /// <summary>
    /// Opens and disposes its own connection rather than streaming. Each SQL row is copied field by
    /// field into the display DTO, so the builder's column names must match DailyDateSummarySqlRow.
    /// </summary>
    public async Task<List<DailySalesSummaryRow>> LoadDailyDateSummaryAsync(string reportKey, ReportQueryParameters parameters, CancellationToken cancellationToken = default)
    {
        var (sql, dp) = DailyDateSummarySqlBuilder.BuildQuery(reportKey, parameters);
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        // Dapper's QueryAsync buffers the whole result by default. Putting the token inside
        // CommandDefinition lets cancellation stop the running command, not just the wait for it.
        var raw = await connection.QueryAsync<DailyDateSummarySqlRow>(new CommandDefinition(sql, dp, cancellationToken: cancellationToken));
        return raw.Select(row => new DailySalesSummaryRow
        {
            EntryType = row.EntryType,
            Date = row.Date,
            CashBillCount = row.CashBillCount,
            CashAmount = row.CashAmount,
            CreditBillCount = row.CreditBillCount,
            CreditAmount = row.CreditAmount
        }).ToList();
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamSalesRegisterAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Runs on the first MoveNextAsync, not when the method is called, so an error from the
        // builder surfaces during enumeration.
        var (sql, dp) = SalesRegisterSqlBuilder.Build(parameters);

        await foreach (var row in StreamQueryAsync<SalesRegisterSqlRow>(sql, dp, cancellationToken))
            yield return MapSalesRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamInvoiceDetailRegisterAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dp) = InvoiceDetailRegisterSqlBuilder.BuildRegisterStream(parameters);

        // The invoice detail register and the purchase register both read InvoiceDetailSqlRow and
        // use MapInvoiceDetailRow.
        await foreach (var row in StreamQueryAsync<InvoiceDetailSqlRow>(sql, dp, cancellationToken))
            yield return MapInvoiceDetailRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamPurchaseRegisterAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dp) = PurchaseRegisterSqlBuilder.Build(parameters);

        // Reuses the invoice detail row type and mapper, so PurchaseRegisterSqlBuilder must return
        // the same column aliases as the invoice detail query.
        await foreach (var row in StreamQueryAsync<InvoiceDetailSqlRow>(sql, dp, cancellationToken))
            yield return MapInvoiceDetailRow(row);
    }

    /// <summary>
    /// The as-of date goes to the mapper exactly as it is in the parameters, possibly null. The
    /// overload in the stock snapshot part first resolves a missing date to today.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamOutstandingAsync(
        ReportQueryParameters parameters,
        bool payable,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        bool historicalAsOf = false)
    {
        var (sql, dp) = OutstandingSqlBuilder.Build(parameters, payable, historicalAsOf);

        await foreach (var row in StreamQueryAsync<OutstandingSqlRow>(sql, dp, cancellationToken))
            yield return MapOutstandingRow(row, parameters.AsOfDate);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamStockSummaryAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dp) = StockSummarySqlBuilder.Build(parameters);

        await foreach (var row in StreamQueryAsync<StockSummarySqlRow>(sql, dp, cancellationToken))
            yield return MapStockRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamBatchStockDetailAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The record copy forces GroupBy to BatchWise for this query only and leaves the caller's
        // parameters unchanged.
        var (sql, dp) = BatchStockDetailSqlBuilder.Build(parameters with { GroupBy = "BatchWise" });

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dp, cancellationToken))
            yield return MapStockReportRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamNearExpiryAsync(
        ReportQueryParameters parameters,
        int monthsAhead,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // monthsAhead is handed straight to the builder, which decides how far ahead an expiry
        // counts as near.
        var (sql, dp) = StockReportSqlBuilder.BuildNearExpiryQuery(parameters, monthsAhead);

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dp, cancellationToken))
            yield return MapStockReportRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamExpiredStockAsync(
        ReportQueryParameters parameters,
        System.DateTime expiryUpto,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // expiryUpto is a separate argument from the parameters' own date window.
        var (sql, dp) = StockReportSqlBuilder.BuildExpiredQuery(parameters, expiryUpto);

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dp, cancellationToken))
            yield return MapStockReportRow(row);
    }

   public async IAsyncEnumerable<ReportDisplayRow> StreamMinStockAlertAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Uses the same row type and mapper as the stock summary, so the alert query must return
        // the summary's columns.
        var (sql, dp) = StockSummarySqlBuilder.BuildMinStockAlertQuery(parameters);

        await foreach (var row in StreamQueryAsync<StockSummarySqlRow>(sql, dp, cancellationToken))
            yield return MapStockRow(row);
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamStockValuationAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The valuation basis is read from the parameters and passed separately, so the builder
        // receives it as its own argument.
        var (sql, dp) = StockSummarySqlBuilder.BuildValuationQuery(
            parameters,
            parameters.ValuationBasis);

        await foreach (var row in StreamQueryAsync<StockSummarySqlRow>(sql, dp, cancellationToken))
            yield return MapStockRow(row);
    }
}
