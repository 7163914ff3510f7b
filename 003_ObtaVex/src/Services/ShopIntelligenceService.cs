/*
 * Builds the Shop Intelligence brief, a list of short Do, Don't and Watch actions. The actions
 * come from live stock batches, product minimum and maximum levels, sales, receipt and tax totals,
 * and the status of orders, challans, compliance rows and cheques in the active year and master
 * databases. BuildOperationalAsync fixes an as-of date inside the financial year and runs the
 * stock, billing and operations checks against one year context and one master context. Each check
 * appends to a shared list, and Finish then sorts, caps and composes the brief.
 * BuildTrendAdviceAsync returns its rows separately and is not called by BuildOperationalAsync.
 * Filter narrows an already-built brief for the screen's controls.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Turns live counts, reports, and trend comparisons into short actions for the Shop Intelligence screen.
/// This service cannot change stock or books. Each row tells the owner what to do and where to verify it.
/// </summary>
public sealed class ShopIntelligenceService
{
    /// <summary>
    /// Supplies the active year's scope and opens the year and master contexts, once per build.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Passed through only to the trend alert builder.
    /// </summary>
    private readonly YearComparisonReportBuilder _comparisons;

    public ShopIntelligenceService(IDatabaseManager databaseManager, YearComparisonReportBuilder comparisons)
    {
        _databaseManager = databaseManager;
        _comparisons = comparisons;
    }

    /// <summary>
    /// Reads the active year once and returns the actions that are true for this shop today.
    /// </summary>
    public async Task<ShopIntelligenceBrief> BuildOperationalAsync(CancellationToken cancellationToken = default)
    {
        // Gives the display name and the start and end dates that clamp asOf and monthStart below.
        FinancialYearReportScope scope = FinancialYearReportScope.Resolve(_databaseManager);

        // Historical years keep their true year-end close date. Do not judge stock age or forecast billing
        // as though it happened after that close date.
        DateTime asOf = DateTime.Today.Date;
        if (asOf > scope.FyEndDate)
        {
            asOf = scope.FyEndDate;
        }

        // A year that starts after today is read as of its first day, so every window below stays
        // inside the year.
        if (asOf < scope.FyStartDate)
        {
            asOf = scope.FyStartDate;
        }

        // Near-expiry window in days, from the setting named in the near-expiry row's evidence
        // text.
        int expiryDays = ListRowAlerts.ReadExpiryDays();
        List<ShopAdvice> items = [];

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();
        // Loaded once and shared by both net-sales windows and the output-tax sum, so stock-only
        // series are excluded the same way in each.
        StockOnlySeriesLookup stockOnly = StockOnlySeriesHelper.Load(year);
        // Exclusive upper bound: every query uses < end, so all of asOf's timestamps up to
        // midnight are included.
        DateTime end = asOf.AddDays(1);
        DateTime monthStart = new(asOf.Year, asOf.Month, 1);
        // Clamped to the year start, so a year beginning mid-month does not count days from the
        // year before.
        if (monthStart < scope.FyStartDate)
        {
            monthStart = scope.FyStartDate;
        }

        // Compare the same elapsed days. 17 days into May may go back to 17 days into April, not
        // the whole month, because the current month is still in progress.
        int elapsedDays = Math.Max(1, (asOf - monthStart).Days + 1);
        // Example: with asOf on the 17th, elapsedDays is 17, previousStart is the 1st of the prior
        // month, and previousEnd is the 18th (exclusive), covering the 1st through the 17th.
        DateTime previousStart = monthStart.AddMonths(-1);
        DateTime previousEnd = previousStart.AddDays(elapsedDays);
        // When the prior month is shorter than the elapsed days, the window is cut at monthStart
        // so it never overlaps the current stretch. Example: on the 31st, a 30-day prior month
        // would run past its end, so previousEnd becomes monthStart.
        if (previousEnd > monthStart)
        {
            previousEnd = monthStart;
        }

        // These calls only set the order in which rows are inserted. Finish re-sorts by stance,
        // priority and title, so the reader never sees this order.
        await AddStockAdviceAsync(year, master, asOf, expiryDays, items, cancellationToken);
        await AddBillingAdviceAsync(year, stockOnly, monthStart, end, previousStart, previousEnd, asOf, items, cancellationToken);
        await AddOperationsAdviceAsync(year, asOf, items, cancellationToken);

        return Finish(items, asOf, scope.DisplayName);
    }

    /// <summary>
    /// Asks the year-on-year comparison for parties and items that moved sharply. A trend must not stop
    /// the remaining actions from appearing, so failure becomes one clear action to run the report.
    /// </summary>
    public async Task<IReadOnlyList<ShopAdvice>> BuildTrendAdviceAsync(CancellationToken cancellationToken = default)
    {
        // Fails at once when cancellation is already requested, before any comparison work starts.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Alerts come back as one flat list tagged by AlertType. The 20 passed here is the
            // percentage fall quoted in the fallback text below.
            IReadOnlyList<DashboardAlert> alerts = await ObtaVex.Services.Reporting.YearComparisonTrendAlerts.BuildAsync(
                _databaseManager,
                _comparisons,
                20m);
            List<ShopAdvice> advice = new();
            // Keeps at most three customers and three items, in the order the builder returned
            // them. The messages of each group are joined into one detail sentence.
            List<DashboardAlert> customers = alerts.Where(a => a.AlertType == "DecliningCustomer").Take(3).ToList();
            List<DashboardAlert> items = alerts.Where(a => a.AlertType == "DecliningItem").Take(3).ToList();

            if (customers.Count > 0)
            {
                advice.Add(new ShopAdvice(
                    ShopAdviceStance.Do,
                    30,
                    "Call customers whose same-period sales fell",
                    string.Join(" ", customers.Select(a => a.Message)),
                    "Same elapsed period versus the previous financial year. Returns offset invoices.",
                    "SalesYearComparison",
                    Scope: null,
                    Area: "Sales",
                    NextStep: "Review the comparison, then contact the affected customers to understand the change."));
            }

            if (items.Count > 0)
            {
                // Declining items form a DoNot row, so the row sorts ahead of every Do row in
                // Finish. Priority 12 places it after DoNot rows with lower numbers, such as
                // expired stock at 1.
                advice.Add(new ShopAdvice(
                    ShopAdviceStance.DoNot,
                    12,
                    "Don't reorder fallen items at last year's quantity",
                    string.Join(" ", items.Select(a => a.Message)),
                    "Same elapsed period versus the previous financial year. A fall is not a reason to buy the old quantity.",
                    "SalesYearComparison",
                    Scope: null,
                    Area: "Stock",
                    NextStep: "Check current stock and recent demand before deciding the next purchase quantity."));
            }

            // Runs only when neither decline row was added. One Watch row carries the builder's
            // comparison message, or fixed text when none came back, so this method never returns
            // an empty list.
            if (advice.Count == 0)
            {
                string? comparison = alerts.FirstOrDefault(a => a.AlertType == "Comparison")?.Message;
                advice.Add(new ShopAdvice(
                    ShopAdviceStance.Watch,
                    80,
                    "Year-on-year sales check",
                    comparison ?? "No party or item fell more than 20% for this same-period pair.",
                    "FY Trends uses the same comparison.",
                    "SalesYearComparison",
                    Scope: null,
                    Area: "Sales",
                    NextStep: "Open the comparison to inspect the underlying party and product figures."));
            }

            return advice;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return
            [
                new ShopAdvice(
                    ShopAdviceStance.Watch,
                    90,
                    "Year-on-year comparison did not finish",
                    "Open FY Trends and run that check on its own. The other lines on this page are unaffected.",
                    "Sales FY Comparison",
                    "SalesYearComparison",
                    Scope: null,
                    Area: "Sales",
                    NextStep: "Run FY Trends separately; the other checks are still available."),
            ];
        }
    }

    /// <summary>
    /// Sorts by stance, then by ascending Priority, then by Title in ordinal order, which makes
    /// ties deterministic. Only the first 18 rows are kept, and the briefing is built from those
    /// 18, so rows dropped by the cap never reach the briefing. Example: a Watch row at priority 60
    /// always follows a Do row at priority 32.
    /// </summary>
    public static ShopIntelligenceBrief Finish(IReadOnlyList<ShopAdvice> items, DateTime asOf, string yearName)
    {
        // "Stop" and "Be careful" go first because a live stockout or cash lock should interrupt the
        // reader before a useful forecast message. Equal groups stay in a fixed rule order.
        List<ShopAdvice> ordered = items
            .OrderBy(item => item.Stance switch
            {
                ShopAdviceStance.DoNot => 0,
                ShopAdviceStance.Do => 1,
                _ => 2,
            })
            .ThenBy(item => item.Priority)
            .ThenBy(item => item.Title, StringComparer.Ordinal)
            .Take(18)
            .ToList();

        // PeriodLabel formats asOf as day, abbreviated month and four-digit year after the year
        // name.
        return new ShopIntelligenceBrief(
            ordered,
            ComposeBriefing(ordered),
            $"{yearName} · through {asOf:dd MMM yyyy}",
            yearName,
            asOf);
    }

    /// <summary>
    /// Applies the list controls to already-produced actions. Search covers title, detail, and area
    /// because those are the words the owner sees on the row.
    /// </summary>
    public static IReadOnlyList<ShopAdvice> Filter(
        ShopIntelligenceBrief brief,
        ShopAdviceStance? stance,
        string? area,
        string? search)
    {
        // A null stance, blank area or blank search each turns that filter off. Area must match
        // exactly, case included. The search term is trimmed and matched case-insensitively as a
        // substring of the title, detail or area.
        string? term = search?.Trim();
        return brief.Items
            .Where(item => !stance.HasValue || item.Stance == stance.Value)
            .Where(item => string.IsNullOrWhiteSpace(area) || item.Area == area)
            .Where(item => string.IsNullOrWhiteSpace(term)
                || item.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
                || item.Detail.Contains(term, StringComparison.OrdinalIgnoreCase)
                || item.Area.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Composes a short reading that points back to the same detail rows. It repeats facts already shown
    /// on the rows but does not add a separate number that would need to be remembered on the phone.
    /// </summary>
    public static string ComposeBriefing(IReadOnlyList<ShopAdvice> items)
    {
        // With no rows there are no groups to compose, so a fixed sentence stands in for the whole
        // briefing.
        if (items.Count == 0)
        {
            return "Nothing in stock, credit, billing, or open documents crossed the checks for this reading.";
        }

        List<string> parts = new();
        // Takes up to three Don't rows, three Do rows and two Watch rows in the list's existing
        // order; after Finish, these are the highest-ranked rows of each stance. Groups are
        // separated by a blank line, and the closing sentence is always added.
        AddGroup(parts, "Don't", items.Where(i => i.Stance == ShopAdviceStance.DoNot).Take(3));
        AddGroup(parts, "Do", items.Where(i => i.Stance == ShopAdviceStance.Do).Take(3));
        AddGroup(parts, "Watch", items.Where(i => i.Stance == ShopAdviceStance.Watch).Take(2));
        parts.Add("Open a line for the report or list behind it. This reading does not change stock, bills, or accounts.");

        return string.Join("\n\n", parts);
    }

    private static void AddGroup(List<string> parts, string heading, IEnumerable<ShopAdvice> rows)
    {
        List<ShopAdvice> list = rows.ToList();
        if (list.Count == 0)
        {
            return;
        }

        // Each row reads as its title without trailing periods, then one period, then its detail,
        // for example "Don't: Don't trust availability while batches are negative. 3 batches have
        // primary or free quantity below zero."
        parts.Add(heading + ": " + string.Join(" ", list.Select(row => row.Title.TrimEnd('.') + ". " + row.Detail)));
    }

    /// <summary>
    /// Adds up to five rows: expired batches, negative batches, items over maximum, near-expiry
    /// batches and items under minimum. The batch checks read the year database; the maximum and
    /// minimum checks read the product master's closing quantities.
    /// </summary>
    private static async Task AddStockAdviceAsync(
        YearDbContext year,
        MasterDbContext master,
        DateTime asOf,
        int expiryDays,
        List<ShopAdvice> items,
        CancellationToken cancellationToken)
    {
        // A batch counts as present when either its primary or its free closing quantity is above
        // zero, so a batch holding only free stock counts.
        IQueryable<StockBatch> present = year.StockBatches.AsNoTracking().Where(b =>
            b.ClosingQty > 0 || b.ClosingFreeQty > 0);
        // The window runs to asOf plus the setting's days, inclusive. Example: with 90 days,
        // expiry dates from asOf through asOf plus 90 days count.
        DateTime cutoff = asOf.AddDays(expiryDays);
        // Expired means expiry strictly before asOf. A batch expiring on asOf falls into the
        // near-expiry check instead, because that check starts at >= asOf.
        IQueryable<StockBatch> atRisk = present.Where(b => b.ExpiryDate != null && b.ExpiryDate < asOf);
        int expired = await atRisk.CountAsync(cancellationToken);
        if (expired > 0)
        {
            // Value is primary plus free quantity times each batch's NPR. The nullable cast lets
            // the database return null for the sum, which becomes 0.
            decimal value = await atRisk.SumAsync(
                b => (decimal?)(b.ClosingQty + b.ClosingFreeQty) * b.NPR,
                cancellationToken) ?? 0m;
            // Takes the top three products by expired value, resolved to names in one master
            // query. A product missing from the master shows as Item.
            var top = await atRisk
                .GroupBy(b => b.ProductId)
                .Select(g => new { ProductId = g.Key, Value = g.Sum(b => (b.ClosingQty + b.ClosingFreeQty) * b.NPR) })
                .OrderByDescending(g => g.Value)
                .Take(3)
                .ToListAsync(cancellationToken);
            Dictionary<int, string> names = await NamesAsync(master, top.Select(row => row.ProductId), cancellationToken);

            items.Add(new ShopAdvice(
                ShopAdviceStance.DoNot,
                1,
                "Don't sell or keep expired stock on the shelf",
                $"{expired:N0} batches, NPR {Rupees(value)}. Largest: {JoinNames(top.Select(row => names.GetValueOrDefault(row.ProductId, "Item")))}.",
                $"Live batches with stock whose expiry is before {asOf:dd MMM yyyy}. Locked and held stock is included.",
                "ExpiredStock",
                Scope: null,
                Area: "Stock",
                NextStep: "Open Expired Stock, isolate the affected batches, and follow your return or disposal process."));
        }

        // Operational breaches must also appear when no report has been run. A negative batch is an
        // inventory data exception; it remains unresolved until reconciled against stock movement.
        int negative = await year.StockBatches.AsNoTracking()
            .CountAsync(b => b.ClosingQty < 0 || b.ClosingFreeQty < 0, cancellationToken);
        if (negative > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.DoNot,
                2,
                "Don't trust availability while batches are negative",
                $"{negative:N0} batches have primary or free quantity below zero.",
                "Live stock. Correct them before promising those batches.",
                "NegativeStock",
                Scope: null,
                Area: "Stock",
                NextStep: "Reconcile the negative batches against stock movements before committing quantities."));
        }

        // Defined once and run twice: a full count for the sentence, then the first three rows,
        // ordered by how far closing quantity exceeds the maximum. A MaxStock of zero or less
        // means no maximum is set, and the product is ignored.
        var overLimit = master.Products.AsNoTracking()
            .Where(p => p.IsActive && p.MaxStock > 0 && p.ClosingQty > p.MaxStock)
            .OrderByDescending(p => p.ClosingQty - p.MaxStock)
            .Select(p => new { p.ItemName, Closing = p.ClosingQty, Max = p.MaxStock });
        int over = await overLimit.CountAsync(cancellationToken);
        if (over > 0)
        {
            var rows = await overLimit.Take(3).ToListAsync(cancellationToken);
            items.Add(new ShopAdvice(
                ShopAdviceStance.DoNot,
                3,
                "Don't buy more of items already above maximum",
                $"{over:N0} active items are over maximum. Largest: " +
                string.Join("; ", rows.Select(p => $"{p.ItemName} ({p.Closing:N0} / max {p.Max:N0})")) + ".",
                "Product master closing quantity against Max Stock.",
                "StockSummary",
                Scope: null,
                Area: "Stock",
                NextStep: "Check the stock summary and review the configured maximum before placing another order."));
        }

        // The same date filter is repeated for the count, the value sum and the soonest batch.
        // FirstAsync runs only after a positive count with that filter.
        int nearExpiry = await present.CountAsync(
            b => b.ExpiryDate != null && b.ExpiryDate >= asOf && b.ExpiryDate <= cutoff,
            cancellationToken);
        if (nearExpiry > 0)
        {
            decimal value = await present
                .Where(b => b.ExpiryDate != null && b.ExpiryDate >= asOf && b.ExpiryDate <= cutoff)
                .SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty) * b.NPR, cancellationToken) ?? 0m;
            var nearest = await present.Where(b => b.ExpiryDate != null && b.ExpiryDate >= asOf && b.ExpiryDate <= cutoff)
                .OrderBy(b => b.ExpiryDate)
                .Select(b => new { b.ProductId, b.ExpiryDate })
                .FirstAsync(cancellationToken);
            // Looks up the name of the single soonest batch; a missing product falls back to Item.
            string item = await master.Products.AsNoTracking()
                .Where(p => p.Id == nearest.ProductId)
                .Select(p => p.ItemName)
                .FirstOrDefaultAsync(cancellationToken) ?? "Item";
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                20,
                "Move near-expiry stock before it expires",
                $"{nearExpiry:N0} batches, NPR {Rupees(value)}. Soonest: {item} on {nearest.ExpiryDate:dd MMM yyyy}.",
                $"Live batches expiring within {expiryDays} days (Settings → Billing → List expiry warning).",
                "NearExpiry",
                Scope: null,
                Area: "Stock",
                NextStep: "Check batch dates and arrange permitted returns or stock rotation before expiry."));
        }

        // A MinStock of zero or less means no minimum. Largest gaps sort by the most negative
        // closing minus minimum. Example: closing 2 against min 10 (gap -8) lists before closing 5
        // against min 8 (gap -3).
        int low = await master.Products.AsNoTracking()
            .CountAsync(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock, cancellationToken);
        if (low > 0)
        {
            var lowRows = await master.Products.AsNoTracking()
                .Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock)
                .OrderBy(p => p.ClosingQty - p.MinStock)
                .Select(p => new { p.ItemName, Closing = p.ClosingQty, Min = p.MinStock })
                .Take(3)
                .ToListAsync(cancellationToken);
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                21,
                "Reorder items below minimum",
                $"{low:N0} active items. Largest gaps: {string.Join("; ", lowRows.Select(p => $"{p.ItemName} ({p.Closing:N0} / min {p.Min:N0})"))}.",
                "Product master minimum stock. This does not create a purchase order.",
                "MinStockAlert",
                Scope: null,
                Area: "Stock",
                NextStep: "Verify open purchase orders and actual demand before preparing a replenishment order."));
        }
    }

    /// <summary>
    /// Adds at most one billing-pace row, plus rows for lagging receipts, the books tax figure and
    /// pending retail tender. All of them except retail tender are limited to monthStart up to end.
    /// </summary>
    private static async Task AddBillingAdviceAsync(
        YearDbContext year,
        StockOnlySeriesLookup stockOnly,
        DateTime monthStart,
        DateTime end,
        DateTime previousStart,
        DateTime previousEnd,
        DateTime asOf,
        List<ShopAdvice> items,
        CancellationToken cancellationToken)
    {
        decimal thisMonth = await NetSalesAsync(year, stockOnly, monthStart, end, cancellationToken);
        // An empty or inverted prior window counts as zero sales, with no query.
        decimal prior = previousEnd > previousStart
            ? await NetSalesAsync(year, stockOnly, previousStart, previousEnd, cancellationToken)
            : 0;
        // When both stretches are zero, no pace row is added.
        if (thisMonth != 0 || prior != 0)
        {
            // Change is a percentage of the prior amount's absolute value. With no prior sales, a
            // positive current amount reads as 100% and anything else as 0%. Example: prior 10,000
            // and current 8,000 gives -20%, which adds the slower-stretch row.
            decimal change = prior == 0 ? (thisMonth > 0 ? 100 : 0) : (thisMonth - prior) / Math.Abs(prior) * 100;
            string detail = $"This stretch {Rupees(thisMonth)} ({monthStart:dd MMM}–{asOf:dd MMM}). " +
                $"Same number of days before that {Rupees(prior)} ({previousStart:dd MMM}–{previousEnd.AddDays(-1):dd MMM}).";
            // Thresholds are inclusive: exactly -15% or +15% takes the slower or ahead branch, and
            // anything between gives the close row.
            if (change <= -15)
            {
                items.Add(new ShopAdvice(
                    ShopAdviceStance.Do,
                    24,
                    "Follow up a slower billing stretch",
                    detail + $" Change {change:N0}%.",
                    "Invoice net minus sales-return credit notes. Stock-only series are excluded.",
                    "SalesRegister",
                    new DashboardReportScope(monthStart, asOf, true, null, ReportBillTypeFilter.Both),
                    Area: "Sales",
                    NextStep: "Compare the same date ranges in the Sales Register and check which orders slowed."));
            }
            else if (change >= 15)
            {
                items.Add(new ShopAdvice(
                    ShopAdviceStance.Watch,
                    60,
                    "Billing is ahead of the previous stretch",
                    detail + $" Change {change:N0}%. Check that fast items are not about to fall below minimum.",
                    "Invoice net minus sales-return credit notes. Stock-only series are excluded.",
                    "SalesRegister",
                    new DashboardReportScope(monthStart, asOf, true, null, ReportBillTypeFilter.Both),
                    Area: "Sales",
                    NextStep: "Review the sales mix and check fast-moving items against available stock."));
            }
            else
            {
                items.Add(new ShopAdvice(
                    ShopAdviceStance.Watch,
                    70,
                    "Billing is close to the previous stretch",
                    detail,
                    "Invoice net minus sales-return credit notes. Stock-only series are excluded.",
                    "SalesRegister",
                    new DashboardReportScope(monthStart, asOf, true, null, ReportBillTypeFilter.Both),
                    Area: "Sales",
                    NextStep: "Use the Sales Register to check the underlying invoices and returns."));
            }
        }

        decimal receipts = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= monthStart && v.VoucherDate < end)
            .SumAsync(v => (decimal?)v.NetAmount, cancellationToken) ?? 0m;
        // Added only when billed net is positive and receipts are under half of it. Example:
        // billed 40,000 with receipts 15,000, below 20,000, adds the row. Receipts are all
        // vouchers dated in the stretch, not matched to its invoices.
        if (thisMonth > 0 && receipts < thisMonth * 0.5m)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                23,
                "Collections are behind this stretch of billing",
                $"Receipts {Rupees(receipts)} against billed net {Rupees(thisMonth)}.",
                "Receipt voucher net after discount, compared with invoice net minus sales returns.",
                "DailyReceiptSummary",
                new DashboardReportScope(monthStart, asOf),
                Area: "Collections",
                NextStep: "Review receipt vouchers and the bill-wise outstanding report before follow-up."));
        }

        decimal taxable = await StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), stockOnly.StockOnlySalesSeriesIds)
            .Where(i => i.InvoiceDate >= monthStart && i.InvoiceDate < end)
            .SumAsync(i => (decimal?)i.GSTAmount, cancellationToken) ?? 0m;
        decimal inputTaxable = await StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking(), stockOnly.StockOnlyPurchaseSeriesIds)
            .Where(i => i.InvoiceDate >= monthStart && i.InvoiceDate < end)
            .SumAsync(i => (decimal?)i.GSTAmount, cancellationToken) ?? 0m;
        decimal salesReturnTax = await year.CreditNotes.AsNoTracking()
            .Where(n => n.IsSalesReturn && n.NoteDate >= monthStart && n.NoteDate < end)
            .SumAsync(n => (decimal?)n.GSTAmount, cancellationToken) ?? 0m;
        decimal purchaseReturnTax = await year.DebitNotes.AsNoTracking()
            .Where(n => n.IsPurchaseReturn && n.NoteDate >= monthStart && n.NoteDate < end)
            .SumAsync(n => (decimal?)n.GSTAmount, cancellationToken) ?? 0m;
        // Net tax is output minus sales-return tax, less input minus purchase-return tax. Example:
        // 18,000 output, 1,000 sales-return, 12,000 input and 500 purchase-return gives 17,000 -
        // 11,500 = 5,500.
        decimal net = taxable - salesReturnTax - inputTaxable + purchaseReturnTax;
        // Added whenever any of the four sums is non-zero, even when they cancel to a net of zero.
        if (taxable != 0 || inputTaxable != 0 || salesReturnTax != 0 || purchaseReturnTax != 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Watch,
                75,
                "Don't pay the portal from this GST figure alone",
                $"Books show net GST {Rupees(net)} for this stretch (output {Rupees(taxable - salesReturnTax)}, input {Rupees(inputTaxable - purchaseReturnTax)}).",
                "Not GSTR-3B, not eligible ITC, and not an amount filed on the portal.",
                "SaleTaxWiseGst",
                new DashboardReportScope(monthStart, asOf, null, null, ReportBillTypeFilter.Both),
                Area: "Compliance",
                NextStep: "Reconcile books with the GST portal and eligible ITC before filing or paying."));
        }

        // Joins payment lines to their invoices and keeps only pending, non-zero slots on retail
        // sales with BillType 0. No date filter applies, so pending tender from any date in the
        // active year counts.
        decimal retailPending = await year.SalesInvoicePaymentLines.AsNoTracking()
            .Join(year.SalesInvoices.AsNoTracking(), line => line.SalesInvoiceId, invoice => invoice.Id, (line, invoice) => new { line, invoice })
            .Where(x => x.invoice.IsRetailSale && x.invoice.BillType == 0 && x.line.IsPendingSlot && x.line.Amount != 0)
            .SumAsync(x => (decimal?)x.line.Amount, cancellationToken) ?? 0m;
        if (retailPending != 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                26,
                "Collect retail cash still marked pending",
                $"Pending tender on retail cash bills totals {Rupees(retailPending)}.",
                "Retail cash bills only. Pending slots that are not zero.",
                "SalesRegister",
                Area: "Collections",
                NextStep: "Check pending tender on the retail cash bills and reconcile payments."));
        }
    }

    /// <summary>
    /// Adds rows from status counts on year records: sales orders split into needs-review and the
    /// rest, open sales and purchase challans, failed and pending compliance rows, and open cheques
    /// ready to bank as of asOf.
    /// </summary>
    private static async Task AddOperationsAdviceAsync(
        YearDbContext year,
        DateTime asOf,
        List<ShopAdvice> items,
        CancellationToken cancellationToken)
    {
        int needReview = await year.SalesOrders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled)
            .CountAsync(o => o.NeedsReview, cancellationToken);
        if (needReview > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.DoNot,
                4,
                "Don't bill orders that still need review",
                $"{needReview:N0} open sales orders are marked Needs Review.",
                "A reviewed order is still saved by a person. This page does not approve one.",
                "SalesOrder",
                Area: "Orders",
                NextStep: "Open each order, check its party and lines, then complete the normal review."));
        }

        int open = await year.SalesOrders.AsNoTracking()
            .CountAsync(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled, cancellationToken);
        // open includes the needReview orders, so the difference is the count not waiting for
        // review. Example: 10 open with 3 flagged gives a Don't row for 3 and a Do row for 7.
        if (open > needReview)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                27,
                "Fulfil open sales orders",
                $"{open - needReview:N0} open or partly fulfilled orders are not waiting for review.",
                "Active financial year order status.",
                "SalesOrder",
                Area: "Orders",
                NextStep: "Open sales orders and check stock, quantities and delivery commitments."));
        }

        int openSales = await year.SalesChallans.AsNoTracking()
            .CountAsync(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted, cancellationToken);
        if (openSales > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                25,
                "Invoice open sales challans",
                $"{openSales:N0} sales challans are open or only partly converted. Stock has already moved.",
                "Active financial year challan status.",
                "SalesChallan",
                Area: "Orders",
                NextStep: "Review delivered quantities before converting the remaining challan balance."));
        }

        int open_ = await year.PurchaseChallans.AsNoTracking()
            .CountAsync(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted, cancellationToken);
        if (open_ > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                29,
                "Record open purchase challans as bills",
                $"{open_:N0} purchase challans are open or only partly converted.",
                "Active financial year challan status.",
                "PurchaseChallan",
                Area: "Orders",
                NextStep: "Match supplier bills to received quantities before conversion."));
        }

        // Status is matched as exact strings. Failed and ValidationFailed form one Don't row,
        // Pending forms a separate Do row, and any other status is not counted.
        int compliance = await year.GstComplianceOutbox.AsNoTracking()
            .CountAsync(i => i.Status == "Failed" || i.Status == "ValidationFailed", cancellationToken);
        if (compliance > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.DoNot,
                5,
                "Don't leave failed e-invoice or e-way rows",
                $"{compliance:N0} queue rows failed or failed validation.",
                "Local compliance queue. This is not proof of what the portal accepted.",
                "ComplianceDashboard",
                Area: "Compliance",
                NextStep: "Open the compliance queue, inspect each failure and verify portal status."));
        }

        int pending = await year.GstComplianceOutbox.AsNoTracking()
            .CountAsync(i => i.Status == "Pending", cancellationToken);
        if (pending > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                31,
                "Clear the pending e-invoice and e-way queue",
                $"{pending:N0} rows are still pending.",
                "Local compliance queue.",
                "ComplianceDashboard",
                Area: "Compliance",
                NextStep: "Process the queue and confirm the portal response before treating it as complete."));
        }

        // Cheques with Status 0 and a positive amount are loaded into memory, because readiness is
        // decided in code by ChequeMaturityRules.IsReady. Each row is wrapped in a temporary
        // ChequeInstrument carrying only its cheque date and maturity date.
        var chequeRows = await year.ChequeInstruments.AsNoTracking()
            .Where(c => c.Status == 0 && c.Amount > 0)
            .Select(c => new { c.ChequeDate, c.MaturityDate, c.Amount })
            .ToListAsync(cancellationToken);
        // The sum and the count apply the same readiness test, so the amount matches the counted
        // cheques.
        decimal due = chequeRows.Where(c => ChequeMaturityRules.IsReady(new ChequeInstrument { ChequeDate = c.ChequeDate, MaturityDate = c.MaturityDate }, asOf)).Sum(c => c.Amount);
        int count = chequeRows.Count(c => ChequeMaturityRules.IsReady(new ChequeInstrument { ChequeDate = c.ChequeDate, MaturityDate = c.MaturityDate }, asOf));
        if (count > 0)
        {
            items.Add(new ShopAdvice(
                ShopAdviceStance.Do,
                32,
                "Bank cheques that are due",
                $"{count:N0} open cheques, {Rupees(due)}, have reached their date.",
                "Open instruments with an amount. Blank zero-amount leaves are left out.",
                "ChequeRegister",
                Area: "Banking",
                NextStep: "Check maturity and instrument details in Cheque Register before deposit."));
        }
    }

    /// <summary>
    /// Returns invoice net totals in [from, to), after stock-only series are removed, minus
    /// sales-return credit note net amounts in the same window. Returns can make the result
    /// negative.
    /// </summary>
    private static async Task<decimal> NetSalesAsync(
        YearDbContext year,
        StockOnlySeriesLookup stockOnly,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken)
    {
        decimal invoices = await StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), stockOnly.StockOnlySalesSeriesIds)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < to)
            .SumAsync(i => (decimal?)i.NetTotal, cancellationToken) ?? 0m;
        decimal returns = await year.CreditNotes.AsNoTracking()
            .Where(n => n.IsSalesReturn && n.NoteDate >= from && n.NoteDate < to)
            .SumAsync(n => (decimal?)n.NetAmount, cancellationToken) ?? 0m;
        return invoices - returns;
    }

    /// <summary>Translates product IDs into the row's visible names in one query.</summary>
    private static async Task<Dictionary<int, string>> NamesAsync(
        MasterDbContext master,
        IEnumerable<int> ids,
        CancellationToken cancellationToken)
    {
        // Duplicate IDs are removed first, and an empty list returns an empty dictionary without a
        // query.
        List<int> keys = ids.Distinct().ToList();
        return keys.Count == 0
            ? new Dictionary<int, string>()
            : await master.Products.AsNoTracking()
                .Where(p => keys.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.ItemName, cancellationToken);
    }

    /// <summary>
    /// Drops blank names and shows repeats once, keeping the order in which they first appear.
    /// </summary>
    private static string JoinNames(IEnumerable<string> names) => string.Join(", ", names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct());

    /// <summary>Adds the rupee sign and rounds the amount for a detail sentence. Exact source amounts stay on report rows.</summary>
    private static string Rupees(decimal value) => "₹" + value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
