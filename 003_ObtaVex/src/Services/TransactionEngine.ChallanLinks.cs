/*
 * Undoes and rebuilds the quantity links between invoices or notes and the challans, orders and
 * quotations they were converted from, and builds sales challan entities from their DTOs. Each
 * reverse method filters saved lines that have a source and a positive quantity, groups them by
 * source item (or by source document and item), sums their quantities, and passes each non-empty
 * map to the document conversion service. The Build map methods do the same grouping over incoming
 * DTO lines for the forward direction. Challan building resolves scheme lump discounts, computes
 * discount and GST for each line, and accumulates header totals. Small helpers validate challan
 * input, read the current financial year from the master context, check dates against that year,
 * and copy header fields onto an existing challan.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Core transaction engine for posting invoices with GST, stock, and ledger updates.
/// </summary>
public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// Splits saved sales invoice lines into three disjoint groups by return flag and challan
    /// number, then reverses each group's quantities on its source; a group with no lines causes no
    /// service call.
    /// </summary>
    private async Task ReverseSalesInvoiceChallanLinksAsync(
        IReadOnlyList<SalesInvoiceItem> items)
    {
        // Sums quantity per source challan item, so two lines from item 7 with Qty 3 and 2 give
        // {7: 5}. Lines with zero or negative Qty are left out.
        Dictionary<int, decimal> challanConversionMap = items
            .Where(i => i.SourceItemId.HasValue
                        && !i.IsReturnLine
                        && i.Qty > 0
                        && !string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        if (challanConversionMap.Count > 0)
        {
            await _documentConversionService.ReverseChallanConversionStatus(
                challanConversionMap, isSales: true);
        }

        // Sales lines with a source item but no challan number came straight from an order or a
        // quotation, so both are reversed for them, keyed by source document and item. As in the
        // build maps, only positive quantities count.
        Dictionary<(int, int), decimal> salesOrderQty = items
            .Where(i => i.SourceItemId.HasValue
                        && !i.IsReturnLine
                        && i.Qty > 0
                        && string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => (i.SourceDocumentId ?? 0, i.SourceItemId!.Value))
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        // A null SourceDocumentId is keyed as document 0, so such lines that share an item id are
        // summed together. Order and quotation reversal then run in sequence on the same map.
        if (salesOrderQty.Count > 0)
        {
            await _documentConversionService.ReverseOrderFulfillmentStatus(
                salesOrderQty, isSales: true);
            await _documentConversionService.ReverseQuotationFulfillmentStatus(salesOrderQty);
        }

        // Return lines need no challan number: any return line that has a source item and a
        // positive quantity counts toward the return challan reversal.
        Dictionary<int, decimal> returnChallanQty = items
            .Where(i => i.IsReturnLine && i.SourceItemId.HasValue && i.Qty > 0)
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        if (returnChallanQty.Count > 0)
        {
            await _documentConversionService.ReverseReturnChallanConversionStatus(returnChallanQty);
        }
    }

    /// <summary>
    /// This is the purchase counterpart of the sales reversal. Challan-backed lines reverse challan
    /// conversion, and the rest reverse purchase order fulfilment; there is no quotation step.
    /// </summary>
    private async Task ReversePurchaseInvoiceChallanLinksAsync(
        IReadOnlyList<PurchaseInvoiceItem> items)
    {
        // Purchase lines carry no return-line flag, so every sourced line with a challan number and,
        // as in the forward map, a positive quantity is treated as a challan conversion.
        Dictionary<int, decimal> challanConversionMap = items
            .Where(i => i.SourceItemId.HasValue && i.Qty > 0 && !string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        if (challanConversionMap.Count > 0)
        {
            await _documentConversionService.ReverseChallanConversionStatus(
                challanConversionMap, isSales: false);
        }

        // Batch from a Purchase Order has no challan; reverse its fulfillment directly.
        Dictionary<(int, int), decimal> purchaseOrderQty = items
            .Where(i => i.SourceItemId.HasValue
                        && i.Qty > 0
                        && string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => (i.SourceDocumentId ?? 0, i.SourceItemId!.Value))
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        if (purchaseOrderQty.Count > 0)
        {
            await _documentConversionService.ReverseOrderFulfillmentStatus(
                purchaseOrderQty, isSales: false);
        }
    }

    /// <summary>
    /// Reverses debit note links in two steps: it restores converted amounts on the source
    /// documents, then reverses the return challan conversion quantities.
    /// </summary>
    private async Task ReversePurchaseReturnChallanLinksAsync(
        IReadOnlyList<DebitNoteItem> items)
    {
        Dictionary<int, decimal> purchaseReturnChallanQty = items
            .Where(i => i.SourceItemId.HasValue && i.Qty > 0)
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        // If no line has a source item and a positive quantity, the amount step is skipped as
        // well.
        if (purchaseReturnChallanQty.Count == 0)
        {
            return;
        }

        // Collects distinct source document ids from the sourced lines. A line that has a document
        // id but no item id is not included.
        List<int> dnIds = items
            .Where(i => i.SourceDocumentId.HasValue && i.SourceItemId.HasValue)
            .Select(i => i.SourceDocumentId!.Value)
            .Distinct()
            .ToList();

        // Every line is passed here, including zero-quantity and unsourced ones. Each DTO copy
        // carries only the product, qty, rate and source ids.
        List<PurchaseReturnItemDto> dnItems = items
            .Select(i => new PurchaseReturnItemDto
            {
                ProductId = i.ProductId,
                Qty = i.Qty,
                Rate = i.Rate,
                SourceItemId = i.SourceItemId,
                SourceDocumentId = i.SourceDocumentId,
            })
            .ToList();

        // The amount routine is called with reverse set, and it runs before the status reversal.
        await ApplyConvertedToDnAmountAsync(dnIds, dnItems, reverse: true);
        await _documentConversionService.ReversePurchaseReturnChallanConversionStatus(
            purchaseReturnChallanQty);
    }

    /// <summary>
    /// A credit note line counts when it has a source item, a positive quantity, and either a
    /// challan number or a source document. A line with only SourceItemId is skipped.
    /// </summary>
    private async Task ReverseSalesReturnChallanLinksAsync(
        IReadOnlyList<CreditNoteItem> items)
    {
        Dictionary<int, decimal> salesReturnChallanQty = items
            .Where(i => i.SourceItemId.HasValue
                        && i.Qty > 0
                        && (!string.IsNullOrWhiteSpace(i.SourceChallanNo)
                            || i.SourceDocumentId.HasValue))
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        if (salesReturnChallanQty.Count > 0)
        {
            await _documentConversionService.ReverseReturnChallanConversionStatus(
                salesReturnChallanQty);
        }
    }

    private static Dictionary<int, decimal> BuildSalesChallanConversionMap(
        IReadOnlyList<SalesInvoiceItemDto> items)
    {
        // Forward counterpart of the sales challan reversal; both require a positive quantity.
        return items
            .Where(i => i.SourceItemId.HasValue
                        && !i.IsReturnLine
                        && i.Qty > 0
                        && !string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
    }

    /// <summary>
    /// Keys by source item alone, while the matching reversal keys by source document and item. For
    /// example, a line with Qty 4 on item 9 gives {9: 4}.
    /// </summary>
    private static Dictionary<int, decimal> BuildSalesOrderFulfillmentMap(
        IReadOnlyList<SalesInvoiceItemDto> items)
    {
        return items
            .Where(i => i.SourceItemId.HasValue
                        && !i.IsReturnLine
                        && i.Qty > 0
                        && string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
    }

    /// <summary>
    /// Mirrors the return-line grouping used in the sales reversal, so posting and reversing use
    /// the same set of lines.
    /// </summary>
    private static Dictionary<int, decimal> BuildReturnChallanConversionMap(
        IReadOnlyList<SalesInvoiceItemDto> items)
    {
        return items
            .Where(i => i.IsReturnLine && i.SourceItemId.HasValue && i.Qty > 0)
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
    }

    /// <summary>
    /// Unlike the purchase reversal, challan-backed and order-direct lines go into one map here.
    /// </summary>
    private static Dictionary<int, decimal> BuildPurchaseChallanConversionMap(
        IReadOnlyList<PurchaseInvoiceItemDto> items)
    {
        // Both challan-backed and PO-direct batches carry SourceItemId, so no
        // SourceChallanNo filter is applied here.
        return items
            .Where(i => i.SourceItemId.HasValue && i.Qty > 0)
            .GroupBy(i => i.SourceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
    }

    /// <summary>
    /// Checks only that the DTO is not null and that it has at least one item. Because the DTO is
    /// typed as object and the item type is generic, any challan DTO and item list can be passed.
    /// </summary>
    private static void ValidateChallanDto<TItem>(object dto, IList<TItem> items, DocumentType documentType)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));
        if (items is null || items.Count == 0)
            throw new InvalidOperationException($"{documentType} must have at least one item.");
    }

    /// <summary>
    /// Opens a master context for the lookup and disposes it when the method returns. The year
    /// object is read before disposal.
    /// </summary>
    private FinancialYear GetCurrentFinancialYear()
    {
        using MasterDbContext master = _databaseManager.GetMasterContext();
        FinancialYearService fyService = new(master);
        return fyService.CurrentYear;
    }

    /// <summary>
    /// Compares dates only, so both boundary days fall inside the year, and a time late on the end
    /// day still passes. The message shows the dates as dd-MMM-yyyy.
    /// </summary>
    private void EnsureChallanDateInYear(DateTime date, FinancialYear fy, string fieldName)
    {
        if (date.Date < fy.StartDate.Date || date.Date > fy.EndDate.Date)
            throw new InvalidOperationException(
                $"{fieldName} {date:dd-MMM-yyyy} is outside active financial year " +
                $"{fy.StartDate:dd-MMM-yyyy} - {fy.EndDate:dd-MMM-yyyy}.");
    }

    /// <summary>
    /// Creates an Open challan, computes discount, GST and amount for each line, and sums the
    /// header totals. The inter-state flag and the year id come from the caller.
    /// </summary>
    private SalesChallan BuildSalesChallanEntity(SalesChallanDto dto, bool isInterState, int financialYearId)
    {
        // Ship-to text fields are normalized first, and the GSTIN is also upper-cased when it is
        // present.
        SalesChallan entity = new()
        {
            ChallanDate = dto.ChallanDate,
            PartyId = dto.PartyId,
            SalesmanId = dto.SalesmanId,
            DocumentSeriesId = dto.DocumentSeriesId,
            Transport = dto.Transport,
            DispatchThrough = dto.DispatchThrough,
            BillType = dto.BillType,
            DueDate = dto.DueDate,
            Remarks = dto.Remarks,
            ShipToPartyId = dto.ShipToPartyId,
            ShipToName = NormalizeOptional(dto.ShipToName),
            ShipToAddress = NormalizeOptional(dto.ShipToAddress),
            ShipToGstin = NormalizeOptional(dto.ShipToGstin)?.ToUpperInvariant(),
            ShipToPlace = NormalizeOptional(dto.ShipToPlace),
            FinancialYearId = financialYearId,
            IsInterState = isInterState,
            Status = Models.Enums.ChallanStatus.Open,
            Items = new List<SalesChallanItem>()
        };

        // Gross value, discount and GST are accumulated separately so the header can show each
        // one.
        decimal subTotal = 0m;
        decimal lineDiscount = 0m;
        decimal gstAmount = 0m;

        foreach (SalesChallanItemDto i in dto.Items)
        {
            /* Basic line total (qty × rate), same as the invoice path. */
            decimal lineTotal = i.Qty * i.Rate;

            /*
            DESCRIPTION:
            Resolve the lump scheme discount from the application
            mode and re-apply the line discount formula, as on the
            invoice path, so challan totals match what gets billed.

            INPUT:
            Mode, scheme discount amount, D1/D2/D3/D4, qty + rate.

            OUTPUT:
            Line discount amount. taxableAmount = lineTotal -
            lineDiscount flows into GST computation unchanged.

            SECURITY:
            N/A — pure calculation.
            */
            SchemeApplicationMode mode = (SchemeApplicationMode)i.SchemeApplicationMode;
            decimal effectiveDiscount3 = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                discount3: i.Discount3,
                mode: mode,
                schemeDiscountAmount: i.SchemeDiscountAmount);

            // The line discount combines D1, D2 and D4 with the resolved lump value, not the raw
            // Discount3, so a scheme can replace the entered lump amount.
            decimal discount = ComputeLineDiscount(
                qty: i.Qty,
                rate: i.Rate,
                disc1: i.Discount1,
                disc2: i.Discount2,
                lumpSum: effectiveDiscount3,
                disc4: i.Discount4);
            decimal taxableAmount = lineTotal - discount;

            // GST is computed on the amount after discount, and the inter-state flag is passed to
            // the GST engine.
            GSTResult gst = _gstEngine.ComputeGST(
                taxableAmount, i.GSTRate, isInterState);

            // PendingQty starts at the full Qty and ConvertedQty at 0, so the whole quantity is
            // open for conversion. Discount3 stores the entered value, while Discount stores the
            // computed amount.
            entity.Items.Add(new SalesChallanItem
            {
                ProductId = i.ProductId,
                BatchNo = i.BatchNo,
                ExpiryDate = i.ExpiryDate,
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                Rate = i.Rate,
                Discount1 = i.Discount1,
                Discount2 = i.Discount2,
                Discount3 = i.Discount3,
                Discount4 = i.Discount4,
                Discount = discount,
                GSTRate = i.GSTRate,
                GSTAmount = gst.TotalTax,
                Amount = taxableAmount + gst.TotalTax,
                Mrp = i.Mrp,
                PurchaseRate = i.PurchaseRate,
                EffectivePurchaseRate = i.EffectivePurchaseRate,
                NetPurchaseRate = i.NetPurchaseRate,
                SaleRate1 = i.SaleRate1,
                SaleRate2 = i.SaleRate2,
                SaleRate3 = i.SaleRate3,
                SaleRate4 = i.SaleRate4,
                Ptr = i.Ptr,
                PendingQty = i.Qty,
                ConvertedQty = 0,
                SchemeQty = i.SchemeQty,
                SchemeFreeQty = i.SchemeFreeQty,
                SchemeApplicationMode = i.SchemeApplicationMode,
                IsSchemeClaim = i.IsSchemeClaim,
                SchemeDiscountAmount = i.SchemeDiscountAmount,
                ClaimFreeQty = i.ClaimFreeQty,
                /*
                DESCRIPTION:
                Persist SchemeDespatchFreeQty alongside SchemeDiscountAmount
                so the saved challan line carries the free despatch quantity.

                SECURITY: numeric only, no validation needed.
                */
                SchemeDespatchFreeQty = i.SchemeDespatchFreeQty
            });

            // SubTotal sums the gross qty × rate. For example, a line of 10 × 50 adds 500, and its
            // discount of 25 goes to lineDiscount.
            subTotal += lineTotal;
            lineDiscount += discount;
            gstAmount += gst.TotalTax;
        }

        entity.SubTotal = subTotal;
        entity.Discount = lineDiscount;
        entity.GSTAmount = gstAmount;
        // Continuing the example, with GST of 23.75 NetTotal is 500 − 25 + 23.75 = 498.75, which
        // equals the sum of the line Amounts.
        entity.NetTotal = subTotal - lineDiscount + gstAmount;

        // The header item count is derived from the built lines through their ProductId.
        TransactionLineItemCountHelper.StampHeader(
            entity,
            TransactionLineItemCountHelper.CountProductLines(entity.Items, i => i.ProductId));

        return entity;
    }

    /// <summary>
    /// Copies header fields and totals from a newly built challan onto an existing one.
    /// FinancialYearId, Status and Items are not touched, and ModifiedDate is set to local now.
    /// </summary>
    private static void MapSalesChallanHeader(SalesChallan target, SalesChallan source)
    {
        target.ChallanDate = source.ChallanDate;
        target.PartyId = source.PartyId;
        target.SalesmanId = source.SalesmanId;
        target.DocumentSeriesId = source.DocumentSeriesId;
        target.Transport = source.Transport;
        target.DispatchThrough = source.DispatchThrough;
        target.BillType = source.BillType;
        target.DueDate = source.DueDate;
        target.Remarks = source.Remarks;
        target.ShipToPartyId = source.ShipToPartyId;
        target.ShipToName = source.ShipToName;
        target.ShipToAddress = source.ShipToAddress;
        target.ShipToGstin = source.ShipToGstin;
        target.ShipToPlace = source.ShipToPlace;
        target.SubTotal = source.SubTotal;
        target.Discount = source.Discount;
        target.GSTAmount = source.GSTAmount;
        target.NetTotal = source.NetTotal;
        target.IsInterState = source.IsInterState;
        target.ModifiedDate = DateTime.Now;
        target.ItemCount = source.ItemCount;
    }
}
