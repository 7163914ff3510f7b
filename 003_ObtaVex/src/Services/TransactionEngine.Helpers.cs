/*
 * Helpers for the transaction engine that turn entry DTOs into posted documents and check them
 * first. Purchase footer totals come from ApplyPurchaseFooterTotals calling CalculateFooterTotals,
 * which loads active levy types and passes lines, legacy footer fields and GST figures to the
 * footer calculator. Receipt and payment DTOs are trimmed, have their mode normalised, pass cheque
 * checks that throw InvalidOperationException to stop posting, and are copied onto vouchers.
 * Cheque linking after that swallows every error. Other helpers pick document series effects,
 * decide inter-state status, mirror credit and debit notes as invoices, build bill allocations and
 * apply single-batch mode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// Overwrites every footer figure on the invoice with the calculator result and replaces
    /// LevyLines with a new list, so earlier levy lines are discarded rather than merged; each new
    /// line is stamped with financialYearId.
    /// </summary>
    private void ApplyPurchaseFooterTotals(
        PurchaseInvoice invoice,
        PurchaseInvoiceDto dto,
        decimal grossSubTotal,
        decimal lineDiscount,
        decimal lineGst,
        bool isInterState,
        int financialYearId)
    {
        var footer = CalculateFooterTotals(
            grossSubTotal,
            lineDiscount,
            lineGst,
            isInterState,
            LevyDocumentScope.Purchase,
            dto.LevyLines,
            dto.FooterDiscount,
            dto.OtherCharges,
            dto.OtherChargesGst,
            dto.TcsTds,
            dto.Adjustment);

        invoice.SubTotal = footer.SubTotal;
        invoice.Discount = footer.TotalDiscount;
        invoice.GSTAmount = footer.TotalGst;
        invoice.FooterDiscount = footer.FooterDiscount;
        invoice.OtherCharges = footer.OtherCharges;
        invoice.OtherChargesGst = footer.OtherChargesGst;
        invoice.TcsTds = footer.TcsTds;
        invoice.Adjustment = footer.Adjustment;
        invoice.RoundingAmount = footer.RoundingAmount;
        invoice.NetTotal = footer.NetTotal;
        // The calculator result lines are copied field by field into PurchaseInvoiceLevyLine
        // entities; a field added to the result type must be added here as well or it will not be
        // saved.
        invoice.LevyLines = footer.LevyLines.Select(line => new PurchaseInvoiceLevyLine
        {
            FinancialYearId = financialYearId,
            LevyTypeId = line.LevyTypeId,
            LevyCode = line.LevyCode,
            LevyName = line.LevyName,
            Effect = line.Effect,
            Sign = line.Sign,
            CalculationMode = line.CalculationMode,
            Amount = line.Amount,
            GstRate = line.GstRate,
            GstAmount = line.GstAmount,
            LineTotal = line.LineTotal,
            DisplayOrder = line.DisplayOrder
        }).ToList();
    }

    /// <summary>
    /// levyLines must not be null because its Count is read. The master context is opened only to
    /// read levy types and is disposed when the method returns.
    /// </summary>
    private FooterCalculationResult CalculateFooterTotals(
        decimal grossSubTotal,
        decimal lineDiscount,
        decimal lineGst,
        bool isInterState,
        LevyDocumentScope scope,
        List<DocumentLevyLineDto> levyLines,
        decimal footerDiscount,
        decimal otherCharges,
        decimal otherChargesGst,
        decimal tcsTds,
        decimal adjustment)
    {
        using var masterContext = _databaseManager.GetMasterContext();
        // Only active levy types, in DisplayOrder, are used both to build legacy lines and by the
        // calculator, so deactivating a type removes it from new calculations.
        var levyTypes = masterContext.LevyTypes.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.DisplayOrder)
            .ToList();

        // Taxable total is the line gross less line discounts, for example 1000 - 50 = 950.
        var taxableTotal = grossSubTotal - lineDiscount;
        // When the DTO carries any levy lines, the separate footer discount, other charges,
        // TCS/TDS and adjustment arguments are ignored; only an empty list falls back to
        // converting those legacy fields into levy lines.
        var activeLines = levyLines.Count > 0
            ? levyLines
            : TransactionFooterCalculator.FromLegacyFooterFields(footerDiscount, otherCharges, otherChargesGst, tcsTds, adjustment, levyTypes);

        return _footerCalculator.Calculate(new FooterCalculationInput
        {
            LineGrossTotal = grossSubTotal,
            LineDiscountTotal = lineDiscount,
            LineTaxableTotal = taxableTotal,
            LineGstTotal = lineGst,
            IsInterState = isInterState,
            DocumentScope = scope,
            LevyLines = activeLines
        }, levyTypes);
    }

    /// <summary>
    /// Returns whether the document posts to accounts and to stock.
    /// </summary>
    private async Task<(bool AccountEffect, bool StockEffect)> GetDocumentSeriesEffectsAsync(int? documentSeriesId, DocumentType documentType)
    {
        using var context = _databaseManager.GetActiveYearContext();
        DocumentSeries? series = null;
        // An explicit series id is looked up without checking IsActive or document type; ids of
        // zero or less are treated as absent.
        if (documentSeriesId.HasValue && documentSeriesId.Value > 0)
        {
            series = await context.DocumentSeries.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == documentSeriesId.Value);
        }

        // When no id was given or it matched nothing, the active series of this document type with
        // the lowest Id is used.
        series ??= await context.DocumentSeries.AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == documentType)
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync();

        // With no series at all, both account and stock effects default to on.
        if (series == null)
            return (true, true);

        return (series.AccountEffect, series.StockEffect);
    }

    /// <summary>
    /// Returns true only when the party and the firm are found to be in different states; any
    /// lookup that fails gives false (intra-state).
    /// </summary>
    private bool DetermineInterState(int partyId)
    {
        var party = _databaseManager.GetMasterContext()
            .Parties
            .AsNoTracking()
            .FirstOrDefault(p => p.Id == partyId);

        var firmGstin = _firmContext.GetActiveFirmGstin() ?? string.Empty;

        // A missing party or a firm without a GSTIN is treated as intra-state.
        if (party == null || string.IsNullOrWhiteSpace(firmGstin))
            return false;

        // A party without a GSTIN is compared by state, as GSTR-1 places it.
        if (string.IsNullOrWhiteSpace(party.GSTIN))
            return party.StateId is int partyState && _firmContext.GetActiveFirm()?.StateId is int firmState && partyState != firmState;
        // With both GSTINs present, the GST engine decides from the two numbers.
        return _gstEngine.IsInterStateTransaction(party.GSTIN, firmGstin);
    }

    /// <summary>
    /// The service takes lumpSum before disc1 and disc2, so the arguments are reordered here;
    /// callers pass them in this method's own order.
    /// </summary>
    private static decimal ComputeLineDiscount(decimal qty, decimal rate, decimal disc1, decimal disc2, decimal lumpSum, decimal disc4 = 0m)
    {
        return TransactionDiscountService.CalculateDiscountAmount(qty, rate, lumpSum, disc1, disc2, disc4);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed, for example "  A1 "
    /// gives "A1".
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Mirrors a credit note as a sales invoice under the note's Id, number and date. Both Discount
    /// and FooterDiscount take the note's footer discount, a null payment-line list becomes an
    /// empty one, and items are copied without a GST rate.
    /// </summary>
    private static SalesInvoice BuildReversalSalesInvoice(CreditNote creditNote, bool isInterState)
    {
        var invoice = new SalesInvoice
        {
            Id = creditNote.Id,
            InvoiceNo = creditNote.NoteNo,
            InvoiceDate = creditNote.NoteDate,
            PartyId = creditNote.PartyId,
            IsInterState = isInterState,
            IsRetailSale = creditNote.IsRetailSale,
            SubTotal = creditNote.Amount,
            Discount = creditNote.FooterDiscount,
            GSTAmount = creditNote.GSTAmount,
            NetTotal = creditNote.NetAmount,
            FooterDiscount = creditNote.FooterDiscount,
            OtherCharges = creditNote.OtherCharges,
            OtherChargesGst = creditNote.OtherChargesGst,
            TcsTds = creditNote.TcsTds,
            Adjustment = creditNote.Adjustment,
            RoundingAmount = creditNote.RoundingAmount,
            Items = new(),
            PaymentLines = (creditNote.PaymentLines ?? new()).Select(l => new SalesInvoicePaymentLine
            {
                SlotIndex = l.SlotIndex,
                Label = l.Label,
                PartyId = l.PartyId,
                Amount = l.Amount,
                IsPendingSlot = l.IsPendingSlot,
                FinancialYearId = l.FinancialYearId
            }).ToList()
        };

        // A null Items collection leaves the invoice with an empty item list rather than failing.
        if (creditNote.Items != null)
        {
            foreach (var item in creditNote.Items)
            {
                invoice.Items.Add(new SalesInvoiceItem
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    Discount = item.Discount,
                    Amount = item.Amount,
                    GSTAmount = item.GSTAmount
                });
            }
        }

        return invoice;
    }

    /// <summary>
    /// Mirrors a debit note as a purchase invoice with its line discounts; footer levies, footer
    /// discount and rounding are not carried over.
    /// </summary>
    private static PurchaseInvoice BuildReversalPurchaseInvoice(DebitNote debitNote)
    {
        var invoice = new PurchaseInvoice
        {
            Id = debitNote.Id,
            InvoiceNo = debitNote.NoteNo,
            InvoiceDate = debitNote.NoteDate,
            PartyId = debitNote.PartyId,
            SubTotal = debitNote.Amount,
            GSTAmount = debitNote.GSTAmount,
            NetTotal = debitNote.NetAmount,
            Items = new()
        };

        // Items are rebuilt with figures derived from the note line rather than copied directly.
        if (debitNote.Items != null)
        {
            foreach (var item in debitNote.Items)
            {
                // Discount is the gap between Qty times Rate and Amount, Amount takes the line
                // NetAmount, and GSTRate is recovered as GSTAmount over Amount; for Qty 10, Rate
                // 100, Amount 900 and GST 162 this gives Discount 100 and GSTRate 18.
                invoice.Items.Add(new PurchaseInvoiceItem
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    Discount = item.Qty * item.Rate - item.Amount,
                    Amount = item.NetAmount,
                    GSTRate = item.GSTAmount > 0 && item.Amount > 0 ? Math.Round(item.GSTAmount / item.Amount * 100, 2) : 0,
                    GSTAmount = item.GSTAmount
                });
            }
        }

        return invoice;
    }

    /// <summary>
    /// Copies a receipt DTO onto the voucher. NetAmount is Amount less DiscountAllowed, for example
    /// 1000 - 20 = 980. The voucher narration uses the party narration when it has text, otherwise
    /// the general one.
    /// </summary>
    private static void ApplyReceiptDto(ReceiptVoucher voucher, ReceiptDto dto)
    {
        voucher.VoucherDate = dto.VoucherDate;
        voucher.PartyId = dto.PartyId;
        voucher.DocumentSeriesId = dto.DocumentSeriesId;
        voucher.Amount = dto.Amount;
        voucher.DiscountAllowed = dto.DiscountAllowed;
        voucher.NetAmount = dto.Amount - dto.DiscountAllowed;
        voucher.Narration = !string.IsNullOrWhiteSpace(dto.PartyNarration) ? dto.PartyNarration : dto.Narration;
        voucher.PartyLedgerNarration = dto.PartyNarration;
        voucher.CashBankLedgerNarration = dto.CashBankNarration;
        voucher.Mode = dto.Mode;
        voucher.ManualVoucherNo = dto.ManualVoucherNo;
        voucher.ChequeNo = dto.ChequeNo;
        voucher.BankPartyId = dto.BankPartyId;
        voucher.PartyBankName = dto.PartyBankName;
        // A positive cash/bank amount from the DTO is kept; zero or negative falls back to the net
        // amount, 980 in the example above.
        voucher.CashBankAmount = dto.CashBankAmount > 0 ? dto.CashBankAmount : (dto.Amount - dto.DiscountAllowed);
        voucher.ShortExcessAmount = dto.ShortExcessAmount;
        voucher.ShortExcessPartyId = dto.ShortExcessPartyId;
        voucher.SalesmanId = dto.SalesmanId;
        voucher.ChequeInstrumentId = dto.ChequeInstrumentId;
    }

    /// <summary>
    /// Same mapping as ApplyReceiptDto, using DiscountReceived in place of DiscountAllowed.
    /// </summary>
    private static void ApplyPaymentDto(PaymentVoucher voucher, PaymentDto dto)
    {
        voucher.VoucherDate = dto.VoucherDate;
        voucher.PartyId = dto.PartyId;
        voucher.DocumentSeriesId = dto.DocumentSeriesId;
        voucher.Amount = dto.Amount;
        voucher.DiscountReceived = dto.DiscountReceived;
        voucher.NetAmount = dto.Amount - dto.DiscountReceived;
        voucher.Narration = !string.IsNullOrWhiteSpace(dto.PartyNarration) ? dto.PartyNarration : dto.Narration;
        voucher.PartyLedgerNarration = dto.PartyNarration;
        voucher.CashBankLedgerNarration = dto.CashBankNarration;
        voucher.Mode = dto.Mode;
        voucher.ManualVoucherNo = dto.ManualVoucherNo;
        voucher.ChequeNo = dto.ChequeNo;
        voucher.BankPartyId = dto.BankPartyId;
        voucher.PartyBankName = dto.PartyBankName;
        voucher.CashBankAmount = dto.CashBankAmount > 0 ? dto.CashBankAmount : (dto.Amount - dto.DiscountReceived);
        voucher.ShortExcessAmount = dto.ShortExcessAmount;
        voucher.ShortExcessPartyId = dto.ShortExcessPartyId;
        voucher.SalesmanId = dto.SalesmanId;
        voucher.ChequeInstrumentId = dto.ChequeInstrumentId;
    }

    /// <summary>
    /// Linking is skipped when no IChequeBankingEngine is registered, and any exception from
    /// resolving or linking is dropped so the receipt flow carries on.
    /// </summary>
    private async Task TryLinkChequeFromReceiptAsync(ReceiptVoucher voucher)
    {
        try
        {
            var banking = _services.GetService<IChequeBankingEngine>();
            if (banking != null)
                await banking.LinkFromReceiptAsync(voucher);
        }
        catch
        {
            // Cheque tracking is best-effort.
        }
    }

    /// <summary>
    /// Only cheque receipts with a cheque number are checked; other modes return at once.
    /// </summary>
    private async Task ValidateReceivedChequeForReceiptAsync(ReceiptDto dto)
    {
        if (dto.Mode != PaymentMode.Cheque || string.IsNullOrWhiteSpace(dto.ChequeNo))
            return;

        // Numbers are compared in upper case on both sides, so "ab12" matches "AB12".
        var number = dto.ChequeNo.Trim().ToUpperInvariant();
        using var year = _databaseManager.GetActiveYearContext();
        // Candidates are received cheques from the same party that are still open, or the
        // instrument already chosen on the DTO whatever its status.
        var candidates = await year.ChequeInstruments.AsNoTracking()
            .Where(c => c.Direction == ChequeDirection.Received && c.PartyId == dto.PartyId && c.ChequeNo.ToUpper() == number &&
                        (c.Status == ChequeStatus.Open || c.Id == dto.ChequeInstrumentId))
            .ToListAsync();
        // If any candidate is not yet ready on the voucher date, posting is refused. When nothing
        // matches, the check passes.
        if (candidates.Any(c => !ChequeMaturityRules.IsReady(c, dto.VoucherDate)))
            throw new InvalidOperationException("This received PDC cannot be posted before its cheque/maturity date. Keep it in Advance Cheque Received.");
    }

    /// <summary>
    /// Any non-cash mode, including Cheque, becomes NEFT when the cheque number does not look like
    /// a physical leaf; the DTO is changed in place.
    /// </summary>
    private static void NormalizeBankTransferPaymentMode(PaymentDto dto)
    {
        if (dto.Mode == PaymentMode.Cash)
            return;

        if (!PaymentModeResolver.LooksLikePhysicalChequeLeaf(dto.ChequeNo))
            dto.Mode = PaymentMode.NEFT;
    }

    /// <summary>
    /// Receipt counterpart of the payment overload, with the same rule.
    /// </summary>
    private static void NormalizeBankTransferPaymentMode(ReceiptDto dto)
    {
        if (dto.Mode == PaymentMode.Cash)
            return;

        if (!PaymentModeResolver.LooksLikePhysicalChequeLeaf(dto.ChequeNo))
            dto.Mode = PaymentMode.NEFT;
    }

    /// <summary>
    /// Caps the three narration fields of the DTO in place.
    /// </summary>
    private static void TruncateVoucherNarrations(PaymentDto dto)
    {
        dto.Narration = TruncateNarration(dto.Narration);
        dto.PartyNarration = TruncateNarration(dto.PartyNarration);
        dto.CashBankNarration = TruncateNarration(dto.CashBankNarration);
    }

    private static void TruncateVoucherNarrations(ReceiptDto dto)
    {
        dto.Narration = TruncateNarration(dto.Narration);
        dto.PartyNarration = TruncateNarration(dto.PartyNarration);
        dto.CashBankNarration = TruncateNarration(dto.CashBankNarration);
    }

    /// <summary>
    /// Null or empty text is returned unchanged; longer text keeps only the first maxLen
    /// characters, so a 620-character narration is cut to 500.
    /// </summary>
    private static string? TruncateNarration(string? value, int maxLen = 500)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        return value.Length <= maxLen ? value : value.Substring(0, maxLen);
    }

    /// <summary>
    /// Runs only for cheque payments whose number looks like a physical leaf. The steps then reject
    /// a reused leaf, a leaf held by another state or party, a mismatched selected cheque and a
    /// post-dated cheque, in that order, each by throwing InvalidOperationException.
    /// </summary>
    private async Task ValidateIssuedChequeForPaymentAsync(PaymentDto dto, ObtaVex.Data.YearDbContext year)
    {
        if (dto.Mode != PaymentMode.Cheque)
            return;

        if (!PaymentModeResolver.LooksLikePhysicalChequeLeaf(dto.ChequeNo))
            return;

        // The pattern check covers a null, zero or negative bank id.
        if (string.IsNullOrWhiteSpace(dto.ChequeNo) || dto.BankPartyId is not > 0)
            throw new InvalidOperationException("Select our bank and enter the cheque leaf number for a cheque payment.");

        var bankId = dto.BankPartyId.Value;
        var number = dto.ChequeNo.Trim().ToUpperInvariant();
        // Issued instruments for our bank with the same upper-cased number; run only after the
        // duplicate-voucher check has passed.
        async Task<List<ChequeInstrument>> LoadCandidates()
        {
            return await year.ChequeInstruments.AsNoTracking()
                .Where(c => c.Direction == ChequeDirection.Issued && c.OurBankLedgerId == bankId && c.ChequeNo.ToUpper() == number)
                .ToListAsync();
        }

        // Query filters are ignored so vouchers hidden by global filters still count. The voucher
        // being edited, matched by dto.Id, is excluded so re-saving it is allowed.
        var duplicate = await year.PaymentVouchers.AsNoTracking().IgnoreQueryFilters()
            .AnyAsync(v => v.Mode == PaymentMode.Cheque && v.BankPartyId == bankId && v.ChequeNo != null &&
                           v.ChequeNo.ToUpper() == number && (dto.Id == null || v.Id != dto.Id.Value));
        if (duplicate)
            throw new InvalidOperationException("This bank's cheque leaf is already used by a payment voucher.");

        var candidates = await LoadCandidates();
        // More than one instrument for the same leaf is refused outright; an instrument other than
        // the selected one fails if it is not open, is linked, or belongs to another party.
        if (candidates.Count > 1 || candidates.Any(c => c.Id != dto.ChequeInstrumentId &&
                (c.Status != ChequeStatus.Open || c.LinkedVoucherId != null || c.PartyId != dto.PartyId)))
        {
            throw new InvalidOperationException("This cheque leaf was already issued, cancelled or linked to another party.");
        }

        // A selected instrument id must be one of this bank's instruments for this number.
        if (dto.ChequeInstrumentId is > 0 && candidates.All(c => c.Id != dto.ChequeInstrumentId))
            throw new InvalidOperationException("The selected cheque does not match this bank and cheque number.");

        // The selected cheque must still be open unless it is already linked to this same voucher,
        // which allows editing a posted payment.
        if (candidates.Any(c => c.Id == dto.ChequeInstrumentId && c.Status != ChequeStatus.Open && (dto.Id == null || c.LinkedVoucherId != dto.Id)))
            throw new InvalidOperationException("The selected cheque has already been presented or cleared.");
        if (candidates.Any(c => c.Id == dto.ChequeInstrumentId && c.LinkedVoucherId != null && c.LinkedVoucherId != dto.Id))
            throw new InvalidOperationException("The selected cheque is already linked to another payment.");
        // Every candidate, not only the selected one, must be ready on the voucher date. With no
        // candidates and no selection, the leaf is accepted.
        if (candidates.Any(c => !ChequeMaturityRules.IsReady(c, dto.VoucherDate)))
            throw new InvalidOperationException("A post-dated issued cheque cannot be posted before its cheque/maturity date.");
    }

    /// <summary>
    /// Same best-effort pattern as the receipt link: a missing engine or any exception leaves the
    /// payment unaffected.
    /// </summary>
    private async Task TryLinkChequeFromPaymentAsync(PaymentVoucher voucher)
    {
        try
        {
            var banking = _services.GetService<IChequeBankingEngine>();
            if (banking != null)
                await banking.LinkFromPaymentAsync(voucher);
        }
        catch
        {
            // Cheque tracking is best-effort; do not block payment posting.
        }
    }

    /// <summary>
    /// Each allocation is tagged with the voucher party; dto.BillAllocations must not be null.
    /// </summary>
    private static List<BillAllocation> BuildBillAllocations(ReceiptDto dto)
    {
        return dto.BillAllocations.Select(alloc => new BillAllocation
        {
            BillPartyId = dto.PartyId,
            BillNumber = alloc.BillNumber,
            BillDate = alloc.BillDate,
            AllocatedAmount = alloc.AllocatedAmount
        }).ToList();
    }

    private static List<BillAllocation> BuildBillAllocations(PaymentDto dto)
    {
        return dto.BillAllocations.Select(alloc => new BillAllocation
        {
            BillPartyId = dto.PartyId,
            BillNumber = alloc.BillNumber,
            BillDate = alloc.BillDate,
            AllocatedAmount = alloc.AllocatedAmount
        }).ToList();
    }

    /// <summary>
    /// Does nothing when items is null or single-batch mode is off. Lines with ProductId of zero or
    /// less are skipped, and BatchNo is replaced in place on each other item.
    /// </summary>
    private void ApplySingleBatchMode(IEnumerable<SalesInvoiceItemDto>? items)
    {
        if (items == null || !InventoryLabelSettings.UseSingleBatchMode) return;
        foreach (var item in items.Where(i => i.ProductId > 0))
            item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
    }

    /// <summary>
    /// Same rule as the sales invoice overload, for purchase invoice items.
    /// </summary>
    private void ApplySingleBatchMode(IEnumerable<PurchaseInvoiceItemDto>? items)
    {
        if (items == null || !InventoryLabelSettings.UseSingleBatchMode) return;
        foreach (var item in items.Where(i => i.ProductId > 0))
            item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
    }

    /// <summary>
    /// Same rule, for sales challan items.
    /// </summary>
    private void ApplySingleBatchMode(IEnumerable<SalesChallanItemDto>? items)
    {
        if (items == null || !InventoryLabelSettings.UseSingleBatchMode) return;
        foreach (var item in items.Where(i => i.ProductId > 0))
            item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
    }

    /// <summary>
    /// Same rule, for purchase challan items.
    /// </summary>
    private void ApplySingleBatchMode(IEnumerable<PurchaseChallanItemDto>? items)
    {
        if (items == null || !InventoryLabelSettings.UseSingleBatchMode) return;
        foreach (var item in items.Where(i => i.ProductId > 0))
            item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
    }
}
