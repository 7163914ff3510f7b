/*
 * Streams invoice detail rows for reports. Each method builds SQL with its builder, reads typed
 * rows through StreamQueryAsync, and yields one display row per SQL row as it arrives. The amount
 * goes in CashAmount, and both bill counts and the credit amount are set to zero.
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
    /// <summary>
    /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation reach
    /// the query.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamDailyInvoiceDetailAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, queryParameters) = DailyInvoiceDetailSqlBuilder.BuildQuery(parameters);

        await foreach (var row in StreamQueryAsync<InvoiceDetailSqlRow>(sql, queryParameters, cancellationToken))
        {
            // Only an entry type of exactly Salesreturn, with case, is negated, so a return
            // totalling 250 shows as -250. Amounts are not rounded here.
            yield return new ReportDisplayRow
            {
                BillNumber = row.BillNumber,
                Date = row.Date,
                PartyOrUnitName = row.PartyOrUnitName,
                CashBillCount = 0,
                CashAmount = row.EntryType == "Salesreturn" ? -row.Total : row.Total,
                CreditBillCount = 0,
                CreditAmount = 0d
            };
        }
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamInvoiceDetailAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, queryParameters) = InvoiceDetailSqlBuilder.BuildQuery(parameters);

        await foreach (var row in StreamQueryAsync<InvoiceDetailSqlRow>(sql, queryParameters, cancellationToken))
        {
            // Totals are rounded to the SaveDecimalPoints preference with midpoints going away
            // from zero, so 12.5 at zero places becomes 13 and -12.5 becomes -13. No sign change
            // is applied.
            yield return new ReportDisplayRow
            {
                BillNumber = row.BillNumber,
                Date = row.Date,
                PartyOrUnitName = row.PartyOrUnitName,
                CashBillCount = 0,
                CashAmount = Math.Round(
                    row.Total,
                    parameters.Preferences.SaveDecimalPoints,
                    MidpointRounding.AwayFromZero),
                CreditBillCount = 0,
                CreditAmount = 0d
            };
        }
    }
}
