/*
 * Builds a read-only summary of one party's account for the active financial year: master details,
 * sales and purchase totals, recent documents, open bills and a closing balance. LoadSnapshotAsync
 * reads the party from the master context, then runs sequential queries against one active-year
 * context. It also pulls pending challans from the document conversion service and open bills from
 * an OutstandingBillService built over the same database manager. Each "recent" list is trimmed
 * once per source and again after merging. The active year id is captured first and checked last,
 * so a year switch while loading raises an exception instead of returning mixed data.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed class PartyStatusService
{
    /// <summary>
    /// Row caps for each section of the snapshot. A cap is applied once to each source query and
    /// again to the merged list, so the final list holds at most this many entries.
    /// </summary>
    private const int RecentVoucherLimit = 3;
    private const int RecentSalesLimit = 4;
    private const int RecentPurchaseLimit = 3;
    private const int RecentReturnLimit = 2;

    private readonly IDatabaseManager _databaseManager;
    private readonly IDocumentConversionService _documentConversionService;
    private readonly OutstandingBillService _outstandingBillService;

    public PartyStatusService(IDatabaseManager databaseManager, IDocumentConversionService documentConversionService)
    {
        _databaseManager = databaseManager;
        _documentConversionService = documentConversionService;
        // The bill service is created here rather than injected, so it shares this instance's
        // database manager and sees the same active year.
        _outstandingBillService = new OutstandingBillService(databaseManager);
    }

    /// <summary>
    /// Returns null only when no party has the given id; otherwise every section is filled, with
    /// zeros or empty lists where the party has no documents.
    /// </summary>
    public async Task<PartyStatusSnapshot?> LoadSnapshotAsync(int partyId)
    {
        // Captured before any query so the final check can detect a financial-year switch that
        // happened during the awaits below.
        var bootstrapFinancialYearId = _databaseManager.ActiveFinancialYearId;
        using var master = _databaseManager.GetMasterContext();
        // The Include calls load City, Area, State, account group and salesman in the same query,
        // because the snapshot reads their names and the group code after the contexts are no
        // longer queried for the party.
        var party = await master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .Include(p => p.Area)
            .Include(p => p.State)
            .Include(p => p.LedgerAccountGroup)
            .Include(p => p.Salesman)
            .FirstOrDefaultAsync(p => p.Id == partyId);
        if (party is null)
            return null;

        using var yearContext = _databaseManager.GetActiveYearContext();
        // A null scope is the signal used twice below: it selects the fallback financial-year
        // start and makes the closing balance come from the stored party field instead of the
        // ledger.
        var reportScope = FinancialYearReportScopeSafe();
        var today      = DateTime.Today;
        // Using tomorrow as an exclusive upper bound takes in every time of day on today's date
        // and leaves out invoices dated after today.
        var tomorrow   = today.AddDays(1);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Without a resolved scope the year is assumed to start on April 1. For example, a current
        // month of 2 in year Y gives April 1 of Y-1, while a month of 4 or later gives April 1 of
        // Y.
        var fyStart    = reportScope?.FyStartDate
                         ?? new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);

        // These base queries are only composed here; each SumAsync below sends its own query to
        // the database.
        var salesByPartyBase    = yearContext.SalesInvoices   .AsNoTracking().Where(si => si.PartyId == partyId);
        var purchaseByPartyBase = yearContext.PurchaseInvoices .AsNoTracking().Where(pi => pi.PartyId == partyId);

        // The sums have no date filter, so "lifetime" covers every invoice in the active-year
        // context. Casting to decimal? lets an empty set sum to null, which becomes 0m, instead of
        // failing on a non-nullable result.
        var lifetimeSales    = await salesByPartyBase   .SumAsync(si => (decimal?)si.NetTotal) ?? 0m;
        var lifetimePurchase = await purchaseByPartyBase.SumAsync(pi => (decimal?)pi.NetTotal) ?? 0m;

        // Today, month-to-date and year-to-date all share the same upper bound. They differ only
        // in their start: today, the first of the month, or the financial-year start.
        var salesToday    = await salesByPartyBase   .Where(si => si.InvoiceDate >= today  && si.InvoiceDate < tomorrow).SumAsync(si => (decimal?)si.NetTotal) ?? 0m;
        var salesMtd      = await salesByPartyBase   .Where(si => si.InvoiceDate >= monthStart && si.InvoiceDate < tomorrow).SumAsync(si => (decimal?)si.NetTotal) ?? 0m;
        var salesYtd      = await salesByPartyBase   .Where(si => si.InvoiceDate >= fyStart  && si.InvoiceDate < tomorrow).SumAsync(si => (decimal?)si.NetTotal) ?? 0m;
        var purchaseToday = await purchaseByPartyBase.Where(pi => pi.InvoiceDate >= today  && pi.InvoiceDate < tomorrow).SumAsync(pi => (decimal?)pi.NetTotal) ?? 0m;
        var purchaseMtd   = await purchaseByPartyBase.Where(pi => pi.InvoiceDate >= monthStart && pi.InvoiceDate < tomorrow).SumAsync(pi => (decimal?)pi.NetTotal) ?? 0m;
        var purchaseYtd   = await purchaseByPartyBase.Where(pi => pi.InvoiceDate >= fyStart  && pi.InvoiceDate < tomorrow).SumAsync(pi => (decimal?)pi.NetTotal) ?? 0m;

        // Each of the five voucher sources returns its newest RecentVoucherLimit rows, ordered by
        // date and then by Id so that same-day vouchers have a stable order. Taking that many from
        // every source is enough for the merged top entries to be correct.
        var recentReceipts = await yearContext.ReceiptVouchers
            .AsNoTracking()
            .Where(rv => rv.PartyId == partyId)
            .OrderByDescending(rv => rv.VoucherDate)
            .ThenByDescending(rv => rv.Id)
            .Take(RecentVoucherLimit)
            .Select(rv => new PartyStatusVoucherLine
            {
                Kind = PartyStatusDocumentKind.ReceiptVoucher,
                DocumentId = rv.Id,
                VoucherType = "Receipt",
                DocNo = rv.VoucherNo,
                DocDate = rv.VoucherDate,
                Amount = rv.NetAmount
            })
            .ToListAsync();

        var recentPayments = await yearContext.PaymentVouchers
            .AsNoTracking()
            .Where(pv => pv.PartyId == partyId)
            .OrderByDescending(pv => pv.VoucherDate)
            .ThenByDescending(pv => pv.Id)
            .Take(RecentVoucherLimit)
            .Select(pv => new PartyStatusVoucherLine
            {
                Kind = PartyStatusDocumentKind.PaymentVoucher,
                DocumentId = pv.Id,
                VoucherType = "Payment",
                DocNo = pv.VoucherNo,
                DocDate = pv.VoucherDate,
                Amount = pv.NetAmount
            })
            .ToListAsync();

        var recentCreditNotes = await yearContext.AccountCreditNotes
            .AsNoTracking()
            .Where(n => n.PartyId == partyId)
            .OrderByDescending(n => n.NoteDate)
            .ThenByDescending(n => n.Id)
            .Take(RecentVoucherLimit)
            .Select(n => new PartyStatusVoucherLine
            {
                Kind = PartyStatusDocumentKind.AccountCreditNote,
                DocumentId = n.Id,
                VoucherType = "Account Credit Note",
                DocNo = n.NoteNo,
                DocDate = n.NoteDate,
                Amount = n.NetAmount
            })
            .ToListAsync();

        var recentDebitNotes = await yearContext.AccountDebitNotes
            .AsNoTracking()
            .Where(n => n.PartyId == partyId)
            .OrderByDescending(n => n.NoteDate)
            .ThenByDescending(n => n.Id)
            .Take(RecentVoucherLimit)
            .Select(n => new PartyStatusVoucherLine
            {
                Kind = PartyStatusDocumentKind.AccountDebitNote,
                DocumentId = n.Id,
                VoucherType = "Account Debit Note",
                DocNo = n.NoteNo,
                DocDate = n.NoteDate,
                Amount = n.NetAmount
            })
            .ToListAsync();

        var recentPurchaseExpenses = await yearContext.PurchaseExpenseVouchers
            .AsNoTracking()
            .Where(v => v.PartyId == partyId)
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.Id)
            .Take(RecentVoucherLimit)
            .Select(v => new PartyStatusVoucherLine
            {
                Kind = PartyStatusDocumentKind.PurchaseExpense,
                DocumentId = v.Id,
                VoucherType = "Purchase Expense",
                DocNo = v.VoucherNo,
                DocDate = v.VoucherDate,
                Amount = v.NetAmount
            })
            .ToListAsync();

        // The merge breaks date ties by DocNo rather than Id, because Ids come from separate
        // tables and cannot be compared. With three receipts and two payments on the same latest
        // date, the three highest DocNo values are kept.
        var recentVouchers = recentReceipts
            .Concat(recentPayments)
            .Concat(recentCreditNotes)
            .Concat(recentDebitNotes)
            .Concat(recentPurchaseExpenses)
            .OrderByDescending(v => v.DocDate)
            .ThenByDescending(v => v.DocNo)
            .Take(RecentVoucherLimit)
            .ToList();

        // Only the group code picks the outstanding-bill path. A code equal to "2000" (ignoring
        // case) gives receivable bills, "1000" gives payable bills, and a missing group or any
        // other code gives an empty list.
        var groupCode = party.LedgerAccountGroup?.Code;
        var isDebtor    = string.Equals(groupCode, "2000", StringComparison.OrdinalIgnoreCase);
        var isCreditor  = string.Equals(groupCode, "1000", StringComparison.OrdinalIgnoreCase);

        List<OutstandingBillEntry> outstandingBills;
        if (isDebtor)
        {
            // The three null arguments and StockOnlyBillScope.Include are passed the same way on
            // both paths, so receivable and payable results are gathered alike.
            outstandingBills = await _outstandingBillService.GetReceivableBillsAsync(partyId, null, null, null, StockOnlyBillScope.Include);
        }
        else if (isCreditor)
        {
            outstandingBills = await _outstandingBillService.GetPayableBillsAsync(partyId, null, null, null, StockOnlyBillScope.Include);
        }
        else
        {
            outstandingBills = new List<OutstandingBillEntry>();
        }

        // With an empty bill list this sum is 0, and OutstandingBillCount is 0 as well.
        var outstandingAmount = outstandingBills.Sum(b => b.PendingAmount);

        decimal closingBalance;
        // Uses the stored ClosingBalance when the year scope could not be resolved; otherwise
        // recomputes the ledger net for the party as of today.
        if (reportScope is null)
        {
            closingBalance = party.ClosingBalance;
        }
        else
        {
            closingBalance = await PartyAccountReconciliationService.GetLedgerNetAsync(
                _databaseManager, partyId, DateTime.Today);
        }

        // The pending challan lists are not capped here. They are projected lazily below and only
        // trimmed when merged with posted documents.
        var pendingSalesChallans = await _documentConversionService.GetPendingSalesChallans(partyId);
        var pendingPurchaseChallans = await _documentConversionService.GetPendingPurchaseChallans(partyId);
        var pendingSrChallans = await _documentConversionService.GetPendingSalesReturnChallans(partyId);
        var pendingPrChallans = await _documentConversionService.GetPendingPurchaseReturnChallans(partyId);

        // Invoices linked to a challan get a tag such as "Ch: 12"; a blank or whitespace ChallanNo
        // leaves the tag empty.
        var invoiceLines = await yearContext.SalesInvoices
            .AsNoTracking()
            .Where(si => si.PartyId == partyId)
            .OrderByDescending(si => si.InvoiceDate)
            .ThenByDescending(si => si.Id)
            .Take(RecentSalesLimit)
            .Select(si => new PartyStatusDocumentLine
            {
                Kind = PartyStatusDocumentKind.SalesInvoice,
                DocumentId = si.Id,
                Category = "Sales Bill",
                DocNo = si.InvoiceNo,
                DocDate = si.InvoiceDate,
                Amount = si.NetTotal,
                Tag = string.IsNullOrWhiteSpace(si.ChallanNo)
                    ? string.Empty
                    : string.Format("Ch: {0}", si.ChallanNo)
            })
            .ToListAsync();

        // Pending challan lines are marked IsPendingChallan with the tag "Pending", so they can be
        // told apart from posted bills after merging.
        var pendingSalesLines = pendingSalesChallans.Select(c => new PartyStatusDocumentLine
        {
            Kind = PartyStatusDocumentKind.SalesChallan,
            DocumentId = c.Id,
            Category = "Sales Challan",
            DocNo = c.ChallanNo,
            DocDate = c.ChallanDate,
            Amount = c.NetTotal,
            Tag = "Pending",
            IsPendingChallan = true
        });

        // Only credit notes flagged as sales returns are taken, capped at RecentReturnLimit before
        // they are merged with pending sales-return challans.
        var creditNotes = await yearContext.CreditNotes
            .AsNoTracking()
            .Where(cn => cn.PartyId == partyId && cn.IsSalesReturn)
            .OrderByDescending(cn => cn.NoteDate)
            .ThenByDescending(cn => cn.Id)
            .Take(RecentReturnLimit)
            .Select(cn => new PartyStatusDocumentLine
            {
                Kind = PartyStatusDocumentKind.SalesReturn,
                DocumentId = cn.Id,
                Category = "Sales Return",
                DocNo = cn.NoteNo,
                DocDate = cn.NoteDate,
                Amount = cn.NetAmount,
                Tag = "Credit Note"
            })
            .ToListAsync();

        var pendingSrLines = pendingSrChallans.Select(c => new PartyStatusDocumentLine
        {
            Kind = PartyStatusDocumentKind.SalesReturnChallan,
            DocumentId = c.Id,
            Category = "SR Challan",
            DocNo = c.ChallanNo,
            DocDate = c.ChallanDate,
            Amount = c.NetTotal,
            Tag = "Pending",
            IsPendingChallan = true
        });

        // The merged, capped list of sales returns and pending return challans; this is what feeds
        // RecentSalesReturns in the snapshot, not RecentSales.
        var recentSalesLines = creditNotes
            .Concat(pendingSrLines)
            .OrderByDescending(x => x.DocDate)
            .ThenByDescending(x => x.DocNo)
            .Take(RecentReturnLimit)
            .ToList();

        // Up to four entries from posted sales invoices and pending sales challans together,
        // newest first, with DocNo breaking date ties.
        var recentSales = invoiceLines
            .Concat(pendingSalesLines)
            .OrderByDescending(x => x.DocDate)
            .ThenByDescending(x => x.DocNo)
            .Take(RecentSalesLimit)
            .ToList();

        var purchaseLines = await yearContext.PurchaseInvoices
            .AsNoTracking()
            .Where(pi => pi.PartyId == partyId)
            .OrderByDescending(pi => pi.InvoiceDate)
            .ThenByDescending(pi => pi.Id)
            .Take(RecentPurchaseLimit)
            .Select(pi => new PartyStatusDocumentLine
            {
                Kind = PartyStatusDocumentKind.PurchaseInvoice,
                DocumentId = pi.Id,
                Category = "Purchase Bill",
                DocNo = pi.InvoiceNo,
                DocDate = pi.InvoiceDate,
                Amount = pi.NetTotal,
                Tag = string.IsNullOrWhiteSpace(pi.ChallanNo)
                    ? string.Empty
                    : string.Format("Ch: {0}", pi.ChallanNo)
            })
            .ToListAsync();

        var pendingPurchaseLines = pendingPurchaseChallans.Select(c => new PartyStatusDocumentLine
        {
            Kind = PartyStatusDocumentKind.PurchaseChallan,
            DocumentId = c.Id,
            Category = "Purchase Challan",
            DocNo = c.ChallanNo,
            DocDate = c.ChallanDate,
            Amount = c.NetTotal,
            Tag = "Pending",
            IsPendingChallan = true
        });

        // This mirrors the credit-note query: only debit notes flagged as purchase returns are
        // taken, tagged "Debit Note".
        var debitNotes = await yearContext.DebitNotes
            .AsNoTracking()
            .Where(dn => dn.PartyId == partyId && dn.IsPurchaseReturn)
            .OrderByDescending(dn => dn.NoteDate)
            .ThenByDescending(dn => dn.Id)
            .Take(RecentReturnLimit)
            .Select(dn => new PartyStatusDocumentLine
            {
                Kind = PartyStatusDocumentKind.PurchaseReturn,
                DocumentId = dn.Id,
                Category = "Purchase Return",
                DocNo = dn.NoteNo,
                DocDate = dn.NoteDate,
                Amount = dn.NetAmount,
                Tag = "Debit Note"
            })
            .ToListAsync();

        var pendingPrLines = pendingPrChallans.Select(c => new PartyStatusDocumentLine
        {
            Kind = PartyStatusDocumentKind.PurchaseReturnChallan,
            DocumentId = c.Id,
            Category = "PR Challan",
            DocNo = c.ChallanNo,
            DocDate = c.ChallanDate,
            Amount = c.NetTotal,
            Tag = "Pending",
            IsPendingChallan = true
        });

        // Built like the sales-return merge: at most two entries from purchase-return debit notes
        // and pending purchase-return challans.
        var recentPurchaseReturns = debitNotes
            .Concat(pendingPrLines)
            .OrderByDescending(x => x.DocDate)
            .ThenByDescending(x => x.DocNo)
            .Take(RecentReturnLimit)
            .ToList();

        var recentPurchases = purchaseLines
            .Concat(pendingPurchaseLines)
            .OrderByDescending(x => x.DocDate)
            .ThenByDescending(x => x.DocNo)
            .Take(RecentPurchaseLimit)
            .ToList();

        var addressLines = PartyStatusFormatting.BuildAddressLines(party);

        // All queries are finished at this point. If the active year moved since loading began,
        // the sums and lists may come from different years, so the call fails rather than return
        // that snapshot.
        if (_databaseManager.ActiveFinancialYearId != bootstrapFinancialYearId)
            throw new InvalidOperationException(
                "The financial year changed while Party Status was loading. Refresh this account.");

        // FinancialYearId records the year captured at the start, which the check above has
        // confirmed is still active.
        return new PartyStatusSnapshot
        {
            PartyId = party.Id,
            FinancialYearId = bootstrapFinancialYearId,
            PartyCode = party.Code,
            PartyName = party.Name,
            PrintName = party.PrintName,
            AccountGroupName = party.LedgerAccountGroup?.Name ?? string.Empty,
            BalanceTypeLabel = party.BalanceType == BalanceType.BillToBill ? "Bill-to-Bill" : "On Account",
            ClosingBalance = closingBalance,
            TotalSales = lifetimeSales,
            TotalPurchase = lifetimePurchase,
            SalesToday = salesToday,
            SalesMtd = salesMtd,
            SalesYtd = salesYtd,
            PurchaseToday = purchaseToday,
            PurchaseMtd = purchaseMtd,
            PurchaseYtd = purchaseYtd,
            OutstandingAmount = outstandingAmount,
            OutstandingIsPayable = isCreditor,
            OutstandingBillCount = outstandingBills.Count,
            AddressText = PartyStatusFormatting.BuildFullAddress(party),
            AddressLines = addressLines,
            AreaName = party.Area?.Name,
            CityName = party.City?.Name,
            StateName = party.State?.Name,
            Email = party.Email,
            Phone = PartyStatusFormatting.FormatPhone(party),
            Gstin = party.GSTIN,
            DrugLicenseDisplay = FormatDrugLicenses(party),
            SalesmanName = party.Salesman?.Name,
            ContactPerson = party.ContactPerson,
            CreditLimit = party.CreditLimit,
            CreditDays = party.CreditDays,
            RecentVouchers = recentVouchers,
            RecentSales = recentSales,
            RecentSalesReturns = recentSalesLines,
            RecentPurchases = recentPurchases,
            RecentPurchaseReturns = recentPurchaseReturns,
            OutstandingBills = outstandingBills
        };
    }

    /// <summary>
    /// Every exception from resolving the scope is turned into null, so a failure here never stops
    /// the snapshot; it only switches the code to the April 1 default and the stored balance.
    /// </summary>
    private FinancialYearReportScope? FinancialYearReportScopeSafe()
    {
        try
        {
            return FinancialYearReportScope.Resolve(_databaseManager);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims each non-blank licence number and joins them with " / ". For example, "A1 " and "B2"
    /// give "A1 / B2", one filled value gives just that value, and two blanks give null.
    /// </summary>
    private static string? FormatDrugLicenses(Party party)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber))
            parts.Add(party.DrugLicenseNumber.Trim());
        if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber2))
            parts.Add(party.DrugLicenseNumber2.Trim());
        return parts.Count > 0 ? string.Join(" / ", parts) : null;
    }
}
