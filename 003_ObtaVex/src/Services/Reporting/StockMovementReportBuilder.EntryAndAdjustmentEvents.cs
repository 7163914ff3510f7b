/*
 * Turns one product's stock entries and stock adjustment lines from the year database into
 * movement events for a single financial year and date range. Both collectors read rows without
 * change tracking, skip zero quantities and split each signed quantity into an inward or outward
 * amount by its sign. Each event's SortLine is its source row id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<List<MovementEvent>> CollectStockEntryEventsAsync(
        int productId,
        MovementQueryScope scope,
        DateTime fromDate,
        DateTime toDate,
        YearDbContext yearCtx)
    {
        // Both date bounds are inclusive, and only rows from the active financial year in the
        // scope are read.
        var rows = await yearCtx.StockEntries
            .AsNoTracking()
            .Where(se => se.ProductId == productId
                         && se.Qty != 0
                         && se.FinancialYearId == scope.ActiveFyId
                         && se.EntryDate >= fromDate
                         && se.EntryDate <= toDate)
            .ToListAsync();

        var events = new List<MovementEvent>();
        foreach (var r in rows)
        {
            // The query drops zero quantities, so exactly one side gets the magnitude: Qty -5
            // gives OutwardQty 5 and InwardQty 0. DocumentNo falls back to the row id when EntryNo
            // is null.
            decimal absQty = Math.Abs(r.Qty);
            events.Add(new MovementEvent
            {
                Date = r.EntryDate.Date,
                DocumentType = "Stock Entry",
                DocumentNo = r.EntryNo ?? r.Id.ToString(),
                DocumentId = r.Id,
                InwardQty = r.Qty > 0 ? absQty : 0,
                OutwardQty = r.Qty < 0 ? absQty : 0,
                BatchNo = r.BatchNo,
                ExpiryDate = r.ExpiryDate,
                Remark = r.Remarks,
                SortLine = r.Id,
            });
        }
        return events;
    }

    /// <summary>
    /// Each adjustment line is joined to its parent entry, so date, document number, id and remark
    /// come from the parent, while batch, rate, expiry and the sort key come from the line.
    /// </summary>
    private static async Task<List<MovementEvent>> CollectAdjustmentEventsAsync(
        int productId,
        MovementQueryScope scope,
        DateTime fromDate,
        DateTime toDate,
        YearDbContext yearCtx)
    {
        // Stock adjustments carry no FinancialYearId of their own — the
        // scope lives on the parent StockAdjustmentEntry.
        var rows = await yearCtx.StockAdjustmentEntryItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId && item.AdjustmentQty != 0)
            .Join(
                yearCtx.StockAdjustmentEntries.AsNoTracking()
                    .Where(entry => entry.FinancialYearId == scope.ActiveFyId),
                item => item.StockAdjustmentEntryId,
                entry => entry.Id,
                (item, entry) => new { item, entry })
            .Where(x => x.entry.EntryDate >= fromDate && x.entry.EntryDate <= toDate)
            .ToListAsync();

        var events = new List<MovementEvent>();
        foreach (var r in rows)
        {
            // Amount uses the magnitude, so it stays positive either way: AdjustmentQty -3 at Rate
            // 10 gives OutwardQty 3 and Amount 30.
            decimal absQty = Math.Abs(r.item.AdjustmentQty);
            events.Add(new MovementEvent
            {
                Date = r.entry.EntryDate.Date,
                DocumentType = "Adjustment",
                DocumentNo = r.entry.EntryNo,
                DocumentId = r.entry.Id,
                InwardQty = r.item.AdjustmentQty > 0 ? absQty : 0,
                OutwardQty = r.item.AdjustmentQty < 0 ? absQty : 0,
                BatchNo = r.item.BatchNo,
                Rate = r.item.Rate,
                Amount = absQty * r.item.Rate,
                ExpiryDate = r.item.ExpiryDate,
                Remark = r.entry.Remarks,
                SortLine = r.item.Id,
            });
        }
        return events;
    }
}
