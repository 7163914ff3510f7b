/*
 * Streams ledger postings for a party, with a running balance carried forward from the opening net
 * amount.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    public async IAsyncEnumerable<ReportDisplayRow> SearchLedgerAsync(
    ReportQueryParameters parameters,
    LedgerOpeningInfo opening,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dynamicParameters) = LedgerSqlBuilder.BuildPostingsQuery(parameters);

        var runningBalance = opening.OpeningNet;

        await using var qq = StreamQueryAsync<LedgerSqlRow>(
            sql,
            dynamicParameters,
            cancellationToken).GetAsyncEnumerator();

        while (await qq.MoveNextAsync())
        {
            var row = qq.Current;
            // Each row adds debit minus credit in query order. With an opening of 1000, a debit of
            // 200 gives 1200, and a following credit of 500 gives 700.
            runningBalance += row.DebitAmount - row.CreditAmount;

            // A null PartyId is passed on as 0.
            yield return MapLedgerRow(row, runningBalance, parameters.PartyId.GetValueOrDefault());
        }
    }
}
