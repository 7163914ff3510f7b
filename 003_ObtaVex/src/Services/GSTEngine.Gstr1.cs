/*
 * Builds GSTR-1 return data for a date range from the active-year sales invoices, credit notes and
 * account credit and debit notes, using party and firm GST details from the master database.
 * Invoices to buyers with a GSTIN go to B2B through AddRateLines. Unregistered inter-state
 * invoices above B2CLargeThreshold go to large B2C, and the remaining unregistered invoices are
 * merged into B2C small rows by place of supply and rate. Notes go through AddGstr1Note and are
 * then netted into B2C small, so that step needs B2CSmall already assigned. The HSN and
 * document-series summaries come last.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class GSTEngine : IGSTEngine
{
    public async Task<GSTR1Data> GenerateGSTR1Data(DateTime fromDate, DateTime toDate)
    {
        // The report needs both the year and master databases, so a GSTEngine built without a
        // database manager cannot produce it.
        if (_dbManager == null)
        {
            throw new InvalidOperationException(
                "Database manager is required for GSTR report generation. Use the constructor that accepts IDatabaseManager.");
        }

        // Both contexts are disposed when the method returns, so every query against them has to
        // finish inside this method.
        using var yearDb = _dbManager.GetActiveYearContext();
        using var masterDb = _dbManager.GetMasterContext();

        var data = new GSTR1Data { FromDate = fromDate, ToDate = toDate };
        var firmGstin = GetFirmGstin();
        // This is null when there is no firm context or active firm, and then no unregistered
        // buyer is ever treated as inter-state.
        var firmStateId = _firmContext?.GetActiveFirm()?.StateId;

        // Preload party cache: Id -> (Gstin, Name, Status, StateId)
        var partyLookup = (await masterDb.Parties.Select(p => new
        {
            p.Id, p.Name, p.GSTIN, p.GstStatus, p.StateId
        }).ToListAsync()).ToDictionary(p => p.Id);

        // Preload product/HSN cache: Id -> (HSNId, PrimaryUnit)
        var productRows = await masterDb.Products.Where(p => p.IsActive)
            .Select(p => new { p.Id, p.HSNId, p.PrimaryUnit }).ToListAsync();
        var productLookup = productRows.ToDictionary(p => p.Id);
        var hsnLookup = (await masterDb.HSNs.AsNoTracking().ToListAsync()).ToDictionary(h => h.Id, h => h);

        // =====================================================
        // SALES INVOICES
        // =====================================================
        var salesInvoices = await yearDb.SalesInvoices
            .AsNoTracking()
            .Include(si => si.Items)
            .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
            .ToListAsync();

        // This runs on the loaded list before any classification, so its effect carries into every
        // section below, including the document summary that reuses salesInvoices.
        ExcludeStockOnlySales(yearDb, salesInvoices);

        foreach (var inv in salesInvoices)
        {
            // An invoice whose party is not in the master list is left out of B2B, B2C large and
            // B2C small, because the B2C small filter rejects it too.
            if (!partyLookup.TryGetValue(inv.PartyId, out var buyer)) continue;

            // A buyer counts as registered only with a non-blank GSTIN of at least two characters,
            // which IsInterStateTransaction then compares against the firm's GSTIN.
            var isRegistered = !string.IsNullOrWhiteSpace(buyer.GSTIN) && buyer.GSTIN.Length >= 2;
            // Unregistered buyers fall back to comparing state ids, and a missing state on either
            // side means intra-state.
            var isInter = isRegistered
                ? IsInterStateTransaction(buyer.GSTIN, firmGstin)
                : buyer.StateId.HasValue && firmStateId.HasValue && buyer.StateId.Value != firmStateId.Value;

            // Registered buyers go this way whatever the invoice amount.
            if (isRegistered)
            {
                AddRateLines(inv, isInter, buyer.GSTIN, buyer.Name,
                    GetPlaceOfSupply(buyer.StateId, masterDb), data.B2B, data.B2CLarge, true);
            }
            else if (isInter && inv.NetTotal > B2CLargeThreshold)
            {
                // The comparison is strict, so an invoice whose NetTotal equals the threshold
                // stays in B2C small.
                AddRateLines(inv, true, string.Empty, string.Empty,
                    GetPlaceOfSupply(buyer.StateId, masterDb), data.B2B, data.B2CLarge, false);
            }
        }

        // B2CSmall: Grouped by PlaceOfSupply and GSTRate
        var b2cSmallInvoices = salesInvoices.Where(si =>
        {
            if (!partyLookup.TryGetValue(si.PartyId, out var p)) return false;
            // This is the complement of the B2C large branch for unregistered buyers: the invoice
            // is kept if it is not above the threshold or is not inter-state.
            return (string.IsNullOrWhiteSpace(p.GSTIN) || p.GSTIN.Length < 2) &&
                   (si.NetTotal <= B2CLargeThreshold ||
                    !(p.StateId.HasValue && firmStateId.HasValue && p.StateId.Value != firmStateId.Value));
        }).ToList();

        var b2cSmallList = new List<GSTR1B2CSmallEntry>();
        foreach (var inv in b2cSmallInvoices)
        {
            // The filter has already required the party to exist, so buyer is not null here.
            partyLookup.TryGetValue(inv.PartyId, out var buyer);
            var place = buyer != null ? GetPlaceOfSupply(buyer.StateId, masterDb) : "";
            var isInter = buyer != null && buyer.StateId.HasValue && firmStateId.HasValue && buyer.StateId.Value != firmStateId.Value;

            // Each item gives its rate, its amount net of GST as the taxable value, and its GST,
            // while the invoice header supplies the totals the split is based on. A null item list
            // counts as empty.
            foreach (var line in SplitHeaderByRate(
                (inv.Items ?? new List<SalesInvoiceItem>()).Select(i => (i.GSTRate, i.Amount - i.GSTAmount, i.GSTAmount)),
                InvoiceGstTaxable(inv), inv.GSTAmount))
            {
                // A linear search merges all invoices with the same place of supply and rate into
                // a single row.
                var entry = b2cSmallList.FirstOrDefault(x => x.PlaceOfSupply == place && x.GSTRate == line.key);
                if (entry == null)
                {
                    entry = new GSTR1B2CSmallEntry { PlaceOfSupply = place, GSTRate = line.key };
                    b2cSmallList.Add(entry);
                }
                entry.TaxableAmount += line.taxable;
                if (isInter) entry.IGSTAmount += line.igst;
                else
                {
                    // Intra-state tax is split evenly, so 18.00 of tax becomes 9.00 CGST and 9.00
                    // SGST.
                    entry.CGSTAmount += line.igst / 2m;
                    entry.SGSTAmount += line.igst / 2m;
                }
            }
        }
        data.B2CSmall = b2cSmallList;

        // =====================================================
        // CREDIT NOTES
        // =====================================================
        var creditNotes = await yearDb.CreditNotes
            .AsNoTracking()
            .Include(cn => cn.Items)
            .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate)
            .ToListAsync();

        foreach (var cn in creditNotes)
        {
            // Unlike invoices, a note whose party is missing is still passed on, with a null
            // GSTIN, name and state.
            var cp = partyLookup.TryGetValue(cn.PartyId, out var p) ? p : null;
            // Item Amount is passed as the taxable value here, and the linked sales invoice id, if
            // any, is the reference.
            AddGstr1Note(data, cp?.GSTIN, cp?.Name, cp?.StateId, firmGstin, firmStateId, masterDb, cn.NoteNo, cn.NoteDate,
                "Credit", NoteGstTaxable(cn), cn.GSTAmount, cn.NetAmount,
                cn.Items.Select(i => (i.GSTRate, i.Amount, i.GSTAmount)),
                cn.LinkedSalesInvoiceId?.ToString());
        }

        // =====================================================
        // ACCOUNT CREDIT NOTES
        // =====================================================
        var accCreditNotes = await yearDb.AccountCreditNotes
            .AsNoTracking()
            .Include(n => n.Items)
            .Where(n => n.IsForCustomer && n.IsGSTApplicable &&
                       n.NoteDate >= fromDate && n.NoteDate <= toDate)
            .ToListAsync();

        // Only customer notes with GST applied reach this loop, and their items' TaxableAmount is
        // used directly.
        foreach (var n in accCreditNotes)
        {
            var cp = partyLookup.TryGetValue(n.PartyId, out var p) ? p : null;
            AddGstr1Note(data, cp?.GSTIN, cp?.Name, cp?.StateId, firmGstin, firmStateId, masterDb, n.NoteNo, n.NoteDate,
                "Credit", n.SubTotal, n.TotalGSTAmount, n.NetAmount,
                n.Items.Select(i => (i.GSTRate, i.TaxableAmount, i.GSTAmount)), n.Reference);
        }

        // =====================================================
        // ACCOUNT DEBIT NOTES
        // =====================================================
        var accDebitNotes = await yearDb.AccountDebitNotes
            .AsNoTracking()
            .Include(n => n.Items)
            .Where(n => n.IsForCustomer && n.IsGSTApplicable &&
                       n.NoteDate >= fromDate && n.NoteDate <= toDate)
            .ToListAsync();

        foreach (var n in accDebitNotes)
        {
            var cp = partyLookup.TryGetValue(n.PartyId, out var p) ? p : null;
            AddGstr1Note(data, cp?.GSTIN, cp?.Name, cp?.StateId, firmGstin, firmStateId, masterDb, n.NoteNo, n.NoteDate,
                "Debit", n.SubTotal, n.TotalGSTAmount, n.NetAmount,
                n.Items.Select(i => (i.GSTRate, i.TaxableAmount, i.GSTAmount)), n.Reference);
        }

        // This must follow both the B2CSmall assignment and every AddGstr1Note call.
        NetUnregisteredNotesIntoB2CSmall(data);

        // =====================================================
        // HSN SUMMARY
        // =====================================================
        data.HSNSummary = await GenerateHSNSummary(fromDate, toDate);

        // GSTR-1 Nature of Document wise summary.
        data.DocumentSummary = GenerateDocumentSeriesSummary(
            salesInvoices,
            creditNotes,
            accDebitNotes.Select(n => n.NoteNo).ToList(),
            accCreditNotes.Select(n => n.NoteNo).ToList());
        return data;
    }
}
