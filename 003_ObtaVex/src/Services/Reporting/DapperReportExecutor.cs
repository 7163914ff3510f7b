/*
 * Runs reporting queries through Dapper on connections from a factory and turns each SQL row into
 * a ReportDisplayRow. The single-party ledger takes two calls in order: GetLedgerOpeningAsync
 * fetches the opening net and party name, then StreamLedgerAsync takes that result and yields an
 * opening row followed by postings that carry a running balance. The multi-party ledger loads
 * openings and postings fully, groups them by party, orders the parties by name and lets a balance
 * recalculation fill in each party's rows. Streaming methods read through StreamQueryAsync, which
 * keeps its own connection and reader open while the caller enumerates. The static mappers copy
 * fields across, and some fill several display fields from one source column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;
using Dapper;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Reporting query layer (Dapper + async streaming).
/// Responsibilities are intentionally split:
/// - SQL construction
/// - Row streaming
/// - Data transformation/materialization
/// </summary>
public sealed partial class DapperReportExecutor
{
    /// <summary>
    /// Each call opens its own connection from this factory, so no connection or transaction is
    /// shared between calls.
    /// </summary>
    private readonly DapperReportConnectionFactory _connectionFactory;

    public DapperReportExecutor(DapperReportConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the signed opening net and a display name. A positive net counts as a debit balance,
    /// the same convention the ledger rows use.
    /// </summary>
    public async Task<LedgerOpeningInfo> GetLedgerOpeningAsync(
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        var (sql, dp) = LedgerSqlBuilder.BuildOpeningBalanceQuery(parameters);

        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        var openingNet = await connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(sql, dp, cancellationToken: cancellationToken));

        string? partyName = null;
        // The pattern `is > 0` skips both a null PartyId and a non-positive one, so the name
        // lookup runs only for a real party id.
        if (parameters.PartyId is > 0)
        {
            var (nameSql, nameDp) = LedgerSqlBuilder.BuildPartyNameQuery(parameters.PartyId.Value);
            partyName = await connection.ExecuteScalarAsync<string?>(
                new CommandDefinition(nameSql, nameDp, cancellationToken: cancellationToken));
        }

        // If no name was found, a placeholder is built from the id. For example, PartyId 42 with
        // no name row gives "Account #42", and a null PartyId gives "Account #".
        return new LedgerOpeningInfo
        {
            OpeningNet = openingNet,
            PartyName = partyName ?? $"Account #{parameters.PartyId}"
        };
    }

    /// <summary>
    /// Party Ledgers: lists the ledger of each party returned by the queries.
    /// An opening balance row is brought forward for each party.
    /// </summary>
    public async Task<List<ReportDisplayRow>> LoadLedgersByPartyAsync(
        ReportQueryParameters parameters,
        CancellationToken cancellationToken = default)
    {
        // Both queries are built first and then run one after another on the same opened
        // connection.
        var (openingSql, openingDp) = LedgerSqlBuilder.BuildMultiPartyOpeningsQuery(parameters);
        var (postingSql, postingDp) = LedgerSqlBuilder.BuildMultiPartyPostingsQuery(parameters);

        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        // Both result sets are buffered into lists, because every row must be present before
        // grouping and sorting.
        var openings = (await connection.QueryAsync<LedgerOpeningSqlRow>(
                new CommandDefinition(openingSql, openingDp, cancellationToken: cancellationToken)))
            .ToList();

        var lines = (await connection.QueryAsync<LedgerSqlRow>(
                new CommandDefinition(postingSql, postingDp, cancellationToken: cancellationToken)))
            .ToList();

        // ToDictionary throws on a duplicate key, so the openings query must return at most one
        // row per party.
        var openingByParty = openings.ToDictionary(row => row.PartyId);
        var linesByParty = lines.GroupBy(row => row.PartyId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // A party is listed if it has an opening, postings, or both. Parties are ordered by name,
        // case-insensitively under the current culture, and then by id on ties. The name comes
        // from the opening row, or else from the first posting, which always exists because each
        // group holds at least one line.
        var partyIds = openingByParty.Keys
            .Union(linesByParty.Keys)
            .OrderBy(id => openingByParty.TryGetValue(id, out var o)
                ? o.PartyName
                : linesByParty[id][0].PartyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(id => id)
            .ToList();

        var result = new List<ReportDisplayRow>();

        foreach (var partyId in partyIds)
        {
            // A party with postings but no opening row starts from zero. When the lookup fails,
            // `o` stays null, so the next line falls back to the postings' name.
            var opening = openingByParty.TryGetValue(partyId, out var o)
                ? o.OpeningNet
                : 0m;

            var name = o?.PartyName ?? linesByParty[partyId][0].PartyName;

            // The opening row comes first in each party's block. Its balance is shown unsigned,
            // with the side kept in BalanceIsDebit. For example, an opening of -250 shows as 250
            // on the credit side.
            var partyRows = new List<ReportDisplayRow>
            {
                new()
                {
                    RowKind = ReportRowKind.Data,
                    PartyId = partyId,
                    PartyName = name,
                    DocumentDate = parameters.FromDate,
                    EntryType = "Opening",
                    Remarks = "Opening Balance",
                    RunningBalance = System.Math.Abs(opening),
                    BalanceIsDebit = opening >= 0
                }
            };

            if (linesByParty.TryGetValue(partyId, out var postings))
            {
                // Postings are mapped with a running balance of zero and ordered by
                // LedgerReportOrdering before the balances are filled in.
                partyRows.AddRange(
                    LedgerReportOrdering.Sort(postings.Select(line => MapLedgerRow(line, 0m, partyId))));
            }

            // This recalculation starts from the party's opening, so each party's running balances
            // are computed only within its own block. The blocks are then appended in party order.
            PendingChallanReportAugmenter.RecalculateLedgerBalances(partyRows, opening);
            result.AddRange(partyRows);
        }

        return result;
    }

    /// <summary>
    /// Yields the opening row at once, before any database work. Each posting then moves the
    /// running balance by debit minus credit, in the order the query returns the rows. For example,
    /// an opening of 100 with a debit of 50 gives 150 debit, and a following credit of 200 gives
    /// -50, shown as 50 credit.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamLedgerAsync(
        ReportQueryParameters parameters,
        LedgerOpeningInfo opening,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dp) = LedgerSqlBuilder.BuildPostingsQuery(parameters);
        var running = opening.OpeningNet;

        yield return new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            PartyId = parameters.PartyId ?? 0,
            PartyName = opening.PartyName,
            DocumentDate = parameters.FromDate,
            EntryType = "Opening",
            Remarks = "Opening Balance",
            RunningBalance = System.Math.Abs(running),
            BalanceIsDebit = running >= 0
        };

        // The postings connection opens only when enumeration gets past the opening row. Stopping
        // early disposes it through StreamQueryAsync.
        await foreach (var line in StreamQueryAsync<LedgerSqlRow>(sql, dp, cancellationToken))
        {
            running += line.DebitAmount - line.CreditAmount;
            // When no PartyId was requested, each row keeps the party id of its own posting.
            yield return MapLedgerRow(
                line,
                running,
                parameters.PartyId ?? line.PartyId);
        }
    }

    /// <summary>
    /// Maps each stock row as it is read, without buffering the result set.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamNegativeStockAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, dp) = StockReportSqlBuilder.BuildNegativeStockQuery(parameters);

        await foreach (var row in StreamQueryAsync<StockReportSqlRow>(sql, dp, cancellationToken))
            yield return MapStockReportRow(row);
    }

    /// <summary>
    /// The connection and reader are disposed when enumeration ends or the enumerator is disposed.
    /// A caller that leaves the enumerator undisposed keeps the connection open.
    /// </summary>
    private async IAsyncEnumerable<T> StreamQueryAsync<T>(
        string sql,
        DynamicParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using var reader = await connection.ExecuteReaderAsync(
                new CommandDefinition(
                    commandText: sql,
                    parameters: parameters,
                    cancellationToken: cancellationToken,
                    flags: CommandFlags.Pipelined))
            .ConfigureAwait(false);

        // The row parser is built once from the reader's column layout and then reused for every
        // row.
        var parser = reader.GetRowParser<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            yield return parser(reader);
    }

    /// <summary>
    /// SaleValue repeats NetTotal, so sales rows fill the same value column as invoice-detail rows.
    /// </summary>
    private static ReportDisplayRow MapSalesRow(SalesRegisterSqlRow row) => new()
    {
        RowKind = ReportRowKind.Data,
        EntryType = row.EntryType,
        DocumentId = row.DocumentId,
        DocumentDate = row.DocumentDate,
        DocumentNo = row.DocumentNo,
        PartyId = row.PartyId,
        PartyName = row.PartyName,
        City = row.City,
        AreaName = row.AreaName,
        SalesmanName = row.SalesmanName,
        SubTotal = row.SubTotal,
        Discount = row.Discount,
        GSTAmount = row.GSTAmount,
        NetTotal = row.NetTotal,
        SaleValue = row.NetTotal,
        Remarks = row.Remarks,
        DispatchThrough = row.DispatchThrough,
        BillType = row.BillType,
        PatientCode = row.PatientCode,
        PatientName = row.PatientName,
        PatientPlace = row.PatientPlace,
        DoctorName = row.DoctorName,
        Pay1 = row.Pay1,
        Pay2 = row.Pay2,
        Pay3 = row.Pay3,
        Pay4 = row.Pay4,
        Pay5 = row.Pay5
    };

    /// <summary>
    /// A null CompanyDivisionId becomes 0 here, and SaleValue repeats the line's NetTotal.
    /// </summary>
    private static ReportDisplayRow MapInvoiceDetailRow(InvoiceDetailSqlRow row) => new()
    {
        RowKind = ReportRowKind.Data,
        EntryType = row.EntryType,
        DocumentId = row.DocumentId,
        DocumentDate = row.DocumentDate,
        DocumentNo = row.DocumentNo,
        LineNo = row.LineNo,
        PartyId = row.PartyId,
        PartyName = row.PartyName,
        City = row.City,
        AreaName = row.AreaName,
        SalesmanName = row.SalesmanName,
        CompanyName = row.CompanyName,
        CompanyDivisionId = row.CompanyDivisionId.GetValueOrDefault(),
        ProductId = row.ProductId,
        ProductCode = row.ProductCode,
        ProductName = row.ProductName,
        Pack = row.Pack,
        HsnCode = row.HsnCode,
        BatchNo = row.BatchNo,
        ExpiryDate = row.ExpiryDate,
        BatchMrp = row.BatchMrp,
        BatchPtr = row.BatchPtr,
        Qty = row.Qty,
        FreeQty = row.FreeQty,
        Rate = row.Rate,
        Discount1 = row.Discount1,
        Discount = row.Discount,
        GSTRate = row.GSTRate,
        GSTAmount = row.GSTAmount,
        CGSTAmount = row.CGSTAmount,
        SGSTAmount = row.SGSTAmount,
        IGSTAmount = row.IGSTAmount,
        SubTotal = row.SubTotal,
        NetTotal = row.NetTotal,
        BillAmount = row.BillAmount,
        SaleValue = row.NetTotal,
        Remarks = row.Remarks,
        DispatchThrough = row.DispatchThrough,
        BillType = row.BillType,
        PatientCode = row.PatientCode,
        PatientName = row.PatientName,
        PatientPlace = row.PatientPlace,
        DoctorName = row.DoctorName,
        Pay1 = row.Pay1,
        Pay2 = row.Pay2,
        Pay3 = row.Pay3,
        Pay4 = row.Pay4,
        Pay5 = row.Pay5
    };

    /// <summary>
    /// A blank or whitespace party name becomes null. The signed running net is split into an
    /// unsigned RunningBalance and a debit flag, where zero counts as debit.
    /// </summary>
    private static ReportDisplayRow MapLedgerRow(
        LedgerSqlRow row,
        decimal runningNet,
        int partyId) => new()
    {
        RowKind = ReportRowKind.Data,
        PartyId = partyId,
        PartyName = string.IsNullOrWhiteSpace(row.PartyName) ? null : row.PartyName,
        DocumentDate = row.DocumentDate,
        EntryType = row.EntryType,
        DocumentNo = row.DocumentNo,
        DocumentId = row.DocumentId,
        Remarks = row.Remarks,
        DebitAmount = row.DebitAmount,
        CreditAmount = row.CreditAmount,
        OppositeAccount = row.OppositeAccount,
        ChequeNo = row.ChequeNo,
        RunningBalance = System.Math.Abs(runningNet),
        BalanceIsDebit = runningNet >= 0
    };

    /// <summary>
    /// Age in days and the ageing bucket are both worked out against the caller's as-of date, not
    /// the current date, so the same data gives repeatable ageing.
    /// </summary>
    private static ReportDisplayRow MapOutstandingRow(OutstandingSqlRow row, System.DateTime asOfDate)
    {
        var ageDays = OutstandingBillDisplayHelper.GetAgeDays(row.BillDate, asOfDate);
        var bucket = OutstandingBillDisplayHelper.GetAgeBucket(ageDays);

        return new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            PartyId = row.PartyId,
            PartyName = row.PartyName,
            PartyDisplayOrder = row.PartyDisplayOrder,
            AreaPartyOrder = row.AreaPartyOrder,
            RoutePartyOrder = row.RoutePartyOrder,
            CityPartyOrder = row.CityPartyOrder,
            City = row.City,
            AreaName = row.AreaName,
            RouteName = row.RouteName,
            PhoneAll = row.PhoneAll,
            DocumentId = row.DocumentId,
            BillNo = row.BillNo,
            BillDate = row.BillDate,
            BillAmount = row.BillAmount,
            PaidAmount = row.PaidAmount,
            OutstandingAmount = row.OutstandingAmount,
            AgeDays = ageDays,
            AgeingBucket = bucket
        };
    }

    /// <summary>
    /// Qty repeats ClosingQty and StockValue repeats NPRValue, so summary rows fill the generic
    /// quantity and value columns.
    /// </summary>
    private static ReportDisplayRow MapStockRow(StockSummarySqlRow row) => new()
    {
        RowKind = ReportRowKind.Data,
        ProductId = row.ProductId,
        ProductCode = row.ProductCode,
        ProductName = row.ProductName,
        Pack = row.Pack,
        CompanyName = row.CompanyName,
        CompanyDivisionId = row.CompanyDivisionId,
        CompanyDivisionName = row.CompanyDivisionName,
        ClosingQty = row.ClosingQty,
        Qty = row.ClosingQty,
        NPR = row.NPR,
        MRP = row.MRP,
        NPRValue = row.NPRValue,
        MRPValue = row.MRPValue,
        MinStock = row.MinStock,
        MaxStock = row.MaxStock,
        StockValue = row.NPRValue
    };

    /// <summary>
    /// Several display fields come from differently named source columns. DespatchQty comes from
    /// DespatchedQty, BatchPts from PurchaseRate and BatchPtr from SaleRate. NPRValue and
    /// StockValue both take CostValue.
    /// </summary>
    private static ReportDisplayRow MapStockReportRow(StockReportSqlRow row) => new()
    {
        RowKind = ReportRowKind.Data,
        ProductId = row.ProductId,
        ProductCode = row.ProductCode,
        ProductName = row.ProductName,
        Pack = row.Pack,
        CompanyName = row.CompanyName,
        CompanyDivisionId = row.CompanyDivisionId,
        CompanyDivisionName = row.CompanyDivisionName,
        BatchNo = row.BatchNo,
        ExpiryDate = row.ExpiryDate,
        OpeningQty = row.OpeningQty,
        ReceivedQty = row.ReceivedQty,
        DespatchQty = row.DespatchedQty,
        ClosingQty = row.ClosingQty,
        Qty = row.ClosingQty,
        MinStock = row.MinStock,
        MaxStock = row.MaxStock,
        ReorderLevel = row.ReorderLevel,
        Shortage = row.Shortage,
        MRP = row.MRP,
        NPR = row.NPR,
        BatchMrp = row.MRP,
        BatchPts = row.PurchaseRate,
        BatchPtr = row.SaleRate,
        BatchNpr = row.NPR,
        CostValue = row.CostValue,
        SaleValue = row.SaleValue,
        MRPValue = row.MRPValue,
        NPRValue = row.CostValue,
        StockValue = row.CostValue,
        DaysToExpiry = row.DaysToExpiry
    };
}
