/*
 * Builds the party, product and retail sections of the analytics dashboard, along with the daily
 * series behind its trend charts. Master-data counts come from MasterDbContext through no-tracking
 * EF Core queries. Year totals are read with hand-written SQL on the YearDbContext connection, and
 * each command gets its parameters through TxContext.Add and opens the connection before it
 * executes. Each section method fills a DashboardSectionData with headline metrics, ranking
 * panels, a note and a caption, then hands it to WithVisuals together with its charts. The daily
 * helpers gather per-date sums into a dictionary and pass them, with the window bounds, to
 * FillDailyPoints.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Inventory;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Each count is awaited in turn on the one shared context, because an EF Core DbContext does
    /// not allow concurrent operations.
    /// </summary>
    private static async Task<DashboardSectionData> PartiesAsync(MasterDbContext master)
    {
        // Counts every party whatever its status, so the Parties card shows this total while its
        // hint shows the active subset. Blocked is also counted across all parties, active or not.
        var totalParties = await master.Parties.AsNoTracking().CountAsync();
        var activeParties = await master.Parties.AsNoTracking().CountAsync(x => x.IsActive);
        var blocked = await master.Parties.AsNoTracking().CountAsync(x => x.IsBlocked);
        var categories = await master.Categories.AsNoTracking().CountAsync(x => x.IsActive);
        var divisions = await master.CompanyDivisions.AsNoTracking().CountAsync(x => x.IsActive);
        // Order takers and routes are added together later into the single Territory owners
        // figure. For example, 4 active order takers and 6 active routes show 10.
        var activeSo = await master.OrderTakers.AsNoTracking().CountAsync(x => x.IsActive);
        var activeRoute = await master.Roots.AsNoTracking().CountAsync(x => x.IsActive);
        // Keeps only links whose party and division are both active. The first join drops links to
        // inactive parties; the second drops inactive divisions and swaps the division id for its
        // name. The rows are materialised so that the distinct count, the average and the chart
        // below all work in memory from this one query.
        var divisionLinks = await master.PartyCompanyDivisions.AsNoTracking()
            .Join(master.Parties.AsNoTracking().Where(x => x.IsActive), l => l.PartyId, p => p.Id, (l, p) => new { l.PartyId, l.CompanyDivisionId })
            .Join(master.CompanyDivisions.AsNoTracking().Where(x => x.IsActive), j => j.CompanyDivisionId, d => d.Id, (j, d) => new { j.PartyId, DivisionName = d.Name })
            .ToListAsync();
        // A party linked to three divisions gives three rows but counts once here, so this figure
        // can be lower than divisionLinks.Count.
        var coveredParties = divisionLinks.Select(x => x.PartyId).Distinct().Count();
        // Averages links per active party, guarded against division by zero. For example, 25 links
        // over 10 active parties gives 2.5, and 0 active parties gives 0 instead of an exception.
        // Every filtered link is counted, so parties with several divisions push the average above
        // 1.
        var perParty = activeParties == 0
            ? 0m
            : (decimal)Math.Round(divisionLinks.Count / (double)activeParties, 1);

        var data = new DashboardSectionData("Party Statistics",
            [
                Number("Parties", totalParties, $"{activeParties:N0} active"),
                DashboardMetric.Money("Op. receivables", 0m, hint: "Open bills from FY transactions"),
                Number("Categories", categories, "Active party categories", "CategoryMaster"),
                Number("Divisions", divisions, "Accessible divisions", "CompanyDivisionMaster"),
                Number("Territory owners", activeSo + activeRoute, $"SO {activeSo:N0} · Route {activeRoute:N0}")
            ],
            [
                Ranking("Directory coverage", "Party master and status", null,
                [
                    new DashboardRank("Active parties", activeParties.ToString("N0")),
                    new DashboardRank("Blocked from orders", blocked.ToString("N0")),
                    new DashboardRank("Party categories", categories.ToString("N0"), "CategoryMaster"),
                    new DashboardRank("Active company divisions", divisions.ToString("N0"), "CompanyDivisionMaster")
                ]),
                Ranking("Division coverage", "Party to company-division links", "Company",
                [
                    new DashboardRank("Parties with a division link", coveredParties.ToString("N0")),
                    new DashboardRank("Average links / active party", perParty.ToString("0.0")),
                    new DashboardRank("Active company divisions", divisions.ToString("N0"), "CompanyDivisionMaster")
                ])
            ],
            "Connect the DB2 party current-year read model for open-bill totals. Until then, party titles/areas may be unavailable.",
            $"{0 + activeParties:N0} active / {totalParties:N0} total");

        // Groups the in-memory links by division name and counts distinct parties per name, so a
        // party linked twice under one name counts once. Two active divisions that share a name
        // fall into one bar. Only the ten largest groups are charted.
        var divisionChart = divisionLinks
            .GroupBy(x => x.DivisionName)
            .Select(x => new DashboardChartPoint(x.Key, x.Select(y => y.PartyId).Distinct().Count()))
            .OrderByDescending(x => x.Value)
            .Take(10)
            .ToList();

        return WithVisuals(data, [
            Chart("Party links by division",
                "One party can appear in multiple company-division links",
                DashboardChartKind.Bar,
                divisionChart)
        ]);
    }

    /// <summary>
    /// Each figure is a separate sequential query on the shared master context. Every product count
    /// except the total filters on IsActive, so inactive SKUs affect only the SKUs total and the
    /// Inactive hint.
    /// </summary>
    private static async Task<DashboardSectionData> ProductsAsync(MasterDbContext master)
    {
        var total = await master.Products.AsNoTracking().CountAsync();
        var active = await master.Products.AsNoTracking().CountAsync(x => x.IsActive);
        // A null or an empty DrugSchedule is not counted, so both checks are needed.
        var scheduled = await master.Products.AsNoTracking().CountAsync(x => x.IsActive && x.DrugSchedule != null && x.DrugSchedule != "");
        // A SKU counts only when SchemeDeal is non-empty and at least one free condition is
        // positive. For example, a SchemeDeal with both conditions at 0 is left out.
        var freeDeal = await master.Products.AsNoTracking().CountAsync(x => x.IsActive && x.SchemeDeal != "" && (x.FirstFreeCondition > 0 || x.SecondFreeCondition > 0));
        // Skips null or empty codes and counts each remaining code once, so two active SKUs
        // sharing code X add 1.
        var distinctItems = await master.Products.AsNoTracking().Where(x => x.IsActive && !string.IsNullOrEmpty(x.ItemCode)).Select(x => x.ItemCode).Distinct().CountAsync();
        // Flags active SKUs where any of the three tax slabs is negative. A slab of exactly zero
        // is not flagged.
        var missingTax = await master.Products.AsNoTracking().CountAsync(x => x.IsActive && (x.TaxSlabA < 0 || x.TaxSlabB < 0 || x.TaxSlabC < 0));
        var missingMrp = await master.Products.AsNoTracking().CountAsync(x => x.IsActive && x.Mrp <= 0);
        var categories = await master.ItemCategories.AsNoTracking().CountAsync(x => x.IsActive);
        var companies = await master.MainCompanies.AsNoTracking().CountAsync(x => x.IsActive);
        // Active products are loaded into memory so that the grouping by CompanyName below runs
        // client-side.
        var products = await master.Products.AsNoTracking().Where(x => x.IsActive).ToListAsync();
        // Ranks company names by active SKU count and keeps the top ten. Products carrying the
        // same CompanyName text share a bar.
        var companyRows = products.GroupBy(x => x.CompanyName)
            .Select(x => new DashboardChartPoint(x.Key, x.Count()))
            .OrderByDescending(x => x.Value).Take(10).ToList();
        // Charts the stored BrandCount of the ten active salts with the highest value, rather than
        // counting linked products here.
        var saltRows = await master.DrugSalts.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderByDescending(x => x.BrandCount)
            .Take(10)
            .Select(x => new DashboardChartPoint(x.Name, x.BrandCount, null))
            .ToListAsync();

        // The Salt master figure is an extra count query, awaited inline while the ranking list is
        // being built.
        var data = new DashboardSectionData("Product Statistics",
            [
                Number("SKUs", total, "Product master count", "ProductMaster"),
                Number("Active SKUs", active, $"Inactive {total - active:N0}", "ProductMaster"),
                Number("Companies", companies, "Active company masters", "MainCompanyMaster"),
                Number("Categories", categories, "Active product categories", "ItemCategoryMaster"),
                Number("Distinct item codes", distinctItems, "Active SKUs")
            ],
            [
                Ranking("Master CoA", "Unchanged Product / Company / Category / Drug Salt masters", null,
                [
                    new DashboardRank("Product master", total.ToString("N0"), "ProductMaster"),
                    new DashboardRank("Company master", companies.ToString("N0"), "MainCompanyMaster"),
                    new DashboardRank("Category master", categories.ToString("N0"), "ItemCategoryMaster"),
                    new DashboardRank("Salt master", (await master.DrugSalts.AsNoTracking().CountAsync(x => x.IsActive)).ToString("N0"), "DrugSaltMaster")
                ]),
                Ranking("Readiness & attention", "Review-only signals; not saved as settings", null,
                [
                    new DashboardRank("Drug schedule on file", scheduled.ToString("N0"), "ProductMaster"),
                    new DashboardRank("Scheme / free-condition SKUs", freeDeal.ToString("N0"), "Company"),
                    new DashboardRank("Missing / invalid tax grid", missingTax.ToString("N0"), "TaxMaster"),
                    new DashboardRank("MRP = 0", missingMrp.ToString("N0"), "ProductMaster")
                ])
            ],
            "Sales/purchase/stock snapshot needs the DB2 current-year read-model; until then this module reads master data accurately.",
            $"{companies:N0} companies · {categories:N0} categories");

        return WithVisuals(data, [
            Chart("SKUs by active company", "Product master", DashboardChartKind.Bar, companyRows),
            Chart("Top linked salts", "Drug salt master", DashboardChartKind.Bar, saltRows)
        ]);
    }

    /// <summary>
    /// FY totals come from one aggregate SQL pass over items joined to their invoice headers, from
    /// fyStart to asOf inclusive. The Exclusive invoices and Net sales cards instead use
    /// DashboardRetailPeriodReader for the selected chart period, so the cards and the caption can
    /// cover different windows.
    /// </summary>
    private static async Task<DashboardSectionData> RetailAsync(YearDbContext year, MasterDbContext master, DateTime fyStart, DateTime asOf, DashboardChartPeriod chartPeriod)
    {
        // The date bounds are bound as the @fy and @asOf parameters rather than written into the
        // SQL text.
        var dated = $@"(h.""Date"" >= @fy AND h.""Date"" <= @asOf)";
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        // Columns come back in a fixed order: invoice count, NetAmount where ReturnType is Credit
        // or Debit, quantity of other lines, the Cash, Cheque, Card and UPI amounts, cancelled
        // amount on non-Credit/Debit lines, and cancelled invoice count. The reader below reads
        // them by these ordinals, so any reordering must change both places. COUNT DISTINCT on the
        // header Guid stops a multi-item invoice counting more than once, and COALESCE returns 0
        // instead of NULL when nothing matches.
        cmd.CommandText = $@"SELECT COUNT(DISTINCT h.""Guid"")::int, COALESCE(SUM(CASE WHEN h.""ReturnType"" IN ('Credit','Debit') THEN i.""NetAmount"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""ReturnType"" NOT IN ('Credit','Debit') THEN i.""Quantity"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""ReturnType""='Cash' THEN i.""NetAmount"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""ReturnType""='Cheque' THEN i.""NetAmount"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""ReturnType""='Card' THEN i.""NetAmount"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""ReturnType""='UPI' THEN i.""NetAmount"" ELSE 0 END),0),
COALESCE(SUM(CASE WHEN h.""CancelStatus""='Y' AND h.""ReturnType"" NOT IN ('Credit','Debit') THEN i.""NetAmount"" ELSE 0 END),0), COUNT(DISTINCT CASE WHEN h.""CancelStatus""='Y' THEN h.""Guid"" END)::int FROM ""RetailInvoiceItems"" i JOIN ""RetailInvoices"" h ON h.""Guid""=i.""HeaderGuid"" WHERE {dated}";
        // These names must match the placeholders inside the dated predicate.
        TxContext.Add(cmd, "@fy", fyStart);
        TxContext.Add(cmd, "@asOf", asOf);
        // The command was created from the raw connection, so it must be opened explicitly before
        // it can execute.
        await year.Database.OpenConnectionAsync();
        int invCount; decimal netSales; int qty; decimal cash, cheque, card, upi, cancelledNet; int cancelledCount;
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            // An aggregate without GROUP BY always returns exactly one row, even for an empty date
            // range, so a single ReadAsync is enough.
            await r.ReadAsync();
            invCount = r.GetInt32(0); netSales = r.GetDecimal(1); qty = r.GetInt32(2);
            cash = r.GetDecimal(3); cheque = r.GetDecimal(4); card = r.GetDecimal(5); upi = r.GetDecimal(6);
            cancelledNet = r.GetDecimal(7); cancelledCount = r.GetInt32(8);
        }
        // Patients and doctors are counted over the whole table, without any date limit.
        var patients = await master.RetailPatients.CountAsync();
        var doctors = await master.RetailDoctors.CountAsync();
        // Inclusive day count with a floor of 1. For example, fyStart 1 Apr and asOf 30 Apr give
        // 29 + 1 = 30 days, and an asOf earlier than fyStart still gives 1.
        var days = Math.Max(1, (asOf.Date - fyStart.Date).Days + 1);
        // Because days is measured from the FY start, the daily chart spans the year to date.
        var sales = await DailyRetailTotalsAsync(year, fyStart, asOf, days);
        var (periodNet, periodCount, periodSummary) = await DashboardRetailPeriodReader.SumAsync(year, chartPeriod, asOf);

        var data = new DashboardSectionData("Retail Statistics",
            [
                DashboardMetric.Count("Exclusive invoices", periodCount, true, hint: periodSummary),
                Money("Net sales", periodNet, $"Pharmacy bills · {periodSummary}", actionId: "RetailInvoices"),
                Money("Cash", cash, $"FY {fyStart:MMM yyyy}"),
                Money("Cheque", cheque),
                Money("Card", card),
                Money("UPI", upi),
                Number("Cancelled bills", cancelledCount, "FY"),
                Number("Retail patients", patients, "Retail master", "RetailPatientMaster"),
                Number("Retail doctors", doctors, "Retail master", "RetailDoctorMaster")
            ],
            [], "Quick totals use persisted header/items. Pharmacy period KPIs refresh with the chart control.", $"{invCount:N0} invoices · {fyStart:MMM yyyy} – {asOf:dd MMM yyyy}");
        return WithVisuals(data, [
            Chart($"Daily sales ({fyStart:dd MMM} – {asOf:dd MMM})", periodSummary, DashboardChartKind.Line, sales, "RetailInvoices")
        ], supportsPeriod: true);
    }

    /// <summary>
    /// Sums daily net sales for invoices that are neither rejected nor on hold and belong to the
    /// given document series; Credit and Debit return lines are subtracted. An empty series set
    /// returns an empty list at once, which also keeps the SQL from getting an empty IN () list.
    /// </summary>
    private static async Task<List<DashboardChartPoint>> DailySalesTotalsAsync(YearDbContext year, HashSet<int> stockOnlySeriesIds, DateTime fyStart, DateTime asOf, int days)
    {
        if (stockOnlySeriesIds.Count == 0) return [];
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        // The window starts days - 1 before asOf so that both ends are included. For example, asOf
        // 30 Apr with days 30 gives from 1 Apr.
        var from = asOf.Date - TimeSpan.FromDays(days - 1);
        // Series ids are ints joined into the SQL text, while the dates stay as parameters.
        cmd.CommandText = $@"SELECT h.""Date"", COALESCE(SUM(CASE WHEN h.""ReturnType"" IN ('Credit','Debit') THEN -i.""NetAmount"" ELSE i.""NetAmount"" END),0) FROM ""SalesInvoiceItems"" i JOIN ""SalesInvoices"" h ON h.""Guid""=i.""HeaderGuid"" WHERE h.""Rejected""=false AND h.""Hold""=false AND h.""DocumentSeriesId"" IN ({string.Join(",", stockOnlySeriesIds)}) AND h.""Date"" BETWEEN @from AND @asOf GROUP BY h.""Date"" ORDER BY h.""Date""";
        TxContext.Add(cmd, "@from", from); TxContext.Add(cmd, "@asOf", asOf);
        await year.Database.OpenConnectionAsync();
        var rows = new Dictionary<DateTime, decimal>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows[r.GetDateTime(0).Date] = r.GetDecimal(1);
        // The dictionary holds only days that had rows. It goes to FillDailyPoints together with
        // the from and asOf bounds.
        return FillDailyPoints(from, asOf, rows.Select(x => (x.Key, x.Value)), null);
    }

    /// <summary>
    /// Uses the same window and series filter as the sales series, but over purchase invoices,
    /// summing NetAmount with no change of sign for returns.
    /// </summary>
    private static async Task<List<DashboardChartPoint>> DailyPurchaseTotalsAsync(YearDbContext year, HashSet<int> stockOnlySeriesIds, DateTime fyStart, DateTime asOf, int days)
    {
        if (stockOnlySeriesIds.Count == 0) return [];
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        var from = asOf.Date - TimeSpan.FromDays(days - 1);
        cmd.CommandText = $@"SELECT h.""Date"", COALESCE(SUM(i.""NetAmount""),0) FROM ""PurchaseInvoiceItems"" i JOIN ""PurchaseInvoices"" h ON h.""Guid""=i.""HeaderGuid"" WHERE h.""Rejected""=false AND h.""Hold""=false AND h.""DocumentSeriesId"" IN ({string.Join(",", stockOnlySeriesIds)}) AND h.""Date"" BETWEEN @from AND @asOf GROUP BY h.""Date"" ORDER BY h.""Date""";
        TxContext.Add(cmd, "@from", from); TxContext.Add(cmd, "@asOf", asOf);
        await year.Database.OpenConnectionAsync();
        var rows = new Dictionary<DateTime, decimal>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows[r.GetDateTime(0).Date] = r.GetDecimal(1);
        return FillDailyPoints(from, asOf, rows.Select(x => (x.Key, x.Value)), null);
    }

    /// <summary>
    /// Sums the absolute value of positive Amount rows flagged CASHDEBIT or CASHCREDIT for each
    /// voucher date. The DashboardDocumentScope clause is appended with AND only when it is
    /// non-empty, so an empty scope leaves the query unfiltered.
    /// </summary>
    private static async Task<List<DashboardChartPoint>> DailyReceiptTotalsAsync(YearDbContext year, DateTime fyStart, DateTime asOf, int days)
    {
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        var from = asOf.Date - TimeSpan.FromDays(days - 1);
        var filter = DashboardDocumentScope.TransactionWhereSql(nameof(SalesInvoice));
        cmd.CommandText = @"SELECT ""VoucherDate"", COALESCE(SUM(ABS(""Amount"")),0) FROM ""Transactions"" WHERE ""VoucherDate"" BETWEEN @from AND @asOf AND ""Amount"" > 0 AND ""Flag"" IN ('CASHDEBIT','CASHCREDIT')" + (filter.Length == 0 ? "" : " AND " + filter) + @" GROUP BY ""VoucherDate"" ORDER BY ""VoucherDate""";
        TxContext.Add(cmd, "@from", from); TxContext.Add(cmd, "@asOf", asOf);
        await year.Database.OpenConnectionAsync();
        var rows = new Dictionary<DateTime, decimal>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows[r.GetDateTime(0).Date] = r.GetDecimal(1);
        return FillDailyPoints(from, asOf, rows.Select(x => (x.Key, x.Value)), null);
    }

    private static async Task<List<DashboardChartPoint>> DailyPaymentTotalsAsync(YearDbContext year, DateTime fyStart, DateTime asOf, int days)
    {
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        var from = asOf.Date - TimeSpan.FromDays(days - 1);
        var filter = DashboardDocumentScope.TransactionWhereSql(nameof(SalesInvoice));
        cmd.CommandText = @"SELECT ""VoucherDate"", COALESCE(SUM(ABS(""Amount"")),0) FROM ""Transactions"" WHERE ""VoucherDate"" BETWEEN @from AND @asOf AND ""Amount"" > 0 AND ""Flag"" IN ('CASHDEBIT','CASHCREDIT')" + (filter.Length == 0 ? "" : " AND " + filter) + @" GROUP BY ""VoucherDate"" ORDER BY ""VoucherDate""";
        TxContext.Add(cmd, "@from", from); TxContext.Add(cmd, "@asOf", asOf);
        await year.Database.OpenConnectionAsync();
        var rows = new Dictionary<DateTime, decimal>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows[r.GetDateTime(0).Date] = r.GetDecimal(1);
        return FillDailyPoints(from, asOf, rows.Select(x => (x.Key, x.Value)), null);
    }

    /// <summary>
    /// Daily retail net across every invoice dated in the window, with Credit and Debit lines
    /// counted as negative. For example, a 500 sale and a 120 Credit return on the same day give
    /// 380.
    /// </summary>
    private static async Task<List<DashboardChartPoint>> DailyRetailTotalsAsync(YearDbContext year, DateTime fyStart, DateTime asOf, int days)
    {
        await using var cmd = year.Database.GetDbConnection().CreateCommand();
        var from = asOf.Date - TimeSpan.FromDays(days - 1);
        cmd.CommandText = @"SELECT h.""Date"", COALESCE(SUM(CASE WHEN h.""ReturnType"" IN ('Credit','Debit') THEN -i.""NetAmount"" ELSE i.""NetAmount"" END),0) FROM ""RetailInvoiceItems"" i JOIN ""RetailInvoices"" h ON h.""Guid""=i.""HeaderGuid"" WHERE h.""Date"" BETWEEN @from AND @asOf GROUP BY h.""Date"" ORDER BY h.""Date""";
        TxContext.Add(cmd, "@from", from); TxContext.Add(cmd, "@asOf", asOf);
        await year.Database.OpenConnectionAsync();
        var rows = new Dictionary<DateTime, decimal>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows[r.GetDateTime(0).Date] = r.GetDecimal(1);
        return FillDailyPoints(from, asOf, rows.Select(x => (x.Key, x.Value)), null);
    }
}
