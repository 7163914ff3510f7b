/*
 * Fills display-only fields on lists of transaction documents so a list screen can show them:
 * related party, financial year, document series, salesman, division name, payment mode account,
 * settlement state, bill-to-bill remark alerts and retail payment slots. Each public Enrich method
 * reads its input into a list once and collects the distinct positive ids it needs. It then runs
 * one no-tracking query per related table through the private Load helpers and copies matches out
 * of the returned dictionaries onto the same objects. Master data such as parties, financial
 * years, salesmen and divisions comes from MasterDbContext; series, bill allocations, note
 * adjustments, journal lines and payment lines come from YearDbContext. Settlement is found by
 * building "party|BILL" keys from bill allocations and testing each document's own key against
 * them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class TransactionListDisplayHelper
{
    public static void EnrichSalesInvoices(
        IEnumerable<SalesInvoice> invoices,
        MasterDbContext master,
        YearDbContext year)
    {
        // The cast avoids copying when the caller already passes a list; otherwise the sequence is
        // enumerated once, so the id scans and the loop below all see the same elements, which are
        // changed in place.
        var list = invoices as IList<SalesInvoice> ?? invoices.ToList();
        // An empty list returns before any query runs, and Settled is not touched.
        if (list.Count == 0)
            return;

        // Each Load helper drops ids of zero or below and repeated ids, so a page of 50 invoices
        // for 3 parties costs one party query returning 3 rows.
        var partiesById = LoadPartiesForList(master, list.Select(i => i.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(i => i.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(i => i.DocumentSeriesId));

        foreach (var invoice in list)
        {
            // When no match is found the navigation property keeps whatever value it already had;
            // it is not cleared.
            if (partiesById.TryGetValue(invoice.PartyId, out var party))
                invoice.Party = party;
            if (financialYearsById.TryGetValue(invoice.FinancialYearId, out var fy))
                invoice.FinancialYear = fy;
            // DocumentSeriesId is nullable, and `is > 0` is false for both null and zero, so such
            // invoices skip the series lookup.
            if (invoice.DocumentSeriesId is > 0 && seriesById.TryGetValue(invoice.DocumentSeriesId.Value, out var series))
                invoice.DocumentSeries = series;
        }

        // Settled is worked out from allocations in the year context passed in, matching on party
        // and invoice number against receipt-side allocations.
        MarkSalesInvoicesSettled(list, year);
    }

    public static void EnrichPurchaseInvoices(
        IEnumerable<PurchaseInvoice> invoices,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = invoices as IList<PurchaseInvoice> ?? invoices.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(i => i.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(i => i.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(i => i.DocumentSeriesId));

        foreach (var invoice in list)
        {
            if (partiesById.TryGetValue(invoice.PartyId, out var party))
                invoice.Party = party;
            if (financialYearsById.TryGetValue(invoice.FinancialYearId, out var fy))
                invoice.FinancialYear = fy;
            if (invoice.DocumentSeriesId is > 0 && seriesById.TryGetValue(invoice.DocumentSeriesId.Value, out var series))
                invoice.DocumentSeries = series;
        }

        // Purchase invoices are matched against allocations linked to a payment voucher rather
        // than a receipt voucher.
        MarkPurchaseInvoicesSettled(list, year);
    }

    public static void EnrichSalesChallans(
        IEnumerable<SalesChallan> challans,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = challans as IList<SalesChallan> ?? challans.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(c => c.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(c => c.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(c => c.DocumentSeriesId));
        // Only positive salesman ids are collected, so a page where no challan has a salesman
        // builds an empty dictionary without a database call.
        var salesmanIds = list
            .Where(c => c.SalesmanId is > 0)
            .Select(c => c.SalesmanId!.Value)
            .Distinct()
            .ToList();
        // Contains over a local list becomes an IN filter in EF Core, and AsNoTracking keeps the
        // loaded salesmen out of the master context's change tracker.
        var salesmenById = salesmanIds.Count == 0
            ? new Dictionary<int, Salesman>()
            : master.Salesmen
                .AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionary(s => s.Id);

        foreach (var challan in list)
        {
            if (partiesById.TryGetValue(challan.PartyId, out var party))
                challan.Party = party;
            if (financialYearsById.TryGetValue(challan.FinancialYearId, out var fy))
                challan.FinancialYear = fy;
            if (challan.DocumentSeriesId is > 0 && seriesById.TryGetValue(challan.DocumentSeriesId.Value, out var series))
                challan.DocumentSeries = series;
            // Same rule as the series lookup: a null or zero SalesmanId leaves Salesman as it was.
            if (challan.SalesmanId is > 0 && salesmenById.TryGetValue(challan.SalesmanId.Value, out var salesman))
                challan.Salesman = salesman;
        }
    }

    public static void EnrichSalesOrders(
        IEnumerable<SalesOrder> orders,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = orders as IList<SalesOrder> ?? orders.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(o => o.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(o => o.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(o => o.DocumentSeriesId));
        var salesmanIds = list
            .Where(o => o.SalesmanId is > 0)
            .Select(o => o.SalesmanId!.Value)
            .Distinct()
            .ToList();
        var salesmenById = salesmanIds.Count == 0
            ? new Dictionary<int, Salesman>()
            : master.Salesmen
                .AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionary(s => s.Id);

        foreach (var order in list)
        {
            if (partiesById.TryGetValue(order.PartyId, out var party))
                order.Party = party;
            if (financialYearsById.TryGetValue(order.FinancialYearId, out var fy))
                order.FinancialYear = fy;
            if (order.DocumentSeriesId is > 0 && seriesById.TryGetValue(order.DocumentSeriesId.Value, out var series))
                order.DocumentSeries = series;
            if (order.SalesmanId is > 0 && salesmenById.TryGetValue(order.SalesmanId.Value, out var salesman))
                order.Salesman = salesman;
        }
    }

    public static void EnrichPurchaseOrders(
        IEnumerable<PurchaseOrder> orders,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = orders as IList<PurchaseOrder> ?? orders.ToList();
        if (list.Count == 0)
            return;

        // Purchase orders get party, financial year and series only; no salesman and no settlement
        // state are set.
        var partiesById = LoadPartiesForList(master, list.Select(o => o.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(o => o.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(o => o.DocumentSeriesId));

        foreach (var order in list)
        {
            if (partiesById.TryGetValue(order.PartyId, out var party))
                order.Party = party;
            if (financialYearsById.TryGetValue(order.FinancialYearId, out var fy))
                order.FinancialYear = fy;
            if (order.DocumentSeriesId is > 0 && seriesById.TryGetValue(order.DocumentSeriesId.Value, out var series))
                order.DocumentSeries = series;
        }
    }

    public static void EnrichSalesQuotations(
        IEnumerable<SalesQuotation> quotations,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = quotations as IList<SalesQuotation> ?? quotations.ToList();
        if (list.Count == 0)
            return;

        // Quotations follow the same four lookups as sales orders.
        var partiesById = LoadPartiesForList(master, list.Select(o => o.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(o => o.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(o => o.DocumentSeriesId));
        var salesmanIds = list
            .Where(o => o.SalesmanId is > 0)
            .Select(o => o.SalesmanId!.Value)
            .Distinct()
            .ToList();
        var salesmenById = salesmanIds.Count == 0
            ? new Dictionary<int, Salesman>()
            : master.Salesmen
                .AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionary(s => s.Id);

        foreach (var quotation in list)
        {
            if (partiesById.TryGetValue(quotation.PartyId, out var party))
                quotation.Party = party;
            if (financialYearsById.TryGetValue(quotation.FinancialYearId, out var fy))
                quotation.FinancialYear = fy;
            if (quotation.DocumentSeriesId is > 0 && seriesById.TryGetValue(quotation.DocumentSeriesId.Value, out var series))
                quotation.DocumentSeries = series;
            if (quotation.SalesmanId is > 0 && salesmenById.TryGetValue(quotation.SalesmanId.Value, out var salesman))
                quotation.Salesman = salesman;
        }
    }

    public static void EnrichPurchaseChallans(
        IEnumerable<PurchaseChallan> challans,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = challans as IList<PurchaseChallan> ?? challans.ToList();
        if (list.Count == 0)
            return;

        // Purchase challans get party, financial year and series only.
        var partiesById = LoadPartiesForList(master, list.Select(c => c.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(c => c.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(c => c.DocumentSeriesId));

        foreach (var challan in list)
        {
            if (partiesById.TryGetValue(challan.PartyId, out var party))
                challan.Party = party;
            if (financialYearsById.TryGetValue(challan.FinancialYearId, out var fy))
                challan.FinancialYear = fy;
            if (challan.DocumentSeriesId is > 0 && seriesById.TryGetValue(challan.DocumentSeriesId.Value, out var series))
                challan.DocumentSeries = series;
        }
    }

    public static void EnrichSalesReturnChallans(
        IEnumerable<SalesReturnChallan> challans,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = challans as IList<SalesReturnChallan> ?? challans.ToList();
        if (list.Count == 0)
            return;

        // Sales return challans follow the same lookups as sales challans, salesman included.
        var partiesById = LoadPartiesForList(master, list.Select(c => c.PartyId));
        var financialYearsById = LoadFinancialYears(master, list.Select(c => c.FinancialYearId));
        var seriesById = LoadDocumentSeries(year, list.Select(c => c.DocumentSeriesId));
        var salesmanIds = list
            .Where(c => c.SalesmanId is > 0)
            .Select(c => c.SalesmanId!.Value)
            .Distinct()
            .ToList();
        var salesmenById = salesmanIds.Count == 0
            ? new Dictionary<int, Salesman>()
            : master.Salesmen
                .AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionary(s => s.Id);

        foreach (var challan in list)
        {
            if (partiesById.TryGetValue(challan.PartyId, out var party))
                challan.Party = party;
            if (financialYearsById.TryGetValue(challan.FinancialYearId, out var fy))
                challan.FinancialYear = fy;
            if (challan.DocumentSeriesId is > 0 && seriesById.TryGetValue(challan.DocumentSeriesId.Value, out var series))
                challan.DocumentSeries = series;
            if (challan.SalesmanId is > 0 && salesmenById.TryGetValue(challan.SalesmanId.Value, out var salesman))
                challan.Salesman = salesman;
        }
    }

    /// <summary>
    /// Only the master context is taken; the year context needed for settlement comes from
    /// TryActiveYear instead.
    /// </summary>
    public static void EnrichCreditNotes(
        IEnumerable<CreditNote> notes,
        MasterDbContext master)
    {
        var list = notes as IList<CreditNote> ?? notes.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(n => n.PartyId));

        foreach (var note in list)
        {
            if (partiesById.TryGetValue(note.PartyId, out var party))
                note.Party = party;
        }

        // If TryActiveYear yields null, MarkCreditNotesSettled returns at once and every note
        // keeps its existing Settled value.
        MarkCreditNotesSettled(list, TryActiveYear());
    }

    public static void EnrichDebitNotes(
        IEnumerable<DebitNote> notes,
        MasterDbContext master)
    {
        var list = notes as IList<DebitNote> ?? notes.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(n => n.PartyId));

        foreach (var note in list)
        {
            if (partiesById.TryGetValue(note.PartyId, out var party))
                note.Party = party;
        }

        // Same as credit notes: with no active year context, Settled is left unchanged.
        MarkDebitNotesSettled(list, TryActiveYear());
    }

    public static void EnrichPurchaseReturnChallans(
        IEnumerable<PurchaseReturnChallan> challans,
        MasterDbContext master)
    {
        var list = challans as IList<PurchaseReturnChallan> ?? challans.ToList();
        if (list.Count == 0)
            return;

        // Only the party is filled for purchase return challans; no settlement state is computed.
        var partiesById = LoadPartiesForList(master, list.Select(c => c.PartyId));

        foreach (var challan in list)
        {
            if (partiesById.TryGetValue(challan.PartyId, out var party))
                challan.Party = party;
        }
    }

    public static void EnrichSchemeClaims(
        IEnumerable<SchemeClaim> claims,
        MasterDbContext master)
    {
        var list = claims as IList<SchemeClaim> ?? claims.ToList();
        if (list.Count == 0)
            return;

        // CompanyDivisionId is a plain int here, so zero and negative ids are filtered out; only
        // each division's Name is kept in the dictionary.
        var divisionIds = list.Select(c => c.CompanyDivisionId).Where(id => id > 0).Distinct().ToList();
        var divisionsById = divisionIds.Count == 0
            ? new Dictionary<int, string>()
            : master.CompanyDivisions
                .AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionary(d => d.Id, d => d.Name);

        foreach (var claim in list)
        {
            // Claims whose division is not found keep their current DivisionName.
            if (divisionsById.TryGetValue(claim.CompanyDivisionId, out var name))
                claim.DivisionName = name;
        }
    }

    public static void EnrichReceiptVouchers(
        IEnumerable<ReceiptVoucher> vouchers,
        MasterDbContext master,
        YearDbContext? year = null)
    {
        var list = vouchers as IList<ReceiptVoucher> ?? vouchers.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(v => v.PartyId));
        var modeById = LoadModeAccounts(master, list.Select(v => v.BankPartyId));
        // With no year context the totals dictionary is empty, so every voucher gets
        // HasBillAdjustment false, Settled "No" and a remaining amount equal to its full Amount.
        var billTotals = LoadReceiptBillAllocationTotals(year, list.Select(v => v.Id));

        foreach (var voucher in list)
        {
            if (partiesById.TryGetValue(voucher.PartyId, out var party))
            {
                voucher.Party = party;
                // PartyBalanceType is copied only when the party is found; otherwise its previous
                // value goes into the remark check below.
                voucher.PartyBalanceType = party.BalanceType;
            }

            // A null BankPartyId, or one not found among the loaded parties, falls back to the
            // "Cash A/c" label.
            voucher.ModeAccountName = ResolveModeAccountName(voucher.BankPartyId, modeById);
            // A null BankPartyId short-circuits to false; otherwise IsCashAccount is called once
            // for each voucher.
            voucher.IsCashModeAccount =
                voucher.BankPartyId is int mid
                && CashBankAccountHelper.IsCashAccount(master, mid, null);
            // A voucher counts as adjusted whenever at least one allocation row references it,
            // however much of the Amount that row covers.
            voucher.HasBillAdjustment = billTotals.ContainsKey(voucher.Id);
            voucher.Settled = voucher.HasBillAdjustment ? "Yes" : "No";
            // Example: Amount 10,000 with allocations of 6,000 and 1,500 gives a remaining 2,500;
            // with no allocations, remaining equals Amount.
            var remaining = voucher.Amount - billTotals.GetValueOrDefault(voucher.Id);
            // The decision itself is made by VoucherListHighlightHelper from the balance type, the
            // narration and this remaining amount.
            voucher.HasUnadjustedBillToBillRemark = VoucherListHighlightHelper.HasUnadjustedRemark(
                voucher.PartyBalanceType, voucher.Narration, remaining);
        }
    }

    public static void EnrichPaymentVouchers(
        IEnumerable<PaymentVoucher> vouchers,
        MasterDbContext master,
        YearDbContext? year = null)
    {
        var list = vouchers as IList<PaymentVoucher> ?? vouchers.ToList();
        if (list.Count == 0)
            return;

        var partiesById = LoadPartiesForList(master, list.Select(v => v.PartyId));
        var modeById = LoadModeAccounts(master, list.Select(v => v.BankPartyId));
        // Same flow as receipt vouchers, but totals come from allocations linked through
        // PaymentVoucherId.
        var billTotals = LoadPaymentBillAllocationTotals(year, list.Select(v => v.Id));

        foreach (var voucher in list)
        {
            if (partiesById.TryGetValue(voucher.PartyId, out var party))
            {
                voucher.Party = party;
                voucher.PartyBalanceType = party.BalanceType;
            }

            voucher.ModeAccountName = ResolveModeAccountName(voucher.BankPartyId, modeById);
            voucher.IsCashModeAccount =
                voucher.BankPartyId is int mid
                && CashBankAccountHelper.IsCashAccount(master, mid, null);
            voucher.HasBillAdjustment = billTotals.ContainsKey(voucher.Id);
            voucher.Settled = voucher.HasBillAdjustment ? "Yes" : "No";
            var remaining = voucher.Amount - billTotals.GetValueOrDefault(voucher.Id);
            voucher.HasUnadjustedBillToBillRemark = VoucherListHighlightHelper.HasUnadjustedRemark(
                voucher.PartyBalanceType, voucher.Narration, remaining);
        }
    }

    /// <summary>Marks JVs whose remark shows an unadjusted amount and that post to a Bill-to-Bill party.</summary>
    public static void EnrichJournalVoucherRemarkAlerts(
        IEnumerable<JournalVoucher> vouchers,
        MasterDbContext master,
        YearDbContext year)
    {
        var list = vouchers as IList<JournalVoucher> ?? vouchers.ToList();
        // Narrations are checked in memory first, so the database is queried only for JVs whose
        // remark shows a positive unadjusted amount.
        var jvIds = list
            .Where(v => BillAdjustmentNarrationHelper.HasPositiveUnadjustedAmount(v.Narration))
            .Select(v => v.Id)
            .ToList();
        // Returning here leaves HasUnadjustedBillToBillRemark unchanged on every voucher in the
        // list; the same holds for the early return below.
        if (jvIds.Count == 0)
            return;

        // Only lines that name a party and carry a positive debit or credit are kept, and just the
        // two ids are projected.
        var lines = year.JournalVoucherItems
            .AsNoTracking()
            .Where(i => jvIds.Contains(i.JournalVoucherId)
                        && i.PartyId != null
                        && (i.DebitAmount > 0 || i.CreditAmount > 0))
            .Select(i => new { i.JournalVoucherId, i.PartyId })
            .ToList();

        var partyIds = lines.Select(i => i.PartyId!.Value).Distinct().ToList();
        if (partyIds.Count == 0)
            return;

        // The Bill-to-Bill test runs in the database, and a HashSet gives constant-time lookups in
        // the next step.
        var billToBillPartyIds = master.Parties
            .AsNoTracking()
            .Where(p => partyIds.Contains(p.Id) && p.BalanceType == BalanceType.BillToBill)
            .Select(p => p.Id)
            .ToHashSet();

        // A JV is flagged if any of its lines posts to a Bill-to-Bill party. Example: JV 7 has
        // lines for parties 3 and 9, and only 9 is Bill-to-Bill, so JV 7 is flagged.
        var withUnadjusted = lines
            .Where(i => billToBillPartyIds.Contains(i.PartyId!.Value))
            .Select(i => i.JournalVoucherId)
            .ToHashSet();

        // Past the early returns, each voucher in the list is set explicitly to true or false,
        // including those whose narration did not qualify.
        foreach (var voucher in list)
            voucher.HasUnadjustedBillToBillRemark = withUnadjusted.Contains(voucher.Id);
    }

    /// <summary>
    /// Sums AllocatedAmount for each receipt voucher in one grouped query. A voucher with no
    /// allocations has no key, which the caller uses to tell "no adjustment" from a total. A null
    /// year gives an empty dictionary.
    /// </summary>
    private static Dictionary<int, decimal> LoadReceiptBillAllocationTotals(YearDbContext? year, IEnumerable<int> voucherIds)
    {
        if (year == null)
            return new Dictionary<int, decimal>();

        // Ids of zero or less are skipped before the query.
        var ids = voucherIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, decimal>();

        // GroupBy with Sum is translated to a SQL GROUP BY, so one row comes back per voucher
        // rather than one per allocation.
        return year.BillAllocations
            .AsNoTracking()
            .Where(a => a.ReceiptVoucherId != null && ids.Contains(a.ReceiptVoucherId.Value))
            .GroupBy(a => a.ReceiptVoucherId!.Value)
            .Select(g => new { VoucherId = g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
            .ToDictionary(g => g.VoucherId, g => g.Amount);
    }

    /// <summary>
    /// Mirror of the receipt totals, keyed on PaymentVoucherId.
    /// </summary>
    private static Dictionary<int, decimal> LoadPaymentBillAllocationTotals(YearDbContext? year, IEnumerable<int> voucherIds)
    {
        if (year == null)
            return new Dictionary<int, decimal>();

        var ids = voucherIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, decimal>();

        return year.BillAllocations
            .AsNoTracking()
            .Where(a => a.PaymentVoucherId != null && ids.Contains(a.PaymentVoucherId.Value))
            .GroupBy(a => a.PaymentVoucherId!.Value)
            .Select(g => new { VoucherId = g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
            .ToDictionary(g => g.VoucherId, g => g.Amount);
    }

    /// <summary>Resolves P1–P5 slot amounts and pending status for retail sales invoices.</summary>
    public static void EnrichRetailPaymentListFields(
        IEnumerable<SalesInvoice> invoices,
        YearDbContext year)
    {
        var list = invoices as IList<SalesInvoice> ?? invoices.ToList();
        if (list.Count == 0)
            return;

        // Non-retail invoices are skipped and keep their existing Pay1–Pay5 and pending fields.
        var retailIds = list.Where(i => i.IsRetailSale).Select(i => i.Id).ToList();
        if (retailIds.Count == 0)
            return;

        // One query loads the payment lines for all retail invoices in the list; they are then
        // grouped by invoice in memory.
        var pays = year.SalesInvoicePaymentLines
            .AsNoTracking()
            .Where(p => retailIds.Contains(p.SalesInvoiceId))
            .Select(p => new
            {
                p.SalesInvoiceId,
                p.SlotIndex,
                p.Amount,
                p.IsPendingSlot
            })
            .ToList();
        var paysByInvoice = pays.GroupBy(p => p.SalesInvoiceId).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var invoice in list)
        {
            // A retail invoice with no payment lines keeps its previous slot and pending values.
            if (!paysByInvoice.TryGetValue(invoice.Id, out var paysForInvoice))
                continue;

            // Sums every line marked as a pending slot. Example: slots of 500 (paid), 300
            // (pending) and 200 (pending) give 500.
            invoice.RetailPendingAmount = paysForInvoice.Where(p => p.IsPendingSlot).Sum(p => p.Amount);
            // The Credit bill type is also required, so a non-credit bill with pending slots gets
            // RetailPendingAmount set but the flag false; a negative total also counts as
            // non-zero.
            invoice.HasRetailPendingPayment = invoice.BillType == BillType.Credit
                                              && invoice.RetailPendingAmount != 0;
            foreach (var p in paysForInvoice)
            {
                // SlotIndex 0–4 maps to Pay1–Pay5 and other indexes are ignored; if two lines
                // share an index, the later one in the list wins.
                switch (p.SlotIndex)
                {
                    case 0:
                        invoice.Pay1 = p.Amount;
                        break;
                    case 1:
                        invoice.Pay2 = p.Amount;
                        break;
                    case 2:
                        invoice.Pay3 = p.Amount;
                        break;
                    case 3:
                        invoice.Pay4 = p.Amount;
                        break;
                    case 4:
                        invoice.Pay5 = p.Amount;
                        break;
                }
            }
        }
    }

    public static void EnrichRetailPaymentListFields(
        IEnumerable<CreditNote> notes,
        YearDbContext year)
    {
        var list = notes as IList<CreditNote> ?? notes.ToList();
        if (list.Count == 0)
            return;

        // Non-retail notes are skipped in the same way as non-retail invoices.
        var retailIds = list.Where(n => n.IsRetailSale).Select(n => n.Id).ToList();
        if (retailIds.Count == 0)
            return;

        var pays = year.CreditNotePaymentLines
            .AsNoTracking()
            .Where(p => retailIds.Contains(p.CreditNoteId))
            .Select(p => new
            {
                p.CreditNoteId,
                p.SlotIndex,
                p.Amount,
                p.IsPendingSlot
            })
            .ToList();
        var paysByNote = pays.GroupBy(p => p.CreditNoteId).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var note in list)
        {
            if (!paysByNote.TryGetValue(note.Id, out var paysForNote))
                continue;

            // Unlike invoices, notes have no pending total and no bill-type condition: the flag is
            // set when any pending slot holds a positive amount, so a pending line of -100 alone
            // leaves it false.
            note.HasRetailPendingPayment =
                paysForNote.Any(p => p.IsPendingSlot && p.Amount > 0);
            foreach (var p in paysForNote)
            {
                // Same slot mapping as invoices: 0–4 go to Pay1–Pay5, and a repeated index is
                // overwritten by the later line.
                switch (p.SlotIndex)
                {
                    case 0:
                        note.Pay1 = p.Amount;
                        break;
                    case 1:
                        note.Pay2 = p.Amount;
                        break;
                    case 2:
                        note.Pay3 = p.Amount;
                        break;
                    case 3:
                        note.Pay4 = p.Amount;
                        break;
                    case 4:
                        note.Pay5 = p.Amount;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Mode accounts are looked up among parties. ToDictionary runs after the query, so full Party
    /// rows are read and only the name is kept.
    /// </summary>
    private static Dictionary<int, string> LoadModeAccounts(MasterDbContext master, IEnumerable<int?> accountIds)
    {
        var ids = accountIds.Where(id => id is > 0).Select(id => id!.Value).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, string>();

        return master.Parties
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.Name);
    }

    /// <summary>
    /// Returns the loaded party name, or "Cash A/c" when the id is null or not in the dictionary.
    /// </summary>
    private static string ResolveModeAccountName(int? bankPartyId, IReadOnlyDictionary<int, string> modeAccounts)
    {
        if (bankPartyId is int id && modeAccounts.TryGetValue(id, out var name))
            return name;
        return "Cash A/c";
    }

    /// <summary>
    /// Finds the active year context through the global service provider. A thrown exception, a
    /// missing IDatabaseManager or a null context all give null, which the note settlement methods
    /// treat as "leave Settled alone".
    /// </summary>
    private static YearDbContext? TryActiveYear()
    {
        try
        {
            return AppServiceProvider.Current.GetService<IDatabaseManager>()?.GetActiveYearContext();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An invoice is "Yes" when some receipt-side allocation for the same party carries the same
    /// bill number after trimming and upper-casing.
    /// </summary>
    private static void MarkSalesInvoicesSettled(IList<SalesInvoice> invoices, YearDbContext year)
    {
        var allocationKeys = LoadAllocationKeys(year, invoices.Select(i => i.PartyId),
            invoices.Select(i => i.InvoiceNo), receipts: true);

        foreach (var invoice in invoices)
            invoice.Settled = allocationKeys.Contains(SettlementKey(invoice.PartyId, invoice.InvoiceNo)) ? "Yes" : "No";
    }

    private static void MarkPurchaseInvoicesSettled(IList<PurchaseInvoice> invoices, YearDbContext year)
    {
        var allocationKeys = LoadAllocationKeys(year, invoices.Select(i => i.PartyId),
            invoices.Select(i => i.InvoiceNo), receipts: false);

        foreach (var invoice in invoices)
            invoice.Settled = allocationKeys.Contains(SettlementKey(invoice.PartyId, invoice.InvoiceNo)) ? "Yes" : "No";
    }

    private static void MarkCreditNotesSettled(IList<CreditNote> notes, YearDbContext? year)
    {
        if (year == null)
            return;

        // Ids of zero or less are excluded, so unsaved notes can only be settled through the
        // allocation keys.
        var ids = notes.Select(n => n.Id).Where(id => id > 0).Distinct().ToList();
        var invoiceAdjusted = new HashSet<int>();
        if (ids.Count > 0)
        {
            // Only non-zero adjustments count, so an adjustment row saved with 0 does not settle
            // the note.
            foreach (var id in year.SalesInvoiceCreditAdjustments
                         .AsNoTracking()
                         .Where(a => ids.Contains(a.CreditNoteId) && a.AdjustedAmount != 0)
                         .Select(a => a.CreditNoteId))
                invoiceAdjusted.Add(id);

            // Any exception from the opening-bill query is swallowed by the empty catch.
            // Settlement is then decided by the invoice adjustments and allocation keys alone, and
            // adjustments collected before the failure stay in the set.
            try
            {
                foreach (var id in year.OpeningBillNoteAdjustments
                             .AsNoTracking()
                             .Where(a => a.CreditNoteId != null && ids.Contains(a.CreditNoteId.Value)
                                                                && a.AdjustedAmount != 0)
                             .Select(a => a.CreditNoteId))
                    if (id is int realId)
                        invoiceAdjusted.Add(realId);
            }
            catch
            {
            }
        }

        // Credit notes use receipt-side allocations, matched on the note number.
        var allocationKeys = LoadAllocationKeys(year, notes.Select(n => n.PartyId),
            notes.Select(n => n.NoteNo), receipts: true);

        // Example: note 12 for party 4 numbered "cn-07 " is "Yes" if id 12 is in either adjustment
        // set, or if "4|CN-07" is among the receipt allocation keys.
        foreach (var note in notes)
            note.Settled = invoiceAdjusted.Contains(note.Id)
                           || allocationKeys.Contains(SettlementKey(note.PartyId, note.NoteNo))
                ? "Yes"
                : "No";
    }

    /// <summary>
    /// Mirrors credit notes with purchase-invoice debit adjustments and payment-side allocations;
    /// there is no opening-bill lookup here.
    /// </summary>
    private static void MarkDebitNotesSettled(IList<DebitNote> notes, YearDbContext? year)
    {
        if (year == null)
            return;

        var ids = notes.Select(n => n.Id).Where(id => id > 0).Distinct().ToList();
        var invoiceAdjusted = new HashSet<int>();
        if (ids.Count > 0)
        {
            foreach (var id in year.PurchaseInvoiceDebitAdjustments
                         .AsNoTracking()
                         .Where(a => ids.Contains(a.DebitNoteId) && a.AdjustedAmount != 0)
                         .Select(a => a.DebitNoteId))
                invoiceAdjusted.Add(id);
        }

        var allocationKeys = LoadAllocationKeys(year, notes.Select(n => n.PartyId),
            notes.Select(n => n.NoteNo), receipts: false);

        foreach (var note in notes)
            note.Settled = invoiceAdjusted.Contains(note.Id)
                           || allocationKeys.Contains(SettlementKey(note.PartyId, note.NoteNo))
                ? "Yes"
                : "No";
    }

    /// <summary>
    /// Returns "party|BILL" keys for non-zero allocations on the chosen side. Parties and bill
    /// numbers are filtered as separate sets, but each key is built from the allocation's own party
    /// and number, so a document matches only on its exact pair.
    /// </summary>
    private static HashSet<string> LoadAllocationKeys(
        YearDbContext year,
        IEnumerable<int> partyIds,
        IEnumerable<string> billNumbers,
        bool receipts)
    {
        var parties = partyIds.Where(id => id > 0).Distinct().ToList();

        // Null or blank numbers normalize to empty and are dropped. Ordinal comparison is enough
        // because every value is already upper-cased.
        var keys = new HashSet<string>(
            billNumbers.Select(NormalizeBill)
                .Where(n => n.Length > 0),
            StringComparer.Ordinal);
        var result = new HashSet<string>(StringComparer.Ordinal);
        // With no positive party or no usable number, an empty set is returned without a query, so
        // every document is marked "No".
        if (parties.Count == 0 || keys.Count == 0)
            return result;

        var q = year.BillAllocations
            .AsNoTracking()
            .Where(a => parties.Contains(a.BillPartyId) && a.AllocatedAmount != 0);
        // The flag chooses which voucher link must be present on the allocation: receipt for true,
        // payment for false.
        q = receipts
            ? q.Where(a => a.ReceiptVoucherId != null)
            : q.Where(a => a.PaymentVoucherId != null);
        // Up to 5000 distinct numbers are sent as an IN list. Above that the bill-number filter is
        // skipped, every allocation for these parties is loaded, and the in-memory check below
        // does the matching.
        if (keys.Count > 0 && keys.Count <= 5000)
        {
            var wanted = keys.ToArray();
            q = q.Where(a => a.BillNumber != null && wanted.Contains(a.BillNumber.Trim().ToUpper()));
        }

        foreach (var a in q.Select(a => new { a.BillPartyId, a.BillNumber }).ToList())
        {
            // Each number is normalized again in memory, so the final test uses exactly the same
            // form as the caller's keys, whatever the database filter matched.
            var n = NormalizeBill(a.BillNumber);
            if (keys.Contains(n))
                result.Add(SettlementKey(a.BillPartyId, n));
        }

        return result;
    }

    /// <summary>
    /// Example: null becomes "" and " inv-12 " becomes "INV-12".
    /// </summary>
    private static string NormalizeBill(string? value) => (value ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Example: party 4 with bill " inv-12" gives "4|INV-12"; the caller and LoadAllocationKeys
    /// must both build keys this way for matches to line up.
    /// </summary>
    private static string SettlementKey(int partyId, string? billNumber) =>
        partyId + "|" + NormalizeBill(billNumber);

    /// <summary>
    /// Builds the id-to-Party dictionary used by every method that fills Party. A party that
    /// appears on several documents yields one Party instance, and that same instance is assigned
    /// to each of those documents.
    /// </summary>
    private static Dictionary<int, Party> LoadPartiesForList(
        MasterDbContext master,
        IEnumerable<int> partyIds)
    {
        var ids = partyIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, Party>();

        // Only the fields the list needs are projected: the name and balance type, plus city, area
        // and root names.
        // Other Party fields stay at their defaults and must not be saved back.
        return master.Parties
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new Party
            {
                Id = p.Id,
                Name = p.Name,
                BalanceType = p.BalanceType,
                City = p.City == null ? null : new City { Name = p.City.Name },
                Area = p.Area == null ? null : new Area { Name = p.Area.Name },
                Root = p.Root == null ? null : new Root { Name = p.Root.Name }
            })
            .ToDictionary(p => p.Id);
    }

    private static Dictionary<int, FinancialYear> LoadFinancialYears(
        MasterDbContext master,
        IEnumerable<int> financialYearIds)
    {
        // Ids of zero or less are skipped; the financial years are read in full without tracking.
        var ids = financialYearIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, FinancialYear>();

        return master.FinancialYears
            .AsNoTracking()
            .Where(fy => ids.Contains(fy.Id))
            .ToDictionary(fy => fy.Id);
    }

    private static Dictionary<int, DocumentSeries> LoadDocumentSeries(
        YearDbContext year,
        IEnumerable<int?> seriesIds)
    {
        // Series ids are nullable; nulls and non-positive values are dropped before querying the
        // year context.
        var ids = seriesIds
            .Where(id => id is > 0)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
            return new Dictionary<int, DocumentSeries>();

        return year.DocumentSeries
            .AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToDictionary(s => s.Id);
    }
}
