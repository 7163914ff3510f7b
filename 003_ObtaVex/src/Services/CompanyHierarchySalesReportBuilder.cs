/*
 * Builds company-wise sales or purchase report rows from invoice lines in the active year
 * database, adding product, company division and party details from the master database.
 * BuildAsync normalises the date range, opens both contexts for the call, and passes them to
 * either the sales or the purchase detail builder. Each builder narrows invoices by date, series,
 * party and salesman in the query, then loads the matching lines. It applies the product, company,
 * city and area filters in memory while joining lookup dictionaries. Detail mode returns those
 * rows sorted by the chosen layout; summary mode first folds them into one row per company, party
 * and product.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Holds only the database manager; each BuildAsync call opens and disposes its own contexts, so no
/// database state is kept between calls.
/// </summary>
public sealed class CompanyHierarchySalesReportBuilder
{
    private readonly IDatabaseManager _databaseManager;

    public CompanyHierarchySalesReportBuilder(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Sales entry point: forwards with isPurchase false, so callers that never pass the flag get
    /// the sales report.
    /// </summary>
    public Task<List<ReportDisplayRow>> BuildAsync(
        ReportRunOptions options,
        CompanySalesLayout layout)
        => BuildAsync(options, layout, isPurchase: false);

    public async Task<List<ReportDisplayRow>> BuildAsync(
        ReportRunOptions options,
        CompanySalesLayout layout,
        bool isPurchase)
    {
        var filter = options.Filter;
        // The time of day is dropped from both ends, so the range is whole days. A reversed range
        // is swapped rather than rejected, e.g. From 20 Mar and To 5 Mar becomes 5 Mar to 20 Mar.
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date;
        if (to < from)
            (from, to) = (to, from);

        // Both contexts are disposed when this method returns, so the detail builders must finish
        // all their queries first; they are awaited below and return materialised lists.
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        // The flag picks which builder runs; both return rows of the same shape, so the sorting
        // and summary steps below serve either one.
        var detailRows = isPurchase
            ? await BuildPurchaseDetailRowsAsync(year, master, options, from, to)
            : await BuildSalesDetailRowsAsync(year, master, options, from, to);
        // With no matching lines, the empty list is returned as is, skipping sorting and grouping.
        if (detailRows.Count == 0)
            return detailRows;

        // Any mode other than Detail is treated as summary.
        if (options.DetailMode == ReportDetailMode.Detail)
            return SortDetailRows(detailRows, layout);

        return BuildSummaryRows(detailRows, layout);
    }

    /// <summary>Detailed: one row per invoice line with Do.No / date.</summary>
    private static async Task<List<ReportDisplayRow>> BuildSalesDetailRowsAsync(
        YearDbContext year,
        MasterDbContext master,
        ReportRunOptions options,
        DateTime from,
        DateTime to)
    {
        // The upper bound is the start of the next day and is exclusive, so an invoice stamped 10
        // Mar 18:30 still counts when To is 10 Mar (toExclusive is 11 Mar 00:00).
        var toExclusive = to.Date.AddDays(1);
        var invoiceQuery = year.SalesInvoices
            .AsNoTracking()
            .Where(si => si.InvoiceDate >= from && si.InvoiceDate < toExclusive);

        // Stock-backed series only. Challan-from-sale invoice lines are excluded
        // on the items query below (SourceChallanNo is null/empty).
        var stockSeriesLookup = StockOnlySeriesHelper.Load(year);
        invoiceQuery = SeriesDocumentChoice.Apply(
            invoiceQuery,
            si => si.DocumentSeriesId,
            stockSeriesLookup.StockOnlySalesSeriesIds,
            SeriesDocumentChoice.From(options));

        // Sales invoice series flagged with no stock effect are dropped on top of the series
        // choice above; invoices with no series at all are kept.
        var nonStockSeriesIds = await year.DocumentSeries
            .AsNoTracking()
            .Where(s => s.DocumentType == DocumentType.SalesInvoice && !s.StockEffect)
            .Select(s => s.Id)
            .ToListAsync();
        // The extra Where is added only when such series exist.
        if (nonStockSeriesIds.Count > 0)
        {
            invoiceQuery = invoiceQuery.Where(si =>
                si.DocumentSeriesId == null
                || !nonStockSeriesIds.Contains(si.DocumentSeriesId.Value));
        }

        // Single scope uses just the first selected party; Multiple uses all of them. An empty
        // party list, or any other scope, leaves the party filter off.
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(si => si.PartyId == options.PartyIds[0]);
        else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(si => options.PartyIds.Contains(si.PartyId));

        // Once any salesman is selected, invoices with no salesman are excluded.
        if (options.SalesmanIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(si => si.SalesmanId != null
                && options.SalesmanIds.Contains(si.SalesmanId.Value));

        // Keyed by invoice id so each line can find its header in the loop below.
        var invoices = await invoiceQuery
            .ToDictionaryAsync(si => si.Id);
        if (invoices.Count == 0)
            return new List<ReportDisplayRow>();

        var invoiceIds = invoices.Keys.ToList();
        // Challan lines are stock-out transfers, not sales — hide every line that
        // carries a source challan no. Invoice-level totals are left untouched.
        var items = await year.SalesInvoiceItems
            .AsNoTracking()
            .Where(i => invoiceIds.Contains(i.SalesInvoiceId)
                && !i.IsReturnLine
                && (i.SourceChallanNo == null || i.SourceChallanNo == ""))
            .ToListAsync();

        // The product filter runs in memory after the lines are loaded.
        if (options.ProductIds.Count > 0)
            items = items.Where(i => options.ProductIds.Contains(i.ProductId)).ToList();

        // Product and division lookups are limited to the products on the remaining lines, while
        // party metadata is loaded for every party.
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await LoadProducts(master, productIds);
        var divisionMap = await LoadProductDivisionMap(master, productIds);
        var partyLookup = await LoadPartyMeta(master);

        var rows = new List<ReportDisplayRow>();
        foreach (var item in items)
        {
            // Lines whose invoice is not in the dictionary, or that the shared billed-line rule
            // rejects, produce no row.
            if (!invoices.TryGetValue(item.SalesInvoiceId, out var invoice)
                || !BilledSalesLineRules.IsBilledSalesLine(item))
                continue;

            // An unknown party leaves saleParty null; the row then shows "Party #id" and blank
            // city, area, route and salesman.
            partyLookup.TryGetValue(invoice.PartyId, out var saleParty);
            products.TryGetValue(item.ProductId, out var product);
            // Classify by the product -> division -> main company resolution.
            var division = divisionMap.TryGetValue(item.ProductId, out var divInfo)
                ? divInfo
                : new DivisionInfo { DivisionId = 0, CompanyName = "Unclassified" };

            // The company filter matches division ids, not main company ids. Unclassified lines
            // carry division 0 and are dropped when a company filter is set, unless 0 is among the
            // selected ids.
            if (options.CompanyIds.Count > 0 && !options.CompanyIds.Contains(division.DivisionId))
                continue;
            // City and area filters drop only rows whose party has a known id that does not match.
            // With CityIds {5}, a party with no city (or an unknown party) passes, while a party
            // in city 7 is skipped.
            if (options.CityIds.Count > 0 && saleParty?.CityId is int rowCity
                && !options.CityIds.Contains(rowCity))
                continue;
            if (options.AreaIds.Count > 0 && saleParty?.AreaId is int rowArea
                && !options.AreaIds.Contains(rowArea))
                continue;

            // The free-goods rate depends on the valuation basis chosen in options.
            var freeRate = BilledSalesLineRules.ResolveFreeRate(item, product, options.SaleValueBasis);
            // Quantities go through the shared helper together with the line's conversion factor;
            // the purchase rows below use the stored quantities instead.
            var billableQty = BilledSalesLineRules.BillableQty(item.Qty, item.ConversionFactor);
            var freeQty = BilledSalesLineRules.FreeQty(item.FreeQty, item.ConversionFactor);
            // Sales value can be run on pure Net or inclusive of GST -- the mode
            // travels on options, bound from each report's filter strip.
            var saleAmount = BilledSalesLineRules.ResolveSaleAmount(item, options.SaleAmountMode);

            // SubTotal, NetTotal and SaleValue all carry the same resolved sale amount. FreeAmount
            // values free goods at the resolved rate, e.g. 2 free units at 45.50 give 91.00.
            rows.Add(new ReportDisplayRow
            {
                RowKind = ReportRowKind.Data,
                CompanyName = division.CompanyName,
                CompanyDivisionId = division.DivisionId,
                CompanyDivisionName = division.DivisionName,
                PartyName = saleParty?.PartyName ?? $"Party #{invoice.PartyId}",
                PartyId = invoice.PartyId,
                ProductId = item.ProductId,
                ProductName = FormatProductName(product),
                Pack = product?.Pack,
                DocumentDate = invoice.InvoiceDate,
                DocumentNo = invoice.InvoiceNo,
                DocumentId = invoice.Id,
                City = saleParty?.CityName,
                AreaName = saleParty?.AreaName,
                RouteName = saleParty?.RouteName,
                SalesmanName = saleParty?.SalesmanName,
                Qty = billableQty,
                FreeQty = freeQty,
                Rate = freeRate,
                SubTotal = saleAmount,
                NetTotal = saleAmount,
                SaleValue = saleAmount,
                FreeAmount = freeQty * freeRate,
                BatchNo = item.BatchNo,
                ExpiryDate = item.ExpiryDate,
                MRP = item.Mrp,
                EntryType = "Sale"
            });
        }

        return rows;
    }

    /// <summary>Detailed: purchase lines with Do.No / date.</summary>
    private static async Task<List<ReportDisplayRow>> BuildPurchaseDetailRowsAsync(
        YearDbContext year,
        MasterDbContext master,
        ReportRunOptions options,
        DateTime from,
        DateTime to)
    {
        // Both date bounds are inclusive here and are compared with the day-truncated From and To
        // passed in.
        var invoiceQuery = year.PurchaseInvoices
            .AsNoTracking()
            .Where(pi => pi.InvoiceDate >= from && pi.InvoiceDate <= to);

        // Purchases pass the purchase-side series ids to the series choice. This builder has no
        // extra non-stock series exclusion and no return-line or challan-line filter.
        var stockSeriesLookup = StockOnlySeriesHelper.Load(year);
        invoiceQuery = SeriesDocumentChoice.Apply(
            invoiceQuery,
            pi => pi.DocumentSeriesId,
            stockSeriesLookup.StockOnlyPurchaseSeriesIds,
            SeriesDocumentChoice.From(options));

        // Party and salesman filters follow the same rules as in the sales builder.
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(pi => pi.PartyId == options.PartyIds[0]);
        else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(pi => options.PartyIds.Contains(pi.PartyId));

        if (options.SalesmanIds.Count > 0)
            invoiceQuery = invoiceQuery.Where(pi => pi.SalesmanId != null
                && options.SalesmanIds.Contains(pi.SalesmanId.Value));

        var invoices = await invoiceQuery
            .ToDictionaryAsync(pi => pi.Id);
        if (invoices.Count == 0)
            return new List<ReportDisplayRow>();

        var invoiceIds = invoices.Keys.ToList();
        // Every line of each matching invoice is loaded; the product filter and then the company,
        // city and area filters run in memory.
        var items = await year.PurchaseInvoiceItems
            .AsNoTracking()
            .Where(i => invoiceIds.Contains(i.PurchaseInvoiceId))
            .ToListAsync();

        if (options.ProductIds.Count > 0)
            items = items.Where(i => options.ProductIds.Contains(i.ProductId)).ToList();

        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await LoadProducts(master, productIds);
        var divisionMap = await LoadProductDivisionMap(master, productIds);
        var partyLookup = await LoadPartyMeta(master);

        var rows = new List<ReportDisplayRow>();
        foreach (var item in items)
        {
            if (!invoices.TryGetValue(item.PurchaseInvoiceId, out var invoice))
                continue;

            partyLookup.TryGetValue(invoice.PartyId, out var purchaseParty);
            products.TryGetValue(item.ProductId, out var product);
            // The Unclassified fallback, the company filter and the city and area rules behave as
            // in the sales loop.
            var division = divisionMap.TryGetValue(item.ProductId, out var divInfo)
                ? divInfo
                : new DivisionInfo { DivisionId = 0, CompanyName = "Unclassified" };

            if (options.CompanyIds.Count > 0 && !options.CompanyIds.Contains(division.DivisionId))
                continue;
            if (options.CityIds.Count > 0 && purchaseParty?.CityId is int rowCity
                && !options.CityIds.Contains(rowCity))
                continue;
            if (options.AreaIds.Count > 0 && purchaseParty?.AreaId is int rowArea
                && !options.AreaIds.Contains(rowArea))
                continue;

            // The rate follows the chosen valuation basis. Quantities and the line Amount are used
            // as stored, with Amount filling SubTotal, NetTotal and SaleValue.
            var rate = ResolvePurchaseRate(item, product, options.SaleValueBasis);
            rows.Add(new ReportDisplayRow
            {
                RowKind = ReportRowKind.Data,
                CompanyName = division.CompanyName,
                CompanyDivisionId = division.DivisionId,
                CompanyDivisionName = division.DivisionName,
                PartyName = purchaseParty?.PartyName ?? $"Party #{invoice.PartyId}",
                PartyId = invoice.PartyId,
                ProductId = item.ProductId,
                ProductName = FormatProductName(product),
                Pack = product?.Pack,
                DocumentDate = invoice.InvoiceDate,
                DocumentNo = invoice.InvoiceNo,
                DocumentId = invoice.Id,
                City = purchaseParty?.CityName,
                AreaName = purchaseParty?.AreaName,
                RouteName = purchaseParty?.RouteName,
                SalesmanName = purchaseParty?.SalesmanName,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                Rate = rate,
                SubTotal = item.Amount,
                NetTotal = item.Amount,
                SaleValue = item.Amount,
                FreeAmount = item.FreeQty * rate,
                BatchNo = item.BatchNo,
                ExpiryDate = item.ExpiryDate,
                MRP = item.Mrp,
                EntryType = "Purchase"
            });
        }

        return rows;
    }

    /// <summary>
    /// The key includes PartyId and ProductId alongside the names, so two parties or products
    /// sharing a display name stay on separate rows. Rate, batch, expiry and MRP are not carried
    /// into summary rows.
    /// </summary>
    private static List<ReportDisplayRow> BuildSummaryRows(
        List<ReportDisplayRow> detailRows,
        CompanySalesLayout layout)
    {
        // Summary collapses lines to one row per charge bucket: a date is a
        // detail-only dimension and must not split (nor be merged onto) rows.
        var grouped = detailRows
            .GroupBy(r => (r.CompanyName, r.PartyName, r.ProductName, r.PartyId, r.ProductId, r.CompanyDivisionId))
            .Select(g =>
            {
                // Fields outside the key come from the first line. Party fields such as city,
                // area, route and salesman are the same across the group because they were looked
                // up by the fixed party id.
                var first = g.First();
                // Quantities and money columns are summed, e.g. lines with Qty 10 and 5 for the
                // same party and product become one row with Qty 15.
                return new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    CompanyName = first.CompanyName,
                    CompanyDivisionId = first.CompanyDivisionId,
                    CompanyDivisionName = first.CompanyDivisionName,
                    PartyName = first.PartyName,
                    PartyId = first.PartyId,
                    ProductId = first.ProductId,
                    ProductName = first.ProductName,
                    Pack = first.Pack,
                    City = first.City,
                    AreaName = first.AreaName,
                    RouteName = first.RouteName,
                    SalesmanName = first.SalesmanName,
                    Qty = g.Sum(x => x.Qty),
                    FreeQty = g.Sum(x => x.FreeQty),
                    SubTotal = g.Sum(x => x.SubTotal),
                    NetTotal = g.Sum(x => x.NetTotal),
                    SaleValue = g.Sum(x => x.SaleValue),
                    FreeAmount = g.Sum(x => x.FreeAmount),
                    EntryType = first.EntryType
                };
            })
            .ToList();

        // Summary rows are ordered by the same layout rules as detail rows, without the date and
        // number tiebreak.
        return SortSummaryRows(grouped, layout);
    }

    private static List<ReportDisplayRow> SortDetailRows(
        List<ReportDisplayRow> rows,
        CompanySalesLayout layout)
    {
        // The layout picks the leading sort keys; any other layout value falls back to company,
        // then party, then product.
        IOrderedEnumerable<ReportDisplayRow> ordered = layout switch
        {
            CompanySalesLayout.CompanyItemParty => rows
                .OrderBy(r => r.CompanyName)
                .ThenBy(r => r.ProductName)
                .ThenBy(r => r.PartyName),
            CompanySalesLayout.ItemParty => rows
                .OrderBy(r => r.ProductName)
                .ThenBy(r => r.PartyName),
            CompanySalesLayout.PartyItem => rows
                .OrderBy(r => r.PartyName)
                .ThenBy(r => r.ProductName),
            _ => rows
                .OrderBy(r => r.CompanyName)
                .ThenBy(r => r.PartyName)
                .ThenBy(r => r.ProductName)
        };

        // Within equal layout keys, lines are ordered by document date and then by document
        // number.
        return ordered
            .ThenBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ToList();
    }

    /// <summary>
    /// Uses the same key orders as SortDetailRows; summary rows carry no date, so no further keys
    /// follow.
    /// </summary>
    private static List<ReportDisplayRow> SortSummaryRows(
        List<ReportDisplayRow> rows,
        CompanySalesLayout layout) =>
        layout switch
        {
            CompanySalesLayout.CompanyItemParty => rows
                .OrderBy(r => r.CompanyName)
                .ThenBy(r => r.ProductName)
                .ThenBy(r => r.PartyName)
                .ToList(),
            CompanySalesLayout.ItemParty => rows
                .OrderBy(r => r.ProductName)
                .ThenBy(r => r.PartyName)
                .ToList(),
            CompanySalesLayout.PartyItem => rows
                .OrderBy(r => r.PartyName)
                .ThenBy(r => r.ProductName)
                .ToList(),
            _ => rows
                .OrderBy(r => r.CompanyName)
                .ThenBy(r => r.PartyName)
                .ThenBy(r => r.ProductName)
                .ToList()
        };

    private static string FormatProductName(Product? product)
    {
        // A line whose product is missing from the master still gets a name. Pack is appended in
        // brackets when present, e.g. item Syrup with pack 100ml shows as "Syrup (100ml)".
        if (product == null) return "(Unknown product)";
        return string.IsNullOrWhiteSpace(product.Pack)
            ? product.ItemName
            : $"{product.ItemName} ({product.Pack})";
    }

    // Amount-free report rate = line rate as billed (no tax/inclusive
    // normalization). Delegates to the shared helper for one source of truth.
    private static decimal ResolveSaleRate(SalesInvoiceItem item, Product? product, ReportValuationBasis basis)
        => BilledSalesLineRules.ResolveFreeRate(item, product, basis);

    /// <summary>
    /// PurchaseRate and Ptr fall back to the line Rate when their own value is zero or less. Mrp,
    /// Epr and Npr are taken as stored even if zero. Any other basis tries Rate, then the line
    /// PurchaseRate, then the product master's purchase rate, and gives 0 when the product is
    /// unknown.
    /// </summary>
    private static decimal ResolvePurchaseRate(
        PurchaseInvoiceItem item,
        Product? product,
        ReportValuationBasis basis)
    {
        return basis switch
        {
            ReportValuationBasis.Mrp => item.Mrp,
            ReportValuationBasis.PurchaseRate => item.PurchaseRate > 0 ? item.PurchaseRate : item.Rate,
            ReportValuationBasis.Epr => item.EffectivePurchaseRate,
            ReportValuationBasis.Npr => item.NetPurchaseRate,
            ReportValuationBasis.Ptr => item.SaleRate1 > 0 ? item.SaleRate1 : item.Rate,
            _ => item.Rate > 0 ? item.Rate : item.PurchaseRate > 0 ? item.PurchaseRate : product?.PurchaseRate ?? 0m
        };
    }

    /// <summary>
    /// Returns an empty dictionary without querying when there are no product ids.
    /// </summary>
    private static async Task<Dictionary<int, Product>> LoadProducts(
        MasterDbContext master,
        List<int> productIds)
    {
        if (productIds.Count == 0)
            return new Dictionary<int, Product>();

        return await master.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);
    }

    /// <summary>
    /// Division id 0 with company name Unclassified marks a product whose division cannot be
    /// resolved.
    /// </summary>
    private sealed class DivisionInfo
    {
        public int DivisionId { get; init; }
        public string CompanyName { get; init; } = string.Empty;
        public string? DivisionName { get; init; }
    }

    /// <summary>
    /// Resolves each product to its division and display company in up to three queries: the
    /// products' division ids, those divisions' names and main company ids, then the main company
    /// names.
    /// </summary>
    private static async Task<Dictionary<int, DivisionInfo>> LoadProductDivisionMap(
        MasterDbContext master,
        List<int> productIds)
    {
        if (productIds.Count == 0)
            return new Dictionary<int, DivisionInfo>();

        var products = await master.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.CompanyDivisionId })
            .ToListAsync();

        var divisionIds = products
            .Where(p => p.CompanyDivisionId.HasValue)
            .Select(p => p.CompanyDivisionId!.Value)
            .Distinct()
            .ToList();

        // Each lookup query is skipped when it has no ids to look for.
        var divisions = divisionIds.Count == 0
            ? new Dictionary<int, (string Name, int? MainCompanyId)>()
            : await master.CompanyDivisions
                .AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => (Name: d.Name, MainCompanyId: (int?)d.MainCompanyId));

        var mainCompanyIds = divisions.Values
            .Where(v => v.MainCompanyId.HasValue)
            .Select(v => v.MainCompanyId!.Value)
            .Distinct()
            .ToList();

        var mainCompanies = mainCompanyIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.MainCompanies
                .AsNoTracking()
                .Where(c => mainCompanyIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);

        var map = new Dictionary<int, DivisionInfo>();
        foreach (var product in products)
        {
            // A product with no division, or with a division id that is not found, maps to
            // Unclassified. Products absent from the master are left out of the map, and callers
            // fall back to Unclassified for them as well.
            if (product.CompanyDivisionId is null
                || !divisions.TryGetValue(product.CompanyDivisionId.Value, out var division))
            {
                map[product.Id] = new DivisionInfo
                {
                    DivisionId = 0,
                    CompanyName = "Unclassified",
                    DivisionName = null
                };
                continue;
            }

            // The company name is the main company's name when one is linked and found, otherwise
            // the division's own name, so a division without a main company groups as its own
            // company.
            var companyName = division.MainCompanyId.HasValue
                && mainCompanies.TryGetValue(division.MainCompanyId.Value, out var mc)
                    ? mc
                    : division.Name;

            map[product.Id] = new DivisionInfo
            {
                DivisionId = product.CompanyDivisionId.Value,
                CompanyName = companyName,
                DivisionName = division.Name
            };
        }

        return map;
    }

    /// <summary>Party metadata including resolved foreign-key names and IDs for filtering.</summary>
    private sealed class PartyMeta
    {
        public string PartyName { get; init; } = string.Empty;
        public string? CityName { get; init; }
        public string? AreaName { get; init; }
        public string? RouteName { get; init; }
        public string? SalesmanName { get; init; }
        /// <summary>
        /// Ids are kept beside the names so the city and area filters compare ids, not display
        /// text.
        /// </summary>
        public int? CityId { get; init; }
        public int? AreaId { get; init; }
    }

    /// <summary>
    /// Loads every party in the master, not only those on matching invoices, then resolves names
    /// from four lookup tables with one query each.
    /// </summary>
    private static async Task<Dictionary<int, PartyMeta>> LoadPartyMeta(MasterDbContext master)
    {
        // Load parties plus the lookup tables for cities, areas, routes (Root), salesmen.
        var parties = await master.Parties.AsNoTracking().ToListAsync();

        // Distinct ids per lookup limit each name query to the rows that parties actually
        // reference.
        var cityIds = parties.Where(p => p.CityId.HasValue).Select(p => p.CityId!.Value).Distinct().ToList();
        var areaIds = parties.Where(p => p.AreaId.HasValue).Select(p => p.AreaId!.Value).Distinct().ToList();
        var routeIds = parties.Where(p => p.RootId.HasValue).Select(p => p.RootId!.Value).Distinct().ToList();
        var salesmanIds = parties.Where(p => p.SalesmanId.HasValue).Select(p => p.SalesmanId!.Value).Distinct().ToList();

        var cities = cityIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Cities.AsNoTracking().Where(c => cityIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name);
        var areas = areaIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Areas.AsNoTracking().Where(a => areaIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name);
        var routes = routeIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Roots.AsNoTracking().Where(r => routeIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, r => r.Name);
        var salesmen = salesmanIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name);

        // A referenced id that is missing from its lookup table yields a null name through
        // GetValueOrDefault rather than an error.
        return parties.ToDictionary(
            p => p.Id,
            p => new PartyMeta
            {
                PartyName = p.Name,
                CityName = p.CityId.HasValue ? cities.GetValueOrDefault(p.CityId.Value) : null,
                AreaName = p.AreaId.HasValue ? areas.GetValueOrDefault(p.AreaId.Value) : null,
                RouteName = p.RootId.HasValue ? routes.GetValueOrDefault(p.RootId.Value) : null,
                SalesmanName = p.SalesmanId.HasValue ? salesmen.GetValueOrDefault(p.SalesmanId.Value) : null,
                CityId = p.CityId,
                AreaId = p.AreaId
            });
    }
}
