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
        private readonly IDatabaseManager? _dbManager;
        private readonly IFirmContextService? _firmContext;

        /// <summary>
        /// Constructing with the empty constructor leaves both dependencies null. Only ComputeGST
        /// and IsInterStateTransaction work then, and the report methods return empty results
        /// because GetFirmGstin returns "".
        /// </summary>
        public GSTEngine(IDatabaseManager dbManager, IFirmContextService firmContext)
        {
            _dbManager = dbManager;
            _firmContext = firmContext;
        }

        public GSTEngine()
        {
            _dbManager = null;
            _firmContext = null;
        }

        /// <summary>
        /// Intra-state tax is split into two half rates, each rounded to paise on its own, so CGST
        /// plus SGST can differ by one paisa from the single rounded total that inter-state uses.
        /// Example: 1000 at 18% gives CGST 90 and SGST 90 intra-state, or IGST 180 inter-state.
        /// </summary>
        public GSTResult ComputeGST(decimal taxableAmount, decimal gstRate, bool isInterState)
        {
            var result = new GSTResult { TaxableAmount = taxableAmount, IsInterState = isInterState };
            // Math.Round with no mode uses banker's rounding, so an exact half paisa rounds to the
            // even value.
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
            result.TotalTax = result.CGSTAmount + result.SGSTAmount + result.IGSTAmount;
            return result;
        }

        public bool IsInterStateTransaction(string partyGstin, string firmGstin)
        {
            // A missing GSTIN on either side counts as intra-state rather than raising an error.
            if (string.IsNullOrEmpty(partyGstin) || string.IsNullOrEmpty(firmGstin))
                return false;

            if (partyGstin.Length < 2 || firmGstin.Length < 2)
                return false;

            var partyStateCode = partyGstin.Substring(0, 2);
            var firmStateCode = firmGstin.Substring(0, 2);
            // The state is the first two characters of the GSTIN. Example: "27..." against "29..."
            // is inter-state.
            return !string.Equals(partyStateCode, firmStateCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the active firm from the context. Without a context it falls back to the first
        /// firm in the master database, and it returns "" when there is neither.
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

        public async Task<GSTR1Data> GenerateGSTR1(DateTime fromDate, DateTime toDate)
        {
            var gstr1 = new GSTR1Data { FromDate = fromDate, ToDate = toDate };

            var firm = GetFirmGstin();
            // With no firm GSTIN the report comes back empty, and the database is never touched.
            if (string.IsNullOrEmpty(firm))
                return gstr1;

            gstr1.FirmGSTIN = firm;

            // The firm's own GSTNo from the master table overrides the context value when present,
            // so the two can differ.
            await using var masterContext = _dbManager!.GetMasterContext();
            var firmInfo = await masterContext.MainFirms.AsNoTracking().FirstOrDefaultAsync();
            firm = firmInfo?.GSTNo ?? firm;
            gstr1.FirmGSTIN = firm;

            var year = _dbManager.GetYearContext();
            var salesInvoices = await year.SalesInvoices

                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate && !si.IsCancelled)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

            var creditNotes = await year.CreditNotes

                .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate && !cn.IsCancelled)
                .ToListAsync();

            var customerDebitNotes = await year.AccountDebitNotes
                .AsNoTracking()
                .Where(n => n.IsActive && n.DebitType == "Customer" &&
                            n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .ToListAsync();

            // Exclude stock-only sales invoice series (e.g. Adjustment ADJ0000/I4-...) from GSTR-1
            ExcludeStockOnlySales(year, salesInvoices);

            // --- B2B, B2C Large, B2C Small, Credit/Debit Notes ---
            foreach (var invoice in salesInvoices)
            {
                // A sale with no party GSTIN is always treated as intra-state here, so B2C large
                // below only ever sees invoices that have a GSTIN, and those have already gone to
                // B2B.
                var isInterState = !string.IsNullOrEmpty(invoice.PartyGSTIN) && IsInterStateTransaction(invoice.PartyGSTIN, firm);
                var gstPct = GetDominantGSTRate(invoice.Items);
                var cgst = GetTotalCGST(invoice.Items);
                var sgst = GetTotalSGST(invoice.Items);
                var igst = GetTotalIGST(invoice.Items);

                var pos = GetPlaceOfSupply(invoice.StateId, masterContext);

                // Any GSTIN of two or more characters marks the buyer as registered, and the
                // invoice goes to B2B split by rate.
                if (!string.IsNullOrWhiteSpace(invoice.PartyGSTIN) && invoice.PartyGSTIN.Length >= 2)
                {
                    AddRateLines(invoice, isInterState, invoice.PartyGSTIN, invoice.PartyName, pos, gstr1.B2B, gstr1.B2CLarge, true);
                }
                else if (invoice.NetTotal > B2CLargeThreshold && isInterState)
                {
                    var b2cLargeInvoice = new GSTR1B2CLargeInvoice
                    {
                        InvoiceNo = invoice.InvoiceNo,
                        InvoiceDate = invoice.InvoiceDate,
                        PlaceOfSupply = pos,
                        TaxableAmount = InvoiceGstTaxable(invoice),
                        IGSTAmount = igst,
                        InvoiceValue = invoice.NetTotal,
                        GSTRate = gstPct
                    };
                    gstr1.B2CLarge.Add(b2cLargeInvoice);
                }
                else
                {
                    // B2C small - unregistered buyer
                    var existing = gstr1.B2CSmall.FirstOrDefault(x => x.PlaceOfSupply == pos && x.GSTRate == gstPct);
                    if (existing == null)
                    {
                        existing = new GSTR1B2CSmallEntry { PlaceOfSupply = pos, GSTRate = gstPct };
                        gstr1.B2CSmall.Add(existing);
                    }
                    existing.TaxableAmount += InvoiceGstTaxable(invoice);
                    existing.CGSTAmount += cgst;
                    existing.SGSTAmount += sgst;
                    existing.IGSTAmount += igst;
                }
            }

            foreach (var cn in creditNotes)
            {
                // Looked up once per note with the same result each time, and only needed for
                // unregistered notes in AddGstr1Note.
                var firmState = await masterContext.MainFirms.AsNoTracking().Select(f => f.StateId).FirstOrDefaultAsync();
                AddGstr1Note(gstr1, cn.PartyGSTIN, cn.PartyName, cn.StateId, firm, firmState, masterContext, cn.NoteNo, cn.NoteDate, "C", NoteGstTaxable(cn), cn.GSTAmount, cn.NetTotal, cn.GSTRate, null);
            }
            foreach (var dn in customerDebitNotes)
            {
                var firmState = await masterContext.MainFirms.AsNoTracking().Select(f => f.StateId.HasValue ? f.StateId.Value : (int?)null).FirstOrDefaultAsync();
                AddGstr1Note(gstr1, dn.PartyGSTIN, dn.PartyName, dn.StateId, firm, firmState, masterContext, dn.NoteNo, dn.DebitDate, "D", NoteGstTaxable(dn), dn.GSTAmount, dn.NetTotal, dn.GSTRate, null);
            }

            // Must run after both note loops have filled CreditDebitNotes and after the sales loop
            // has created the B2C small rows the notes net into.
            NetUnregisteredNotesIntoB2CSmall(gstr1);

            // --- Input GST (from purchases and expenses) ---
            var purchases = await year.PurchaseInvoices

                .Where(pi => pi.BillDate >= fromDate && pi.BillDate <= toDate && !pi.IsCancelled)
                .OrderBy(pi => pi.BillDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            // Exclude stock-only purchase series (Opening ST/OPB/OPS, Adjustment Type ADJ/I4/ADJ-/I4-) from GSTR-2/3B/HSN
            ExcludeStockOnlyPurchases(year, purchases);

            var purchaseRPs = await year.PurchaseReturns
                .Where(pr => pr.ReturnDate >= fromDate && pr.ReturnDate <= toDate && !pr.IsCancelled)
                .ToListAsync();

            var supplierCredits = await year.AccountCreditNotes
                .Where(n => n.IsActive && n.CreditType == "Supplier" &&
                            n.CreditDate >= fromDate && n.CreditDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var supplierDebits = await year.AccountDebitNotes
                .Where(n => n.IsActive && n.DebitType == "Supplier" &&
                            n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .AsNoTracking()
                .ToListAsync();

            foreach (var pi in purchases)
            {
                var isInterState = !string.IsNullOrEmpty(pi.PartyGSTIN) && IsInterStateTransaction(pi.PartyGSTIN, firm);

                // A blank value counts as Available. A non-blank value that is not an enum name
                // makes Enum.Parse throw and aborts the whole report.
                var itcAvailability = string.IsNullOrEmpty(pi.ITCAvailability)
                    ? ITCAvailabilityStatus.Available
                    : Enum.Parse<ITCAvailabilityStatus>(pi.ITCAvailability);

                var isBlockedCredit = itcAvailability == ITCAvailabilityStatus.Blocked;

                // Blocked purchases never produce an ITC row and only add to the 17(5) totals.
                // Both branches still feed the GSTR-3B purchase totals below.
                if (!isBlockedCredit)
                {
                    // --- ITC (B2B) ---
                    if (!string.IsNullOrEmpty(pi.PartyGSTIN))
                    {
                        gstr1.ITCEntries.Add(new GSTR1ITCEntry
                        {
                            Section = "A",
                            GSTIN = pi.PartyGSTIN,
                            PartyName = pi.PartyName,
                            InvoiceNo = pi.BillNo,
                            InvoiceDate = pi.BillDate,
                            TaxableAmount = pi.SubTotal,
                            CGSTAmount = pi.CGSTAmount,
                            SGSTAmount = pi.SGSTAmount,
                            IGSTAmount = pi.IGSTAmount,
                            ITCAvailability = itcAvailability.ToString()
                        });
                    }
                    else if (pi.IGSTAmount > 0)
                    {
                        // --- ITC (B2BUR) ---
                        gstr1.ITCEntries.Add(new GSTR1ITCEntry
                        {
                            Section = "F",
                            GSTIN = "",
                            PartyName = pi.PartyName,
                            InvoiceNo = pi.BillNo,
                            InvoiceDate = pi.BillDate,
                            TaxableAmount = pi.SubTotal,
                            CGSTAmount = pi.CGSTAmount,
                            SGSTAmount = pi.SGSTAmount,
                            IGSTAmount = pi.IGSTAmount,
                            ITCAvailability = itcAvailability.ToString()
                        });
                    }
                }
                else
                {
                    // --- Blocked credit — ITC 17(5) ---
                    if (isInterState)
                        gstr1.ITC17_5_I = (gstr1.ITC17_5_I ?? 0) + pi.IGSTAmount;
                    else
                    {
                        gstr1.ITC17_5_CS = (gstr1.ITC17_5_CS ?? 0) + pi.CGSTAmount + pi.SGSTAmount;
                    }
                }

                // --- GSTR-3B ---
                if (isInterState)
                {
                    gstr1.GSTR3B.ImportsIGST += pi.IGSTAmount;
                    // Taxable value here is SubTotal less Discount, without OtherCharges, unlike
                    // InvoiceGstTaxable.
                    gstr1.GSTR3B.ImportsTaxableValue += pi.SubTotal - pi.Discount;
                }
                else
                {
                    gstr1.GSTR3B.IntraStateSuppliesTaxableValue += pi.SubTotal - pi.Discount;
                    gstr1.GSTR3B.IntraStateSuppliesCGST += pi.CGSTAmount;
                    gstr1.GSTR3B.IntraStateSuppliesSGST += pi.SGSTAmount;
                }
            }

            foreach (var pr in purchaseRPs)
            {
                // The availability is fixed to Available, so every purchase return produces an ITC
                // row.
                var itcAvailability = ITCAvailabilityStatus.Available;
                var isBlockedReturn = itcAvailability == ITCAvailabilityStatus.Blocked;
                if (!isBlockedReturn)
                {
                    // Returns without a supplier GSTIN go to section F, the rest to section A.
                    // Amounts are negated because a return reduces ITC.
                    var rowType = !string.IsNullOrWhiteSpace(pr.PartyGSTIN) ? "B2B" : "B2BUR";
                    gstr1.ITCEntries.Add(new GSTR1ITCEntry
                    {
                        Section = rowType == "B2B" ? "A" : "F",
                        GSTIN = pr.PartyGSTIN,
                        PartyName = pr.PartyName,
                        InvoiceNo = pr.ReturnNo,
                        InvoiceDate = pr.ReturnDate,
                        TaxableAmount = -(pr.SubTotal - pr.Discount),
                        CGSTAmount = -(pr.GSTAmount / 2),
                        SGSTAmount = -(pr.GSTAmount / 2),
                        IGSTAmount = 0,
                        ITCAvailability = itcAvailability.ToString()
                    });
                }
                // Returns always reduce the intra-state totals, with GST split in half, whatever
                // the supplier state.
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue -= pr.SubTotal - pr.Discount;
                gstr1.GSTR3B.IntraStateSuppliesCGST -= pr.GSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST -= pr.GSTAmount / 2;
            }

            // Supplier credit notes reduce ITC and supplier debit notes increase it. Both are
            // always posted as a CGST/SGST half-split with no IGST.
            foreach (var note in supplierCredits)
            {
                gstr1.ITCEntries.Add(new GSTR1ITCEntry
                {
                    Section = "B",
                    GSTIN = note.PartyGSTIN,
                    PartyName = note.PartyName,
                    InvoiceNo = note.NoteNo,
                    InvoiceDate = note.CreditDate,
                    TaxableAmount = -NoteGstTaxable(note),
                    CGSTAmount = -(note.GSTAmount / 2),
                    SGSTAmount = -(note.GSTAmount / 2),
                    IGSTAmount = 0,
                    ITCAvailability = ITCAvailabilityStatus.Available.ToString()
                });
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue -= NoteGstTaxable(note);
                gstr1.GSTR3B.IntraStateSuppliesCGST -= note.GSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST -= note.GSTAmount / 2;
            }
            foreach (var note in supplierDebits)
            {
                gstr1.ITCEntries.Add(new GSTR1ITCEntry
                {
                    Section = "B",
                    GSTIN = note.PartyGSTIN,
                    PartyName = note.PartyName,
                    InvoiceNo = note.NoteNo,
                    InvoiceDate = note.DebitDate,
                    TaxableAmount = NoteGstTaxable(note),
                    CGSTAmount = note.GSTAmount / 2,
                    SGSTAmount = note.GSTAmount / 2,
                    IGSTAmount = 0,
                    ITCAvailability = ITCAvailabilityStatus.Available.ToString()
                });
                gstr1.GSTR3B.IntraStateSuppliesTaxableValue += NoteGstTaxable(note);
                gstr1.GSTR3B.IntraStateSuppliesCGST += note.GSTAmount / 2;
                gstr1.GSTR3B.IntraStateSuppliesSGST += note.GSTAmount / 2;
            }

            // Outward totals are summed from the finished B2B, B2C large and B2C small lists, so
            // they already include the netted unregistered notes but not the registered notes
            // still in CreditDebitNotes.
            gstr1.GSTR3B.OutwardSuppliesTaxable = gstr1.B2B.Sum(x => x.TaxableAmount) +
                                                   gstr1.B2CLarge.Sum(x => x.TaxableAmount) +
                                                   gstr1.B2CSmall.Sum(x => x.TaxableAmount);
            gstr1.GSTR3B.OutwardSuppliesIGST = gstr1.B2B.Sum(x => x.IGSTAmount) +
                                                gstr1.B2CLarge.Sum(x => x.IGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.IGSTAmount);
            // B2C large carries only IGST, so it is left out of the CGST and SGST totals.
            gstr1.GSTR3B.OutwardSuppliesCGST = gstr1.B2B.Sum(x => x.CGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.CGSTAmount);
            gstr1.GSTR3B.OutwardSuppliesSGST = gstr1.B2B.Sum(x => x.SGSTAmount) +
                                                gstr1.B2CSmall.Sum(x => x.SGSTAmount);

            // --- Document Series Summary ---
            gstr1.DocumentSeriesSummary = GenerateDocumentSeriesSummary(salesInvoices, creditNotes, customerDebitNotes.Where(n => !string.IsNullOrWhiteSpace(n.NoteNo)).Select(n => n.NoteNo).ToList(), purchaseRPs.Where(pr => !string.IsNullOrWhiteSpace(pr.ReturnNo)).Select(pr => pr.ReturnNo).ToList());

            return gstr1;
        }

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

            var year = _dbManager!.GetYearContext();
            var salesInvoices = await year.SalesInvoices

                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate && !si.IsCancelled)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

            var creditNotes = await year.CreditNotes

                .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate && !cn.IsCancelled)
                .ToListAsync();

            // --- Outward Supplies (Model 3.1a) ---
            foreach (var invoice in salesInvoices)
            {
                var isInterState = !string.IsNullOrEmpty(invoice.PartyGSTIN) && IsInterStateTransaction(invoice.PartyGSTIN, firm);

                // Taxable value includes OtherCharges and subtracts Discount, matching
                // InvoiceGstTaxable.
                gstr3B.OutwardSupplies.TaxableValue += invoice.SubTotal - invoice.Discount + invoice.OtherCharges;

                if (isInterState)
                    gstr3B.OutwardSupplies.IGSTAmount += invoice.GSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount += GetTotalCGST(invoice.Items);
                    gstr3B.OutwardSupplies.SGSTAmount += GetTotalSGST(invoice.Items);
                }
            }

            foreach (var cn in creditNotes)
            {
                gstr3B.OutwardSupplies.TaxableValue -= NoteGstTaxable(cn);
                // A note without a GSTIN is treated as intra-state and split in half.
                if (cn.PartyGSTIN != null && IsInterStateTransaction(cn.PartyGSTIN, firm!))
                    gstr3B.OutwardSupplies.IGSTAmount -= cn.GSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount -= cn.GSTAmount / 2;
                    gstr3B.OutwardSupplies.SGSTAmount -= cn.GSTAmount / 2;
                }
            }

            var customerDebitNotes = await year.AccountDebitNotes
                .AsNoTracking()
                .Where(n => n.IsActive && n.DebitType == "Customer" &&
                            n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .ToListAsync();
            foreach (var dn in customerDebitNotes)
            {
                gstr3B.OutwardSupplies.TaxableValue += NoteGstTaxable(dn);
                if (dn.PartyGSTIN != null && IsInterStateTransaction(dn.PartyGSTIN, firm!))
                    gstr3B.OutwardSupplies.IGSTAmount += dn.GSTAmount;
                else
                {
                    gstr3B.OutwardSupplies.CGSTAmount += dn.GSTAmount / 2;
                    gstr3B.OutwardSupplies.SGSTAmount += dn.GSTAmount / 2;
                }
            }

            // --- Eligible ITC Model (Model 3.1b) ---
            var purchases = await year.PurchaseInvoices

                .Where(pi => pi.BillDate >= fromDate && pi.BillDate <= toDate && !pi.IsCancelled)
                .OrderBy(pi => pi.BillDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchases);

            foreach (var pi in purchases)
            {
                var isInterState = !string.IsNullOrEmpty(pi.PartyGSTIN) && IsInterStateTransaction(pi.PartyGSTIN, firm);
                var itcAvailability = string.IsNullOrEmpty(pi.ITCAvailability)
                    ? ITCAvailabilityStatus.Available
                    : Enum.Parse<ITCAvailabilityStatus>(pi.ITCAvailability);

                // Blocked credit goes to the not-available bucket with all three heads, and is
                // never taken away from eligible ITC.
                if (itcAvailability == ITCAvailabilityStatus.Blocked)
                {
                    // Blocked under Section 17(5) → goes to 4D
                    gstr3B.NotAvailableITC.IGSTAmount += pi.IGSTAmount;
                    gstr3B.NotAvailableITC.CGSTAmount += pi.CGSTAmount;
                    gstr3B.NotAvailableITC.SGSTAmount += pi.SGSTAmount;
                }
                else
                {
                    if (isInterState)
                        gstr3B.EligibleITC.IGSTAmount += pi.IGSTAmount;
                    else
                    {
                        gstr3B.EligibleITC.CGSTAmount += pi.CGSTAmount;
                        gstr3B.EligibleITC.SGSTAmount += pi.SGSTAmount;
                    }
                }
            }

            var purchaseRPs = await year.PurchaseReturns

                .Where(pr => pr.ReturnDate >= fromDate && pr.ReturnDate <= toDate && !pr.IsCancelled)
                .ToListAsync();
            // Purchase returns and supplier credits always reduce CGST and SGST by half each,
            // never IGST.
            foreach (var pr in purchaseRPs)
            {
                gstr3B.EligibleITC.CGSTAmount -= pr.GSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount -= pr.GSTAmount / 2;
            }

            var supplierCreditsR3B = await year.AccountCreditNotes
                .Where(n => n.IsActive && n.CreditType == "Supplier" &&
                            n.CreditDate >= fromDate && n.CreditDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var cn in supplierCreditsR3B)
            {
                gstr3B.EligibleITC.CGSTAmount -= cn.GSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount -= cn.GSTAmount / 2;
            }

            var supplierDebitsR3B = await year.AccountDebitNotes
                .Where(n => n.IsActive && n.DebitType == "Supplier" &&
                            n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var dn in supplierDebitsR3B)
            {
                gstr3B.EligibleITC.CGSTAmount += dn.GSTAmount / 2;
                gstr3B.EligibleITC.SGSTAmount += dn.GSTAmount / 2;
            }

            // --- Tax Liability (= Output Supplies - Eligible ITC) ---
            gstr3B.TaxLiability.IGSTAmount = gstr3B.OutwardSupplies.IGSTAmount - gstr3B.EligibleITC.IGSTAmount;
            gstr3B.TaxLiability.CGSTAmount = gstr3B.OutwardSupplies.CGSTAmount - gstr3B.EligibleITC.CGSTAmount;
            gstr3B.TaxLiability.SGSTAmount = gstr3B.OutwardSupplies.SGSTAmount - gstr3B.EligibleITC.SGSTAmount;

            return gstr3B;
        }

        public async Task<GSTR2Data> GenerateGSTR2(DateTime fromDate, DateTime toDate)
        {
            var gstr2 = new GSTR2Data { FromDate = fromDate, ToDate = toDate };

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return gstr2;

            gstr2.FirmGSTIN = firm;

            await using var masterContext = _dbManager!.GetMasterContext();
            var year = _dbManager.GetYearContext();

            var purchases = await year.PurchaseInvoices
                .Where(pi => pi.BillDate >= fromDate && pi.BillDate <= toDate && !pi.IsCancelled)
                .OrderBy(pi => pi.BillDate).ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchases);

            foreach (var pi in purchases)
            {
                var supplierGstin = pi.PartyGSTIN ?? "";
                // Only a purchase without a supplier GSTIN gets a substitute identifier, and only
                // when its state is a union territory. Otherwise the GSTIN stays empty.
                if (string.IsNullOrWhiteSpace(supplierGstin))
                {
                    var state = pi.StateId != null
                        ? await masterContext.States.FindAsync(pi.StateId.Value)
                        : null;
                    if (state?.IsUnionTerritory == true)
                        supplierGstin = $"UIN_{state.GstNo}󏿰";
                }

                gstr2.B2B.Add(new GSTR2B2BInvoice
                {
                    GSTIN = supplierGstin,
                    PartyName = pi.PartyName,
                    InvoiceNo = pi.BillNo,
                    InvoiceDate = pi.BillDate,
                    TaxableAmount = InvoiceGstTaxable(pi),
                    GSTAmount = pi.CGSTAmount + pi.SGSTAmount + pi.IGSTAmount,
                    CGSTAmount = pi.CGSTAmount,
                    SGSTAmount = pi.SGSTAmount,
                    IGSTAmount = pi.IGSTAmount,
                    InvoiceValue = pi.NetTotal,
                    GSTRate = GetDominantRate(pi.Items.Select(i => i.GSTRate)),
                    PlaceOfSupply = GetPlaceOfSupply(pi.StateId, masterContext),
                    InvoiceType = "Regular",
                    ITCEligible = pi.ITCAvailability == "Available"
                });
            }

            var purchaseReturns = await year.PurchaseReturns
                .Where(pr => pr.ReturnDate >= fromDate && pr.ReturnDate <= toDate && !pr.IsCancelled)
                .ToListAsync();
            // Purchase returns are negated and reported as debit notes. Supplier credit notes are
            // also reported as debit notes and supplier debit notes as credit notes.
            foreach (var pr in purchaseReturns)
                AddSupplierAccountNote(gstr2, pr.PartyGSTIN, pr.StateId, firm, masterContext, "DebitNote", pr.ReturnNo, pr.ReturnDate, -InvoiceGstTaxable(pr), -(pr.CGSTAmount + pr.SGSTAmount + pr.IGSTAmount), -pr.NetTotal, pr.GSTRate, null);

            var supplierCredits = await year.AccountCreditNotes
                .Where(n => n.IsActive && n.CreditType == "Supplier" && n.CreditDate >= fromDate && n.CreditDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var note in supplierCredits)
                AddSupplierAccountNote(gstr2, note.PartyGSTIN, note.StateId, firm, masterContext, "DebitNote", note.NoteNo, note.CreditDate, -NoteGstTaxable(note), -note.GSTAmount, -note.NetTotal, note.GSTRate, note.OriginalReferenceDocumentNo);

            var supplierDebits = await year.AccountDebitNotes
                .Where(n => n.IsActive && n.DebitType == "Supplier" && n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var note in supplierDebits)
                AddSupplierAccountNote(gstr2, note.PartyGSTIN, note.StateId, firm, masterContext, "CreditNote", note.NoteNo, note.DebitDate, NoteGstTaxable(note), note.GSTAmount, note.NetTotal, note.GSTRate, note.OriginalReferenceDocumentNo);

            var customerCreditNotes = await year.CreditNotes
                .Include(note => note.OriginalSalesInvoice)
                .Where(n => n.NoteDate >= fromDate && n.NoteDate <= toDate && !n.IsCancelled)
                .AsNoTracking()
                .ToListAsync();
            foreach (var note in customerCreditNotes)
            {
                // Customer-side notes are added only when the party has a GSTIN.
                // AddSupplierAccountNote also drops any GSTIN shorter than two characters.
                if (!string.IsNullOrWhiteSpace(note.PartyGSTIN))
                    AddSupplierAccountNote(gstr2, note.PartyGSTIN, note.StateId, firm, masterContext, "CreditNote", note.NoteNo, note.NoteDate, NoteGstTaxable(note), note.GSTAmount, note.NetTotal, note.GSTRate, note.OriginalSalesInvoice?.InvoiceNo);
            }

            var customerDebitNotes = await year.AccountDebitNotes
                .Include(note => note.OriginalSaleInvoice)
                .Where(n => n.IsActive && n.DebitType == "Customer" && n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            foreach (var note in customerDebitNotes)
            {
                if (!string.IsNullOrWhiteSpace(note.PartyGSTIN))
                    AddSupplierAccountNote(gstr2, note.PartyGSTIN, note.StateId, firm, masterContext, "DebitNote", note.NoteNo, note.DebitDate, NoteGstTaxable(note), note.GSTAmount, note.NetTotal, note.GSTRate, note.OriginalSaleInvoice?.InvoiceNo);
            }

            // --- HSN Summary ---
            var hsnGroups = new Dictionary<string, GSTR2HSNSummaryRow>();

            // The dictionary is never filled, so the HSN summary in this report is always empty.
            gstr2.HSNSummary = hsnGroups.Values.OrderBy(r => r.HSNCode).ThenBy(r => r.GSTRate).ToList();

            // The series row uses the first and last bill numbers in date-then-id order, not
            // sorted bill numbers, and takes the first bill number as its prefix.
            if (purchases.Count > 0)
            {
                gstr2.AOupl.PartA.DocumentSeries.Add(new GSTR2DocumentSeries
                {
                    Prefix = purchases[0].BillNo,
                    FromNumber = purchases[0].BillNo,
                    ToNumber = purchases[^1].BillNo,
                    TotalIssued = purchases.Count,
                    NetIssued = purchases.Count
                });
            }

            return gstr2;
        }

        private void AddSupplierAccountNote(GSTR2Data gstr2, string gstin, int? stateId,
            string firmGstin, MasterDbContext masterContext, string noteType, string noteNo,
            DateTime noteDate, decimal taxable, decimal gst, decimal noteValue,
            decimal rate, string? originalInvoiceNo)
        {
            // Notes with a GSTIN under two characters are skipped, because the state code cannot
            // be read. A null GSTIN throws here.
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

        public async Task<List<HSNSummaryRow>> GenerateHSNSummary(DateTime fromDate, DateTime toDate)
        {
            var rows = new List<HSNSummaryRow>();

            var firm = GetFirmGstin();
            if (string.IsNullOrEmpty(firm))
                return rows;

            await using var masterContext = _dbManager!.GetMasterContext();
            var year = _dbManager.GetYearContext();
            var salesInvoices = await year.SalesInvoices

                .Include(si => si.Items)
                .ThenInclude(si => si.Product)
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate && !si.IsCancelled)
                .OrderBy(si => si.InvoiceDate)
                .ThenBy(si => si.Id)
                .ToListAsync();

                        ExcludeStockOnlySales(year, salesInvoices);

            // Lines with a product are grouped by product id alone, so one product sold at two
            // rates shares a row with the first rate seen. Lines without a product are grouped by
            // GST code and rate.
            string? keyOf(int? productId, string gstCode = "", decimal gstRate = 0m) => productId != null ? $"P|{productId}" : $"U|{gstCode}|{gstRate}";

            var groups = new Dictionary<string, (string? hsn, string desc, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst)>();

            foreach (var inv in salesInvoices)
            {
                                var isInterState = !string.IsNullOrEmpty(inv.PartyGSTIN) && IsInterStateTransaction(inv.PartyGSTIN, firm);
                foreach (var it in inv.Items)
                {
                   var key = keyOf(it.ProductId, it.GSTCode, it.GSTRate);
                   // The tax applied is the line's own stored IGST, or CGST plus SGST, chosen by
                   // the invoice's state. It is then re-split in half for intra-state sales.
                   var applied = (isInterState ? it.IGSTAmount : it.CGSTAmount + it.SGSTAmount);   // tax on the LINE
                                       if (!groups.TryGetValue(key, out var g))
                   { var p = it.Product;
                     // The description and unit come from the product when it is loaded, and
                     // otherwise from the line. The rate is fixed by the first line in the group.
                     g = (p?.HSNCode, p?.Name ?? it.ProductName, p?.Unit ?? it.Unit, it.GSTRate, 0, 0, 0, 0);
                     groups[key] = g; }
                   // taxable = the line's GST-taxable amount.
                   g.taxable += it.GSTTaxableAmount;
                                       if (isInterState) g.igst += applied;
                   else { g.cgst += applied / 2; g.sgst += applied / 2; }
                   // The tuple is a value copy, so it has to be written back after each change.
                   groups[key] = g;
                }
            }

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

            var purchaseInvoices = await year.PurchaseInvoices
                .Include(pi => pi.Items)
                .ThenInclude(i => i.Product)
                .Where(pi => pi.BillDate >= fromDate && pi.BillDate <= toDate && !pi.IsCancelled)
                .OrderBy(pi => pi.BillDate)
                .ThenBy(pi => pi.Id)
                .ToListAsync();
            ExcludeStockOnlyPurchases(year, purchaseInvoices);

            var supplierCredits = await year.AccountCreditNotes
                .Where(n => n.IsActive && n.CreditType == "Supplier" &&
                            n.CreditDate >= fromDate && n.CreditDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var supplierDebits = await year.AccountDebitNotes
                .Where(n => n.IsActive && n.DebitType == "Supplier" &&
                            n.DebitDate >= fromDate && n.DebitDate <= toDate)
                .AsNoTracking()
                .ToListAsync();
            var purchaseExpenses = await year.PurchaseExpenseVouchers
                .Include(e => e.Items)
                .ThenInclude(i => i.Product)
                .Include(e => e.MultipleExpenses)
                .Where(e => !e.IsCancelled &&
                            e.ExpenseDate >= fromDate && e.ExpenseDate <= toDate)
                .ToListAsync();
                        // Purchase rows are built separately and then merged into the sales rows
                        // by HSN code and rate.
                        var purchaseHsn = await BuildPurchaseHsnSummary(masterContext, purchaseInvoices, firm, supplierCredits, supplierDebits, purchaseExpenses);

            // Walks the purchase rows from the end and merges each into a sales row with the same
            // HSN code and rate, otherwise appends it. Matching uses only HSN and rate, so
            // purchase and sales figures for one code and rate end up summed in a single row, and
            // two purchase rows never merge with each other because only the sales rows are
            // searched at the start of each pass and appended rows are checked only for later
            // ones.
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

        // ─── mirror supplier Bill + supp Credit/Debit into GSTR-2 HSN ───
        private async Task<List<HSNSummaryRow>> BuildPurchaseHsnSummary(MasterDbContext masterContext, List<PurchaseInvoice> purchases, string? firmGstin, IEnumerable<AccountCreditNote> supplierCredits, IEnumerable<AccountDebitNote> supplierDebits, IEnumerable<PurchaseExpenseVoucher>? purchaseExpenses)
        {
            // classify by product.Type: braded Goods/Service → products ; non-branded ServiceExpense → expenses
            var prodIds = purchases.SelectMany(p => p.Items).Where(i => i.ProductId != null).Select(i => i.ProductId!.Value).Concat(supplierCredits.Where(c => c.ProductId != null).Select(c => c.ProductId!.Value)).Concat(supplierDebits.Where(d => d.ProductId != null).Select(d => d.ProductId!.Value)).Distinct().ToList();
            var brandProducts = new Dictionary<int, Product>();  // Inventory Kinds (Stock toggle / Service)
            // Products are loaded with their Brand in a single query. The rest of the method reads
            // only this dictionary, and an id that is not found leaves p as null.
            if (prodIds.Count > 0) brandProducts = await masterContext.Products.AsNoTracking().Include(p => p.Brand).Where(p => prodIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            var groups = new Dictionary<string, (string? hsn, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst)>();
            void Add(string? key, string? hsn, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst, string? toggle = null)
            {
                // Only the Inventory Kinds — Stock or Service — are valid GSTR-2 goods/services rows.
                // Expenses (Trading/Manufacturing) are never a stock Product; they live on the expense voucher
                // (PurchaseExpense*), so a "Trading Expenses"-toggle Stock row belongs in the Bill HSN, not here.
                if (toggle != null &&
                    !string.Equals(toggle, "Stock", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(toggle, "Service", StringComparison.OrdinalIgnoreCase))
                    return;
                // A null key creates a fresh group that is never stored. The write-back on the
                // next line then indexes the dictionary with null, which throws.
                if (key == null || !groups.TryGetValue(key, out var g)) { g = (hsn, unit, rate, 0, 0, 0, 0); if (key != null) groups[key] = g; }
                g.taxable += taxable; g.igst += igst; g.cgst += cgst; g.sgst += sgst; groups[key] = g;
            }
            foreach (var inv in purchases)
            {
                // A purchase without a GSTIN counts as intra-state, because
                // IsInterStateTransaction returns false for empty input.
                var inter = IsInterStateTransaction(inv.PartyGSTIN, firmGstin);
                foreach (var it in inv.Items)
                {
                    // A line without a product looks up id 0, which leaves p null, so the line is
                    // not branded and not a service.
                    brandProducts.TryGetValue(it.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                    bool braded = brand != null, isSvc = p?.IsService == true;

                    // braded Stock/Service → products-side HSN ; Trading Expenses/Direct Expenses → expense-side export rows
                    if (braded)
                        Add($"B|{brand}|{it.GSTRate}", p?.Brand?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                    else if (!isSvc)
                        Add($"P|{it.ProductId}|{it.GSTRate}", p?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle);
                        // non-branded Service → expense table export (ExpNeed)
                        else { var (eh, eu) = it.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(it.GSTCode, it.GSTRate, it.ProductName), (string?)null);
                                Add($"P|{it.ProductId}|{it.GSTRate}", eh, eu ?? it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle); }
                }
            }
            foreach (var cn in supplierCredits)
            {
                var inter = IsInterStateTransaction(cn.PartyGSTIN, firmGstin);
                brandProducts.TryGetValue(cn.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                bool braded = brand != null, isSvc = p?.IsService == true;
                // Supplier credits go in with negative taxable value and tax, so they net against
                // the bill rows under the same key.
                if (braded) Add($"B|{brand}|{cn.GSTRate}", p?.Brand?.HSNCode, cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2);
                else if (!isSvc) Add($"P|{cn.ProductId}|{cn.GSTRate}", p?.HSNCode, cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2);
                else { var (eh, eu) = cn.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(cn.GSTCode, cn.GSTRate, cn.Particulars), (string?)null);
                        Add($"P|{cn.ProductId}|{cn.GSTRate}", eh, eu ?? cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2); }
            }
            foreach (var dn in supplierDebits)
            {
                var inter = IsInterStateTransaction(dn.PartyGSTIN, firmGstin);
                brandProducts.TryGetValue(dn.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                bool braded = brand != null, isSvc = p?.IsService == true;
                if (braded) Add($"B|{brand}|{dn.GSTRate}", p?.Brand?.HSNCode, dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2);
                else if (!isSvc) Add($"P|{dn.ProductId}|{dn.GSTRate}", p?.HSNCode, dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2);
                else { var (eh, eu) = dn.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(dn.GSTCode, dn.GSTRate, dn.Particulars), (string?)null);
                        Add($"P|{dn.ProductId}|{dn.GSTRate}", eh, eu ?? dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2); }
            }

            // Purchase Expense — separate business line, folded into the same HSN/SAC bucket
            // as Bills/Brands (Trading Expenses, Direct Expenses, Service Expense — all go to GSTR-2)
            if (purchaseExpenses != null)
            {
                foreach (var ev in purchaseExpenses)
                {
                    var inter = IsInterStateTransaction(ev.PartyGSTIN, firmGstin);
                    foreach (var it in ev.Items)
                    {
                        // Disabled toggle / not checked for return = skipped from GSTR-2 (no ITC expected)
                        if (it.IncludeInGstr2 != true) continue;

                        // Resolve the Product (stock/service side) — a branded one takes the Brand HSN.
                        brandProducts.TryGetValue(it.ProductId ?? 0, out var p);
                        int? brand = p?.BrandId;
                        // A null product also counts as an expense, so any line without a product
                        // reaches the expense branch and is skipped before the untagged-charge
                        // branch below.
                        var isExpense = !string.Equals(p?.Toggle, "Stock", StringComparison.OrdinalIgnoreCase) &&
                                        !string.Equals(p?.Toggle, "Service", StringComparison.OrdinalIgnoreCase);
                        if (brand != null)
                            Add($"B|{brand}|{it.GSTRate}", p?.Brand?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                        else if (isExpense)
                        {
                            // Expense items are recorded on the expense voucher (PurchaseExpense*), not the
                            // Purchase Bill, so they feed ONLY that export. Keeping them out of the Bill groups
                            // here stops the same expense being counted a second time in GSTR-2.
                        }
                        else if (it.ProductId != null)
                            Add($"P|{it.ProductId}|{it.GSTRate}", p?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle);
                        else
                        {
                            // Untagged historical charges (HSN/Description on MultipleExpense only): guess SAC like Sales NM-linked lines.
                            var gHsn = GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(GstHsnMigrationService.NormalizeDisplayedGstCode(it.GSTCode, it.GSTRate), it.GSTRate, it.Description ?? "");

                            Add($"P|{it.ProductId}|{it.GSTRate}", gHsn, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                        }
                    }
                }
            }

            var result = new List<HSNSummaryRow>();
            // Every purchase row is labelled "Goods", whatever its product kind.
            foreach (var (k, v) in groups)
                result.Add(new HSNSummaryRow { HSNCode = v.hsn ?? "", Description = "Goods", Rate = v.rate, TaxableValue = v.taxable, IntegratedTax = v.igst, CentralTax = v.cgst, StateTax = v.sgst, UQC = !string.IsNullOrWhiteSpace(v.unit) ? v.unit! : "NOS-NUMBERS" });
            return result;
        }

        private decimal GetDominantGSTRate(List<SalesInvoiceItem> items)
        {
            if (items == null || items.Count == 0)
                return 0;
            // Returns the most frequent rate. When counts tie, the rate whose first line comes
            // first wins, and a zero rate can be chosen.
            return items.GroupBy(i => i.GSTRate).OrderByDescending(g => g.Count()).First().Key;
        }

        private decimal GetTotalCGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            // CGST is half the summed line GST, rounded, so it assumes an even split whatever the
            // line's own CGST field holds.
            return Math.Round(items.Sum(i => i.GSTAmount) / 2, 2);
        }

        private decimal GetTotalSGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            return Math.Round(items.Sum(i => i.GSTAmount) / 2, 2);
        }

        private decimal GetTotalIGST(List<SalesInvoiceItem> items)
        {
            if (items == null)
                return 0;
            // IGST is the full line GST, so callers have to pick either this or the CGST and SGST
            // pair based on the state of the transaction.
            return Math.Round(items.Sum(i => i.GSTAmount), 2);
        }

        private string GetPlaceOfSupply(int? stateId, MasterDbContext masterContext)
        {
            // An unknown or missing state yields the literal text "Unknown". B2C rows and notes
            // grouped on this text merge together.
            if (stateId == null)
                return "Unknown";

            var state = masterContext.States.Find(stateId.Value);
            if (state == null)
                return "Unknown";

            return GstReturnFormatting.FormatPlaceOfSupply(state.GSTCode, state.Name);
        }

        private static decimal GetDominantRate(IEnumerable<decimal>? rates)
        {
            if (rates == null) return 0m;
            // Zero rates are ignored. All-zero or empty input returns 0.
            return rates.Where(r => r > 0).GroupBy(r => r).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        }

        private List<GSTR1DocumentSummary> GenerateDocumentSeriesSummary(List<SalesInvoice> salesInvoices, List<CreditNote> creditNotes, List<string> customerDebitNoteNumbers, List<string> extraCreditNoteNumbers)
        {
            var summary = new List<GSTR1DocumentSummary>();

            // Invoices
            if (salesInvoices.Count > 0)
            {
                // Numbers are sorted as text, so "INV-10" sorts before "INV-9", and the from and
                // to values are the text-wise extremes.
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
        /// Groups the line GST by rate before allocation. The second tuple member carries GST, not
        /// taxable value, so AllocateHeader uses each rate's GST both as the taxable weight and as
        /// that rate's GST amount.
        /// </summary>
        private static List<(decimal key, decimal taxable, decimal igst)> SplitHeaderByRate(IEnumerable<(decimal key, decimal igst)> source, decimal headerTaxable, decimal headerGst)
        {
            return AllocateHeader(source.GroupBy(x => x.key).Select(g => (g.Key, g.Sum(x => x.igst))).ToList(), headerTaxable, headerGst).Select(x => (x.Key, x.Taxable, x.Gst)).ToList();
        }

        /// <summary>
        /// 2,50,000 written with Indian digit grouping, which is 250000.
        /// </summary>
        private const decimal B2CLargeThreshold = 2_50_000m;

        private static decimal InvoiceGstTaxable(SalesInvoice invoice) => invoice.SubTotal - invoice.Discount + invoice.OtherCharges;
        private static decimal InvoiceGstTaxable(PurchaseInvoice invoice) => invoice.SubTotal - invoice.Discount + invoice.OtherCharges;
        /// <summary>
        /// A note's GST-taxable value is its amount less footer discount plus other charges.
        /// </summary>
        private static decimal NoteGstTaxable(CreditNote note) => note.Amount - note.FooterDiscount + note.OtherCharges;
        private static decimal NoteGstTaxable(DebitNote note) => note.Amount - note.FooterDiscount + note.OtherCharges;

        /// <summary>
        /// Spreads one header taxable value and one header GST over per-key groups. The list order
        /// decides which group absorbs the rounding remainder, so reordering the input changes
        /// which rate gets the odd paisa. An empty list returns an empty list, and callers must
        /// handle that case.
        /// </summary>
        private static List<(TKey Key, decimal Taxable, decimal Gst)> AllocateHeader<TKey>(IReadOnlyList<(TKey Key, decimal Taxable)> groups, decimal headerTaxable, decimal headerGst)
        {
            if (groups.Count == 0) return new List<(TKey Key, decimal Taxable, decimal Gst)>();
            // Weights are absolute values so that negative groups, as on returns, still take a
            // positive share. A zero group gets weight zero and therefore no share of taxable
            // unless it is the last one.
            var weights = groups.Select(g => g.Taxable == 0 ? 0 : Math.Abs(g.Taxable)).ToList();
            var totalWeight = weights.Sum();
            var result = new List<(TKey Key, decimal Taxable, decimal Gst)>(groups.Count);
            decimal taxableTotal = 0, gstTotal = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                var isLast = i == groups.Count - 1;
                // Taxable is shared in proportion to each group's weight and the last group takes
                // the remainder, so the parts always sum to headerTaxable. Example: header taxable
                // 400, weights 10 and 30 give 100 and 300. When every weight is zero, each group
                // takes the whole remaining amount, so the first group gets all of it and the rest
                // get zero.
                var taxable = (isLast || totalWeight == 0) ? headerTaxable - taxableTotal : Math.Round(headerTaxable * weights[i] / totalWeight, 2);
                // Every group except the last keeps its own summed GST, rounded to paise, and the
                // last group takes whatever is left of the header GST, so the returned GST always
                // sums exactly to headerGst. Example: groups (5%, 10) and (12%, 30) with header
                // GST 40.50 give 10 and 30.50.
                var gst = isLast ? headerGst - gstTotal : Math.Round(groups[i].Taxable, 2);
                taxableTotal += taxable; gstTotal += gst;
                result.Add((groups[i].Key, taxable, gst));
            }
            return result;
        }

        private static void AddRateLines(SalesInvoice invoice, bool isInterState, string gstin, string partyName, string placeOfSupply,
            List<GSTR1B2BInvoice> b2b, List<GSTR1B2CLargeInvoice> b2cl, bool isB2B)
        {
            var taxable = InvoiceGstTaxable(invoice);
            // Splits the header taxable value and GST by the GST rate of each line. The header
            // figures, not the line figures, are what end up in the return, so header-level
            // discount and other charges are spread across the rates.
            var splits = SplitHeaderByRate((invoice.Items ?? new List<SalesInvoiceItem>()).Select(i => (key: i.GSTRate, igst: i.GSTAmount)), taxable, invoice.GSTAmount);
            // An invoice with no item rows still produces one row at rate 0 that carries the full
            // header amounts, so the invoice is never dropped from B2B.
            if (splits.Count == 0) splits.Add((0, taxable, invoice.GSTAmount)); // no lines yet saved
            foreach (var s in splits)
            {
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

        private void AddGstr1Note(GSTR1Data gstr1, string? gstin, string partyName, int? stateId,
            string firmGstin, int? firmStateId, MasterDbContext masterContext, string noteNo, DateTime noteDate,
            string noteType, decimal taxable, decimal gst, decimal noteValue, decimal rate, string? originalInvoiceNo)
        {
            var registered = !string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2;
            // A registered party's state comes from the first two GSTIN characters. An
            // unregistered party falls back to comparing state ids, and when either id is missing
            // the note is treated as intra-state.
            var isInterState = registered ? IsInterStateTransaction(gstin!, firmGstin) : (stateId.HasValue && firmStateId.HasValue && stateId.Value != firmStateId.Value);
            gstr1.CreditDebitNotes.Add(new GSTR1CreditDebitNote
            {
                NoteNo = noteNo, NoteDate = noteDate, NoteType = noteType,
                GSTIN = registered ? gstin : null, PartyName = partyName ?? "", OriginalInvoiceNo = originalInvoiceNo,
                TaxableAmount = taxable,
                CGSTAmount = isInterState ? 0 : Math.Round(gst / 2, 2), SGSTAmount = isInterState ? 0 : Math.Round(gst / 2, 2),
                IGSTAmount = isInterState ? Math.Round(gst, 2) : 0,
                NoteValue = noteValue, PlaceOfSupply = GetPlaceOfSupply(stateId, masterContext), GstRate = rate
            });
        }

        private static void NetUnregisteredNotesIntoB2CSmall(GSTR1Data gstr1)
        {
            // unregistered notes that are intra-state or ≤2.5L -> B2C small (same row a direct B2C sale tags)
            var smallNotes = gstr1.CreditDebitNotes.Where(n => string.IsNullOrWhiteSpace(n.GSTIN) && (n.IGSTAmount == 0 || n.NoteValue <= 250_000m)).ToList();
            if (smallNotes.Count == 0) return;
            // Removes the notes from the note list before they are added into B2C small, so no
            // note is counted in both places.
            gstr1.CreditDebitNotes.RemoveAll(smallNotes.Contains);
            foreach (var note in smallNotes)
            {
                // Debit notes add to the B2C small row and credit notes subtract from it. Any note
                // type that does not start with 'D' is treated as a credit.
                var sign = note.NoteType.StartsWith('D') ? 1m : -1m;
                // Uses the same place-of-supply and rate key as the direct B2C small sales, so a
                // note nets into the row its sale created, or starts a new row with negative
                // totals for a credit note.
                var entry = gstr1.B2CSmall.FirstOrDefault(x => x.PlaceOfSupply == note.PlaceOfSupply && x.GSTRate == note.GstRate);
                if (entry == null) { entry = new GSTR1B2CSmallEntry { PlaceOfSupply = note.PlaceOfSupply, GSTRate = note.GstRate }; gstr1.B2CSmall.Add(entry); }
                entry.TaxableAmount += sign * note.TaxableAmount; entry.CGSTAmount += sign * note.CGSTAmount; entry.SGSTAmount += sign * note.SGSTAmount; entry.IGSTAmount += sign * note.IGSTAmount;
            }
        }

        private static void ExcludeStockOnlySales(YearDbContext year, List<SalesInvoice> invoices)
        {
            var stockOnlyIds = StockOnlySeriesHelper.Load(year).StockOnlySalesSeriesIds;
            // Removes every invoice whose series the helper rejects against the stock-only series
            // ids.
            invoices.RemoveAll(si => !StockOnlySeriesHelper.ShouldIncludeInvoiceSeries(si.DocumentSeriesId, stockOnlyIds, false));
        }

        private static void ExcludeStockOnlyPurchases(YearDbContext year, List<PurchaseInvoice> invoices)
        {
            var stockOnlyIds = StockOnlySeriesHelper.Load(year).StockOnlyPurchaseSeriesIds;
            invoices.RemoveAll(pi => !StockOnlySeriesHelper.ShouldIncludeInvoiceSeries(pi.DocumentSeriesId, stockOnlyIds, false));
        }

        /// <summary>
        /// The prefix is everything up to and including the last non-digit character. Example:
        /// "INV-0042" gives "INV-", and an all-digit number like "12345" gives "".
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
