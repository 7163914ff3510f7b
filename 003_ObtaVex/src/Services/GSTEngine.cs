/*
 * Builds GST return data for the active firm (GSTR-1, GSTR-3B, GSTR-2 and an HSN summary) from the
 * sales, purchase and note tables of the active year database, and also splits tax for a single
 * amount. Each report method first resolves the firm GSTIN and returns an empty result when there
 * is none. Otherwise it opens the master context, loads every party into an id-keyed dictionary,
 * reads documents dated within the inclusive range and drops stock-only series. Each document is
 * classed inter-state or intra-state by comparing the two-character state prefix of GSTINs (or,
 * for some unregistered parties, state ids), which decides IGST versus an even CGST/SGST split.
 * Header totals are spread over GST rates through SplitHeaderByRate and AllocateHeader, so the
 * per-rate rows add back to the header.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class GSTEngine : IGSTEngine
    {
        /// <summary>
        /// Null only when the parameterless constructor runs. In that case GetFirmGstin returns an
        /// empty string, so each report method returns its empty result before it reaches the
        /// `_dbManager!` dereferences.
        /// </summary>
        private readonly IDatabaseManager? _dbManager;
        /// <summary>
        /// Supplies the active firm's GSTIN to GetFirmGstin and, for sales invoices in
        /// GenerateGSTR1, the firm state id used to class unregistered buyers. When it is null,
        /// those buyers count as intra-state.
        /// </summary>
        private readonly IFirmContextService? _firmContext;

        /// <summary>
        /// Constructor for report generation; both dependencies are kept for the lifetime of the
        /// engine.
        /// </summary>
        public GSTEngine(IDatabaseManager dbManager, IFirmContextService firmContext)
        {
            _dbManager = dbManager;
            _firmContext = firmContext;
        }

        /// <summary>
        /// Leaves both dependencies null, so only ComputeGST and IsInterStateTransaction produce
        /// data; the report methods return empty results.
        /// </summary>
        public GSTEngine()
        {
            _dbManager = null;
            _firmContext = null;
        }

        /// <summary>
        /// Splits one taxable amount into GST heads at a percentage rate. Example: 1000 at 18%
        /// inter-state gives IGST 180; intra-state gives a 9% rate with 90 each for CGST and SGST,
        /// and TotalTax 180.
        /// </summary>
        public GSTResult ComputeGST(decimal taxableAmount, decimal gstRate, bool isInterState)
        {
            var result = new GSTResult { TaxableAmount = taxableAmount, IsInterState = isInterState };
            // Only the inter-state branch uses this value; the intra-state branch rounds each half
            // on its own.
            decimal gstFull = Math.Round(taxableAmount * gstRate / 100m, 2);
            if (isInterState)
            {
                result.IGSTRate = gstRate;
                result.IGSTAmount = gstFull;
                result.CGSTRate = 0;
                result.CGSTAmount = 0;
                result.SGSTRate = 0;
                result.SGSTAmount = 0;
            }
            else
            {
                // Each half is rounded separately with Math.Round's default banker's rounding, so
                // the pair can differ from the full tax. For 1.00 at 5%, each half is 0.025, which
                // rounds to 0.02, giving TotalTax 0.04 where gstFull would be 0.05.
                decimal halfRate = gstRate / 2;
                decimal cgstAmount = Math.Round(taxableAmount * halfRate / 100m, 2);
                decimal sgstAmount = Math.Round(taxableAmount * halfRate / 100m, 2);

                result.CGSTRate = halfRate;
                result.CGSTAmount = cgstAmount;
                result.SGSTRate = halfRate;
                result.SGSTAmount = sgstAmount;
                result.IGSTRate = 0;
                result.IGSTAmount = 0;
            }
            // One side of this sum is always zero, so TotalTax is either the IGST or CGST plus
            // SGST.
            result.TotalTax = result.CGSTAmount + result.SGSTAmount + result.IGSTAmount;
            return result;
        }

        /// <summary>
        /// Compares the first two characters of the GSTINs, the state code part, ignoring case.
        /// "27…" against "29…" is inter-state. A null, empty or one-character GSTIN on either side
        /// yields false, so missing data is treated as intra-state.
        /// </summary>
        public bool IsInterStateTransaction(string partyGstin, string firmGstin)
        {
            if (string.IsNullOrEmpty(partyGstin) || string.IsNullOrEmpty(firmGstin))
                return false;

            if (partyGstin.Length < 2 || firmGstin.Length < 2)
                return false;

            var partyStateCode = partyGstin.Substring(0, 2);
            var firmStateCode = firmGstin.Substring(0, 2);
            return !string.Equals(partyStateCode, firmStateCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the firm context; if the context is present but returns null, the result is ""
        /// and the database is not read. Without a context it reads the GSTNo of the first
        /// MainFirms row (no ordering applied), and with neither dependency it returns "".
        /// </summary>
        private string GetFirmGstin()
        {
            if (_firmContext != null)
                return _firmContext.GetActiveFirmGstin() ?? "";

            if (_dbManager == null)
                return "";

            using var masterContext = _dbManager.GetMasterContext();
            return masterContext.MainFirms.AsNoTracking()
                .Select(f => f.GSTNo)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Builds the GSTR-1 outward sections, then fills ITC entries and GSTR-3B fields on the
        /// same object from purchases and supplier notes, and adds HSN and document-series
        /// summaries. The order matters: outward rows and notes are built first,
        /// NetUnregisteredNotesIntoB2CSmall folds small unregistered notes into B2C Small, and only
        /// then are the outward totals summed.
        /// </summary>
        public async Task<GSTR1Data> GenerateGSTR1(DateTime fromDate, DateTime toDate)
        {
            var gstr1 = new GSTR1Data { FromDate = fromDate, ToDate = toDate };

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return gstr1;

            gstr1.FirmGSTIN = firm;

            // The master context stays open until the method returns, because GetPlaceOfSupply and
            // AddGstr1Note use it inside the loops.
            await using var masterContext = _dbManager!.GetMasterContext();
            // The first MainFirms row's GSTNo replaces the value from GetFirmGstin whenever it is
            // not null. That final value is what every inter-state test below compares against.
            var firmInfo = await masterContext.MainFirms.AsNoTracking().FirstOrDefaultAsync();
            firm = firmInfo?.GSTNo ?? firm;
            gstr1.FirmGSTIN = firm;
            // A party id that is not in the dictionary yields a default tuple with every member
            // null, which the loops treat as an unregistered party with no state.
            var parties = await LoadGstParties(masterContext);

            var year = _dbManager.GetActiveYearContext();
            // Both bounds are inclusive and compared as full DateTime values. Items are loaded
            // because the rate split reads each line.
            var salesInvoices = await year.SalesInvoices
                .Include(si => si.Items)
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

            // Sales returns; their items feed the per-rate split in AddGstr1Note.
            var creditNotes = await year.CreditNotes
                .Include(cn => cn.Items)
                .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate)
                .ToListAsync();

            // Customer-side account debit notes with GST applicable; they are added as "D" notes
            // and their numbers go to the document summary.
            var customerDebitNotes = await year.AccountDebitNotes
                .AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            // Customer-side account credit notes, added as "C" notes alongside the sales returns.
            var customerCreditNotes = await year.AccountCreditNotes
                .AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();

            // Exclude stock-only sales invoice series (e.g. Adjustment ADJ0000/I4-...) from GSTR-1
            ExcludeStockOnlySales(year, salesInvoices);

            // --- B2B, B2C Large, B2C Small, Credit/Debit Notes ---
            foreach (var invoice in salesInvoices)
            {
                // An unregistered buyer is inter-state when its state id differs from the firm's;
                // a missing state id on either side counts as intra-state.
                var party = parties.GetValueOrDefault(invoice.PartyId);
                // For a registered buyer only the GSTIN prefixes decide, compared with the firm
                // GSTIN fixed above. The firm's state id comes from the firm context; when that
                // context or its state is missing, the result is false.
                var isInterState = !string.IsNullOrEmpty(party.GSTIN) ? IsInterStateTransaction(party.GSTIN, firm) : party.StateId != null && _firmContext?.GetActiveFirm()?.StateId is int firmStateId && party.StateId != firmStateId;

                // Yields "Unknown" when the party has no state or the state row is missing.
                var pos = GetPlaceOfSupply(party.StateId, masterContext);

                // A buyer whose GSTIN is not blank and has at least two characters goes to B2B,
                // one row per GST rate, whatever the invoice value.
                if (!string.IsNullOrWhiteSpace(party.GSTIN) && party.GSTIN.Length >= 2)
                {
                    AddRateLines(invoice, isInterState, party.GSTIN, party.Name ?? "", pos, gstr1.B2B, gstr1.B2CLarge, true);
                }
                else if (invoice.NetTotal > B2CLargeThreshold && isInterState)
                {
                    // For a buyer not taken as B2B, inter-state with NetTotal strictly above
                    // 2,50,000: a 3,00,000 inter-state bill lands in B2C Large, while exactly
                    // 2,50,000 or any intra-state bill falls through to B2C Small.
                    AddRateLines(invoice, true, "", "", pos, gstr1.B2B, gstr1.B2CLarge, false);
                }
                else
                {
                    // B2C small - unregistered buyer, split by rate as B2B is
                    foreach (var s in SplitHeaderByRate(invoice.Items.Select(i => (i.GSTRate, i.Amount - i.GSTAmount, i.GSTAmount)), InvoiceGstTaxable(invoice), invoice.GSTAmount))
                    {
                        // B2C Small holds one entry per place of supply and rate, so a repeat sale
                        // adds into the entry found by this linear search.
                        var existing = gstr1.B2CSmall.FirstOrDefault(x => x.PlaceOfSupply == pos && x.GSTRate == s.key);
                        if (existing == null)
                        {
                            existing = new GSTR1B2CSmallEntry { PlaceOfSupply = pos, GSTRate = s.key };
                            gstr1.B2CSmall.Add(existing);
                        }
                        existing.TaxableAmount += s.taxable;
                        // Each half is rounded on its own: GST of 18.05 gives 9.025 per half,
                        // which banker's rounding turns into 9.02, so the entry gains 18.04.
                        // Inter-state sales carry the full GST as IGST instead.
                        existing.CGSTAmount += isInterState ? 0 : Math.Round(s.igst / 2, 2);
                        existing.SGSTAmount += isInterState ? 0 : Math.Round(s.igst / 2, 2);
                        existing.IGSTAmount += isInterState ? s.igst : 0;
                    }
                }
            }

            // Sales returns go in as type "C" with no original invoice number. The taxable value
            // is the note header from NoteGstTaxable, and the lines supply only the rate weights.
            foreach (var cn in creditNotes)
            {
                // Reads the state id of the first MainFirms row on each pass; AddGstr1Note uses it
                // only for unregistered parties.
                var firmState = await masterContext.MainFirms.AsNoTracking().Select(f => f.StateId).FirstOrDefaultAsync();
                var cp = parties.GetValueOrDefault(cn.PartyId);
                AddGstr1Note(gstr1, cp.GSTIN, cp.Name, cp.StateId, firm, firmState, masterContext, cn.NoteNo, cn.NoteDate, "C", NoteGstTaxable(cn), cn.GSTAmount, cn.NetAmount, cn.Items.Select(i => (i.GSTRate, i.Amount, i.GSTAmount)), null);
            }
            foreach (var dn in customerDebitNotes)
            {
                var firmState = await masterContext.MainFirms.AsNoTracking().Select(f => f.StateId.HasValue ? f.StateId.Value : (int?)null).FirstOrDefaultAsync();
                var dp = parties.GetValueOrDefault(dn.PartyId);
                // The GSTIN stored on the note takes priority over the party master GSTIN, and the
                // rate split uses each line's TaxableAmount rather than Amount.
                AddGstr1Note(gstr1, dn.PartyGSTIN ?? dp.GSTIN, dp.Name, dp.StateId, firm, firmState, masterContext, dn.NoteNo, dn.NoteDate, "D", dn.SubTotal, dn.TotalGSTAmount, dn.NetAmount, dn.Items.Select(i => (i.GSTRate, i.TaxableAmount, i.GSTAmount)), null);
            }
            foreach (var cn in customerCreditNotes)
            {
                var firmState = await masterContext.MainFirms.AsNoTracking().Select(f => f.StateId).FirstOrDefaultAsync();
                var cp = parties.GetValueOrDefault(cn.PartyId);
                // Handled like the debit notes above but typed "C", so
                // NetUnregisteredNotesIntoB2CSmall subtracts it when it moves the note.
                AddGstr1Note(gstr1, cn.PartyGSTIN ?? cp.GSTIN, cp.Name, cp.StateId, firm, firmState, masterContext, cn.NoteNo, cn.NoteDate, "C", cn.SubTotal, cn.TotalGSTAmount, cn.NetAmount, cn.Items.Select(i => (i.GSTRate, i.TaxableAmount, i.GSTAmount)), null);
            }

            // Must run after every note is added and before the outward totals below, so that
            // moved notes lower or raise B2C Small and are counted only once.
            NetUnregisteredNotesIntoB2CSmall(gstr1);

            // --- Input GST (from purchases and expenses) ---
            var purchases = await year.PurchaseInvoices
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .OrderBy(pi => pi.InvoiceDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            // Exclude stock-only purchase series (Opening ST/OPB/OPS, Adjustment Type ADJ/I4/ADJ-/I4-) from GSTR-2/3B/HSN
            ExcludeStockOnlyPurchases(year, purchases);

            // Purchase returns; each one reduces ITC and the intra-state GSTR-3B figures below.
            var purchaseRPs = await year.DebitNotes
                .Where(pr => pr.NoteDate >= fromDate && pr.NoteDate <= toDate)
                .ToListAsync();

            // Supplier-side account credit notes (IsForCustomer false), entered below as negative
            // section B ITC rows.
            var supplierCredits = await year.AccountCreditNotes
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var supplierDebits = await year.AccountDebitNotes
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();

            foreach (var pi in purchases)
            {
                var supplier = parties.GetValueOrDefault(pi.PartyId);
                // An unregistered supplier is always intra-state here, so its whole GST splits
                // into halves.
                var isInterState = !string.IsNullOrEmpty(supplier.GSTIN) && IsInterStateTransaction(supplier.GSTIN, firm);
                // The purchase's single GST total becomes either IGST or equal CGST/SGST halves,
                // as SplitPurchaseGst decides.
                var (piIgst, piCgst, piSgst) = SplitPurchaseGst(pi, isInterState);

                // This data model keeps no ITC availability on a purchase, so every purchase
                // counts as Available.
                var itcAvailability = ITCAvailabilityStatus.Available;

                var isBlockedCredit = itcAvailability == ITCAvailabilityStatus.Blocked;

                if (!isBlockedCredit)
                {
                    // --- ITC (B2B) ---
                    if (!string.IsNullOrEmpty(supplier.GSTIN))
                    {
                        // Registered suppliers give section A rows. TaxableAmount here is
                        // SubTotal, before discount and other charges, while the GSTR-3B figures
                        // below subtract the discount.
                        gstr1.ITCEntries.Add(new GSTR1ITCEntry
                        {
                            Section = "A",
                            GSTIN = supplier.GSTIN,
                            PartyName = supplier.Name ?? "",
                            InvoiceNo = pi.InvoiceNo,
                            InvoiceDate = pi.InvoiceDate,
                            TaxableAmount = pi.SubTotal,
                            CGSTAmount = piCgst,
                            SGSTAmount = piSgst,
                            IGSTAmount = piIgst,
                            ITCAvailability = itcAvailability.ToString()
                        });
                    }
                    else if (piIgst > 0)
                    {
                        // --- ITC (B2BUR) ---
                        gstr1.ITCEntries.Add(new GSTR1ITCEntry
                        {
                            Section = "F",
                            GSTIN = "",
                            PartyName = supplier.Name ?? "",
                            InvoiceNo = pi.InvoiceNo,
                            InvoiceDate = pi.InvoiceDate,
                            TaxableAmount = pi.SubTotal,
                            CGSTAmount = piCgst,
                            SGSTAmount = piSgst,
                            IGSTAmount = piIgst,
                            ITCAvailability = itcAvailability.ToString()
                        });
                    }
                }
                else
                {
                    // --- Blocked credit — ITC 17(5) ---
                    if (isInterState)
                        gstr1.ITC17_5_I = (gstr1.ITC17_5_I ?? 0) + piIgst;
                    else
                    {
                        gstr1.ITC17_5_CS = (gstr1.ITC17_5_CS ?? 0) + piCgst + piSgst;
                    }
                }

                // --- GSTR-3B ---
                if (isInterState)
                {
                    // Inter-state purchases accumulate in the GSTR-3B Imports fields, with the
                    // taxable value net of discount.
                    gstr1.GSTR3B.ImportsIGST += piIgst;
                    gstr1.GSTR3B.ImportsTaxableValue += pi.SubTotal - pi.Discount;
                }
                else
                {
                    // Intra-state purchases, including those from every unregistered supplier, go
                    // to the intra-state supply fields.
                    gstr1.GSTR3B.IntraStateSuppliesTaxableValue += pi.SubTotal - pi.Discount;
                    gstr1.GSTR3B.IntraStateSuppliesCGST += piCgst;
                    gstr1.GSTR3B.IntraStateSuppliesSGST += piSgst;
                }
            }

            // Each purchase return gives a negative ITC row: section A when the party has a GSTIN
            // and F otherwise. The note's GST is split into negative halves with no IGST, whatever
            // the supplier's state.
            foreach (var pr in purchaseRPs)
            {
                var itcAvailability = ITCAvailabilityStatus.Available;
                var prParty = parties.GetValueOrDefault(pr.PartyId);
                var isBlockedReturn = itcAvailability == ITCAvailabilityStatus.Blocked;
                if (!isBlockedReturn)
                {
                    var rowType = !string.IsNullOrWhiteSpace(prParty.GSTIN) ? "B2B" : "B2BUR";
                    gstr1.ITCEntries.Add(new GSTR1ITCEntry
                    {
                        Section = rowType == "B2B" ? "A" : "F",
                        GSTIN = prParty.GSTIN,
                        PartyName = prParty.Name ?? "",
                        InvoiceNo = pr.NoteNo,
                        InvoiceDate = pr.NoteDate,
                        TaxableAmount = -NoteGstTaxable(pr),
                        CGSTAmount = -(pr.GSTAmount / 2),
                        SGSTAmount = -(pr.GSTAmount / 2),
                        IGSTAmount = 0,
                        ITCAvailability = itcAvailability.ToString()
                    });
                }
                // Subtracted from the intra-state totals for every return, without an inter-state
                // check. Example: a return with taxable 1000 and GST 180 lowers the taxable value
                // by 1000 and CGST and SGST by 90 each.
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue -= NoteGstTaxable(pr);
                gstr1.GSTR3B.IntraStateSuppliesCGST -= pr.GSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST -= pr.GSTAmount / 2;
            }

            // Supplier credit notes reduce ITC: section B rows with negated taxable value and
            // negated GST halves, using the GSTIN stored on the note.
            foreach (var note in supplierCredits)
            {
                gstr1.ITCEntries.Add(new GSTR1ITCEntry
                {
                    Section = "B",
                    GSTIN = note.PartyGSTIN,
                    PartyName = parties.GetValueOrDefault(note.PartyId).Name ?? "",
                    InvoiceNo = note.NoteNo,
                    InvoiceDate = note.NoteDate,
                    TaxableAmount = -note.SubTotal,
                    CGSTAmount = -(note.TotalGSTAmount / 2),
                    SGSTAmount = -(note.TotalGSTAmount / 2),
                    IGSTAmount = 0,
                    ITCAvailability = ITCAvailabilityStatus.Available.ToString()
                });
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue -= note.SubTotal;
                gstr1.GSTR3B.IntraStateSuppliesCGST -= note.TotalGSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST -= note.TotalGSTAmount / 2;
            }
            // Supplier debit notes are the positive mirror of the credit notes above, raising ITC
            // and the intra-state totals.
            foreach (var note in supplierDebits)
            {
                gstr1.ITCEntries.Add(new GSTR1ITCEntry
                {
                    Section = "B",
                    GSTIN = note.PartyGSTIN,
                    PartyName = parties.GetValueOrDefault(note.PartyId).Name ?? "",
                    InvoiceNo = note.NoteNo,
                    InvoiceDate = note.NoteDate,
                    TaxableAmount = note.SubTotal,
                    CGSTAmount = note.TotalGSTAmount / 2,
                    SGSTAmount = note.TotalGSTAmount / 2,
                    IGSTAmount = 0,
                    ITCAvailability = ITCAvailabilityStatus.Available.ToString()
                });
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue += note.SubTotal;
                gstr1.GSTR3B.IntraStateSuppliesCGST += note.TotalGSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST += note.TotalGSTAmount / 2;
            }

            // Only B2B, B2C Large and B2C Small rows are summed here; notes still in
            // CreditDebitNotes after the netting step are not part of these totals.
            gstr1.GSTR3B.OutwardSuppliesTaxable = gstr1.B2B.Sum(x => x.TaxableAmount) +
                                                   gstr1.B2CLarge.Sum(x => x.TaxableAmount) +
                                                   gstr1.B2CSmall.Sum(x => x.TaxableAmount);
            gstr1.GSTR3B.OutwardSuppliesIGST = gstr1.B2B.Sum(x => x.IGSTAmount) +
                                                gstr1.B2CLarge.Sum(x => x.IGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.IGSTAmount);
            // B2C Large rows carry IGST only, so they are left out of the CGST and SGST sums.
            gstr1.GSTR3B.OutwardSuppliesCGST = gstr1.B2B.Sum(x => x.CGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.CGSTAmount);
            gstr1.GSTR3B.OutwardSuppliesSGST = gstr1.B2B.Sum(x => x.SGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.SGSTAmount);

            // --- HSN and Document Series Summary ---
            gstr1.HSNSummary = await GenerateHSNSummaryAsync(fromDate, toDate);
            // The credit note series merges sales-return numbers with customer account credit note
            // numbers read by a separate query. Debit note numbers come from the notes already
            // loaded, skipping blank ones. The sales list passed here has already had its
            // stock-only series removed.
            gstr1.DocumentSummary = GenerateDocumentSeriesSummary(salesInvoices, creditNotes, customerDebitNotes.Where(n => !string.IsNullOrWhiteSpace(n.NoteNo)).Select(n => n.NoteNo).ToList(), await year.AccountCreditNotes.Where(n => n.IsForCustomer && n.IsGSTApplicable && n.NoteDate >= fromDate && n.NoteDate <= toDate).Select(n => n.NoteNo).ToListAsync());

            return gstr1;
        }

        /// <summary>
        /// Builds GSTR-3B outward supplies, eligible ITC and tax liability for the range.
        /// Registered parties are classed by GSTIN prefix, and all others count as intra-state.
        /// </summary>
        public async Task<GSTR3BData> GenerateGSTR3B(DateTime fromDate, DateTime toDate)
        {
            var gstr3B = new GSTR3BData
            {
                FromDate = fromDate,
                ToDate = toDate
            };

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return gstr3B;

            gstr3B.FirmGSTIN = firm;

            await using var masterContext = _dbManager!.GetMasterContext();
            var parties = await LoadGstParties(masterContext);
            var year = _dbManager.GetActiveYearContext();
            var salesInvoices = await year.SalesInvoices
                .Include(si => si.Items)
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

            var creditNotes = await year.CreditNotes
                .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate)
                .ToListAsync();

            // --- Outward Supplies (Model 3.1a) ---
            foreach (var invoice in salesInvoices)
            {
                var partyGstin = parties.GetValueOrDefault(invoice.PartyId).GSTIN;
                var isInterState = !string.IsNullOrEmpty(partyGstin) && IsInterStateTransaction(partyGstin, firm);

                // The same taxable value that InvoiceGstTaxable computes: subtotal less discount
                // plus other charges.
                gstr3B.OutwardSupplies.TaxableValue += invoice.SubTotal - invoice.Discount + invoice.OtherCharges;

                // Inter-state takes the invoice header GST as IGST, while the intra-state branch
                // sums the item GST amounts. An invoice whose header and line totals differ
                // therefore gives different figures in the two cases.
                if (isInterState)
                    gstr3B.OutwardSupplies.IGSTAmount += invoice.GSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount += GetTotalCGST(invoice.Items);
                    gstr3B.OutwardSupplies.SGSTAmount += GetTotalSGST(invoice.Items);
                }
            }

            // Sales returns reduce outward supplies. A party with a null or too-short GSTIN falls
            // to the intra-state branch, where the note GST is halved without rounding.
            foreach (var cn in creditNotes)
            {
                gstr3B.OutwardSupplies.TaxableValue -= NoteGstTaxable(cn);
                var cnGstin = parties.GetValueOrDefault(cn.PartyId).GSTIN;
                if (cnGstin != null && IsInterStateTransaction(cnGstin, firm!))
                    gstr3B.OutwardSupplies.IGSTAmount -= cn.GSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount -= cn.GSTAmount / 2;
                    gstr3B.OutwardSupplies.SGSTAmount -= cn.GSTAmount / 2;
                }
            }

            // Customer debit notes raise outward supplies; only the GSTIN stored on the note is
            // checked, not the party master.
            var customerDebitNotes = await year.AccountDebitNotes
                .AsNoTracking()
                .Where(n => n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            foreach (var dn in customerDebitNotes)
            {
                gstr3B.OutwardSupplies.TaxableValue += dn.SubTotal;
                if (dn.PartyGSTIN != null && IsInterStateTransaction(dn.PartyGSTIN, firm!))
                    gstr3B.OutwardSupplies.IGSTAmount += dn.TotalGSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount += dn.TotalGSTAmount / 2;
                    gstr3B.OutwardSupplies.SGSTAmount += dn.TotalGSTAmount / 2;
                }
            }

            // --- Eligible ITC Model (Model 3.1b) ---
            var purchases = await year.PurchaseInvoices
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .OrderBy(pi => pi.InvoiceDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchases);

            // Purchases are classed as in GSTR-1: inter-state only when the supplier has a GSTIN
            // whose state prefix differs from the firm's.
            foreach (var pi in purchases)
            {
                var supplierGstin = parties.GetValueOrDefault(pi.PartyId).GSTIN;
                var isInterState = !string.IsNullOrEmpty(supplierGstin) && IsInterStateTransaction(supplierGstin, firm);
                var (piIgst, piCgst, piSgst) = SplitPurchaseGst(pi, isInterState);
                // This data model keeps no ITC availability on a purchase, so every purchase
                // counts as Available.
                var itcAvailability = ITCAvailabilityStatus.Available;

                if (itcAvailability == ITCAvailabilityStatus.Blocked)
                {
                    // Blocked under Section 17(5) → goes to 4D
                    gstr3B.NotAvailableITC.IGSTAmount += piIgst;
                    gstr3B.NotAvailableITC.CGSTAmount += piCgst;
                    gstr3B.NotAvailableITC.SGSTAmount += piSgst;
                }
                else
                {
                    // Inter-state purchase GST goes wholly to IGST credit; intra-state purchase
                    // GST goes to equal CGST and SGST credit.
                    if (isInterState)
                        gstr3B.EligibleITC.IGSTAmount += piIgst;
                    else
                    {
                        gstr3B.EligibleITC.CGSTAmount += piCgst;
                        gstr3B.EligibleITC.SGSTAmount += piSgst;
                    }
                }
            }

            // Purchase returns reduce CGST and SGST credit by half the note GST each; IGST credit
            // is not reduced here.
            var purchaseRPs = await year.DebitNotes
                .Where(pr => pr.NoteDate >= fromDate && pr.NoteDate <= toDate)
                .ToListAsync();
            foreach (var pr in purchaseRPs)
            {
                gstr3B.EligibleITC.CGSTAmount -= pr.GSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount -= pr.GSTAmount / 2;
            }

            // Supplier credit notes reduce credit the same way, and the supplier debit notes below
            // add it back.
            var supplierCreditsR3B = await year.AccountCreditNotes
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var cn in supplierCreditsR3B)
            {
                gstr3B.EligibleITC.CGSTAmount -= cn.TotalGSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount -= cn.TotalGSTAmount / 2;
            }

            var supplierDebitsR3B = await year.AccountDebitNotes
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var dn in supplierDebitsR3B)
            {
                gstr3B.EligibleITC.CGSTAmount += dn.TotalGSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount += dn.TotalGSTAmount / 2;
            }

            // --- Tax Liability (= Output Supplies - Eligible ITC) ---
            gstr3B.TaxLiability.IGSTAmount = gstr3B.OutwardSupplies.IGSTAmount - gstr3B.EligibleITC.IGSTAmount;
            gstr3B.TaxLiability.CGSTAmount = gstr3B.OutwardSupplies.CGSTAmount - gstr3B.EligibleITC.CGSTAmount;
            gstr3B.TaxLiability.SGSTAmount = gstr3B.OutwardSupplies.SGSTAmount - gstr3B.EligibleITC.SGSTAmount;

            return gstr3B;
        }

        /// <summary>
        /// Builds GSTR-2 inward data: one B2B row per purchase, registered or not; credit/debit
        /// note rows for suppliers with a usable GSTIN; and one document-series row covering the
        /// purchases in the range.
        /// </summary>
        public async Task<GSTR2Data> GenerateGSTR2(DateTime fromDate, DateTime toDate)
        {
            var gstr2 = new GSTR2Data { FromDate = fromDate, ToDate = toDate };

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return gstr2;

            gstr2.FirmGSTIN = firm;

            await using var masterContext = _dbManager!.GetMasterContext();
            var parties = await LoadGstParties(masterContext);
            var year = _dbManager.GetActiveYearContext();

            var purchases = await year.PurchaseInvoices
                .Include(pi => pi.Items)
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .OrderBy(pi => pi.InvoiceDate).ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchases);

            foreach (var pi in purchases)
            {
                var supplier = parties.GetValueOrDefault(pi.PartyId);
                var supplierGstin = supplier.GSTIN ?? "";
                // Applies only to a supplier without a GSTIN whose state is a union territory: its
                // GSTIN field gets a value built from the "UIN_" prefix and the state's GST code.
                // Other unregistered suppliers keep an empty GSTIN.
                if (string.IsNullOrWhiteSpace(supplierGstin))
                {
                    var state = supplier.StateId != null
                        ? await masterContext.States.FindAsync(supplier.StateId.Value)
                        : null;
                    if (state?.IsUnionTerritory == true)
                        supplierGstin = $"UIN_{state.GSTCode}󏿰";
                }

                // Inter-state is judged from the master GSTIN, not the value built above, so those
                // union-territory rows still get a CGST/SGST split.
                var (piIgst, piCgst, piSgst) = SplitPurchaseGst(pi, !string.IsNullOrEmpty(supplier.GSTIN) && IsInterStateTransaction(supplier.GSTIN, firm));
                // InvoiceNo prefers the supplier's own bill number. GSTRate is the most frequent
                // non-zero line rate, or 0 when the invoice has no such line.
                gstr2.B2B.Add(new GSTR2B2BInvoice
                {
                    GSTIN = supplierGstin,
                    PartyName = supplier.Name ?? "",
                    InvoiceNo = pi.PartyBillNo ?? pi.InvoiceNo,
                    InvoiceDate = pi.InvoiceDate,
                    TaxableAmount = InvoiceGstTaxable(pi),
                    GSTAmount = piCgst + piSgst + piIgst,
                    CGSTAmount = piCgst,
                    SGSTAmount = piSgst,
                    IGSTAmount = piIgst,
                    InvoiceValue = pi.NetTotal,
                    GSTRate = GetDominantRate(pi.Items.Select(i => i.GSTRate)),
                    PlaceOfSupply = GetPlaceOfSupply(supplier.StateId, masterContext),
                    InvoiceType = "Regular",
                    // This data model keeps no ITC availability on a purchase: every purchase is Available.
                    ITCEligible = true
                });
            }

            var purchaseReturns = await year.DebitNotes
                .Include(pr => pr.Items)
                .Where(pr => pr.NoteDate >= fromDate && pr.NoteDate <= toDate)
                .ToListAsync();
            // Purchase returns become negative "DebitNote" rows: taxable value, GST and note value
            // are negated before AddSupplierAccountNote, which drops parties without a usable
            // GSTIN.
            foreach (var pr in purchaseReturns)
                AddSupplierAccountNote(gstr2, parties.GetValueOrDefault(pr.PartyId).GSTIN ?? "", parties.GetValueOrDefault(pr.PartyId).StateId, firm, masterContext, "DebitNote", pr.NoteNo, pr.NoteDate, -NoteGstTaxable(pr), -pr.GSTAmount, -pr.NetAmount, GetDominantRate(pr.Items?.Select(i => i.GSTRate)), null);

            var supplierCredits = await year.AccountCreditNotes
                .Include(n => n.Items)
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            // Supplier credit notes are also typed "DebitNote" with negated amounts. The note's
            // own GSTIN takes priority over the party master, and the note reference fills the
            // original invoice number.
            foreach (var note in supplierCredits)
                AddSupplierAccountNote(gstr2, note.PartyGSTIN ?? parties.GetValueOrDefault(note.PartyId).GSTIN ?? "", parties.GetValueOrDefault(note.PartyId).StateId, firm, masterContext, "DebitNote", note.NoteNo, note.NoteDate, -note.SubTotal, -note.TotalGSTAmount, -note.NetAmount, GetDominantRate(note.Items?.Select(i => i.GSTRate)), note.Reference);

            var supplierDebits = await year.AccountDebitNotes
                .Include(n => n.Items)
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            // Supplier debit notes are typed "CreditNote" with positive amounts.
            foreach (var note in supplierDebits)
                AddSupplierAccountNote(gstr2, note.PartyGSTIN ?? parties.GetValueOrDefault(note.PartyId).GSTIN ?? "", parties.GetValueOrDefault(note.PartyId).StateId, firm, masterContext, "CreditNote", note.NoteNo, note.NoteDate, note.SubTotal, note.TotalGSTAmount, note.NetAmount, GetDominantRate(note.Items?.Select(i => i.GSTRate)), note.Reference);

            // --- HSN Summary ---
            var hsnGroups = new Dictionary<string, HSNSummaryRow>();

            gstr2.HSNSummary = hsnGroups.Values.OrderBy(r => r.HSNCode).ThenBy(r => r.GSTRate).ToList();

            // Prefix and FromNumber both hold the first purchase's full invoice number, and
            // ToNumber holds the last, in the date-then-id order of the query after stock-only
            // removal. Nothing is marked cancelled, so the net count equals the total.
            if (purchases.Count > 0)
            {
                gstr2.AOupl.PartA.DocumentSeries.Add(new GSTR2DocumentSeries
                {
                    Prefix = purchases[0].InvoiceNo,
                    FromNumber = purchases[0].InvoiceNo,
                    ToNumber = purchases[^1].InvoiceNo,
                    TotalIssued = purchases.Count,
                    NetIssued = purchases.Count
                });
            }

            return gstr2;
        }

        /// <summary>
        /// Adds one GSTR-2 note row. A GSTIN shorter than two characters means no row is added.
        /// Otherwise the GST goes to IGST when inter-state, or into unrounded halves: -180
        /// intra-state gives CGST -90 and SGST -90.
        /// </summary>
        private void AddSupplierAccountNote(GSTR2Data gstr2, string gstin, int? stateId,
            string firmGstin, MasterDbContext masterContext, string noteType, string noteNo,
            DateTime noteDate, decimal taxable, decimal gst, decimal noteValue,
            decimal rate, string? originalInvoiceNo)
        {
            if (gstin.Length < 2) return;
            var isInterState = IsInterStateTransaction(gstin, firmGstin);
            gstr2.CreditDebitNotes.Add(new GSTR2CreditDebitNote
            {
                NoteType = noteType,
                NoteNo = noteNo,
                NoteDate = noteDate,
                SupplierGstin = gstin,
                OriginalInvoiceNo = originalInvoiceNo ?? "",
                TaxableValue = taxable,
                GstRate = rate,
                IgstAmount = isInterState ? gst : 0,
                CgstAmount = isInterState ? 0 : gst / 2,
                SgstAmount = isInterState ? 0 : gst / 2,
                NoteValue = noteValue,
                PlaceOfSupply = GetPlaceOfSupply(stateId, masterContext)
            });
        }

        /// <summary>
        /// Builds the HSN summary by grouping sales lines, then merging the purchase-side rows from
        /// GetHSNSummaryAsync into sales rows that share HSN code and rate. The result is sorted by
        /// code and then rate.
        /// </summary>
        public async Task<List<HSNSummaryRow>> GenerateHSNSummary(DateTime fromDate, DateTime toDate)
        {
            var rows = new List<HSNSummaryRow>();

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return rows;

            await using var masterContext = _dbManager!.GetMasterContext();
            var parties = await LoadGstParties(masterContext);
            // Maps each HSN id to its code, so that a product's HSNId can be shown as a code in
            // the row.
            var hsnCodes = await masterContext.HSNs.AsNoTracking().ToDictionaryAsync(h => h.Id, h => h.Code);
            var year = _dbManager.GetActiveYearContext();
            var salesInvoices = await year.SalesInvoices

                .Include(si => si.Items)
                .ThenInclude(si => si.Product)
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

                        // Removing stock-only series before grouping keeps their lines out of the
                        // summary.
                        ExcludeStockOnlySales(year, salesInvoices);

            // Lines with a product group by product id alone, so one product sold at 5% and at 12%
            // forms a single group whose rate is taken from its first line. Lines without a
            // product group by their own HSN code and rate, for example "U|1006|5".
            string? keyOf(int? productId, string gstCode = "", decimal gstRate = 0m) => productId != null ? $"P|{productId}" : $"U|{gstCode}|{gstRate}";

            var groups = new Dictionary<string, (string? hsn, string desc, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst)>();

            foreach (var inv in salesInvoices)
            {
                                var partyGstin = parties.GetValueOrDefault(inv.PartyId).GSTIN;
                var isInterState = !string.IsNullOrEmpty(partyGstin) && IsInterStateTransaction(partyGstin, firm);
                foreach (var it in inv.Items)
                {
                   var key = keyOf(it.ProductId, it.HSNCode ?? "", it.GSTRate);
                   // Uses the line's stored tax amounts, picked by the invoice-level inter-state
                   // test. For intra-state it adds CGST and SGST, and the sum is split again
                   // below.
                   var applied = (isInterState ? it.IgstAmount : it.CgstAmount + it.SgstAmount);   // tax on the LINE
                                       if (!groups.TryGetValue(key, out var g))
                   { var p = it.Product;
                     // Group details come from the first line seen. The HSN code comes from the
                     // product's HSN id when set, otherwise from the line's code. Description and
                     // unit come from the product and are empty or null for lines without a
                     // product.
                     g = (p?.HSNId != null ? hsnCodes.GetValueOrDefault(p.HSNId.Value) : it.HSNCode, p?.ItemName ?? "", p?.PrimaryUnit, it.GSTRate, 0, 0, 0, 0);
                     groups[key] = g; }
                   // taxable = the line's GST-taxable amount (the line amount holds taxable value plus GST).
                   g.taxable += it.Amount - it.GSTAmount;
                                       // The intra-state tax is halved without rounding, so a
                                       // group's CGST and SGST are always equal.
                                       if (isInterState) g.igst += applied;
                   else { g.cgst += applied / 2; g.sgst += applied / 2; }
                   // The tuple is a value type and g is a copy, so the updated value must be
                   // written back or the sums would be lost.
                   groups[key] = g;
                }
            }

            // A blank unit defaults the UQC to "NOS-NUMBERS".
            foreach (var (k, v) in groups)
            {
                rows.Add(new HSNSummaryRow
                {
                    HSNCode = v.hsn ?? "",
                    Description = v.desc,
                    UQC = !string.IsNullOrWhiteSpace(v.unit) ? v.unit! : "NOS-NUMBERS",
                    Rate = v.rate,
                    TaxableValue = v.taxable,
                    IntegratedTax = v.igst,
                    CentralTax = v.cgst,
                    StateTax = v.sgst
                });
            }

            // Purchases, supplier notes and expense vouchers for the same range feed the
            // purchase-side rows; stock-only purchase series are dropped first.
            var purchaseInvoices = await year.PurchaseInvoices
                .Include(pi => pi.Items)
                .ThenInclude(i => i.Product)
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .OrderBy(pi => pi.InvoiceDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchaseInvoices);

            var supplierCredits = await year.AccountCreditNotes
                .Include(n => n.Items)
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var supplierDebits = await year.AccountDebitNotes
                .Include(n => n.Items)
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable &&
                            n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var purchaseExpenses = await year.PurchaseExpenseVouchers
                .Include(e => e.Items)
                .Where(e => e.VoucherDate >= fromDate && e.VoucherDate <= toDate)
                .ToListAsync();
                        // Purchase rows are built separately and then merged into the sales rows
                        // by HSN code and rate.
                        // GetHSNSummaryAsync fills the GSTRate/IGST/CGST/SGST names of the row; the
                        // merge below reads Rate/IntegratedTax/CentralTax/StateTax.
                        var purchaseHsn = (await GetHSNSummaryAsync(masterContext, purchaseInvoices, supplierCredits, supplierDebits, purchaseExpenses, firm))
                            .Select(r => { r.Rate = r.GSTRate; r.IntegratedTax = r.IGSTAmount; r.CentralTax = r.CGSTAmount; r.StateTax = r.SGSTAmount; return r; })
                            .ToList();

            // Each purchase row is added into the first sales row with the same HSN code and rate,
            // or appended when there is none. An appended row can absorb a later purchase row with
            // the same key. The final sort makes the backward walk irrelevant to the output order.
            for (int i = purchaseHsn.Count - 1; i >= 0; i--)
            {
                var row = purchaseHsn[i];
                var existing = rows.FirstOrDefault(r => r.HSNCode == row.HSNCode && r.Rate == row.Rate);
                if (existing == null)
                    rows.Add(row);
                else
                {
                    existing.TaxableValue += row.TaxableValue;
                    existing.IntegratedTax += row.IntegratedTax;
                    existing.CentralTax += row.CentralTax;
                    existing.StateTax += row.StateTax;
                }
            }

            return rows.OrderBy(r => r.HSNCode).ThenBy(r => r.Rate).ToList();
        }

        /// <summary>
        /// Returns the most frequent line rate. On a tie, GroupBy keeps first-seen order and
        /// OrderByDescending is stable, so rates 5, 12, 12, 5 give 5.
        /// </summary>
        private decimal GetDominantGSTRate(List<SalesInvoiceItem> items)
        {
            if (items == null || items.Count == 0)
                return 0;
            return items.GroupBy(i => i.GSTRate).OrderByDescending(g => g.Count()).First().Key;
        }

        /// <summary>
        /// Half the summed line GST, rounded. GetTotalSGST computes the same value, so the two
        /// heads are always equal; line GST totalling 18.05 gives 9.02 each.
        /// </summary>
        private decimal GetTotalCGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            return Math.Round(items.Sum(i => i.GSTAmount) / 2, 2);
        }

        private decimal GetTotalSGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            return Math.Round(items.Sum(i => i.GSTAmount) / 2, 2);
        }

        /// <summary>
        /// The whole line GST sum rounded to two places, or 0 for a null list.
        /// </summary>
        private decimal GetTotalIGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            return Math.Round(items.Sum(i => i.GSTAmount), 2);
        }

        /// <summary>
        /// Find checks the context's tracked entities before querying. A null id or an unknown
        /// state gives "Unknown"; otherwise GstReturnFormatting formats the state's GST code and
        /// name.
        /// </summary>
        private string GetPlaceOfSupply(int? stateId, MasterDbContext masterContext)
        {
            if (stateId == null)
                return "Unknown";

            var state = masterContext.States.Find(stateId.Value);
            if (state == null)
                return "Unknown";

            return GstReturnFormatting.FormatPlaceOfSupply(state.GSTCode, state.Name);
        }

        /// <summary>
        /// Returns the most frequent positive rate, with the first one seen winning ties. Zero and
        /// negative rates are ignored, so an empty or all-zero list gives 0, as a null one does.
        /// </summary>
        private static decimal GetDominantRate(IEnumerable<decimal>? rates)
        {
            if (rates == null) return 0m;
            return rates.Where(r => r > 0).GroupBy(r => r).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        }

        /// <summary>
        /// Adds one row each for invoices, credit notes and debit notes when that list is not
        /// empty. Numbers are sorted as strings, so "INV10" comes before "INV9", and the first and
        /// last sorted numbers become the range. Cancelled is always 0.
        /// </summary>
        private List<GSTR1DocumentSummary> GenerateDocumentSeriesSummary(List<SalesInvoice> salesInvoices, List<CreditNote> creditNotes, List<string> customerDebitNoteNumbers, List<string> extraCreditNoteNumbers)
        {
            var summary = new List<GSTR1DocumentSummary>();

            // Invoices
            if (salesInvoices.Count > 0)
            {
                var docNumbers = salesInvoices.Select(si => si.InvoiceNo).OrderBy(n => n).ToList();
                summary.Add(new GSTR1DocumentSummary
                {
                    DocumentType = "Invoices for outward supply",
                    SeriesPrefix = ExtractPrefix(docNumbers.First()),
                    FromNumber = docNumbers.First(),
                    ToNumber = docNumbers.Last(),
                    TotalIssued = docNumbers.Count,
                    Cancelled = 0,
                    NetIssued = docNumbers.Count
                });
            }

            // Credit notes
            var cnNumbers = creditNotes.Select(cn => cn.NoteNo).Concat(extraCreditNoteNumbers)
                .Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n).ToList();
            if (cnNumbers.Count > 0)
            {
                summary.Add(new GSTR1DocumentSummary
                {
                    DocumentType = "Credit Note",
                    SeriesPrefix = ExtractPrefix(cnNumbers.First()),
                    FromNumber = cnNumbers.First(),
                    ToNumber = cnNumbers.Last(),
                    TotalIssued = cnNumbers.Count,
                    Cancelled = 0,
                    NetIssued = cnNumbers.Count
                });
            }

            // Debit notes
            var dnNumbers = customerDebitNoteNumbers.Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n).ToList();
            if (dnNumbers.Count > 0)
            {
                summary.Add(new GSTR1DocumentSummary
                {
                    DocumentType = "Debit Note",
                    SeriesPrefix = ExtractPrefix(dnNumbers.First()),
                    FromNumber = dnNumbers.First(),
                    ToNumber = dnNumbers.Last(),
                    TotalIssued = dnNumbers.Count,
                    Cancelled = 0,
                    NetIssued = dnNumbers.Count
                });
            }

            return summary;
        }

        /// <summary>
        /// Groups the line taxable value and GST by rate before allocation; AllocateHeader shares
        /// the header taxable by each rate's taxable value and keeps each rate's GST.
        /// </summary>
        private static List<(decimal key, decimal taxable, decimal igst)> SplitHeaderByRate(IEnumerable<(decimal key, decimal taxable, decimal igst)> source, decimal headerTaxable, decimal headerGst)
        {
            // Lines sharing a rate are summed before AllocateHeader runs. For example, lines (5%,
            // 400, 20), (5%, 600, 30) and (18%, 3000, 540) become (5%, 1000, 50) and (18%, 3000,
            // 540).
            return AllocateHeader(source.GroupBy(x => x.key).Select(g => (g.Key, g.Sum(x => x.taxable), g.Sum(x => x.igst))).ToList(), headerTaxable, headerGst).Select(x => (x.Key, x.Taxable, x.Gst)).ToList();
        }

        /// <summary>
        /// 2,50,000 in Indian digit grouping, that is 250000. Invoices must be strictly above it,
        /// while notes at or below it count as small.
        /// </summary>
        private const decimal B2CLargeThreshold = 2_50_000m;

        /// <summary>
        /// The GST-taxable header value is subtotal less footer discount plus other charges; the
        /// purchase overload computes the same sum.
        /// </summary>
        private static decimal InvoiceGstTaxable(SalesInvoice invoice) => invoice.SubTotal - invoice.Discount + invoice.OtherCharges;
        private static decimal InvoiceGstTaxable(PurchaseInvoice invoice) => invoice.SubTotal - invoice.Discount + invoice.OtherCharges;
        /// <summary>
        /// For returns the base is the note Amount less footer discount plus other charges.
        /// </summary>
        private static decimal NoteGstTaxable(CreditNote note) => note.Amount - note.FooterDiscount + note.OtherCharges;
        private static decimal NoteGstTaxable(DebitNote note) => note.Amount - note.FooterDiscount + note.OtherCharges;

        /// <summary>
        /// Shares the header taxable among the groups by the weight of each group's taxable value.
        /// Every group but the last keeps its own rounded GST, and the last takes whatever remains
        /// of both header totals, so the rows add up exactly. Example: groups (5%, 1000, 50) and
        /// (18%, 3000, 540) with header taxable 3900 and GST 590 give (975, 50) and (2925, 540).
        /// </summary>
        private static List<(TKey Key, decimal Taxable, decimal Gst)> AllocateHeader<TKey>(IReadOnlyList<(TKey Key, decimal Taxable, decimal Gst)> groups, decimal headerTaxable, decimal headerGst)
        {
            if (groups.Count == 0) return new List<(TKey Key, decimal Taxable, decimal Gst)>();
            // Weights are absolute values, so a negative line taxable still gets a positive share.
            var weights = groups.Select(g => g.Taxable == 0 ? 0 : Math.Abs(g.Taxable)).ToList();
            var totalWeight = weights.Sum();
            var result = new List<(TKey Key, decimal Taxable, decimal Gst)>(groups.Count);
            decimal taxableTotal = 0, gstTotal = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                var isLast = i == groups.Count - 1;
                // When every weight is zero, the first group takes the whole header taxable and
                // the rest get zero, because taxableTotal then already equals the header.
                var taxable = (isLast || totalWeight == 0) ? headerTaxable - taxableTotal : Math.Round(headerTaxable * weights[i] / totalWeight, 2);
                // Because the last group takes headerGst minus the others, any gap between the
                // header GST and the line GST shows up entirely on the last rate row.
                var gst = isLast ? headerGst - gstTotal : Math.Round(groups[i].Gst, 2);
                taxableTotal += taxable; gstTotal += gst;
                result.Add((groups[i].Key, taxable, gst));
            }
            return result;
        }

        /// <summary>
        /// Writes one B2B or B2C Large row per GST rate of the invoice; each row repeats the
        /// invoice's full NetTotal as InvoiceValue.
        /// </summary>
        private static void AddRateLines(SalesInvoice invoice, bool isInterState, string gstin, string partyName, string placeOfSupply,
            List<GSTR1B2BInvoice> b2b, List<GSTR1B2CLargeInvoice> b2cl, bool isB2B)
        {
            var taxable = InvoiceGstTaxable(invoice);
            var splits = SplitHeaderByRate((invoice.Items ?? new List<SalesInvoiceItem>()).Select(i => (i.GSTRate, i.Amount - i.GSTAmount, i.GSTAmount)), taxable, invoice.GSTAmount);
            // With no items, the whole header taxable and GST go to one row at rate 0.
            if (splits.Count == 0) splits.Add((0, taxable, invoice.GSTAmount)); // no lines yet saved
            foreach (var s in splits)
            {
                // B2B rows split the GST into rounded halves when intra-state and carry rounded
                // IGST otherwise; B2C Large rows carry IGST only.
                if (isB2B)
                    b2b.Add(new GSTR1B2BInvoice
                    {
                        GSTIN = gstin, PartyName = partyName, InvoiceNo = invoice.InvoiceNo, InvoiceDate = invoice.InvoiceDate,
                        TaxableAmount = s.taxable,
                        CGSTAmount = isInterState ? 0 : Math.Round(s.igst / 2, 2), SGSTAmount = isInterState ? 0 : Math.Round(s.igst / 2, 2), // statutory half-split per rate
                        IGSTAmount = isInterState ? Math.Round(s.igst, 2) : 0,
                        InvoiceValue = invoice.NetTotal, GSTRate = s.key, IsInterState = isInterState, PlaceOfSupply = placeOfSupply
                    });
                else
                    b2cl.Add(new GSTR1B2CLargeInvoice
                    {
                        InvoiceNo = invoice.InvoiceNo, InvoiceDate = invoice.InvoiceDate, PlaceOfSupply = placeOfSupply,
                        TaxableAmount = s.taxable, IGSTAmount = Math.Round(s.igst, 2), InvoiceValue = invoice.NetTotal, GSTRate = s.key
                    });
            }
        }

        /// <summary>
        /// Adds one GSTR-1 note row per rate. Registered means a non-blank GSTIN of at least two
        /// characters. An unregistered party is inter-state only when both its state and the firm's
        /// state are known and differ.
        /// </summary>
        private void AddGstr1Note(GSTR1Data gstr1, string? gstin, string partyName, int? stateId,
            string firmGstin, int? firmStateId, MasterDbContext masterContext, string noteNo, DateTime noteDate,
            string noteType, decimal taxable, decimal gst, decimal noteValue, IEnumerable<(decimal key, decimal taxable, decimal igst)> lines, string? originalInvoiceNo)
        {
            var registered = !string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2;
            var isInterState = registered ? IsInterStateTransaction(gstin!, firmGstin) : (stateId.HasValue && firmStateId.HasValue && stateId.Value != firmStateId.Value);
            // One row per GST rate, split from the header as a bill's rows are; a note with no
            // lines keeps one row at rate 0.
            var splits = SplitHeaderByRate(lines, taxable, gst);
            // Same fallback as for invoices: a note without lines keeps its header amounts at rate
            // 0.
            if (splits.Count == 0) splits.Add((0, taxable, gst));
            foreach (var s in splits)
                gstr1.CreditDebitNotes.Add(new GSTR1CreditDebitNote
                {
                    NoteNo = noteNo, NoteDate = noteDate, NoteType = noteType,
                    GSTIN = registered ? gstin : null, PartyName = partyName ?? "", OriginalInvoiceNo = originalInvoiceNo,
                    TaxableAmount = s.taxable,
                    CGSTAmount = isInterState ? 0 : Math.Round(s.igst / 2, 2), SGSTAmount = isInterState ? 0 : Math.Round(s.igst / 2, 2),
                    IGSTAmount = isInterState ? Math.Round(s.igst, 2) : 0,
                    NoteValue = noteValue, PlaceOfSupply = GetPlaceOfSupply(stateId, masterContext), GstRate = s.key
                });
        }

        /// <summary>
        /// Moves unregistered notes with no IGST, or with a value of at most 2,50,000, out of
        /// CreditDebitNotes and into B2C Small, keyed as direct B2C sales are; unregistered
        /// inter-state notes above the threshold stay as notes. A credit note with taxable 1000 and
        /// halves of 90 lowers its B2C Small entry by 1000, 90 and 90.
        /// </summary>
        private static void NetUnregisteredNotesIntoB2CSmall(GSTR1Data gstr1)
        {
            // unregistered notes that are intra-state or ≤2.5L -> B2C small (same row a direct B2C sale tags)
            var smallNotes = gstr1.CreditDebitNotes.Where(n => string.IsNullOrWhiteSpace(n.GSTIN) && (n.IGSTAmount == 0 || n.NoteValue <= B2CLargeThreshold)).ToList();
            if (smallNotes.Count == 0) return;
            gstr1.CreditDebitNotes.RemoveAll(smallNotes.Contains);
            foreach (var note in smallNotes)
            {
                // Types starting with "D" add; any other type, here "C", subtracts.
                var sign = note.NoteType.StartsWith('D') ? 1m : -1m;
                var entry = gstr1.B2CSmall.FirstOrDefault(x => x.PlaceOfSupply == note.PlaceOfSupply && x.GSTRate == note.GstRate);
                if (entry == null) { entry = new GSTR1B2CSmallEntry { PlaceOfSupply = note.PlaceOfSupply, GSTRate = note.GstRate }; gstr1.B2CSmall.Add(entry); }
                entry.TaxableAmount += sign * note.TaxableAmount; entry.CGSTAmount += sign * note.CGSTAmount; entry.SGSTAmount += sign * note.SGSTAmount; entry.IGSTAmount += sign * note.IGSTAmount;
            }
        }

        /// <summary>
        /// Party GSTIN, name and state by id. Transactions carry only the party id, so the GST
        /// reports read these from the master parties.
        /// </summary>
        private static async Task<Dictionary<int, (string? GSTIN, string? Name, int? StateId)>> LoadGstParties(MasterDbContext masterContext)
        {
            // Loads every party once, keeping only id, GSTIN, name and state, so the loops can
            // look parties up without further queries.
            return (await masterContext.Parties.AsNoTracking()
                    .Select(p => new { p.Id, p.GSTIN, p.Name, p.StateId })
                    .ToListAsync())
                .ToDictionary(p => p.Id, p => ((string?)p.GSTIN, (string?)p.Name, p.StateId));
        }

        /// <summary>
        /// A purchase keeps one GST total; it is IGST for an inter-state supplier and an even
        /// CGST/SGST split otherwise.
        /// </summary>
        private static (decimal Igst, decimal Cgst, decimal Sgst) SplitPurchaseGst(PurchaseInvoice invoice, bool isInterState)
            => isInterState ? (invoice.GSTAmount, 0m, 0m) : (0m, invoice.GSTAmount / 2, invoice.GSTAmount / 2);

        /// <summary>
        /// Removes in place each invoice whose document series
        /// StockOnlySeriesHelper.ShouldIncludeInvoiceSeries rejects against the year's stock-only
        /// sales series ids. Callers keep using the shortened list.
        /// </summary>
        private static void ExcludeStockOnlySales(YearDbContext year, List<SalesInvoice> invoices)
        {
            var stockOnlyIds = StockOnlySeriesHelper.Load(year).StockOnlySalesSeriesIds;
            invoices.RemoveAll(si => !StockOnlySeriesHelper.ShouldIncludeInvoiceSeries(si.DocumentSeriesId, stockOnlyIds, false));
        }

        /// <summary>
        /// Applies the same filter to purchases, against the stock-only purchase series ids.
        /// </summary>
        private static void ExcludeStockOnlyPurchases(YearDbContext year, List<PurchaseInvoice> invoices)
        {
            var stockOnlyIds = StockOnlySeriesHelper.Load(year).StockOnlyPurchaseSeriesIds;
            invoices.RemoveAll(pi => !StockOnlySeriesHelper.ShouldIncludeInvoiceSeries(pi.DocumentSeriesId, stockOnlyIds, false));
        }

        /// <summary>
        /// Returns everything up to and including the last non-digit: "INV/A/0012" gives "INV/A/",
        /// an all-digit "12345" gives "", and "ABC" stays "ABC".
        /// </summary>
        private string ExtractPrefix(string documentNumber)
        {
            if (string.IsNullOrEmpty(documentNumber))
                return "";

            int lastNonDigitIndex = -1;
            for (int i = documentNumber.Length - 1; i >= 0; i--)
            {
                if (!char.IsDigit(documentNumber[i]))
                {
                    lastNonDigitIndex = i;
                    break;
                }
            }

            if (lastNonDigitIndex < 0)
                return "";

            return documentNumber.Substring(0, lastNonDigitIndex + 1);
        }
    }
}
