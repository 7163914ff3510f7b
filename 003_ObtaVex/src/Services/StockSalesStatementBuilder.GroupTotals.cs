/*
 * Builds subtotal and grand-total rows for the stock and sales statement, and resolves despatch
 * values. SumRows takes a group's quantity lines and finds each line's amount line in a lookup
 * keyed by product, batch and division. It yields a Qty total row, followed by an Amt total row
 * when the row kind or the options call for one. ResolveDespatchAmount turns a period's sales
 * figures into a despatch amount using the statement's despatch value mode.
 */
using ObtaVex.Models.DTOs;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// This is an iterator, so the filtering and lookups run only when the caller enumerates it.
    /// The division id comes from the first quantity line, and the names come from the first
    /// non-blank value. An empty group therefore gets division id 0 and null names.
    /// </summary>
    static IEnumerable<ReportDisplayRow> SumRows(
        IEnumerable<ReportDisplayRow> qtySourceRows,
        Dictionary<(int productId, string batchKey, int divisionId), ReportDisplayRow> amtLookup,
        StockSalesStatementOptions stmt,
        string label,
        ReportRowKind kind,
        bool forceAmount = false)
    {
        // Only lines marked "Qty" are summed. Any "Amt" lines in the input are ignored here,
        // because amounts come from amtLookup.
        var qtySource = qtySourceRows.Where(r => r.StatementLineType == "Qty").ToList();
        // A null batch number is looked up as an empty string, so amtLookup must be keyed the same
        // way. Quantity lines with no matching amount row are dropped rather than counted as zero.
        var amtSource = qtySource
            .Select(q => amtLookup.TryGetValue((q.ProductId, q.BatchNo ?? string.Empty, q.CompanyDivisionId), out var a) ? a : null)
            .Where(a => a != null)
            .Cast<ReportDisplayRow>()
            .ToList();

        // DisplayRate is a weighted rate: closing quantities 10 and 30 with closing amounts 100
        // and 500 give 600 / 40 = 15. A zero total closing quantity gives 0 instead of dividing by
        // zero.
        yield return new ReportDisplayRow
        {
            RowKind = kind,
            StatementLineType = "Qty",
            GroupLabel = label,
            ProductName = label,
            CompanyDivisionId = qtySource.Select(r => r.CompanyDivisionId).FirstOrDefault(),
            CompanyDivisionName = qtySource.Select(r => r.CompanyDivisionName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            CompanyName = qtySource.Select(r => r.CompanyName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            OpeningQty = qtySource.Sum(r => r.OpeningQty),
            OpeningFreeQty = qtySource.Sum(r => r.OpeningFreeQty),
            ReceivedQty = qtySource.Sum(r => r.ReceivedQty),
            ReceivedFreeQty = qtySource.Sum(r => r.ReceivedFreeQty),
            PurchaseQty = qtySource.Sum(r => r.PurchaseQty),
            PurchaseFreeQty = qtySource.Sum(r => r.PurchaseFreeQty),
            PurchaseReturnQty = qtySource.Sum(r => r.PurchaseReturnQty),
            PurchaseReturnFreeQty = qtySource.Sum(r => r.PurchaseReturnFreeQty),
            DespatchQty = qtySource.Sum(r => r.DespatchQty),
            DespatchFreeQty = qtySource.Sum(r => r.DespatchFreeQty),
            SalesQty = qtySource.Sum(r => r.SalesQty),
            SalesFreeQty = qtySource.Sum(r => r.SalesFreeQty),
            SalesReturnQty = qtySource.Sum(r => r.SalesReturnQty),
            SalesReturnFreeQty = qtySource.Sum(r => r.SalesReturnFreeQty),
            AdjustedQty = qtySource.Sum(r => r.AdjustedQty),
            AdjustedFreeQty = qtySource.Sum(r => r.AdjustedFreeQty),
            ClosingQty = qtySource.Sum(r => r.ClosingQty),
            ClosingFreeQty = qtySource.Sum(r => r.ClosingFreeQty),
            OrderQty = qtySource.Sum(r => r.OrderQty),
            ClosingAmount = qtySource.Sum(r => r.ClosingAmount),
            StockValue = qtySource.Sum(r => r.StockValue),
            DisplayRate = qtySource.Sum(r => r.ClosingQty) != 0m ? qtySource.Sum(r => r.ClosingAmount) / qtySource.Sum(r => r.ClosingQty) : 0m
        };

        // A subtotal stops after the Qty row unless forceAmount is set or the statement asks for
        // division grand-total amounts. A grand total always goes on to the Amt row.
        if (!forceAmount && kind != ReportRowKind.GrandTotal && !stmt.ShowDivisionGrandTotalAmt)
            yield break;

        // A grand total whose lines found no exact key match falls back to a looser match.
        if (amtSource.Count == 0 && kind == ReportRowKind.GrandTotal && amtLookup.Count > 0)
        {
            // Every amount row for any product in the group is then used, whatever its batch or
            // division.
            var productIds = qtySource.Select(q => q.ProductId).ToHashSet();
            amtSource = amtLookup.Values.Where(a => productIds.Contains(a.ProductId)).ToList();
        }

        // If no amount rows were found, closing amount and stock value fall back to the quantity
        // lines' sums. The other amounts then sum to zero.
        var amtRow = new ReportDisplayRow
        {
            RowKind = kind,
            StatementLineType = "Amt",
            GroupLabel = label,
            ProductName = label,
            CompanyDivisionId = qtySource.Select(r => r.CompanyDivisionId).FirstOrDefault(),
            CompanyDivisionName = qtySource.Select(r => r.CompanyDivisionName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            CompanyName = qtySource.Select(r => r.CompanyName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            OpeningAmount = amtSource.Sum(r => r.OpeningAmount),
            ReceivedAmount = amtSource.Sum(r => r.ReceivedAmount),
            DespatchAmount = amtSource.Sum(r => r.DespatchAmount),
            AdjustedAmount = amtSource.Sum(r => r.AdjustedAmount),
            ClosingAmount = amtSource.Count > 0 ? amtSource.Sum(r => r.ClosingAmount) : qtySource.Sum(r => r.ClosingAmount),
            OrderAmount = amtSource.Sum(r => r.OrderAmount),
            StockValue = amtSource.Count > 0 ? amtSource.Sum(r => r.StockValue) : qtySource.Sum(r => r.StockValue)
        };

        // The Amt row's quantity columns come from the matched amount rows. When there are none,
        // ClosingQty is set to the closing amount instead.
        if (amtSource.Count > 0)
        {
            amtRow.PurchaseQty = amtSource.Sum(r => r.PurchaseQty);
            amtRow.PurchaseFreeQty = amtSource.Sum(r => r.PurchaseFreeQty);
            amtRow.PurchaseReturnQty = amtSource.Sum(r => r.PurchaseReturnQty);
            amtRow.PurchaseReturnFreeQty = amtSource.Sum(r => r.PurchaseReturnFreeQty);
            amtRow.SalesQty = amtSource.Sum(r => r.SalesQty);
            amtRow.SalesFreeQty = amtSource.Sum(r => r.SalesFreeQty);
            amtRow.SalesReturnQty = amtSource.Sum(r => r.SalesReturnQty);
            amtRow.SalesReturnFreeQty = amtSource.Sum(r => r.SalesReturnFreeQty);
            amtRow.OpeningQty = amtSource.Sum(r => r.OpeningQty);
            amtRow.OpeningFreeQty = amtSource.Sum(r => r.OpeningFreeQty);
            amtRow.ReceivedQty = amtSource.Sum(r => r.ReceivedQty);
            amtRow.ReceivedFreeQty = amtSource.Sum(r => r.ReceivedFreeQty);
            amtRow.DespatchQty = amtSource.Sum(r => r.DespatchQty);
            amtRow.DespatchFreeQty = amtSource.Sum(r => r.DespatchFreeQty);
            amtRow.AdjustedQty = amtSource.Sum(r => r.AdjustedQty);
            amtRow.AdjustedFreeQty = amtSource.Sum(r => r.AdjustedFreeQty);
            amtRow.ClosingQty = amtSource.Sum(r => r.ClosingQty);
            amtRow.ClosingFreeQty = amtSource.Sum(r => r.ClosingFreeQty);
            amtRow.OrderQty = amtSource.Sum(r => r.OrderQty);
        }
        else
            amtRow.ClosingQty = amtRow.ClosingAmount;

        // This runs only after every field is filled, so it works on the final sums.
        CopyAmountValuesToDisplayQtyColumns(amtRow);
        yield return amtRow;
    }

    /// <summary>
    /// The period's sales amount, discount, tax and SalesPtrAmount are passed on with
    /// stmt.DespatchValueMode. ResolveDespatchAmountRaw decides how they combine.
    /// </summary>
    static decimal ResolveDespatchAmount(
        StockSalesStatementOptions stmt,
        MovementAggregate period) =>
        ResolveDespatchAmountRaw(period.SalesAmount, period.SalesDiscount, period.SalesTax, period.SalesPtrAmount, stmt.DespatchValueMode);

}
