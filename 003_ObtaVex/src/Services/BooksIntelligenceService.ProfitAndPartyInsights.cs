/*
 * Builds two lists of dashboard insight records for the Books view, one about profit and loss and
 * one about party performance, from general-ledger postings, inventory transactions, the
 * accounting group tree and outstanding bill rows. Each method opens its own PharmaContext, loads
 * the rows it needs into memory, then computes month-by-month totals with LINQ and local lambdas
 * that capture those lists. Months are compared as a current month against the month before it, or
 * against the same number of elapsed days in that earlier month. Insights are returned in the
 * order they are added, and two helper calls on BooksProfitLossInsights add further entries.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Services.Reporting;
using System.Threading;
using System.Collections.Concurrent;

namespace ObtaVex.Services
{
    /// <summary>Deterministic financial datasets for Books intelligence.</summary>
    public sealed partial class BooksIntelligenceService
    {
        /// <summary>
        /// Node of the accounting group tree; ParentId links to another Account in the same
        /// dictionary, so name tests can walk up through ancestors.
        /// </summary>
        private sealed class Account { public int Id { get; set; } public string Name { get; set; } = ""; public int? ParentId { get; set; } public string NatureOfGroup { get; set; } = ""; }
        /// <summary>
        /// One signed inventory movement for a party, so that sales and purchase rows can be summed
        /// on one scale.
        /// </summary>
        private sealed class Trade { public DateTime Date { get; set; } public decimal Amount { get; set; } public int PartyId { get; set; } }
        /// <summary>
        /// Expense total for one account, one data source and one calendar month; Month is always
        /// the first day of that month, and TypeSort is 0 for Direct and 1 for Indirect.
        /// </summary>
        private sealed class ExpenseMonth { public DateTime Month { get; set; } public int Key { get; set; } public decimal Gross { get; set; } public decimal Net { get; set; } public string Type { get; set; } = ""; public int TypeSort { get; set; } }

        public async Task<IReadOnlyList<BooksInsight>> BuildProfitAndLossInsightsAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, bool includeSystemLedgers = false)
        {
            // The analytics timeout is set before any query runs, so it covers every query in this
            // method.
            await using var db = new PharmaContext(); db.UseDashboardAnalyticsCommandTimeout();
            // Book start is the earliest non-void inventory transaction date, else the earliest
            // non-void amount transaction date, else fromDate when neither table has rows.
            var bookStart = await db.InventoryTransactions.AsNoTracking().Where(t => !t.IsVoid).Select(t => (DateTime?)t.TransactionDate.Date).MinAsync(cancellationToken)
                ?? await db.AmountTransactions.AsNoTracking().Where(t => !t.IsVoid).Select(t => (DateTime?)t.TransactionDate.Date).MinAsync(cancellationToken) ?? fromDate;
            // The query spans from book start to toDate, not from fromDate, so that months before
            // the requested period are available for comparison; rows where both debit and credit
            // are zero are skipped.
            var postingsQ = db.GeneralLedgerPosting.AsNoTracking().Where(p => p.PostingDate >= bookStart && p.PostingDate <= toDate && (p.DebitAmount != 0 || p.CreditAmount != 0));
            var postings = await postingsQ
                .Select(p => new { p.PartyId, p.PostingDate, p.DataSource, p.DataSourceID, p.DebitAmount, p.CreditAmount })
                .ToListAsync(cancellationToken);
            // These data-source names mark postings made by the system registers; the array is
            // used both to detect them and to filter by them.
            var income = new[] { "PartyItemSales", "PurchaseRegister", "DebitNote", "CreditNote", "ExpenseRegister" };
            var periodRows = postings.Where(p => p.PostingDate >= fromDate).ToList();
            // Only postings from fromDate on decide the switch, but once any of them comes from a
            // listed source, postings of every date are restricted to the listed sources.
            var hasSystemSync = periodRows.Any(p => income.Contains(p.DataSource));
            if (hasSystemSync) postings = postings.Where(p => income.Contains(p.DataSource)).ToList();
            // The base month is the first day of the month of the earliest listed-source posting
            // in the window, or of book start if there is none; for example 17 Mar 2024 gives 1
            // Mar 2024.
            var firstMonth = new DateTime((postingsQ.Where(p => income.Contains(p.DataSource)).Select(p => (DateTime?)p.PostingDate).MinAsync(cancellationToken).GetAwaiter().GetResult() ?? bookStart).Year, (postingsQ.Where(p => income.Contains(p.DataSource)).Select(p => (DateTime?)p.PostingDate).MinAsync(cancellationToken).GetAwaiter().GetResult() ?? bookStart).Month, 1);
            // Outbound, non-void product rows are kept unless their remarks mention Redistribution
            // without also mentioning SalesInvoice; null remarks count as empty and are kept.
            var salesQ = db.InventoryTransactions.AsNoTracking().Where(t => !t.IsVoid && t.Direction == ObtaVex.Models.Inventory.InventoryDirection.Out && t.ProductId != null && ((t.Remarks ?? "").Contains("SalesInvoice") || !(t.Remarks ?? "").Contains("Redistribution")));
            // Same rule for inbound rows, with PurchaseInvoice as the keyword that keeps a
            // Redistribution row.
            var buyQ = db.InventoryTransactions.AsNoTracking().Where(t => !t.IsVoid && t.Direction == ObtaVex.Models.Inventory.InventoryDirection.In && t.ProductId != null && ((t.Remarks ?? "").Contains("PurchaseInvoice") || !(t.Remarks ?? "").Contains("Redistribution")));
            var asOf = toDate.Date;
            // Only year and month are projected, so all later per-product comparisons work on
            // calendar months rather than exact dates.
            var productSales = await salesQ.Where(t => t.TransactionDate >= firstMonth).Select(t => new { t.PartyId, t.TransactionDate.Year, t.TransactionDate.Month, ProductId = t.ProductId!.Value, t.Amount }).ToListAsync(cancellationToken);
            var productPurchases = await buyQ.Where(t => t.TransactionDate >= firstMonth).Select(t => new { t.PartyId, t.TransactionDate.Year, t.TransactionDate.Month, ProductId = t.ProductId!.Value, t.Amount }).ToListAsync(cancellationToken);
            var products = await db.Products.AsNoTracking().ToDictionaryAsync(x => x.ProductId, x => x.Name, cancellationToken);
            // Keys from both sales and purchases, so base units are loaded only for products that
            // appear in this analysis.
            var productKeys = productSales.Select(x => x.ProductId).Concat(productPurchases.Select(x => x.ProductId)).ToHashSet();
            // Each base-unit row appends its unit name in parentheses to the product name in UOMID
            // order, so a product with two base-unit rows gets two suffixes.
            await db.Set<ProductMieasures.ProductMasterUOMs>().AsNoTracking().Where(x => productKeys.Contains(x.ProductId) && x.ProductUnitType == ProductUnitTypes.BaseUnit).OrderBy(x => x.ProductId).ThenBy(x => x.UOMID)
                .Select(x => new { x.ProductId, x.UnitName })
                .ForEachAsync(x => products[x.ProductId] = $"{products[x.ProductId]} ({x.UnitName})", cancellationToken);
            var accounts = await db.AccountingGroupListings.AsNoTracking().Where(a => a.isActive).Select(a => new { a.AccountingGroupListingID, a.ParentID, a.NatureOfGroup, a.RateOfInterest, a.GroupName, a.IsRateOfInterestZero, a.IsQueryData }).ToArrayAsync(cancellationToken);
            var byAccount = accounts.ToDictionary(a => a.AccountingGroupListingID, a => new Account{Id=a.AccountingGroupListingID,Name=a.GroupName,ParentId=a.ParentID,NatureOfGroup=a.NatureOfGroup??""});
            // An account counts as trading when it, or any ancestor, has one of these names after
            // trimming and lowercasing; for example a ledger under "Sales Accounts" is included.
            var trading = new HashSet<int>(byAccount.Where(x => { var cur = x.Value; while (cur is not null) { var n = cur.Name.Trim().ToLowerInvariant(); if (n is "sales accounts" or "purchase exempted" or "opening & closing stock" or "goods for job work") return true; cur = cur.ParentId is int p && byAccount.TryGetValue(p, out var next) ? next : null; } return false; }).Select(x => x.Key));
            // Unlike the trading test, this match is exact and case-sensitive, and it again
            // includes the head itself and every descendant.
            var expenseIds = byAccount.Keys
                .Where(id => { for (var cur = byAccount[id]; cur is not null; cur = cur.ParentId is int p && byAccount.TryGetValue(p, out var n) ? n : null) if (cur.Name == "Indirect Expenses") return true; return false; })
                .ToHashSet();
            // Only direct children of an account named "Direct Expenses" are taken, not the head
            // itself and not deeper descendants.
            var directExpenseIds = byAccount.Keys.Where(id => { var a = byAccount[id]; return a.ParentId is int p && byAccount.TryGetValue(p, out var par) && par.Name == "Direct Expenses"; }).ToHashSet();
            // Ranks products by their amount in the calendar month of toDate and keeps the top
            // five.
            var salesTop = productSales.GroupBy(x => x.ProductId)
                .Select(g => new { Id = g.Key, Current = g.Where(x => x.Year == asOf.Year && x.Month == asOf.Month).Sum(x => x.Amount), Previous = g.Where(x => x.Year == firstMonth.AddMonths(-1).Year && x.Month == firstMonth.AddMonths(-1).Month).Sum(x => x.Amount) })
                .OrderByDescending(x => x.Current).Take(5).ToList();
            var purchaseTop = productPurchases.GroupBy(x => x.ProductId)
                .Select(g => new { Id = g.Key, Current = g.Where(x => x.Year == asOf.Year && x.Month == asOf.Month).Sum(x => x.Amount), Previous = g.Where(x => x.Year == firstMonth.AddMonths(-1).Year && x.Month == firstMonth.AddMonths(-1).Month).Sum(x => x.Amount) })
                .OrderByDescending(x => x.Current).Take(5).ToList();
            // PartyId on a posting is matched against account ids here; with no indirect-expense
            // posting the date falls back to toDate.
            var maxExpenseDate = postings.Where(p => p.PartyId.HasValue && expenseIds.Contains(p.PartyId.Value)).Select(p => p.PostingDate).DefaultIfEmpty(toDate).Max().Date;
            // The expense cut-off is never earlier than the last day of the base month; for base
            // month March 2024, a latest expense on 15 Mar gives 31 Mar, while one on 10 May gives
            // 10 May.
            var expenseAsOf = maxExpenseDate < new DateTime(firstMonth.Year, firstMonth.Month, 1).AddMonths(1).AddDays(-1) ? new DateTime(firstMonth.Year, firstMonth.Month, 1).AddMonths(1).AddDays(-1) : maxExpenseDate;
            // Inventory-sourced postings are left out, and grouping also by DataSource means one
            // account can have several rows for the same month, which later sums add together.
            var expenses = postings
                .Where(p => p.PartyId is int id && p.DataSource != "InventoryTransaction"
                    && (expenseIds.Contains(id) || directExpenseIds.Contains(id)) && p.PostingDate.Date <= expenseAsOf)
                .GroupBy(p => new { p.PartyId, p.DataSource, Month = new DateTime(p.PostingDate.Year, p.PostingDate.Month, 1) })
                .Select(g => new ExpenseMonth { Month = g.Key.Month, Key = g.Key.PartyId!.Value, Gross = g.Sum(x => x.DebitAmount), Net = g.Sum(x => x.DebitAmount) - g.Sum(x => x.CreditAmount), Type = directExpenseIds.Contains(g.Key.PartyId.Value) ? "Direct" : "Indirect", TypeSort = directExpenseIds.Contains(g.Key.PartyId.Value) ? 0 : 1 }).ToList();
            // Groups whose debits and credits cancel exactly are dropped from the detail lists but
            // still count in the month totals built from expenses.
            var netExpenses = expenses.Where(x => x.Net != 0).ToList();

            // The range is half-open on month start dates, so passing a month and the month after
            // covers exactly that one month.
            static decimal Net(IEnumerable<ExpenseMonth> x, DateTime from, DateTime to) => x.Where(e => e.Month >= from && e.Month < to).Sum(e => e.Net);

            var previousMonth = firstMonth.AddMonths(-1);
            // The label's amount sums every expense row for the month, direct and indirect
            // together.
            Func<DateTime,string> month = m => $"{m:MMM yyyy} {Money(expenses.Where(x=>x.Month==m).Sum(x=>x.Net))}";
            var currentExpense = expenses.Where(x => x.Month == firstMonth).Sum(x => x.Net);
            var priorExpense = expenses.Where(x => x.Month == previousMonth).Sum(x => x.Net);
            // Only the year is compared, so any prior month in book start's year or later counts
            // as comparable.
            var expenseComparisonAvailable = previousMonth.Year >= bookStart.Year;
            // Adds as many days as have elapsed in the current month; with asOf 12 Apr and a prior
            // month starting 1 Mar, the exclusive end is 13 Mar, covering 1 to 12 Mar.
            var priorElapsedEnd = previousMonth.AddDays(asOf.Day);
            // Current and prior come from the grouped monthly rows, while the same-day span is
            // summed from the raw postings for that account.
            var expenseDetails = netExpenses.Where(x => x.Type == "Indirect").GroupBy(x => x.Key)
                .Select(g => new { g.Key, Current = g.Where(x => x.Month == firstMonth).Sum(x => x.Net), Previous = g.Where(x => x.Month == previousMonth).Sum(x => x.Net), PreviousElapsed = postings.Where(p => p.PartyId == g.Key && p.PostingDate >= previousMonth && p.PostingDate < priorElapsedEnd).Sum(p => p.DebitAmount - p.CreditAmount) })
                .OrderByDescending(x => x.Current == 0 ? x.Previous : Math.Abs(x.Current)).ToList();
            // The same-day span total comes from raw postings for every indirect-expense account,
            // with no data-source filter.
            var priorElapsedExpense = postings.Where(p => p.PartyId.HasValue && expenseIds.Contains(p.PartyId.Value) && p.PostingDate >= previousMonth && p.PostingDate < priorElapsedEnd).Sum(p => p.DebitAmount - p.CreditAmount);
            // E numbers follow the sort order above, so E1 here matches the E1 insight added
            // later.
            var expenseMarkdown = string.Join("\n", expenseDetails.Select((x, index) => $"Expense E{index + 1}: current {Money(x.Current)}, prior {(expenseComparisonAvailable ? Money(x.Previous) : "unavailable")}, " + $"same-day prior {(expenseComparisonAvailable ? Money(x.PreviousElapsed) : "unavailable")}."));
            // Direct expense for one calendar month is summed from raw postings, starting on the
            // given date and ending before the same day a month later.
            var monthDirectExpense = new Func<DateTime, decimal>(date => postings.Where(p => p.PartyId.HasValue && directExpenseIds.Contains(p.PartyId.Value) && p.PostingDate >= date && p.PostingDate < date.AddMonths(1)).Sum(p => p.DebitAmount - p.CreditAmount));
            // Four fixed insights come first; each one takes a title, a summary, a detail line, a
            // report name and an optional report scope, in that order.
            var items = new List<BooksInsight> {
                new("Product-wise purchase and sales", $"{Money(productSales.Sum(x => x.Amount))} sales · {Money(productPurchases.Sum(x => x.Amount))} purchase from available analytical data.", "Book rows may be incomplete until every invoice has item-level analytics.", nameof(DashboardReportName.PartyItemSales)),
                new("Expense detail", "Tally expense-account basis. Direct expenses and indirect expenses are shown separately.", $"Net = Debit − Credit on {expenseAsOf:dd-MMM-yyyy} within matching Direct/Indirect Expense accounts. Current {month(firstMonth)} · Prior {(expenseComparisonAvailable ? month(previousMonth) : "unavailable")}", "ProfitLoss", new DashboardReportScope { FromDate = expenseAsOf, ToDate = expenseAsOf, Column1 = "Ledger expense — no stock/trading and no debit note" }),
                new("Direct expenses", (directExpenseIds.Count == 0 ? "₹0" : Money(monthDirectExpense(firstMonth))) + $" · prior full month {(expenseComparisonAvailable ? Money(monthDirectExpense(previousMonth)) : "unavailable")}.", "Books expense ledger registry and general-ledger postings", "ProfitLoss", new DashboardReportScope { FromDate = expenseAsOf, ToDate = expenseAsOf, Column1 = "Direct — ledger expense — no stock/trading and no debit note" }),
                new("Indirect expenses", (expenseDetails.Count == 0 ? "₹0" : Money(expenseDetails.Sum(x => x.Current))) + $" · prior same-day span {(expenseComparisonAvailable ? Money(priorElapsedExpense) : "unavailable")}.\n" + expenseMarkdown, "Books expense ledger registry and general-ledger postings", "ProfitLoss", new DashboardReportScope { FromDate = expenseAsOf, ToDate = expenseAsOf, Column1 = "Indirect — ledger expense — no stock/trading and no debit note" })
            };
            // Titles are numbered P1 to P5 in ranking order, and "Product" is used when the
            // product id has no name.
            items.AddRange(salesTop.Select((p, index) => new BooksInsight($"P{index + 1} · {products.GetValueOrDefault(p.Id, "Product")}", $"Current month {Money(p.Current)} · previous full month {Money(p.Previous)}.", "Sales invoice item amounts, excluding merged-return lines. Not net of separate credit notes; current month is partial.", "ProductWiseSales")));
            items.AddRange(purchaseTop.Select((p, index) => new BooksInsight($"Q{index + 1} · {products.GetValueOrDefault(p.Id, "Product")} (purchase)", $"Current month {Money(p.Current)} · prior full month {Money(p.Previous)}.", "Purchase invoice item amount; separate supplier returns not allocated. Current month may be partial.", "PurchaseRegister")));
            // Keys come from expenseIds, which is built from byAccount's own keys, so the name
            // lookup always finds the account.
            items.AddRange(expenseDetails.Take(5).Select((x, index) => new BooksInsight($"E{index + 1} · {byAccount[x.Key].Name}", $"Current month {Money(x.Current)} · prior full month {(expenseComparisonAvailable ? Money(x.Previous) : "unavailable")} · " + $"prior same-day span {(expenseComparisonAvailable ? Money(x.PreviousElapsed) : "unavailable")}.", "Indirect Expenses head/descendants only (debit minus credit); trading purchases, debit-note heads and direct expenses excluded. Dedicated system expense ledgers in this group remain included.", "ProfitLoss")));
            // This expense comparison includes both direct and indirect accounts, because it uses
            // the ungrouped monthly totals.
            items.Add(new BooksInsight("Purchase insight", $"Purchase and sales are shown by item, not by supplier.", $"{month(firstMonth)} {Money(currentExpense)} · Prior {(expenseComparisonAvailable ? Money(priorExpense) : "no prior book")}", "ProductWiseSales", null));
            // Scope runs from the first to the last day of the base month, matching the half-open
            // range passed to Net.
            items.Add(new BooksInsight("Direct expense accounts", (directExpenseIds.Count == 0 ? "₹0" : Money(Net(expenses.Where(x => x.Type == "Direct"), firstMonth, firstMonth.AddMonths(1)))) + ".", "Tally Direct Expenses ledger-head descendants", "ProfitLoss", new DashboardReportScope { FromDate = firstMonth, ToDate = firstMonth.AddMonths(1).AddDays(-1), Column1 = "Direct expense" }));
            // The movement line is added only when at least one account falls under a trading
            // head.
            if (trading.Count > 0)
            {
                var ids = trading;
                // Debits and credits are summed separately before their difference is taken, so
                // offsetting entries stay visible in the text.
                var ledgerMonth = new Func<DateTime, string>(m => { var rows = postings.Where(p => p.PartyId.HasValue && ids.Contains(p.PartyId.Value) && p.PostingDate >= m && p.PostingDate < m.AddMonths(1)).ToList(); decimal d = rows.Sum(r => r.DebitAmount), c = rows.Sum(r => r.CreditAmount); return $"{m:MMM}: Dr {Money(d)}, Cr {Money(c)}, net {Money(d - c)}"; });
                items.Add(new BooksInsight("Trading account movement", $"{ledgerMonth(firstMonth)} · {ledgerMonth(previousMonth)}", "Sales, purchase and stock ledger heads; debit and credit shown separately.", "ProfitLoss", null));
            }
            // The latest posting date is taken as a date only, with toDate used when there are no
            // postings.
            var maxPostingDate = postings.Select(p => p.PostingDate.Date).DefaultIfEmpty(toDate.Date).Max();
            // The helper receives the accumulated list and the account map, along with the base
            // month and both as-of dates.
            await BooksProfitLossInsights.AddAsync(items, db, byAccount, maxPostingDate, firstMonth, asOf, items);
            // Only insights that carry an AccountId get a per-party product breakdown.
            var partyInsights = items.Where(i => i.AccountId.HasValue).ToList();
            // The alias is the first space-separated word of the insight title; each party keeps
            // its two products with the highest amounts in toDate's month, matched on PartyId
            // equal to AccountId.
            var salesConfigs = partyInsights.Select(i => new { Alias = i.Title.Split(' ')[0], Rows = productSales.Where(p => p.PartyId == i.AccountId).GroupBy(p => p.ProductId)
                .Select(g => new { Id = g.Key, Current = g.Where(p => p.Year == asOf.Year && p.Month == asOf.Month).Sum(p => p.Amount), Previous = g.Where(p => p.Year == firstMonth.AddMonths(-1).Year && p.Month == firstMonth.AddMonths(-1).Month).Sum(p => p.Amount) })
                .OrderByDescending(x => x.Current).Take(2).ToList() }).ToList();
            var purchaseConfigs = partyInsights.Select(i => new { Alias = i.Title.Split(' ')[0], Rows = productPurchases.Where(p => p.PartyId == i.AccountId).GroupBy(p => p.ProductId)
                .Select(g => new { Id = g.Key, Current = g.Where(p => p.Year == asOf.Year && p.Month == asOf.Month).Sum(p => p.Amount), Previous = g.Where(p => p.Year == firstMonth.AddMonths(-1).Year && p.Month == firstMonth.AddMonths(-1).Month).Sum(p => p.Amount) })
                .OrderByDescending(x => x.Current).Take(2).ToList() }).ToList();
            // One paragraph per party, with paragraphs separated by a blank line and one line per
            // product.
            var salesMarkdown = string.Join("\n\n", salesConfigs.Select(c => string.Join("\n", c.Rows.Select((p, index) => $"{c.Alias} product {index + 1}: invoice-line amount current partial month {Money(p.Current)}, prior full month {Money(p.Previous)}; separate returns not allocated."))));
            var purchaseMarkdown = string.Join("\n\n", purchaseConfigs.Select(c => string.Join("\n", c.Rows.Select((p, index) => $"{c.Alias} product {index + 1}: purchase line amount " + $"current partial month {Money(p.Current)}, prior full month {Money(p.Previous)}; " + "separate returns not allocated."))));
            // When no party has any product rows, the joined text is empty and a fixed note is
            // shown instead.
            items.Add(new BooksInsight($"Sales detail by product", "Product line amounts from sales invoices, grouped against monthly totals.", salesMarkdown.Length == 0 ? "Current partial month versus prior full calendar month; no invented supplier/product credit." : salesMarkdown,
                nameof(DashboardReportName.PartyItemSales)));
            // Each party and product pair also becomes its own insight, titled with the same alias
            // and rank as in the text.
            items.AddRange(salesConfigs.SelectMany(c => c.Rows.Select((p, index) => new BooksInsight(
                $"{c.Alias} product {index + 1} · {products.GetValueOrDefault(p.Id, "Product")}",
                $"Item sales: current month {Money(p.Current)} · prior full month {Money(p.Previous)}.",
                "Invoice line amount, not net of separate sales returns. Compare equal-length periods before acting.",
                nameof(DashboardReportName.PartyItemSales)))));
            items.Add(new BooksInsight($"Purchase detail by product", "Product line amounts from purchase invoices. Supplier is not treated as an item.", purchaseMarkdown.Length == 0 ? "Shown from Books Invoice/Purchase registers when analytical item linkage exists." : purchaseMarkdown,
                nameof(DashboardReportName.PurchaseRegister)));
            items.AddRange(purchaseConfigs.SelectMany(c => c.Rows.Select((p, index) => new BooksInsight(
                $"{c.Alias} product {index + 1} · {products.GetValueOrDefault(p.Id, "Product")}",
                $"Item purchases: current month {Money(p.Current)} · prior full month {Money(p.Previous)}.",
                "Purchase invoice line amount, not net of separate purchase returns. Current month may be partial.",
                "PurchaseRegister"))));
            // The list is returned in insertion order: fixed insights, rankings, helper output,
            // then per-party details.
            return items;
        }

        public async Task<IReadOnlyList<BooksInsight>> BuildPartyPerformanceInsightsAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken)
        {
            await using var db = new PharmaContext(); db.UseDashboardAnalyticsCommandTimeout();
            // fromDate is exclusive here, and postings whose source is "Default" do not move the
            // as-of date; toDate is used when nothing matches.
            var maxDate = await db.GeneralLedgerPosting.AsNoTracking().Where(p => p.PostingDate > fromDate && p.PostingDate <= toDate && p.PostingSource != "Default")
                .Select(p => (DateTime?)p.PostingDate).MaxAsync(cancellationToken) ?? toDate;
            // With asOf 20 Jul the current month starts 1 Jul, the prior month starts 1 Jun, and
            // the same-day span ends before 21 Jun.
            var asOf = maxDate.Date; var start = new DateTime(asOf.Year, asOf.Month, 1); var prior = start.AddMonths(-1); var priorElapsedEnd = prior.AddDays(asOf.Day);
            // Neither query filters by direction; each loads every matching row into memory, and
            // the sign is applied below.
            var salesNet = await db.InventoryTransactions.AsNoTracking().Where(t => !t.IsVoid && t.ProductId != null && ((t.Remarks ?? "").Contains("SalesInvoice") || !(t.Remarks ?? "").Contains("Redistribution"))).ToListAsync(cancellationToken);
            var purchaseNet = await db.InventoryTransactions.AsNoTracking().Where(t => !t.IsVoid && t.ProductId != null && ((t.Remarks ?? "").Contains("PurchaseInvoice") || !(t.Remarks ?? "").Contains("Redistribution"))).ToListAsync(cancellationToken);
            // In the sales list inbound rows are negated, and in the purchase list outbound rows
            // are negated, so both lists are summed into one signed series.
            var net = salesNet.Select(t => new Trade { PartyId = t.PartyId, Date = t.TransactionDate, Amount = t.Direction == ObtaVex.Models.Inventory.InventoryDirection.In ? -t.Amount : t.Amount })
                .Concat(purchaseNet.Select(t => new Trade { PartyId = t.PartyId, Date = t.TransactionDate, Amount = t.Direction == ObtaVex.Models.Inventory.InventoryDirection.Out ? -t.Amount : t.Amount })).ToList();
            var outstanding = new Reporting.OutstandingService();
            // Outstanding rows are taken as of the day before asOf.
            var asOfOutstandings = outstanding.GetSqlOutstandingRows(asOf.AddDays(-1));
            // A bill qualifies when it is more than 60 whole days older than asOf; a bill dated 1
            // May with asOf 5 Jul is 65 days old and qualifies.
            Func<ObtaVex.Services.Reporting.OutstandingSqlRow, bool> incomingBillFor = b => (asOf - b.BillDate.Date).Days > 60;
            var billByParty = asOfOutstandings.Where(incomingBillFor).GroupBy(b => b.PartyId).ToDictionary(g => g.Key, g => g.ToList());
            // Candidate parties are those with qualifying bills, plus those with any movement
            // since the start of the current month.
            var substancialParty = new HashSet<int>(asOfOutstandings.Where(incomingBillFor).Select(b => b.PartyId).Concat(net.Where(t => t.Date >= start).Select(t => t.PartyId)));
            var billParties = await db.GSTProfile.AsNoTracking().Where(g => substancialParty.Contains(g.Id)).Select(g => new { g.Id, g.PartyName }).ToDictionaryAsync(g => g.Id, g => g.PartyName, cancellationToken);
            // The month total covers every party, from the given date up to the same day one month
            // later.
            decimal MonthNet(DateTime date) => net.Where(t => t.Date >= date && t.Date < date.AddMonths(1)).Sum(t => t.Amount);
            var month = new Func<DateTime, string>(m => $"{m:MMM yyyy} {Money(MonthNet(m))}");
            var notOutstanding = new Reporting.OutstandingService().GetSqlOutstandingRows();
            var partyNameById = await db.GSTProfile.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.PartyName, cancellationToken);
            // Parties missing from GSTProfile are shown as "Party #id"; only the three largest
            // late balances are kept.
            var late = notOutstanding.Where(incomingBillFor).GroupBy(b => b.PartyId).Select(g => new { PartyId = g.Key, PartyName = partyNameById.GetValueOrDefault(g.Key, $"Party #{g.Key}"), Balance = g.Sum(x => x.OutstandingAmount) }).OrderByDescending(x => x.Balance).Take(3).ToList();
            // Parties without qualifying bills report zero.
            decimal Outstanding(int id) => billByParty.GetValueOrDefault(id)?.Sum(b => b.OutstandingAmount) ?? 0;
            decimal Net(int id) => net.Where(t => t.PartyId == id).Sum(t => t.Amount);
            var partyInsights = new List<BooksInsight>();
            // Candidates are ranked by their net over all loaded dates, not just the current
            // month, and the top five are kept.
            foreach (var id in substancialParty.OrderByDescending(Net).Take(5))
            {
                var current = net.Where(t => t.PartyId == id && t.Date >= start).Sum(t => t.Amount);
                // The prior window covers as many days as have elapsed this month, so the two
                // figures span comparable lengths.
                var priorSpan = net.Where(t => t.PartyId == id && t.Date >= prior && t.Date < priorElapsedEnd).Sum(t => t.Amount);
                // The party id is passed as the last argument, after a null report scope.
                partyInsights.Add(new BooksInsight($"{billParties.GetValueOrDefault(id, $"Party #{id}")}", $"Current month {Money(current)} · prior same-day span {Money(priorSpan)} · overall {Money(Net(id))}.", $"Incoming bills older than 60 days: {Money(Outstanding(id))}.", nameof(DashboardReportName.PartySales), null, id));
            }
            // Fixed summary insights come first, then per-party insights, then the helper's items.
            var items = new List<BooksInsight> {
                new("Latest closing priority", $"Data is current through {BooksIntelligenceService.DashboardAsOf(asOf)}.", "Prioritize incoming bills older than 60 days; Product-wise payment due is not shown.", nameof(DashboardReportName.BillWiseReceivablePayable), ReportScope:new DashboardReportScope{FromDate=asOf,ToDate=asOf}),
                new("Net activity recorded", $"{BooksIntelligenceService.Money(Norm(net))} across supplier/product records; [-] shows inventory or service movement, not product-wise cash.", "The Example portal is not wired as a source/destination; mixed postings mean supplier-product detail is not allocatable yet.", nameof(DashboardReportName.PartySales)),
                new("Month-by-month account movement", $"{month(start)} · {month(prior)} · {month(prior.AddMonths(-1))}", "Movement by month is no longer labelled as sales/purchase value.", nameof(DashboardReportName.PartyisTally), ReportScope:new DashboardReportScope{FromDate=prior.AddMonths(-1),ToDate=asOf}),
                new("Late incoming bill concentration", $"Partie wise incoming Bill list at {BooksIntelligenceService.DashboardAsOf(asOf)}: late incoming older than 60 days · total advances net included · bill balances net of contra.",
                    (late.Count == 0 ? "" : " " + $"Late-bill by-product outstanding available when invoice lines are fully linked; no fixed 60-day due rule is assumed."),
                    "BillWiseSupplier/BillWiseCustomer", ReportScope:new DashboardReportScope{FromDate=new DateTime(asOf.Year+(asOf.Month>=4?0:-1),asOf.Month>=4?4:1,1),ToDate=asOf}),
                new("No services included","Service products are not included in purchase or sales item analysis until line-level sales entry is available.","Quantity is not raised above overall party balance.","BillWiseSupplier/BillWiseCustomer",ReportScope:new DashboardReportScope{FromDate=new DateTime(asOf.Year+(asOf.Month>=4?0:-1),asOf.Month>=4?4:1,1),ToDate=asOf}),
            };
            items.AddRange(partyInsights);
            // The helper gets the shared context and the as-of date, with a 10-day aging window
            // and at most four months.
            items.AddRange(await BooksProfitLossInsights.BuildAsync(db,noticeAgingForLastDays:10,noticeMaxMonths:4,latestDate:asOf));
            return items;
        }
    }
}
