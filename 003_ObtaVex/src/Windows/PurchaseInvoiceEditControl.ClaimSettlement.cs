/*
 * Settles supplier-side claims against the purchase invoice being edited and keeps the party's
 * pending-item badges current. Purchase return challan claims are offered after the invoice
 * exists: the chosen settlements are saved at once, and if needed the supplier credit note levy on
 * the bill is filled in first. Scheme claims are allocated from the PTS value of Replacement free
 * goods and are kept only in memory, marked dirty for a later save. The settlement and adjustment
 * lists (_challanClaimSettlements, _schemeClaimSettlements, _creditAdjustments, _debitAdjustments)
 * are shared. The badge refresh reads these lists, so it runs after each change to them.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Windows;

public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    /// <summary>
    /// Manual entry point, which passes promptIfEmpty true; the automatic prompt path passes false.
    /// </summary>
    private async void BtnSettlePrc_Click(object sender, RoutedEventArgs e) =>
        await OpenPurchaseReturnChallanClaimPickerAsync(promptIfEmpty: true);

    /// <summary>
    /// Runs only for a saved invoice with a supplier. It exits without asking when there is nothing
    /// pending or settlements were already picked, so it never overrides an existing allocation.
    /// </summary>
    private async Task TryPromptSettlePurchaseReturnChallansAsync(int partyId)
    {
        if (partyId <= 0 || _currentDocumentId <= 0)
            return;

        var queryService = App.Services.GetRequiredService<PurchaseReturnChallanClaimQueryService>();
        // Read before any allocation so the message can quote the credit note already on the bill
        // or suggest entering one.
        decimal scnGross = GetSupplierCreditNoteLevyGrossAmount();
        var pending = await queryService.GetPendingClaimsAsync(partyId, _currentDocumentId);
        if (pending.Count == 0)
            return;
        // Settlements already chosen for this invoice mean the user has dealt with the claims, so
        // there is no second prompt.
        if (_challanClaimSettlements.Count > 0)
            return;

        // For example, two claims pending ₹ 1,000 and ₹ 500 give "2 pending ... claim(s) (₹
        // 1,500.00)".
        decimal totalPending = pending.Sum(p => p.PendingAmount);
        var msg = $"This supplier has {pending.Count} pending Purchase Return Challan claim(s) " +
                  $"(₹ {totalPending:N2}).\n\n";
        var suffix = scnGross > 0m
            ? $"Supplier Credit Note on this bill (amt+tax): ₹ {scnGross:N2}.\nAllocate to challan claim(s) now?"
            : "Allocate supplier credit (CN No/Date/Amount+tax) to those challan claim(s) now?\n(Tip: enter Supplier Credit Note levy + GST on the bill for full account effect.)";
        var prompt = msg + suffix;

        var answer = MessageBox.Show(prompt, "Settle Purchase Return Challan",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
            return;

        // When the settlement list is still empty after the picker returns, nothing is saved.
        await OpenPurchaseReturnChallanClaimPickerAsync(promptIfEmpty: false);
        if (_challanClaimSettlements.Count == 0)
            return;

        try
        {
            // With no credit note levy on the bill, the settled total is written into the levy
            // line and the whole invoice is re-saved with the settlements, so bill totals carry
            // the credit. Otherwise only the settlements are applied.
            decimal totalSettled = _challanClaimSettlements.Sum(s => s.SettledAmount);
            if (GetSupplierCreditNoteLevyGrossAmount() <= 0m && totalSettled > 0m)
            {
                EnsureSupplierCreditNoteLevyAmount(totalSettled);
                var dto = BuildPurchaseInvoiceDtoFromCurrentForm();
                // A null DTO means the form lacks a valid date, supplier or item line, so only the
                // settlements are applied and the levy amount written above is not saved with
                // them.
                if (dto != null)
                {
                    dto.Id = _currentDocumentId;
                    // ToList gives the DTO its own copy, separate from the field's list.
                    dto.ChallanClaimSettlements = _challanClaimSettlements.ToList();
                    await _transactionEngine.UpdatePurchaseInvoice(dto);
                }
                else
                {
                    await _transactionEngine.ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(
                        _currentDocumentId, _challanClaimSettlements);
                }
            }
            else
            {
                await _transactionEngine.ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(
                    _currentDocumentId, _challanClaimSettlements);
            }
            // Refreshes the PRC badge so its settled amount shows.
            UpdatePrcSettlementDisplay();
            MessageBox.Show(
                $"Purchase return challan claim settlement of ₹ {_challanClaimSettlements.Sum(s => s.SettledAmount):N2} saved.",
                "Settle Purchase Return Challan", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failed save leaves the chosen settlements in memory and only shows the message.
            MessageBox.Show(ex.Message, "Settle Purchase Return Challan",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Prefers the SUPPLIER_CREDIT_NOTE line and falls back to DEBIT_NOTE. If neither exists, the
    /// amount is dropped but totals are still recalculated. It sets the pre-tax Amount, whereas
    /// GetSupplierCreditNoteLevyGrossAmount counts Amount plus GST.
    /// </summary>
    private void EnsureSupplierCreditNoteLevyAmount(decimal amount)
    {
        var line = _levyLines.FirstOrDefault(l =>
            string.Equals(l.LevyCode, "SUPPLIER_CREDIT_NOTE", StringComparison.OrdinalIgnoreCase));
        if (line == null)
            line = _levyLines.FirstOrDefault(l =>
                string.Equals(l.LevyCode, "DEBIT_NOTE", StringComparison.OrdinalIgnoreCase));

        if (line != null)
            line.Amount = Math.Round(amount, 2);

        RecalculateTotals();
    }

    /// <summary>
    /// Returns null rather than throwing when required input is missing, so callers can choose
    /// another path.
    /// </summary>
    private PurchaseInvoiceDto? BuildPurchaseInvoiceDtoFromCurrentForm()
    {
        if (!TryGetRequiredDate(InvoiceDateText, "invoice date", out var invoiceDate))
            return null;
        // A null or non-int selection becomes 0 and is rejected with the other invalid ids.
        var partyId = PartyCombo.SelectedValue as int? ?? 0;
        if (partyId <= 0)
            return null;
        // Blank rows, and rows with neither qty nor free qty, are left out. If none remain, no DTO
        // is built.
        var items = _itemViewModels?.Where(i =>
                i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty))
            .ToList();
        if (items == null || items.Count == 0)
            return null;

        // The order date is optional, and text that does not parse is treated as no date without a
        // message.
        DateTime? orderDate = null;
        if (!string.IsNullOrWhiteSpace(OrderDateText.Text)
            && DateEntryService.TryParse(OrderDateText.Text, out var parsedOrderDate, out _))
            orderDate = parsedOrderDate;

        // Recalculating first makes the DTO reflect current levy amounts, including one just set
        // by EnsureSupplierCreditNoteLevyAmount.
        RecalculateTotals();
        var dto = BuildPurchaseInvoiceDto(invoiceDate, partyId, items, orderDate);
        dto.Id = _currentDocumentId;
        dto.InvoiceNo = InvoiceNoText.Text?.Trim();
        return dto;
    }

    /// <summary>
    /// Sums Amount plus GST over both levy codes, then rounds to 2 places. For example, 1000 plus
    /// 180 GST gives 1180.00.
    /// </summary>
    private decimal GetSupplierCreditNoteLevyGrossAmount() =>
        Math.Round(_levyLines
            .Where(l => string.Equals(l.LevyCode, "SUPPLIER_CREDIT_NOTE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.LevyCode, "DEBIT_NOTE", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount + l.GstAmount), 2);

    /// <summary>
    /// Fire-and-forget; failures are handled inside the refresh by clearing the counts.
    /// </summary>
    private void UpdatePrcSettlementDisplay()
    {
        _ = RefreshPartyPendingBadgesAsync();
    }

    /// <summary>
    /// The MRP cell also carries the PTR value as its tooltip.
    /// </summary>
    private void UpdateReplacementFooter()
    {
        var totals = GetReplacementTotals();
        ReplacementQtyText.Text = totals.QtyTotal.ToString("N2");
        ReplacementMrpText.Text = totals.MrpValue.ToString("N2");
        ReplacementMrpText.ToolTip = $"Replacement PTR value: ₹ {totals.PtrValue:N2}";
        ReplacementPtsText.Text = totals.PtsTotal.ToString("N2");
    }

    /// <summary>Replacement lines only (not S.Sch). Used for PTS pool + qty/MRP/PTS footer.</summary>
    private (decimal QtyTotal, decimal MrpValue, decimal PtsTotal, decimal PtrValue) GetReplacementTotals()
    {
        // No rows loaded yet yields zero totals, so the scheme claim pool is empty.
        if (_itemViewModels == null)
            return (0m, 0m, 0m, 0m);

        decimal qty = 0m, mrpValue = 0m, ptsValue = 0m, ptrValue = 0m;
        // Only Replacement rows with a product and positive free qty count, and only FreeQty is
        // used, never Qty.
        foreach (var row in _itemViewModels.Where(i => i.ProductId > 0 && i.IsReplacement && i.FreeQty > 0))
        {
            qty += row.FreeQty;
            mrpValue += row.FreeQty * row.Mrp;
            // PTS falls back to EPR when Rate is not positive. For example, free 10, Rate 0 and
            // EPR 45.50 give 455.00.
            var rate = row.Rate > 0m ? row.Rate : row.EPR;
            ptsValue += row.FreeQty * rate;
            ptrValue += row.FreeQty * row.SaleRate1;
        }
        // Rounding happens only on the totals, so per-row fractions add up before rounding.
        return (qty, Math.Round(mrpValue, 2), Math.Round(ptsValue, 2), Math.Round(ptrValue, 2));
    }

    /// <summary>
    /// The scheme claim picker allocates at most this value.
    /// </summary>
    private decimal GetReplacementPtsPool() => GetReplacementTotals().PtsTotal;

    private async void BtnSettleClaim_Click(object sender, RoutedEventArgs e)
    {
        await OpenSchemeClaimPickerAsync(promptIfEmpty: true);
    }

    /// <summary>
    /// Collects scheme claim settlements into memory only. The invoice save is left to the normal
    /// dirty-save flow.
    /// </summary>
    private async Task OpenSchemeClaimPickerAsync(bool promptIfEmpty)
    {
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
        {
            // Messages appear only on the manual path; the automatic path stays silent.
            if (promptIfEmpty)
                MessageBox.Show("Select a supplier first.", "Settle Scheme Claim", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var queryService = App.Services.GetRequiredService<SchemeClaimQueryService>();
        var pending = await queryService.GetPendingClaimsForSupplierAsync(
            partyId,
            _currentDocumentId > 0 ? _currentDocumentId : null);
        // With no Replacement value left but settlements already chosen, their total becomes the
        // pool so they can still be reviewed. For example, settlements of 300 and 200 give a pool
        // of 500.
        var ptsPool = GetReplacementPtsPool();
        if (ptsPool <= 0m && _schemeClaimSettlements.Count > 0)
            ptsPool = _schemeClaimSettlements.Sum(s => s.SettledAmount);

        // Nothing pending and nothing chosen leaves nothing to show.
        if (pending.Count == 0 && _schemeClaimSettlements.Count == 0)
        {
            if (promptIfEmpty)
                MessageBox.Show("No pending extra-scheme claims for divisions mapped to this supplier.",
                    "Settle Scheme Claim", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A pool that is still zero means there is no Replacement free value to allocate.
        if (ptsPool <= 0m)
        {
            if (promptIfEmpty)
                MessageBox.Show(
                    "Tick Replacement on free qty first. CLAIM allocates Replacement free × PTS.",
                    "Settle Scheme Claim", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The context is disposed when the method ends, and a missing party falls back to the name
        // "Supplier".
        using var master = _databaseManager.GetMasterContext();
        var partyName = master.Parties.AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => p.Name)
            .FirstOrDefault() ?? "Supplier";

        var sources = pending.Select(p => new SchemeClaimSettlementPickerWindow.ClaimSource
        {
            ClaimId = p.ClaimId,
            ClaimNo = p.ClaimNo,
            ClaimDate = p.ClaimDate,
            DivisionName = p.DivisionName,
            ClaimAmount = p.ClaimAmount,
            AlreadySettled = p.AlreadySettled,
            PendingAmount = p.PendingAmount
        }).ToList();

        // Owner ties the dialog to the host window.
        var picker = new SchemeClaimSettlementPickerWindow(partyName, ptsPool, sources)
        {
            Owner = Window.GetWindow(this)
        };
        // Preloads the earlier choices so reopening edits them instead of starting over.
        if (_schemeClaimSettlements.Count > 0)
            picker.ApplyExisting(_schemeClaimSettlements);

        // Cancelling keeps the previous settlements unchanged.
        if (picker.ShowDialog() != true)
            return;

        // The picker's result replaces the list entirely; nothing is merged.
        _schemeClaimSettlements.Clear();
        foreach (var row in picker.SelectedSettlements)
            _schemeClaimSettlements.Add(row);
        UpdatePrcSettlementDisplay();
        // Unlike the PRC path, nothing is saved here; marking dirty lets the normal save pick it
        // up.
        MarkDirty();
    }

    /// <summary>
    /// Starts seven queries together, awaits them all, then sets each badge. Any failure clears the
    /// counts but keeps the applied-amount highlights.
    /// </summary>
    private async Task RefreshPartyPendingBadgesAsync()
    {
        try
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                ClearPurchasePendingBadges();
                return;
            }

            var conversion = App.Services.GetRequiredService<IDocumentConversionService>();
            var outstanding = new OutstandingBillService(_databaseManager);
            var prcService = App.Services.GetRequiredService<PurchaseReturnChallanClaimQueryService>();
            var claimService = App.Services.GetRequiredService<SchemeClaimQueryService>();
            // A new, unsaved invoice passes null instead of its id.
            int? invoiceId = _currentDocumentId > 0 ? _currentDocumentId : null;

            var challansTask = conversion.GetPendingPurchaseChallans(partyId);
            var ordersTask = conversion.GetPendingPurchaseOrders(partyId);
            var creditsTask = outstanding.GetOutstandingPurchaseCreditNotesAsync(partyId, invoiceId, null);
            var debitsTask = outstanding.GetOutstandingPurchaseDebitNotesAsync(partyId, invoiceId, null);
            var prcTask = prcService.GetPendingClaimsAsync(partyId, invoiceId);
            var claimTask = claimService.GetPendingClaimsForSupplierAsync(partyId, invoiceId);
            var osTask = outstanding.GetPayableBillsAsync(partyId, null, null, null, StockOnlyBillScope.Exclude);
            // Once WhenAll completes, every .Result below is already available and does not block.
            await Task.WhenAll(challansTask, ordersTask, creditsTask, debitsTask,
                prcTask, claimTask, osTask);

            // Applied amounts come from the in-memory lists, so unsaved selections are included.
            decimal creditApplied = _creditAdjustments.Sum(a => a.AdjustedAmount);
            decimal debitApplied = _debitAdjustments.Sum(a => a.AdjustedAmount);
            decimal prcApplied = _challanClaimSettlements.Sum(a => a.SettledAmount);
            decimal claimApplied = _schemeClaimSettlements.Sum(a => a.SettledAmount);

            TransactionEntryPartyPendingBadgeHelper.Apply(BtnPendingChallan, "CH", challansTask.Result.Count, "Pending Challans");
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnPendingOrder, "OR", ordersTask.Result.Count, "Pending Orders");
            // The trailing flag and text mark the button when something is already applied to this
            // invoice.
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnAdjustCN, "CN", creditsTask.Result.Count,
                "Adjust Credit Note (from supplier)", creditApplied > 0m,
                $"Credit Notes adjusted: ₹ {creditApplied:N2}");
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnAdjustDN, "DN", debitsTask.Result.Count,
                "Adjust Debit Note (purchase return)", debitApplied > 0m,
                $"Debit Notes adjusted: ₹ {debitApplied:N2}");
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnSettlePrc, "PRC", prcTask.Result.Count,
                "Settle Purchase Return Challan claim with Supplier CN", prcApplied > 0m,
                $"PRC claims settled: ₹ {prcApplied:N2}");
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnSettleClaim, "CLAIM", claimTask.Result.Count,
                "Settle extra-scheme claims from Replacement free value", claimApplied > 0m,
                $"Scheme claims settled: ₹ {claimApplied:N2}");
            TransactionEntryPartyPendingBadgeHelper.Apply(BtnOutstanding, "OS", osTask.Result.Count, "Outstanding");
        }
        catch
        {
            ClearPurchasePendingBadges();
        }
    }

    /// <summary>
    /// Zeroes every count, but the CN, DN, PRC and CLAIM buttons use Apply with count 0 so the
    /// applied highlight and tooltip survive. The tooltip is null when nothing is applied.
    /// </summary>
    private void ClearPurchasePendingBadges()
    {
        decimal creditApplied = _creditAdjustments.Sum(a => a.AdjustedAmount);
        decimal debitApplied = _debitAdjustments.Sum(a => a.AdjustedAmount);
        decimal prcApplied = _challanClaimSettlements.Sum(a => a.SettledAmount);
        decimal claimApplied = _schemeClaimSettlements.Sum(a => a.SettledAmount);

        TransactionEntryPartyPendingBadgeHelper.Clear(BtnPendingChallan, "CH", "Pending Challans");
        TransactionEntryPartyPendingBadgeHelper.Clear(BtnPendingOrder, "OR", "Pending Orders");
        TransactionEntryPartyPendingBadgeHelper.Apply(BtnAdjustCN, "CN", 0, "Adjust Credit Note (from supplier)", creditApplied > 0m,
            creditApplied > 0m ? $"Credit Notes adjusted: ₹ {creditApplied:N2}" : null);
        TransactionEntryPartyPendingBadgeHelper.Apply(BtnAdjustDN, "DN", 0, "Adjust Debit Note (purchase return)", debitApplied > 0m,
            debitApplied > 0m ? $"Debit Notes adjusted: ₹ {debitApplied:N2}" : null);
        TransactionEntryPartyPendingBadgeHelper.Apply(BtnSettlePrc, "PRC", 0, "Settle Purchase Return Challan claim with Supplier CN",
            prcApplied > 0m,
            prcApplied > 0m ? $"PRC claims settled: ₹ {prcApplied:N2}" : null);
        TransactionEntryPartyPendingBadgeHelper.Apply(BtnSettleClaim, "CLAIM", 0, "Settle extra-scheme claims from Replacement free value",
            claimApplied > 0m,
            claimApplied > 0m ? $"Scheme claims settled: ₹ {claimApplied:N2}" : null);
        TransactionEntryPartyPendingBadgeHelper.Clear(BtnOutstanding, "OS", "Outstanding");
    }

    /// <summary>
    /// Prefers the last footer result. Without one, it sums Amount plus GSTAmount per row, which
    /// leaves out levies, and empty or missing rows give 0.
    /// </summary>
    private decimal CalculateCurrentNetTotal()
    {
        if (_lastFooterResult != null)
            return _lastFooterResult.NetTotal;
        if (_itemViewModels == null || _itemViewModels.Count == 0)
            return 0;
        decimal sum = 0;
        foreach (var r in _itemViewModels) sum += r.Amount + r.GSTAmount;
        return sum;
    }

    /// <summary>
    /// Credit note changes affect both the badges and bill settlements, so both are refreshed
    /// without awaiting.
    /// </summary>
    private void UpdateCreditAdjustmentDisplay()
    {
        _ = RefreshPartyPendingBadgesAsync();
        _ = RefreshBillSettlementsAsync();
    }

    private void UpdateDebitAdjustmentDisplay()
    {
        _ = RefreshPartyPendingBadgesAsync();
        _ = RefreshBillSettlementsAsync();
    }

    /// <summary>
    /// While _suppressDirtyTracking is set, changes are not recorded as unsaved.
    /// </summary>
    private void MarkDirty()
    {
        if (_suppressDirtyTracking)
            return;
        _entryDirty = true;
    }
}
