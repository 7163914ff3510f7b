/*
 * Builds one product's stock ledger for a period inside a single financial year. The ledger starts
 * with an opening row and then lists each dated movement event in order, with a running balance.
 * The opening balance is the stock batches' OpeningQty plus the signed net of the movements dated
 * before the period start. BuildAsync gathers events from eleven loaders, takes party names from
 * the master context, sorts the events and adds up the balance. CountPrePeriodMovementLinesAsync
 * counts the lines for the same eleven movement kinds that the signed net sums, so callers can
 * report how many lines were folded into the opening balance.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Builds stock movement ledger rows for reports.
/// </summary>
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// The result is the sum of OpeningQty over the product's batches, plus the net movement before
    /// the period when the period starts after FyStart. For example, a batch opening of 100 and a
    /// pre-period net of -30 give 70.
    /// </summary>
    public static async Task<decimal> ComputeOpeningBalanceAsync(
        YearDbContext yearCtx,
        int productId,
        DateTime periodFrom,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // The time of day is dropped, so the FyStart checks and the "before" queries compare whole
        // dates.
        var fromDate = periodFrom.Date;

        var stockBatches = yearCtx.StockBatches.AsNoTracking()
            .Where(sb => sb.ProductId == productId);
        // A null, empty or whitespace batchNo leaves all of the product's batches in the sum.
        if (!string.IsNullOrWhiteSpace(batchNo))
            stockBatches = stockBatches.Where(sb => sb.BatchNo == batchNo);

        // The batch opening quantities count as the stock at FyStart. Any movements in the year
        // are added on top of them.
        var batchOpening = await stockBatches.SumAsync(sb => sb.OpeningQty);

        // A period that starts on or before FyStart has no earlier movements in this year, so the
        // batch opening alone is the answer.
        if (fromDate <= scope.FyStart)
            return batchOpening;

        // Net movement dated before the period start, added to StockBatch.OpeningQty,
        // gives the opening balance as of the period start.
        var returnChallanItemIdSet = await LoadReturnChallanItemIdsAsync(yearCtx, scope);
        var netBefore = await ComputeSignedNetBeforeAsync(
            yearCtx, productId, fromDate, scope, returnChallanItemIdSet, batchNo);

        return batchOpening + netBefore;
    }

    /// <summary>
    /// Counts movement lines dated before periodFrom that are folded into the opening balance.
    /// </summary>
    public static async Task<int> CountPrePeriodMovementLinesAsync(
        YearDbContext yearCtx,
        int productId,
        DateTime periodFrom,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // This uses the same FyStart guard as the opening balance, so the count is 0 whenever no
        // movements are folded in.
        if (periodFrom.Date <= scope.FyStart)
            return 0;

        var fromDate = periodFrom.Date;
        // This set is used only by the credit-note count.
        var returnChallanItemIdSet = await LoadReturnChallanItemIdsAsync(yearCtx, scope);

        // Each count is awaited in turn because they all share one DbContext, which does not allow
        // concurrent operations.
        var count = 0;
        count += await CountPurchaseInvoiceLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountPurchaseChallanLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountSalesInvoiceLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountSalesChallanLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountCreditNoteLinesBeforeAsync(yearCtx, productId, fromDate, scope, returnChallanItemIdSet, batchNo);
        count += await CountSalesReturnChallanLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountDebitNoteLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountPurchaseReturnChallanLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountStockAdjustmentLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountStockEntryLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);
        count += await CountSelfExpiryLinesBeforeAsync(yearCtx, productId, fromDate, scope, batchNo);

        return count;
    }

    /// <summary>
    /// No batch filter is applied here, so the opening row and the events cover all of the
    /// product's batches.
    /// </summary>
    public static async Task<List<StockMovementRow>> BuildAsync(
        MasterDbContext masterCtx,
        YearDbContext yearCtx,
        int productId,
        DateTime periodFrom,
        DateTime periodTo,
        MovementQueryScope scope)
    {
        // The requested period is clamped to the financial year. For example, a periodFrom before
        // FyStart becomes FyStart, and the opening row is dated FyStart.
        var fromDate = periodFrom.Date;
        var toDate = periodTo.Date;
        if (fromDate < scope.FyStart) fromDate = scope.FyStart;
        if (toDate > scope.FyEnd) toDate = scope.FyEnd;

        // This set is passed only to the sales-return inward builder. ComputeOpeningBalanceAsync
        // loads its own copy.
        var returnChallanItemIdSet = await LoadReturnChallanItemIdsAsync(yearCtx, scope);
        // The unclamped periodFrom is passed on purpose. If it lies on or before FyStart, the
        // opening is the batch opening alone, which matches the clamped fromDate.
        var openingBalance = await ComputeOpeningBalanceAsync(yearCtx, productId, periodFrom, scope);

        var events = new List<MovementEvent>();
        events.AddRange(await LoadInwardAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await BuildPurchaseInwardAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await LoadMovementSalesAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await LoadSalesChallanOutwardAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await BuildSalesReturnInwardAsync(yearCtx, productId, scope, fromDate, toDate, returnChallanItemIdSet));
        events.AddRange(await LoadMovementSalesReturnAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await BuildPurchaseReturnOutwardAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await LoadPurchaseReturnOutwardChallansAsync(yearCtx, productId, scope, fromDate, toDate));
        events.AddRange(await CollectAdjustmentEventsAsync(productId, scope, fromDate, toDate, yearCtx));
        events.AddRange(await CollectStockEntryEventsAsync(productId, scope, fromDate, toDate, yearCtx));
        events.AddRange(await LoadMovementSelfExpiryAsync(yearCtx, productId, scope, fromDate, toDate));

        // A PartyId of 0 or less means the event has no party. All distinct IDs are resolved with
        // one master query, and that query is skipped when there are none.
        var partyIds = events.Where(e => e.PartyId > 0).Select(e => e.PartyId).Distinct().ToList();
        var partyNames = partyIds.Count == 0
            ? new Dictionary<int, string>()
            : await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

        // The running balance depends on this order: date first, then document number ignoring
        // case, then SortLine. That keeps the lines of one document together and in sequence.
        var orderedEvents = events
            .OrderBy(e => e.Date)
            .ThenBy(e => e.DocumentNo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.SortLine)
            .ToList();

        // The opening amount is shown as inward quantity. Inward minus outward summed over all
        // rows therefore equals the last BalanceQty.
        var rows = new List<StockMovementRow>
        {
            new()
            {
                Date = fromDate,
                DocumentType = "Opening",
                DocumentNo = "-",
                InwardQty = openingBalance,
                OutwardQty = 0,
                BalanceQty = openingBalance
            }
        };

        var runningBalance = openingBalance;

        foreach (var row in orderedEvents)
        {
            // For example, an opening of 70, then 20 in, then 50 out gives balances of 90 and then
            // 40. Nothing stops the balance from going negative.
            runningBalance += row.InwardQty - row.OutwardQty;
            rows.Add(new StockMovementRow
            {
                Date = row.Date,
                DocumentType = row.DocumentType,
                DocumentNo = row.DocumentNo,
                DocumentId = row.DocumentId,
                PartyName = row.PartyId > 0 ? partyNames.GetValueOrDefault(row.PartyId) : null,
                BatchNo = row.BatchNo,
                InwardQty = row.InwardQty,
                OutwardQty = row.OutwardQty,
                BalanceQty = runningBalance,
                FreeQty = row.FreeQty,
                Rate = row.Rate,
                Amount = row.Amount,
                Mrp = row.Mrp,
                ExpiryDate = row.ExpiryDate,
                Remark = row.Remark
            });
        }

        return rows;
    }

    /// <summary>
    /// This collects the item IDs of the active year's sales return challans. The join runs in the
    /// database, and the HashSet gives fast lookups to the credit-note queries that receive it.
    /// </summary>
    private static async Task<HashSet<int>> LoadReturnChallanItemIdsAsync(
        YearDbContext yearCtx,
        MovementQueryScope scope)
    {
        return (await yearCtx.SalesReturnChallanItems.AsNoTracking()
                .Join(
                    yearCtx.SalesReturnChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == scope.ActiveFyId),
                    item => item.SalesReturnChallanId,
                    challan => challan.Id,
                    (item, _) => item.Id)
                .ToListAsync())
            .ToHashSet();
    }

    /// <summary>
    /// Purchase invoices and challans, credit notes and sales return challans add to the net. Sales
    /// invoices and challans, debit notes, purchase return challans and self-expiry subtract from
    /// it. Adjustments and stock entries are added as signed values. For example, +50 in, −80 out
    /// and an adjustment of −5 give a net of −35.
    /// </summary>
    private static async Task<decimal> ComputeSignedNetBeforeAsync(
        YearDbContext yearCtx,
        int productId,
        DateTime beforeDate,
        MovementQueryScope scope,
        HashSet<int> returnChallanItemIdSet,
        string? batchNo = null)
    {
        // This repeats the FyStart guard, so a direct call with an early date returns 0 without
        // running any queries.
        if (beforeDate <= scope.FyStart)
            return 0;

        decimal net = 0;
        net += await SumPurchaseInvoiceInwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net += await SumPurchaseChallanInwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net -= await SumSalesInvoiceOutwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net -= await SumSalesChallanOutwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net += await SumCreditNoteInwardBeforeAsync(yearCtx, productId, beforeDate, scope, returnChallanItemIdSet, batchNo);
        net += await SumSalesReturnChallanInwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net -= await SumDebitNoteOutwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net -= await SumPurchaseReturnChallanOutwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net += await SumStockAdjustmentSignedBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net += await SumStockEntrySignedBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);
        net -= await SumSelfExpiryOutwardBeforeAsync(yearCtx, productId, beforeDate, scope, batchNo);

        return net;
    }

    /// <summary>
    /// An empty filter matches every batch. Otherwise the batch numbers must be equal, ignoring
    /// case.
    /// </summary>
    private static bool MatchesBatch(string? batchNo, string? itemBatchNo) =>
        string.IsNullOrWhiteSpace(batchNo) ||
        string.Equals(batchNo, itemBatchNo, StringComparison.OrdinalIgnoreCase);
}
