/*
 * Builds the levy (footer charge) rows for sales and purchase invoice screens and keeps them in
 * step with the footer calculator. LoadLevyLines reads the active levy types for the document
 * scope and merges them with saved values keyed by levy code. Those values come from saved levy
 * lines or, when there are none, from separate footer amounts. It then emits one view-model row
 * per visible type. Recalculate turns those same row objects into DTOs, runs
 * TransactionFooterCalculator, and writes the computed GST, line totals and read-only amounts back
 * onto them. ToDto produces the rows to persist, and DetermineInterState compares GSTIN state
 * prefixes to choose IGST.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

/// <summary>Shared levy grid logic for sales/purchase invoice screens.</summary>
public static class TransactionLevyFooterHelper
{
    /// <summary>
    /// Uses exactly one source of saved values, in this order: non-empty sales levies, non-empty
    /// purchase levies, non-zero footer amounts, and finally a bare TCS entry for a saved document.
    /// If salesLevies has items, purchaseLevies and the footer amounts are ignored.
    /// </summary>
    public static System.Collections.ObjectModel.ObservableCollection<LevyLineViewModel> LoadLevyLines(
        MasterDbContext master,
        LevyDocumentScope scope,
        IEnumerable<Models.SalesInvoiceLevyLine>? salesLevies = null,
        IEnumerable<Models.PurchaseInvoiceLevyLine>? purchaseLevies = null,
        decimal footerDiscount = 0m,
        decimal otherCharges = 0m,
        decimal otherChargesGst = 0m,
        decimal tcsTds = 0m,
        decimal adjustment = 0m,
        int? documentId = null)
    {
        // The master list fixes both which rows can appear and their order, through DisplayOrder;
        // only types active for this scope or for Both qualify.
        var types = master.LevyTypes.AsNoTracking()
            .Where(t => t.IsActive && (t.AppliesTo == LevyDocumentScope.Both || t.AppliesTo == scope))
            .OrderBy(t => t.DisplayOrder)
            .ToList();

        // Codes match case-insensitively. If two saved lines share a code, the later one
        // overwrites the earlier.
        var existing = new Dictionary<string, (decimal Amount, decimal Gst, LevySign Sign, decimal GstRate)>(StringComparer.OrdinalIgnoreCase);
        if (salesLevies != null && salesLevies.Any())
        {
            foreach (var line in salesLevies)
            {
                // A line without a code borrows the code of the type with its LevyTypeId. If that
                // type is inactive or out of scope, the code is null and the line is dropped.
                var code = string.IsNullOrWhiteSpace(line.LevyCode)
                    ? types.FirstOrDefault(t => t.Id == line.LevyTypeId)?.Code
                    : line.LevyCode;
                if (!string.IsNullOrWhiteSpace(code))
                    existing[code] = (line.Amount, line.GstAmount, line.Sign, line.GstRate);
            }
        }
        else if (purchaseLevies != null && purchaseLevies.Any())
        {
            foreach (var line in purchaseLevies)
            {
                var code = string.IsNullOrWhiteSpace(line.LevyCode)
                    ? types.FirstOrDefault(t => t.Id == line.LevyTypeId)?.Code
                    : line.LevyCode;
                if (!string.IsNullOrWhiteSpace(code))
                    existing[code] = (line.Amount, line.GstAmount, line.Sign, line.GstRate);
            }
        }
        else if (footerDiscount != 0 || otherCharges != 0 || otherChargesGst != 0 || tcsTds != 0 || adjustment != 0)
        {
            // Footer amounts map onto fixed codes BILL_DISC, FREIGHT, TCS and ADJ; an entry is
            // shown only if a master type with that code is in the list.
            if (footerDiscount != 0) existing["BILL_DISC"] = (footerDiscount, 0, LevySign.Subtract, 0);
            // Freight is kept when only its GST is non-zero.
            if (otherCharges != 0 || otherChargesGst != 0)
                existing["FREIGHT"] = (otherCharges, otherChargesGst, LevySign.Add, 0);
            // A saved document (documentId > 0) with no TCS still gets a zero TCS entry, so its
            // TCS row is shown.
            if (tcsTds != 0)
                existing["TCS"] = (tcsTds, 0, LevySign.Add, 0);
            else if (documentId is > 0)
                existing["TCS"] = (0, 0, LevySign.Add, 0);
            // The sign carries the direction and the amount stays positive; for example, an
            // adjustment of -25 becomes Amount 25 with Subtract.
            if (adjustment != 0) existing["ADJ"] = (Math.Abs(adjustment), 0, adjustment < 0 ? LevySign.Subtract : LevySign.Add, 0);
        }
        else if (documentId is > 0)
        {
            existing["TCS"] = (0, 0, LevySign.Add, 0);
        }

        // New forms: only master "default on entry" rows + any codes loaded from a saved bill.
        IEnumerable<LevyType> visibleTypes = types.Where(t => t.ShowOnEntryByDefault || existing.ContainsKey(t.Code));

        var vms = new System.Collections.ObjectModel.ObservableCollection<LevyLineViewModel>();
        foreach (var t in visibleTypes)
        {
            // When the code is absent, ex is the default tuple; every use below is guarded by has.
            var has = existing.TryGetValue(t.Code, out var ex);
            // A TCS row loaded with a zero charge shows no default rate.
            var tcsHasZeroCharge = t.Code == "TCS" && has && ex.Amount == 0m;
            // For example, a saved TCS row with Amount 0 shows DefaultRate 0 instead of the master
            // rate.
            var defaultRateForDisplay = tcsHasZeroCharge
                ? 0m
                : t.DefaultRate;
            // Rows with saved values take their sign, GST rate and amounts from the bill; other
            // rows take master sign and GST rate with zero amounts.
            vms.Add(new LevyLineViewModel
            {
                LevyTypeId = t.Id,
                LevyCode = t.Code,
                LevyName = t.Name,
                Effect = t.Effect,
                MasterSign = t.Sign,
                Sign = has ? ex.Sign : t.Sign,
                CalculationMode = t.CalculationMode,
                GstApplicable = t.GstApplicable
                    || (has && (ex.GstRate > 0 || ex.Gst > 0)),
                DefaultGstRate = t.DefaultGstRate,
                DefaultRate = defaultRateForDisplay,
                DisplayOrder = t.DisplayOrder,
                GstRate = has ? ex.GstRate : t.DefaultGstRate,
                Amount = has ? ex.Amount : 0,
                GstAmount = has ? ex.Gst : 0
            });
        }

        // This re-derives GstApplicable from the row's GstRate. Unsaved rows carry the master
        // DefaultGstRate, so a type with a positive default GST rate gets GST switched on even if
        // its GstApplicable flag is off.
        SyncGstFlagsFromMaster(vms, types);

        return vms;
    }

    /// <summary>True when the selected party's state code differs from the firm (IGST on item lines).</summary>
    public static bool DetermineInterState(MasterDbContext master, int partyId, string? firmGstin)
    {
        var party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
        // A missing party or an empty firm GSTIN is treated as intra-state.
        if (party is null || string.IsNullOrWhiteSpace(firmGstin)) return false;
        // The first two characters of a GSTIN are compared as the state code; a party without a
        // GSTIN gives its state's GST code instead, and one with neither counts as intra-state.
        var partyState = !string.IsNullOrWhiteSpace(party.GSTIN) ? party.GSTIN
            : master.States.AsNoTracking().Where(s => s.Id == party.StateId).Select(s => s.GSTCode).FirstOrDefault() ?? string.Empty;
        // Only the first two characters are compared, case-insensitively; for example, firm "27…"
        // and party "24…" give true. Anything shorter than two characters gives false.
        if (partyState.Length < 2 || firmGstin.Length < 2) return false;
        return !string.Equals(partyState[..2], firmGstin[..2], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Uses the current firm GSTIN from master data.</summary>
    public static bool DetermineInterState(MasterDbContext master, int partyId)
    {
        // Takes the GSTNo of the first firm row returned, with no ordering; if it is null, the
        // result is intra-state.
        var firmGstin = master.MainFirms.AsNoTracking().Select(f => f.GSTNo).FirstOrDefault();
        return DetermineInterState(master, partyId, firmGstin);
    }

    /// <summary>
    /// Works in place: the same LevyLineViewModel objects passed in receive the computed values,
    /// and the calculator result is also returned for the header totals.
    /// </summary>
    public static FooterCalculationResult Recalculate(
        TransactionFooterCalculator calculator,
        IEnumerable<LevyLineViewModel> levyLines,
        IReadOnlyList<LevyType> levyTypes,
        decimal grossSubTotal,
        decimal lineDiscount,
        decimal lineGst,
        bool isInterState,
        LevyDocumentScope scope)
    {
        // For example, gross 1000 with line discount 50 gives taxable 950.
        var taxable = grossSubTotal - lineDiscount;

        // GstAmountOverride is sent only for GST rows with no rate and a positive GST amount, so a
        // hand-entered GST figure passes through. DefaultRate is sent only for
        // PercentOfTaxablePlusGst rows.
        var lines = levyLines.Select(l => new DocumentLevyLineDto
        {
            LevyTypeId = l.LevyTypeId,
            LevyCode = l.LevyCode,
            Amount = l.Amount,
            Sign = l.Sign,
            GstApplicable = l.GstApplicable,
            GstRate = l.GstApplicable ? l.GstRate : null,
            GstAmountOverride = l.GstApplicable && l.GstRate <= 0 && l.GstAmount > 0 ? l.GstAmount : null,
            DefaultRate = l.CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst ? l.DefaultRate : null
        }).ToList();

        var result = calculator.Calculate(new FooterCalculationInput
        {
            LineGrossTotal = grossSubTotal,
            LineDiscountTotal = lineDiscount,
            LineTaxableTotal = taxable,
            LineGstTotal = lineGst,
            IsInterState = isInterState,
            DocumentScope = scope,
            LevyLines = lines
        }, levyTypes);

        foreach (var computed in result.LevyLines)
        {
            // Computed lines are matched back by code, case-insensitively, to the first row with
            // that code; computed lines without a row are skipped.
            var row = levyLines.FirstOrDefault(l => string.Equals(l.LevyCode, computed.LevyCode, StringComparison.OrdinalIgnoreCase));
            if (row is null) continue;
            row.GstAmount = computed.GstAmount;
            row.LineTotal = computed.LineTotal;
            // Amount is replaced only on read-only rows, so amounts the user typed are kept.
            if (row.IsAmountReadOnly)
                row.Amount = computed.Amount;
        }

        return result;
    }

    /// <summary>Applies master <see cref="LevyType.GstApplicable"/> without overwriting saved GST amounts on edit.</summary>
    public static void SyncGstFlagsFromMaster(IEnumerable<LevyLineViewModel> levyLines, IReadOnlyList<LevyType> levyTypes)
    {
        foreach (var line in levyLines)
        {
            // Lookup is by type id first, then by code for rows whose id has no match.
            var type = levyTypes.FirstOrDefault(t => t.Id == line.LevyTypeId)
                       ?? levyTypes.FirstOrDefault(t => string.Equals(t.Code, line.LevyCode, StringComparison.OrdinalIgnoreCase));
            if (type is null) continue;
            // Keep GST if saved on the line (some levies are taxable without a master % rate).
            if (type.GstApplicable || line.GstRate > 0 || line.GstAmount > 0)
                line.GstApplicable = true;
            else
                line.GstApplicable = false;
            // DefaultGstRate is refreshed from master for every row whose type is found, saved or
            // not.
            line.DefaultGstRate = type.DefaultGstRate;
        }
    }

    public static List<DocumentLevyLineDto> ToDto(IEnumerable<LevyLineViewModel> levyLines)
    {
        // Rows are kept if they have an amount or GST, or are percent-mode rows with DefaultRate
        // 0. Unlike Recalculate, any positive GST amount on a GST row is sent as an override
        // whatever its rate.
        return levyLines
            .Where(l => l.Amount != 0 || l.GstAmount != 0
                        || (l.CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst && l.DefaultRate == 0))
            .Select(l => new DocumentLevyLineDto
            {
                LevyTypeId = l.LevyTypeId,
                LevyCode = l.LevyCode,
                Amount = l.Amount,
                Sign = l.Sign,
                GstApplicable = l.GstApplicable,
                GstRate = l.GstApplicable ? l.GstRate : null,
                GstAmountOverride = l.GstApplicable && l.GstAmount > 0 ? l.GstAmount : null,
                DefaultRate = l.CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst
                    ? l.DefaultRate
                    : null
            }).ToList();
    }
}
