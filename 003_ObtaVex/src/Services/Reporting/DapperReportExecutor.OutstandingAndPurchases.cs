/*
 * Streams outstanding-balance and purchase-register report rows as async sequences. SQL comes from
 * the builders, runs through StreamQueryAsync, and each row is mapped to a ReportDisplayRow.
 * Outstanding rows may be followed by opening rows. Purchase rows come before purchase returns,
 * and each part is gated by its own flag.
 */
using Dapper;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    /// <summary>
    /// Rows are yielded lazily. EnumeratorCancellation lets a token given to WithCancellation reach
    /// every query.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamOutstandingAsync(
        ReportQueryParameters parameters,
        bool payable,
        bool historicalAsOf,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var (sql, dynamicParams) = OutstandingSqlBuilder.BuildQuery(parameters, payable, historicalAsOf);
        // Dropping the time part means an end date with a time of day maps to midnight of that
        // day. This one date is used for main and opening rows alike.
        var recordDate = parameters.ToDate.Date;

        await foreach (var row in StreamQueryAsync<OutstandingSqlRow>(sql, dynamicParams, cancellationToken))
        {
            yield return MapOutstandingRow(row, recordDate);
        }

        // Opening rows are queried only after the main query finishes, and only when no companies
        // are filtered.
        if (parameters.CompanyIds.Count == 0)
        {
            var (openingSql, openingParams) = OutstandingSqlBuilder.BuildOpeningQuery(parameters, payable, historicalAsOf);
            await foreach (var row in StreamQueryAsync<OutstandingSqlRow>(openingSql, openingParams, cancellationToken))
            {
                yield return MapOutstandingRow(row, recordDate);
            }
        }
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamPurchaseRegisterAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // If neither flag is set, the sequence is empty.
        if (parameters.IncludePurchase)
        {
            var (sql, dynamicParams) = PurchaseRegisterSqlBuilder.BuildPurchaseQuery(parameters);

            // Both queries read into SalesRegisterSqlRow and reuse MapSalesRow, so their SQL must
            // return that row's columns.
            await foreach (var row in StreamQueryAsync<SalesRegisterSqlRow>(sql, dynamicParams, cancellationToken))
            {
                yield return MapSalesRow(row);
            }
        }

        if (parameters.IncludePurchaseReturn)
        {
            var (sql, dynamicParams) = PurchaseRegisterSqlBuilder.BuildPurchaseReturnQuery(parameters);

            await foreach (var row in StreamQueryAsync<SalesRegisterSqlRow>(sql, dynamicParams, cancellationToken))
            {
                yield return MapSalesRow(row);
            }
        }
    }
}
