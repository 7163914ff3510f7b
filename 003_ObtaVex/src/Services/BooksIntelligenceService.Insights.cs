/*
 * Builds a books-intelligence result for one user as of a given day, working over one year
 * context. It loads account groups, accounts, opening balances, day-book postings, sale and
 * purchase-return lines, and outstanding bills, then derives figures from them. These include
 * group-tree balances, monthly money-account receipts and payments, top-five product movements
 * across two months, expense nets, and receivable and payable totals. The result it returns
 * carries a new empty insight list, the count of opening-balance rows and the user id.
 */
using Microsoft.EntityFrameworkCore;
using Dapper;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Reporting;
using System.Data.Common;

namespace ObtaVex.Services;

public sealed partial class BooksIntelligenceService
{
    public async Task<BooksIntelligenceResult> GetInsightsAsync(YearDbContext year, int userId, DateTime asOf, CancellationToken ct = default)
    {
        // Dropping the time part makes the month arithmetic and the exclusive end bound below fall
        // on whole-day boundaries.
        asOf = asOf.Date;
        var firstMonth = new DateTime(asOf.Year, asOf.Month, 1);
        // The window starts five months before the as-of month, so six calendar months are
        // covered: an as-of in month 8 gives a start of month 3.
        var from = firstMonth.AddMonths(-5);
        var groups = await year.AccountGroups.AsNoTracking()
            .Select(g => new { g.Id, g.Code, g.ParentGroupId, g.Nature, g.FinancialStatement })
            .ToListAsync(ct);
        // This query runs synchronously into an in-memory set, which the postings query later
        // sends back to the database as a Contains filter.
        var ledgerIds = year.DayBooks.Where(d => d.UserId == userId && d.IsActive)
            .Select(d => d.DayBookLedgerId).Distinct().ToHashSet();

        // Every month built below starts at or after from, so this filter keeps all six months.
        bool DatesAreInRequestedRange(DateTime date)
        {
            return date >= from;
        }
        var months = Enumerable.Range(0, 6).Select(offset => firstMonth.AddMonths(offset - 5))
            .Where(DatesAreInRequestedRange).ToList();

        // Collects a group and all its descendants by sweeping the flat group list until a pass
        // adds nothing, so any depth and any row order work. A missing code yields an empty set,
        // and because the set only grows and is bounded, the loop always ends.
        HashSet<int> Tree(string code)
        {
            var root = groups.FirstOrDefault(g => g.Code == code);
            if (root == null) return [];
            var result = new HashSet<int> { root.Id };
            int count;
            do
            {
                count = result.Count;
                foreach (var g in groups)
                    if (g.ParentGroupId is {} p && result.Contains(p)) result.Add(g.Id);
            } while (result.Count != count);
            return result;
        }

        var operatingExpenseTree = Tree("4000");
        var relevantGroups = groups.Where(g => operatingExpenseTree.Contains(g.Id) &&
            IsOperatingExpense(g.Nature, g.FinancialStatement)).Select(g => g.Id).ToHashSet();
        var debtorGroups = Tree("2000"); var creditorGroups = Tree("1000");
        // Groups that are in both the bank tree and the cash tree are dropped from the cash set,
        // so a shared group counts only once as bank.
        var bankGroups = Tree("1600"); var cashGroups = Tree("1700"); cashGroups.ExceptWith(bankGroups);
        var expenseGroups = Tree("4000");
        // Direct expenses are the groups under the 4000 tree that also pass IsOperatingExpense on
        // nature and statement.
        var directExpenseGroups = relevantGroups;

        var accounts = await year.Accounts.AsNoTracking().ToListAsync(ct);
        var fy = new FinancialYearReportScope(userId, asOf);
        // This is an exclusive bound one day past the as-of date, so postings made at any time on
        // that day are included.
        var end = asOf.AddDays(1);
        var receiptIds = await year.PaymentVouchers.AsNoTracking().Where(v => !v.IsCancelled && v.ReceiptType == 1).Select(v => v.ReceiptId).ToHashSetAsync(ct);
        var paymentIds = await year.PaymentVouchers.AsNoTracking().Where(v => !v.IsCancelled && v.ReceiptType == 2).Select(v => v.ReceiptId).ToHashSetAsync(ct);
        var opening = await year.OpeningBalances
            .Where(o => o.UserId == userId && o.FinancialYearId == fy.FinancialYearId && o.IsActive)
            .Select(o => new { PartyId = o.AccountId, o.IsDebit, o.OpeningAmount })
            .ToListAsync(ct);
        // Postings must belong to an active, uncancelled day-book ledger of this user, and stock
        // initialization entries are left out whatever their letter case.
        var postings = await year.DayBookLines.Where(line => line.UserId == userId && ledgerIds.Contains(line.DayBookLedgerId) && line.IsActive && !line.DayBookLedger.IsCancelled)
            .Where(line => line.PostingDate < end && line.VoucherType.ToLower() != "stockinitialization")
            .Select(line => new { PartyId = (int?)line.AccountId, line.PostingDate, line.VoucherType, line.VoucherId, line.DebitAmount, line.CreditAmount })
            .ToListAsync(ct);
        // Drops Receipt or Payment postings whose voucher id matches an uncancelled payment
        // voucher of receipt type 1 or 2. Receipt and Payment are compared case-insensitively.
        var documentPostings = postings.Where(p =>
            (!p.VoucherType.Equals("Receipt", StringComparison.OrdinalIgnoreCase) || !receiptIds.Contains(p.VoucherId))
            && (!p.VoucherType.Equals("Payment", StringComparison.OrdinalIgnoreCase) || !paymentIds.Contains(p.VoucherId))).ToList();

        // Gives the signed debit balance over the given accounts, with debit openings added and
        // credit openings subtracted, plus debit minus credit of every posting up to the as-of
        // date. For example, a debit opening of 100 followed by a credit posting of 30 gives 70.
        decimal Balance(HashSet<int> ids) =>
            opening.Where(o => ids.Contains(o.PartyId)).Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount)
            + postings.Where(p => p.PartyId.HasValue && ids.Contains(p.PartyId.Value)).Sum(p => p.DebitAmount - p.CreditAmount);

        // System accounts are left out of the creditor and debtor sets, but the money and expense
        // sets below keep them.
        var creditorIds = accounts.Where(p => !p.System && creditorGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var debtorIds = accounts.Where(p => !p.System && debtorGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var moneyAccounts = accounts.Where(p => bankGroups.Contains(p.GroupId)).Select(p => p.Id)
            .Concat(accounts.Where(p => cashGroups.Contains(p.GroupId)).Select(p => p.Id)).ToHashSet();
        var expenseIds = accounts.Where(p => expenseGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var directExpenseIds = accounts.Where(p => directExpenseGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();

        var previousMonth = firstMonth.AddMonths(-1);
        // Only uncancelled sale invoices of bill type 1 or 3 with no posting mode are included.
        var allProductIds = await year.SaleInvoices.Where(i => !i.IsCancelled && (i.BillType == 1 || i.BillType == 3) && string.IsNullOrEmpty(i.PostingMode)).Select(i => i.SaleInvoiceId).ToHashSetAsync(ct);
        var allPurchaseIds = await year.PurchaseReturns.Where(i => !i.IsCancelled && (i.BillType == 1 || i.BillType == 3) && string.IsNullOrEmpty(i.PostingMode)).Select(i => i.PurchaseReturnId).ToHashSetAsync(ct);
        // The window runs from the start of the prior month to the as-of day, covering one full
        // prior month and the current month up to the as-of date.
        var productSales = await (from line in year.SaleInvoiceItems
                                  join invoice in year.SaleInvoices on line.SaleInvoiceId equals invoice.SaleInvoiceId
                                  where line.UserId == userId && line.IsActive && allProductIds.Contains(line.SaleInvoiceId)
                                      && invoice.InvoiceDate >= previousMonth && invoice.InvoiceDate < end
                                  select new { DocumentId = line.SaleInvoiceId, line.ProductId, invoice.InvoiceDate.Year, invoice.InvoiceDate.Month, line.Amount })
            .ToListAsync(ct);
        var productPurchases = await (from line in year.PurchaseReturnItems
                                      join document in year.PurchaseReturns on line.PurchaseReturnId equals document.PurchaseReturnId
                                      where line.UserId == userId && line.IsActive && allPurchaseIds.Contains(line.PurchaseReturnId)
                                          && document.ReturnDate >= previousMonth && document.ReturnDate < end
                                      select new { DocumentId = line.PurchaseReturnId, line.ProductId, document.ReturnDate.Year, document.ReturnDate.Month, line.Amount })
            .ToListAsync(ct);

        // Each product's amounts are split into current-month and prior-month sums, and the five
        // largest by their combined total are kept.
        var saleRows = productSales.GroupBy(p => p.ProductId)
            .Select(g => new
            {
                Id = g.Key,
                Current = g.Where(x => x.Year == firstMonth.Year && x.Month == firstMonth.Month).Sum(x => x.Amount),
                Previous = g.Where(x => x.Year == previousMonth.Year && x.Month == previousMonth.Month).Sum(x => x.Amount)
            })
            .OrderByDescending(x => x.Current + x.Previous).Take(5).ToList();
        var purchaseRows = productPurchases.GroupBy(p => p.ProductId)
            .Select(g => new
            {
                Id = g.Key,
                Current = g.Where(x => x.Year == firstMonth.Year && x.Month == firstMonth.Month).Sum(x => x.Amount),
                Previous = g.Where(x => x.Year == previousMonth.Year && x.Month == previousMonth.Month).Sum(x => x.Amount)
            })
            .OrderByDescending(x => x.Current + x.Previous).Take(5).ToList();
        var productTrends = new[] { new { Name = "Sale", Rows = saleRows }, new { Name = "Purchase", Rows = purchaseRows } };
        // The product ids of both top-five lists are merged without duplicates so that their names
        // are loaded in a single query.
        var topProductIds = productTrends.SelectMany(c => c.Rows.Select(p => p.Id)).Distinct().ToArray();
        var productItems = await year.Items.Where(i => topProductIds.Contains(i.Id)).Select(i => new { i.Id, i.ItemName }).ToListAsync(ct);
        var products = productItems.ToDictionary(p => p.Id, p => p.ItemName);
        // Products are labelled by rank (P1, P2 and so on) rather than by item name.
        var saleProducts = string.Join("\n", saleRows.Select((p, index) =>
            $"Sale product P{index + 1} invoice-line sales current partial month {Money(p.Current)}, " +
            $"prior full month {Money(p.Previous)}; separate returns not apportioned."));
        var purchaseProducts = string.Join("\n", purchaseRows.Select((p, index) =>
            $"Purchase product Q{index + 1}: item amount current partial month {Money(p.Current)}, " +
            $"prior full month {Money(p.Previous)}; separate returns not apportioned."));

        // Each expense account gets one net amount (debit minus credit) for every calendar month
        // in which it has postings.
        var expenses = postings.Where(p => p.PartyId.HasValue && expenseIds.Contains(p.PartyId.Value))
            .GroupBy(p => new { Id = p.PartyId!.Value, p.PostingDate.Year, p.PostingDate.Month })
            .Select(g => new ExpenseMonth(g.Key.Id, new DateTime(g.Key.Year, g.Key.Month, 1), g.Sum(p => p.DebitAmount - p.CreditAmount))).ToList();
        var expenseTotals = expenses.GroupBy(x => x.Id).Select(g => g.Sum(x => x.Net)).ToList();

        // Runs the invoice and opening outstanding queries for bill type 1 from the financial year
        // start to the as-of date. It then keeps only positive rows whose party is a non-system
        // account in the creditor tree (when payable) or the debtor tree (otherwise).
        async Task<List<OutstandingSqlRow>> Dues(bool payable)
        {
            var request = new ReportQueryParameters
            {
                FromDate = fy.FyStartDate, ToDate = asOf, FinancialYearId = fy.FinancialYearId, FyStartDate = fy.FyStartDate, FyEndDate = fy.FyEndDate, BillType = 1
            };
            var (sql, parameters) = OutstandingSqlBuilder.BuildQuery(request, payable, false);
            var (openingSql, openingParams) = OutstandingSqlBuilder.BuildOpeningQuery(request, payable, false);
            var connection = year.Database.GetDbConnection();
            var invoices = await connection.QueryAsync<OutstandingSqlRow>(new CommandDefinition(sql, parameters, cancellationToken: ct));
            var openings = await connection.QueryAsync<OutstandingSqlRow>(new CommandDefinition(openingSql, openingParams, cancellationToken: ct));
            var eligible = payable ? creditorIds : debtorIds;
            return invoices.Concat(openings).Where(b => eligible.Contains(b.PartyId) && b.OutstandingAmount > 0).ToList();
        }
        string MonthSummary(DateTime m)
        {
            // Each month covers the range from its first day up to, but not including, the first
            // day of the next month, and only money-account lines are counted.
            var lines = postings.Where(p => p.PartyId.HasValue && moneyAccounts.Contains(p.PartyId.Value) && p.PostingDate >= m && p.PostingDate < m.AddMonths(1)).ToList();
            // A receipt is counted from the debit side of the money account and a payment from the
            // credit side.
            var receipts = lines.Where(p => p.VoucherType.Equals("Receipt", StringComparison.OrdinalIgnoreCase)).Sum(p => p.DebitAmount);
            var payments = lines.Where(p => p.VoucherType.Equals("Payment", StringComparison.OrdinalIgnoreCase)).Sum(p => p.CreditAmount);
            return $"{m:MMM}: receipt postings {Money(receipts)}, payment postings {Money(payments)}";
        }

        var receivableTotal = (await Dues(false)).Sum(b => b.OutstandingAmount);
        var payableTotal = (await Dues(true)).Sum(b => b.OutstandingAmount);
        var monthSummaries = months.Select(MonthSummary).ToList();
        // Each direct-expense account is given its own balance, then the accounts are sorted by
        // absolute size and paired with their zero-based rank.
        var statementImpacts = directExpenseIds.Select(id => new { Id = id, Book = Balance([id]) })
            .OrderByDescending(x => Math.Abs(x.Book))
            .Select((account, index) => (account, index)).ToList();

        var insights = new List<BooksInsight>();
        return new BooksIntelligenceResult(insights, opening.Count, userId);
    }
}
