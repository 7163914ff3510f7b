/*
 * Builds a read-only analysis of the active financial year's books and returns it as five
 * sections: cash and bank position, customer trade, supplier trade, operating expenses and
 * products. It resolves the year and an as-of date, then expands account-group trees from the
 * master database. Those trees pick the parties whose opening balances, ledger postings, invoices,
 * returns and vouchers are read from the year database. The trade sections come from
 * BuildTradeSection and are then extended with per-party product lines. Permission is checked
 * before any data is read, and the user, session, year and permissions are checked again before
 * the result is returned.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class BooksIntelligenceService
{
    public async Task<BooksSnapshot> BuildAsync(CancellationToken ct = default)
    {
        // Fails before any database work when the user lacks the report flag. The explicit deny
        // rows below are a second, per-user check.
        if (!UserAuthorization.CanViewReports) throw new UnauthorizedAccessException("Report permission is required for book analysis.");
        // The user id and session token are captured now so the end of the method can detect a
        // logout or user switch that happened during the awaits.
        var userId = _session.CurrentUser?.Id;
        var token = _session.SessionToken;
        var fy = FinancialYearReportScope.Resolve(_database);
        // Clamps today into the financial year. Before the year starts, asOf is the FY start date,
        // and after it ends, asOf is the FY end date, so a closed year is analysed as of its last
        // day.
        var asOf = DateTime.Today < fy.FyStartDate ? fy.FyStartDate : DateTime.Today > fy.FyEndDate ? fy.FyEndDate : DateTime.Today;
        // The exclusive upper bound is the day after asOf, so queries using `< end` still include
        // postings dated on asOf itself.
        var end = asOf.AddDays(1);
        var firstMonth = new DateTime(asOf.Year, asOf.Month, 1);
        // The trade window starts five months before asOf's month, giving six calendar months, but
        // never earlier than the FY start.
        var from = firstMonth.AddMonths(-5);
        if (from < fy.FyStartDate) from = fy.FyStartDate;
        // Month starts for the window, oldest first, dropping any month that begins before the FY
        // start. If the FY began on the first of the month two months before asOf's month, this
        // gives three entries. An FY start in mid-month drops that month.
        var months = Enumerable.Range(0, 6).Select(i => firstMonth.AddMonths(i - 5)).Where(m => m >= fy.FyStartDate).ToArray();

        // Both contexts are disposed when the method exits, including when it exits by an
        // exception.
        await using var master = _database.GetMasterContext();

        if (userId.HasValue)
        {
            // Only explicit deny rows count, where Allowed is false. A user with no rows for these
            // codes passes. A denial of any one of the three codes blocks the whole analysis.
            var reportDenied = await master.UserPermissions.AsNoTracking()
                .Where(p => p.UserId == userId.Value && !p.Allowed && (p.PermissionCode == "REPORT_SALES_READ" || p.PermissionCode == "REPORT_PURCHASE_READ" || p.PermissionCode == "REPORT_ACCOUNTS_READ"))
                .AnyAsync(ct);
            if (reportDenied)
                throw new UnauthorizedAccessException("Sales, purchase and accounts report permissions are required for whole-book analysis.");
        }

        await using var year = _database.GetActiveYearContext();
        var groups = await master.LedgerAccountGroups.AsNoTracking()
            .Select(g => new { g.Id, g.Code, g.ParentGroupId, g.Nature, g.FinancialStatement }).ToListAsync(ct);

        // Collects the ids of the groups with the given code plus all their descendants. The pass
        // over all groups repeats until a full pass adds nothing, so parents may appear after
        // their children in the list. Because HashSet.Add returns false for known ids, the loop
        // ends even with cyclic parents. An unknown code gives an empty set.
        HashSet<int> TreeIds(string code)
        {
            var ids = groups.Where(g => g.Code == code).Select(g => g.Id).ToHashSet();
            for (var added = true; added;)
            {
                added = false;
                foreach (var g in groups)
                    if (g.ParentGroupId.HasValue && ids.Contains(g.ParentGroupId.Value) && ids.Add(g.Id)) added = true;
            }
            return ids;
        }

        var debtorGroups = TreeIds("2000");
        var creditorGroups = TreeIds("1000");
        var bankGroups = TreeIds("1600");
        var cashGroups = TreeIds("1700");
        var operatingExpenseTree = TreeIds("4000");
        // Every one of these five trees must exist. The Direct Expenses tree ("1300") is optional
        // and is handled later by a count check.
        if (debtorGroups.Count == 0 || creditorGroups.Count == 0 || bankGroups.Count == 0 || cashGroups.Count == 0 || operatingExpenseTree.Count == 0)
            throw new InvalidOperationException("Debtor, creditor, cash, bank or Indirect Expenses account head is missing. Check Account Heads before relying on book analysis.");
        // Expense groups are the P&L expense groups of the "4000" tree, so expense heads outside
        // Indirect Expenses stay out of the operating figures.
        var expenseGroups = groups.Where(g => operatingExpenseTree.Contains(g.Id) && g.FinancialStatement == FinancialStatementType.ProfitAndLoss && g.Nature == AccountNature.Expense).Select(g => g.Id).ToHashSet();
        var directExpenseGroups = TreeIds("1300");
        // The union of all relevant trees limits the party query to accounts one of the sections
        // actually uses.
        var relevantGroups = debtorGroups.Concat(creditorGroups).Concat(bankGroups).Concat(cashGroups).Concat(expenseGroups).Concat(directExpenseGroups).ToHashSet();

        var parties = await master.Parties.AsNoTracking()
            .Where(p => p.LedgerAccountGroupId.HasValue && relevantGroups.Contains(p.LedgerAccountGroupId.Value))
            .Select(p => new Account(p.Id, p.Name, p.LedgerAccountGroupId!.Value, p.IsSystemAccount, p.CreditDays, p.CreditLimit))
            .ToListAsync(ct);
        // Lookup by party id used for display names in every section. ToDictionary throws if two
        // rows share an id.
        var byAccount = parties.ToDictionary(p => p.Id);
        var debtorIds = parties.Where(p => debtorGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var creditorIds = parties.Where(p => creditorGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var cashIds = parties.Where(p => cashGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var bankIds = parties.Where(p => bankGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var expenseIds = parties.Where(p => expenseGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        var directExpenseIds = parties.Where(p => directExpenseGroups.Contains(p.GroupId)).Select(p => p.Id).ToHashSet();
        // Only cash, bank and expense accounts need ledger postings. Debtor and creditor figures
        // come from invoices, vouchers and open-invoice outstanding instead.
        var ledgerIds = cashIds.Concat(bankIds).Concat(expenseIds).Concat(directExpenseIds).ToHashSet();

        // Opening balances for this financial year only, excluding stock-only rows. Each row
        // carries a debit or credit side flag that AccountBalance turns into a sign.
        var opening = await year.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.FinancialYearId == fy.FinancialYearId && !o.IsStockOnly && ledgerIds.Contains(o.PartyId))
            .Select(o => new { o.PartyId, o.IsDebit, o.OpeningAmount }).ToListAsync(ct);
        // Postings run from the FY start up to and including asOf, so balances are year-to-date as
        // of that day.
        var postings = await year.LedgerPostings.AsNoTracking()
            .Where(p => p.PartyId.HasValue && ledgerIds.Contains(p.PartyId.Value) && p.PostingDate >= fy.FyStartDate && p.PostingDate < end)
            .Select(p => new { p.PartyId, p.PostingDate, p.VoucherType, p.VoucherId, p.DebitAmount, p.CreditAmount }).ToListAsync(ct);

        // Stock-only receipt and payment vouchers are left out of the ledger movements; stock-only invoices
        // are filtered by document series.
        var stockOnly = StockOnlySeriesHelper.Load(year);
        // With no settlement series configured there is nothing to exclude, so the voucher query
        // is skipped and an empty set is used.
        var receiptIds = stockOnly.SettlementSeriesIds.Count == 0 ? new HashSet<int>()
            : (await year.ReceiptVouchers.AsNoTracking().Where(v => v.DocumentSeriesId != null && stockOnly.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value)).Select(v => v.Id).ToListAsync(ct)).ToHashSet();
        var paymentIds = stockOnly.SettlementSeriesIds.Count == 0 ? new HashSet<int>()
            : (await year.PaymentVouchers.AsNoTracking().Where(v => v.DocumentSeriesId != null && stockOnly.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value)).Select(v => v.Id).ToListAsync(ct)).ToHashSet();
        // A posting is dropped only when both its voucher type text and its voucher id match an
        // excluded voucher. This keeps a payment from being dropped because it shares an id with
        // an excluded receipt.
        var lines = postings.Where(p => !(p.VoucherType == "Receipt" && receiptIds.Contains(p.VoucherId))
            && !(p.VoucherType == "Payment" && paymentIds.Contains(p.VoucherId))).ToList();

        // The flag selects the side: false for customers and true for suppliers, as the sums and
        // trade sections below use them.
        var customerOutstanding = await LoadOpenInvoiceOutstandingAsync(false, ct);
        var supplierOutstanding = await LoadOpenInvoiceOutstandingAsync(true, ct);

        // Sales invoices of debtor parties within the six-month window, after the stock-only
        // series filter.
        var salesInvoices = await StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), stockOnly.StockOnlySalesSeriesIds, false)
            .Where(i => debtorIds.Contains(i.PartyId) && i.InvoiceDate >= from && i.InvoiceDate < end)
            .Select(i => new Trade(i.PartyId, i.Id, i.InvoiceDate, i.NetTotal)).ToListAsync(ct);
        var purchaseInvoices = await StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking(), stockOnly.StockOnlyPurchaseSeriesIds, false)
            .Where(i => creditorIds.Contains(i.PartyId) && i.InvoiceDate >= from && i.InvoiceDate < end)
            .Select(i => new Trade(i.PartyId, i.Id, i.InvoiceDate, i.NetTotal)).ToListAsync(ct);
        // Return notes are stored with negated amounts, so concatenating them with invoices nets
        // them off. For example, a 1,000 invoice and a 200 return give 800.
        var salesReturns = await year.CreditNotes.AsNoTracking()
            .Where(n => n.IsSalesReturn && debtorIds.Contains(n.PartyId) && n.NoteDate >= from && n.NoteDate < end)
            .Select(n => new Trade(n.PartyId, n.Id, n.NoteDate, -n.NetAmount)).ToListAsync(ct);
        var purchaseReturns = await year.DebitNotes.AsNoTracking()
            .Where(n => n.IsPurchaseReturn && creditorIds.Contains(n.PartyId) && n.NoteDate >= from && n.NoteDate < end)
            .Select(n => new Trade(n.PartyId, n.Id, n.NoteDate, -n.NetAmount)).ToListAsync(ct);
        // The netted lists feed BuildTradeSection as trades, while the invoice-only lists are
        // passed separately and also drive the product queries.
        var trades = salesInvoices.Concat(salesReturns).ToList();
        var purchases = purchaseInvoices.Concat(purchaseReturns).ToList();
        // Receipts cover a 90-day window: asOf minus 89 days through asOf inclusive.
        var customerPaid = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => debtorIds.Contains(v.PartyId) && v.VoucherDate >= asOf.AddDays(-89) && v.VoucherDate < end)
            .Select(v => new Trade(v.PartyId, v.Id, v.VoucherDate, v.NetAmount)).ToListAsync(ct);
        var supplierPaid = await year.PaymentVouchers.AsNoTracking()
            .Where(v => creditorIds.Contains(v.PartyId) && v.VoucherDate >= asOf.AddDays(-89) && v.VoucherDate < end)
            .Select(v => new Trade(v.PartyId, v.Id, v.VoucherDate, v.NetAmount)).ToListAsync(ct);

        // Later product code relies on this section's Insights, reading those that carry an
        // AccountId as its leading customers.
        var customer = BuildTradeSection("Customer sales & receivables", "C", trades, salesInvoices, customerPaid, customerOutstanding, byAccount, months, asOf,
            "CustomerOutstanding", "SalesRegister", "sales");
        var supplier = BuildTradeSection("Suppliers & payables", "S", purchases, purchaseInvoices, supplierPaid, supplierOutstanding, byAccount, months, asOf,
            "SupplierOutstanding", "PurchaseRegister", "purchases");

        // Signed balance with debits positive. For example, a 1,000 debit opening balance plus
        // postings of 500 debit and 200 credit gives 1,300. An empty id set gives 0.
        decimal AccountBalance(HashSet<int> ids) => opening.Where(o => ids.Contains(o.PartyId)).Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount)
            + lines.Where(p => ids.Contains(p.PartyId!.Value)).Sum(p => p.DebitAmount - p.CreditAmount);
        var cash = AccountBalance(cashIds);
        var bank = AccountBalance(bankIds);
        var debtorBills = customerOutstanding.Sum(b => b.OutstandingAmount);
        var supplierBills = supplierOutstanding.Sum(b => b.OutstandingAmount);
        // Cash plus bank minus supplier bills. For example, 2,000 cash, 5,000 bank and 3,000
        // supplier bills give 4,000. Customer bills are not added.
        var bookPosition = cash + bank - supplierBills;
        var insights = new List<BooksInsight>
        {
            new("Book cash", Money(cash), "Cash accounts · FY opening plus ledger debits minus credits. Not a physical cash count.", "CashBankBook"),
            new("Book bank", Money(bank), "Bank accounts · FY opening plus ledger debits minus credits. Not a reconciled bank statement.", "CashBankBook"),
            new("Customer bills pending", Money(debtorBills), "Sundry Debtors · positive unpaid credit bills, including carried opening bills; before unallocated credits. Cash bills excluded.", "CustomerOutstanding"),
            new("Supplier bills pending", Money(supplierBills), "Sundry Creditors · positive unpaid credit bills, including carried opening bills; before unallocated debits. Cash bills excluded.", "SupplierOutstanding"),
            new("Book cash + bank minus supplier bills", Money(bookPosition), "Position comparison only; not forecast cash or funds available to spend.", "CashBankBook")
        };
        var facts = new List<string>
        {
            $"Cash book {Money(cash)}, bank books {Money(bank)}; bank reconciliation unknown.",
            $"Customer pending bills {Money(debtorBills)} vs supplier pending bills {Money(supplierBills)}.",
            $"Cash+bank less supplier pending bills {Money(bookPosition)}. Unallocated credits/debits and future receipts/payments not netted."
        };
        // For cash and for bank, the net debit-minus-credit movement of each of the last three
        // window months. There are fewer months when the FY started recently.
        foreach (var pair in new[] { ("Cash", cashIds), ("Bank", bankIds) })
        {
            var recent = months.TakeLast(3).Select(m => $"{m:MMM} {Money(lines.Where(p => pair.Item2.Contains(p.PartyId!.Value) && p.PostingDate >= m && p.PostingDate < m.AddMonths(1)).Sum(p => p.DebitAmount - p.CreditAmount))}").ToArray();
            insights.Add(new($"{pair.Item1} movement · recent months", string.Join(" · ", recent), "Ledger account debits/credits include transfers; not sales receipts or operating cash flow.", "CashBankBook"));
            facts.Add($"{pair.Item1} ledger movement {string.Join("; ", recent)} (includes transfers).");
        }
        var moneyAccounts = bankIds.Concat(cashIds).ToHashSet();
        // Splits cash and bank postings by voucher type for each recent month. Sums are debit
        // minus credit, so a payment that credits cash or bank shows as a negative amount. A month
        // with no vouchers of a type shows 0.
        var monthlyFlows = months.TakeLast(3).Select(m =>
        {
            var from = m; var to = m.AddMonths(1);
            var rows = lines.Where(p => moneyAccounts.Contains(p.PartyId!.Value) && p.PostingDate >= from && p.PostingDate < to && p.VoucherType is "Receipt" or "Payment")
                .GroupBy(p => p.VoucherType).ToDictionary(g => g.Key!, g => g.Sum(p => p.DebitAmount - p.CreditAmount));
            return $"{from:MMM}: receipts {Money(rows.GetValueOrDefault("Receipt"))}, payments {Money(rows.GetValueOrDefault("Payment"))}";
        }).ToArray();
        insights.Add(new("Receipts vs payments · recent months", string.Join(" · ", monthlyFlows), "Receipt and Payment voucher postings to cash/bank; can include non-trade amounts or transfers coded as vouchers. Not a customer-vs-supplier cash-flow statement.", "CashBankBook"));
        facts.Add($"Cash/bank receipts and payments by voucher type: {string.Join("; ", monthlyFlows)}. Not exclusively customer/supplier cash flow; non-trade vouchers may be included.");
        // Up to five bank accounts with the largest absolute balances, so large overdrafts rank
        // too. The zero-based index becomes the B1 to B5 labels.
        foreach (var (account, rank) in bankIds.Select(id => new { Id = id, Book = AccountBalance(new HashSet<int> { id }) })
            .OrderByDescending(x => Math.Abs(x.Book)).Take(5).ToList().Select((account, index) => (account, index)))
        {
            insights.Add(new($"B{rank + 1} · {byAccount[account.Id].Name}", $"Book balance {Money(account.Book)}.", "FY opening plus ledger movements; verify with the bank reconciliation before acting.", "CashBankBook"));
            facts.Add($"Bank B{rank + 1}: book balance {Money(account.Book)}; statement reconciliation unknown.");
        }
        var working = new BooksSection("Cash, bank & working position", $"Book cash {Money(cash)} · book bank {Money(bank)} · debtor bills {Money(debtorBills)} · supplier bills {Money(supplierBills)}", insights, facts);

        // Holds the ids of the windowed sales invoices, which limits the line query to invoices
        // that passed the party, date and series filters.
        var allProductIds = salesInvoices.Select(i => i.Id).ToHashSet();
        // Invoice-line amounts without return lines, grouped by party, product and invoice
        // calendar month, so the later per-month and per-party totals can be taken in memory.
        var productSales = await (from item in year.SalesInvoiceItems.AsNoTracking()
                                  join invoice in year.SalesInvoices.AsNoTracking() on item.SalesInvoiceId equals invoice.Id
                                  where allProductIds.Contains(invoice.Id) && !item.IsReturnLine
                                  group item by new { invoice.PartyId, item.ProductId, invoice.InvoiceDate.Year, invoice.InvoiceDate.Month }
                                  into g select new { g.Key.PartyId, g.Key.ProductId, g.Key.Year, g.Key.Month, Amount = g.Sum(x => x.Amount) }).ToListAsync(ct);
        var allPurchaseIds = purchaseInvoices.Select(i => i.Id).ToHashSet();
        var productPurchases = await (from item in year.PurchaseInvoiceItems.AsNoTracking()
                                      join invoice in year.PurchaseInvoices.AsNoTracking() on item.PurchaseInvoiceId equals invoice.Id
                                      where allPurchaseIds.Contains(invoice.Id) && !item.IsReturnLine
                                      group item by new { invoice.PartyId, item.ProductId, invoice.InvoiceDate.Year, invoice.InvoiceDate.Month }
                                      into g select new { g.Key.PartyId, g.Key.ProductId, g.Key.Year, g.Key.Month, Amount = g.Sum(x => x.Amount) }).ToListAsync(ct);
        // Per product, the amount for asOf's month (usually partial) and for the month before it.
        // If that earlier month falls before the window, no lines exist for it and it sums to 0.
        var currentSales = productSales.GroupBy(p => p.ProductId).Select(g => new { Id = g.Key,
            Current = g.Where(p => p.Year == firstMonth.Year && p.Month == firstMonth.Month).Sum(p => p.Amount),
            Previous = g.Where(p => new DateTime(p.Year, p.Month, 1) == firstMonth.AddMonths(-1)).Sum(p => p.Amount) });
        // Ranked by the combined two-month amount. Six sales products and five purchase products
        // are kept.
        var currentSalesRows = currentSales.OrderByDescending(x => x.Current + x.Previous).Take(6).ToList();
        var productPurchaseTotals = productPurchases.GroupBy(p => p.ProductId).Select(g => new { Id = g.Key,
            Current = g.Where(p => p.Year == firstMonth.Year && p.Month == firstMonth.Month).Sum(p => p.Amount),
            Previous = g.Where(p => new DateTime(p.Year, p.Month, 1) == firstMonth.AddMonths(-1)).Sum(p => p.Amount) });
        var currentPurchaseRows = productPurchaseTotals.OrderByDescending(x => x.Current + x.Previous).Take(5).ToList();

        // Top products for the leading parties on each side, so the facts cite real invoice-line amounts.
        var customerProducts = customer.Insights.Where(i => i.AccountId.HasValue).Take(4).Select(i => new
        {
            Name = byAccount.TryGetValue(i.AccountId!.Value, out var party) ? party.Name : $"Party {i.AccountId}",
            Rows = productSales.Where(p => p.PartyId == i.AccountId).GroupBy(p => p.ProductId).Select(g => new { Id = g.Key,
                Current = g.Where(p => p.Year == firstMonth.Year && p.Month == firstMonth.Month).Sum(p => p.Amount),
                Previous = g.Where(p => new DateTime(p.Year, p.Month, 1) == firstMonth.AddMonths(-1)).Sum(p => p.Amount) })
                .OrderByDescending(x => x.Current + x.Previous).Take(3).ToList()
        }).ToList();
        var supplierProducts = supplier.Insights.Where(i => i.AccountId.HasValue).Take(4).Select(i => new
        {
            Name = byAccount.TryGetValue(i.AccountId!.Value, out var party) ? party.Name : $"Party {i.AccountId}",
            Rows = productPurchases.Where(p => p.PartyId == i.AccountId).GroupBy(p => p.ProductId).Select(g => new { Id = g.Key,
                Current = g.Where(p => p.Year == firstMonth.Year && p.Month == firstMonth.Month).Sum(p => p.Amount),
                Previous = g.Where(p => new DateTime(p.Year, p.Month, 1) == firstMonth.AddMonths(-1)).Sum(p => p.Amount) })
                .OrderByDescending(x => x.Current + x.Previous).Take(3).ToList()
        }).ToList();
        // Merges all product ids shown anywhere so the names load in one query. Ids with no
        // product row display as "Unknown".
        var topProductIds = currentSalesRows.Select(p => p.Id).Concat(currentPurchaseRows.Select(p => p.Id))
            .Concat(customerProducts.SelectMany(c => c.Rows.Select(p => p.Id)))
            .Concat(supplierProducts.SelectMany(c => c.Rows.Select(p => p.Id))).Distinct().ToArray();
        var products = await master.Products.AsNoTracking().Where(p => topProductIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ItemName }).ToDictionaryAsync(p => p.Id, p => p.ItemName, ct);

        var customerProductInsights = customerProducts.SelectMany(c => c.Rows.Select(p =>
            new BooksInsight($"{c.Name} · {products.GetValueOrDefault(p.Id, "Unknown")}",
                $"current partial month {Money(p.Current)} · prior full month {Money(p.Previous)}",
                "Top invoiced products for this customer from invoice lines; separate returns not apportioned.", "SalesRegister"))).ToList();
        // The `with` expression produces a new section value holding the original insights and
        // facts followed by the product lines, and it replaces the variable.
        customer = customer with
        {
            Insights = customer.Insights.Concat(customerProductInsights).ToList(),
            ModelFacts = customer.ModelFacts.Concat(customerProducts.SelectMany(c => c.Rows.Select((p, index) =>
                $"{c.Name} product {index + 1}: current partial month {Money(p.Current)}, prior full month {Money(p.Previous)}."))).ToList()
        };
        supplier = supplier with
        {
            Insights = supplier.Insights.Concat(supplierProducts.SelectMany(c => c.Rows.Select(p =>
                new BooksInsight($"{c.Name} · {products.GetValueOrDefault(p.Id, "Unknown")}",
                    $"current partial month {Money(p.Current)} · prior full month {Money(p.Previous)}",
                    "Top purchased products from this supplier's invoice lines; separate returns not apportioned.", "PurchaseRegister")))).ToList(),
            ModelFacts = supplier.ModelFacts.Concat(supplierProducts.SelectMany(c => c.Rows.Select((p, index) =>
                $"{c.Name} product {index + 1}: current partial month {Money(p.Current)}, prior full month {Money(p.Previous)}."))).ToList()
        };

        var productInsights = currentSalesRows.Select((p, index) =>
            new BooksInsight($"P{index + 1} · {products.GetValueOrDefault(p.Id, "Unknown")}",
                $"current partial month {Money(p.Current)} · prior full month {Money(p.Previous)}",
                "Last two months from invoice lines, after the account filter.", "ProductSales")).ToList();
        // Only four of the six sales rows become facts, and three of the five purchase rows,
        // although all rows become insights.
        var saleFacts = currentSalesRows.Select((p, index) => $"Sale product P{index + 1} invoice-line sales current partial month {Money(p.Current)}, " +
            $"prior full month {Money(p.Previous)}; separate returns not apportioned.").Take(4).ToList();
        productInsights.AddRange(currentPurchaseRows.Select((p, index) =>
            new BooksInsight($"Q{index + 1} · {products.GetValueOrDefault(p.Id, "Unknown")}",
                $"current partial month {Money(p.Current)} · prior full month {Money(p.Previous)}",
                "Last two months from purchase invoice lines. It is not a verified stock-in or cost ledger.", "ProductPurchases")));
        var purchaseFacts = currentPurchaseRows.Select((p, index) => $"Purchase product Q{index + 1}: item amount current partial month {Money(p.Current)}, " +
            $"prior full month {Money(p.Previous)}; separate returns not apportioned.").Take(3).ToList();
        // Interleaves the facts so the first sale and first purchase facts lead. With four sale
        // and three purchase facts, the order is S1, Q1, S2, S3, S4, Q2, Q3.
        var productFacts = saleFacts.Take(1).Concat(purchaseFacts.Take(1)).Concat(saleFacts.Skip(1)).Concat(purchaseFacts.Skip(1)).ToList();
        var products2 = new BooksSection("Product sales & purchases", "Top invoiced products on each side; do not treat the partial-month comparison as a trend on its own.",
            productInsights, productFacts);

        // Expense postings are grouped by account and calendar month as signed debit-minus-credit
        // nets. The `from` here is the window start, already clipped to the FY start.
        var expenses = lines.Where(p => expenseIds.Contains(p.PartyId!.Value) && p.PostingDate >= from)
            .GroupBy(p => new { Id = p.PartyId!.Value, p.PostingDate.Year, p.PostingDate.Month })
            .Select(g => new ExpenseMonth(g.Key.Id, new DateTime(g.Key.Year, g.Key.Month, 1), g.Sum(p => p.DebitAmount - p.CreditAmount))).ToList();
        // One net total per window month. A month with no postings shows 0.
        var operatingMonths = months.Select(m => $"{m:MMM}: {Money(expenses.Where(x => x.Date == m).Sum(x => x.Net))}").ToArray();
        var operatingTotal = expenses.Where(x => x.Date >= firstMonth && x.Date < firstMonth.AddMonths(1)).Sum(x => x.Net);
        var previousMonth = firstMonth.AddMonths(-1);
        var priorTotal = expenses.Where(x => x.Date >= previousMonth && x.Date < firstMonth).Sum(x => x.Net);
        // A prior-month comparison is offered only when the previous month starts on or after the
        // FY start. Otherwise the texts show "unavailable".
        var expenseComparisonAvailable = previousMonth >= fy.FyStartDate;
        // Exclusive end of the matching span in the prior month. With asOf on day 20, it is the
        // previous month's start plus 20 days, covering days 1 to 20. With asOf on day 31 and a
        // 30-day prior month, it covers the whole prior month.
        var priorElapsedEnd = previousMonth.AddDays(Math.Min(asOf.Day, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month)));
        // The eight expense accounts with the largest absolute current-month nets, so credit-heavy
        // accounts can rank as well.
        var expenseRows = expenses.GroupBy(x => x.Id).Select(g => new
        {
            Id = g.Key,
            Previous = g.Where(x => x.Date >= previousMonth && x.Date < firstMonth).Sum(x => x.Net),
            Current = g.Where(x => x.Date >= firstMonth && x.Date < firstMonth.AddMonths(1)).Sum(x => x.Net)
        }).OrderByDescending(x => Math.Abs(x.Current)).Take(8).ToList();
        var insights2 = new List<BooksInsight>
        {
            new("Monthly operating expenses", string.Join(" · ", operatingMonths), "Indirect Expenses head and descendants, from signed ledger postings; current month may be incomplete.", "ProfitLoss")
        };
        insights2.AddRange(expenseRows.Select(x => new BooksInsight((byAccount.TryGetValue(x.Id, out var account) ? account.Name : $"Expense {x.Id}"),
            $"current partial month {Money(x.Current)} · prior full month {Money(x.Previous)}",
            "Indirect Expenses descendant; only the last two complete months are compared.", "ProfitLoss")));
        var facts2 = new List<string>
        {
            $"Monthly Indirect Expenses head: {string.Join("; ", operatingMonths)} (current month may be incomplete).",
            $"Indirect expense postings current month {Money(operatingTotal)}, " +
            $"prior full month {(expenseComparisonAvailable ? Money(priorTotal) : "unavailable")}. " +
            $"Prior same-day span {(expenseComparisonAvailable ? Money(lines.Where(p => expenseIds.Contains(p.PartyId!.Value) && p.PostingDate >= previousMonth && p.PostingDate < priorElapsedEnd).Sum(p => p.DebitAmount - p.CreditAmount)) : "unavailable")}."
        };
        // Only five of the eight ranked accounts become facts.
        facts2.AddRange(expenseRows.Select(x => (byAccount.TryGetValue(x.Id, out var account) ? account.Name : $"Expense {x.Id}") +
            $" current partial month {Money(x.Current)}, prior full month {Money(x.Previous)}.").Take(5));

        // Direct expenses get their own line only when accounts exist under the optional "1300"
        // tree.
        if (directExpenseIds.Count > 0)
        {
            // Net debit-minus-credit for the calendar month that starts at the given date.
            decimal DirectLedgerNet(DateTime from) => lines.Where(p => directExpenseIds.Contains(p.PartyId!.Value) && p.PostingDate >= from && p.PostingDate < from.AddMonths(1)).Sum(p => p.DebitAmount - p.CreditAmount);
            var directFlow = DirectLedgerNet(firstMonth);
            // The 0 is a placeholder that is never displayed, because the texts print
            // "unavailable" under the same condition.
            var directPrior = expenseComparisonAvailable ? DirectLedgerNet(previousMonth) : 0m;
            insights2.Add(new("Direct trading expenses (separate)", $"Current month {Money(directFlow)} · prior full month {(expenseComparisonAvailable ? Money(directPrior) : "unavailable")}.", "Direct Expenses head and descendants only. Not mixed with operating P&L expenses or stock purchases.", "ProfitLoss"));
            facts2.Add($"Direct trading expenses separately: current {Money(directFlow)}, " +
                $"prior {(expenseComparisonAvailable ? Money(directPrior) : "unavailable")}.");
        }
        var profitLoss = new BooksSection("Operating expenses · Indirect Expenses head", $"Current month {Money(operatingTotal)} · prior full month {(expenseComparisonAvailable ? Money(priorTotal) : "unavailable")} (not like-for-like days)", insights2, facts2);

        // Everything above is discarded if the report flag was lost, the user or session token
        // changed, or the active financial year moved while the queries were awaiting.
        if (!UserAuthorization.CanViewReports || _session.CurrentUser?.Id != userId || token != _session.SessionToken || fy.FinancialYearId != _database.ActiveFinancialYearId)
            throw new UnauthorizedAccessException("The user or financial year changed while analyzing books.");
        // The explicit-deny query is repeated, so a denial added during the run also blocks the
        // result.
        if (userId is int completedUser && await master.UserPermissions.AsNoTracking()
                .AnyAsync(p => p.UserId == completedUser && !p.Allowed && (p.PermissionCode == "REPORT_SALES_READ" || p.PermissionCode == "REPORT_PURCHASE_READ" || p.PermissionCode == "REPORT_ACCOUNTS_READ"), ct))
            throw new UnauthorizedAccessException("Report access changed while analyzing books.");

        // Sections are returned in this fixed order, which differs from the order they were built
        // in.
        return new BooksSnapshot(fy.DisplayName, asOf, new[] { working, customer, supplier, profitLoss, products2 });
    }
}
