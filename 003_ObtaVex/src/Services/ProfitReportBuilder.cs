/*
 * Builds gross-profit report rows for a date range by reading sales invoice lines and sales-return
 * credit-note lines from a year database. It also reads party, product, division and salesman
 * names from the master database. Each line passes party, salesman, location, company and product
 * filters. ComputeLineValues prices the line, and CreateRow turns it into a signed row in which
 * returns are negative. BuildAsync then returns these detail rows sorted, or folds them per bill,
 * per group key or per product, depending on the report key and detail mode. Both database
 * contexts are opened in BuildAsync and passed down, so every loader runs within that one call.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Builds profit report rows from sales invoices and sales-return credit notes of a financial year.
/// </summary>
public sealed class ProfitReportBuilder
{
    /// <summary>
    /// Supplies the year, unfiltered-year and master database contexts; each context opened from it
    /// is disposed by the method that opened it.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Read once per BuildAsync call to get the active firm's GST status.
    /// </summary>
    private readonly IFirmContextService _firmContext;

    /// <summary>
    /// Both dependencies are required; a null argument throws immediately rather than failing later
    /// inside a report run.
    /// </summary>
    public ProfitReportBuilder(IDatabaseManager databaseManager, IFirmContextService firmContext)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
    }

    /// <summary>
    /// The entry point. financialYear selects the year database, with null meaning the active year.
    /// strictHistoricalReturnCost makes return lines use only the cost of the original sale line.
    /// respectEntryTypes makes the IncludeSales and IncludeSalesReturn options take effect; when it
    /// is false, both sources are always read.
    /// </summary>
    public async Task<List<ReportDisplayRow>> BuildAsync(
        ReportRunOptions options,
        FinancialYearInfo? financialYear = null,
        bool strictHistoricalReturnCost = false,
        bool respectEntryTypes = false)
    {
        var filter = options.Filter;
        // Only the date part is kept, so a time of day in the filter cannot cut off part of the
        // first or last day.
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date;
        // A reversed range is swapped rather than rejected, so a From of 31 Mar and a To of 1 Mar
        // reads 1–31 Mar.
        if (to < from)
            (from, to) = (to, from);

        // Both contexts are disposed when BuildAsync returns, after every helper that received
        // them has finished awaiting.
        using var year = financialYear is null
            ? _databaseManager.GetActiveYearContext()
            : _databaseManager.GetYearContext(financialYear.StartYear, financialYear.EndYear);
        using var master = _databaseManager.GetMasterContext();
        // When no active firm is returned, the lines are priced as for a Regular GST firm.
        var firmGst = _firmContext.GetActiveFirm()?.GstStatus ?? GstStatus.Regular;
        var includeGst = options.StockValueIncludeGst;
        // All parties are loaded up front because both the invoice and credit-note paths look up
        // party names, locations and salesmen from this map.
        var partyMeta = await LoadPartyMetaAsync(master);
        // The salesman names map is keyed by id and resolves the salesman stored on an invoice,
        // which may differ from the party's own salesman.
        var salesmanNames = await master.Salesmen.AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name);

        var detailRows = new List<ReportDisplayRow>();

        if (!respectEntryTypes || options.IncludeSales)
            detailRows.AddRange(await BuildSalesInvoiceRowsAsync(
                year, master, options, from, to, partyMeta, salesmanNames, firmGst, includeGst));

        if (!respectEntryTypes || options.IncludeSalesReturn)
            detailRows.AddRange(await BuildCreditNoteRowsAsync(
                year, master, options, from, to, partyMeta, salesmanNames, firmGst, includeGst,
                strictHistoricalReturnCost));

        // An empty result skips every aggregation path and returns the empty list as it is.
        if (detailRows.Count == 0)
            return detailRows;

        // The bill-wise report key takes precedence over DetailMode, so this report is always
        // folded per document.
        if (string.Equals(options.ReportKey, "BillWiseProfit", StringComparison.OrdinalIgnoreCase))
            return AggregateByBill(detailRows);

        if (options.DetailMode == ReportDetailMode.Summary)
        {
            // None levels are dropped, so a hierarchy made only of None behaves like having no
            // grouping.
            var groupLevels = (options.GroupHierarchy ?? new List<ReportGroupLevel>())
                .Where(l => l != ReportGroupLevel.None).ToList();
            // Folding by group only happens when there is at least one level and none of them is
            // Product or Item. Any product-level grouping, or no grouping at all, goes to
            // AggregateByProduct, which always keeps product in its key.
            if (groupLevels.Count > 0 && !groupLevels.Any(l => l is ReportGroupLevel.Product or ReportGroupLevel.Item))
                return AggregateByGroupOnly(detailRows, groupLevels);
            return AggregateByProduct(detailRows, groupLevels);
        }

        // Detail mode returns one row per document line, ordered by date, then document number,
        // then product name.
        return detailRows
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ThenBy(r => r.ProductName)
            .ToList();
    }

    /// <summary>
    /// Returns one row per sales invoice line in the range, with lines marked as returns negated.
    /// Invoice-level filters run in the database query, while product-level and location filters
    /// run in memory on the loaded lines.
    /// </summary>
    private async Task<List<ReportDisplayRow>> BuildSalesInvoiceRowsAsync(
        YearDbContext year,
        MasterDbContext master,
        ReportRunOptions options,
        DateTime from,
        DateTime to,
        Dictionary<int, PartyMeta> partyMeta,
        Dictionary<int, string> salesmanNames,
        GstStatus firmGst,
        bool includeGst)
    {
        // The end date is made exclusive as the next midnight, so invoices stamped at any time on
        // the To day are included: To = 31 Mar reads InvoiceDate < 1 Apr 00:00.
        var toExclusive = to.AddDays(1);

        var invoiceQuery = year.SalesInvoices.AsNoTracking()
            .Where(si => si.InvoiceDate >= from && si.InvoiceDate < toExclusive);
        {
            // The stock-only series ids of the year are passed to SeriesDocumentChoice along with
            // the choice taken from options. That helper decides how those series narrow the
            // invoice query.
            var series = StockOnlySeriesHelper.Load(year);
            invoiceQuery = SeriesDocumentChoice.Apply(
                invoiceQuery, si => si.DocumentSeriesId,
                series.StockOnlySalesSeriesIds, SeriesDocumentChoice.From(options));
        }

        // Single scope uses only the first party id, even if more are listed. Either scope with an
        // empty list applies no party filter.
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
        {
            var partyId = options.PartyIds[0];
            invoiceQuery = invoiceQuery.Where(si => si.PartyId == partyId);
        }
        else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
        {
            invoiceQuery = invoiceQuery.Where(si => options.PartyIds.Contains(si.PartyId));
        }

        if (options.SalesmanIds.Count > 0)
        {
            // Collects the parties whose assigned salesman is selected, so that invoices with no
            // salesman of their own still match through their party.
            var partyIds = partyMeta
                .Where(p => p.Value.SalesmanId is not null && options.SalesmanIds.Contains(p.Value.SalesmanId.Value))
                .Select(p => p.Key)
                .ToList();
            // An invoice passes if its own salesman is selected, or if its party's salesman is.
            // This is broader than the credit-note path, which checks only the party's salesman.
            invoiceQuery = invoiceQuery.Where(si =>
                (si.SalesmanId.HasValue && options.SalesmanIds.Contains(si.SalesmanId.Value)) ||
                partyIds.Contains(si.PartyId));
        }

        // Keyed by invoice id so each line can find its header in one lookup.
        var invoices = await invoiceQuery.ToDictionaryAsync(si => si.Id);
        if (invoices.Count == 0)
            return new List<ReportDisplayRow>();

        var invoiceIds = invoices.Keys.ToList();
        // The lines are fetched with the id list of the invoices that passed. The product filter
        // is then applied in memory to the loaded lines.
        var items = await year.SalesInvoiceItems.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
            .ToListAsync();
        if (options.ProductIds.Count > 0)
            items = items.Where(i => options.ProductIds.Contains(i.ProductId)).ToList();

        // Product and division lookups are limited to products that actually appear on the
        // surviving lines.
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await LoadProductsAsync(master, productIds);
        var divisions = await LoadProductDivisionMapAsync(master, productIds);

        var rows = new List<ReportDisplayRow>();
        foreach (var item in items)
        {
            // This guard drops any line whose invoice is not in the filtered set.
            if (!invoices.TryGetValue(item.SalesInvoiceId, out var invoice))
                continue;
            // City, area and route filters are checked per line against the invoice's party. meta
            // is still returned, possibly null, for naming the row.
            if (!TryPassPartyGeoFilters(options, partyMeta, invoice.PartyId, out var meta))
                continue;

            // A product with no division entry falls back to Unclassified, whose DivisionId is 0.
            if (!divisions.TryGetValue(item.ProductId, out var division))
                division = DivisionInfo.Unclassified;
            // CompanyIds is compared with the division id, so an Unclassified line passes only
            // when 0 is in the list.
            if (options.CompanyIds.Count > 0 && !options.CompanyIds.Contains(division.DivisionId))
                continue;
            products.TryGetValue(item.ProductId, out var product);

            // A return line inside an invoice is negated here and tagged as a Sale Return; its
            // amounts are computed unsigned like a sale line.
            var sign = item.IsReturnLine ? -1m : 1m;
            var entryType = item.IsReturnLine ? "Sale Return" : "Sale";
            // The invoice's own salesman takes precedence; the party's salesman is used only when
            // the invoice has none.
            var salesmanId = invoice.SalesmanId ?? meta?.SalesmanId;
            // Retail invoices pass true as ratesIncludeTax, which changes both the profit
            // calculation and the GST gross-up of the EPR and PR values.
            var values = ComputeLineValues(
                item.Qty,
                item.FreeQty,
                item.Amount,
                item.GSTAmount,
                item.NetPurchaseRate,
                item.EffectivePurchaseRate,
                item.PurchaseRate,
                item.GSTRate,
                firmGst,
                includeGst,
                invoice.IsRetailSale);

            // Only retail invoices pass a patient name, which then replaces the party name on the
            // row. invoiceReturnLine keeps these lines apart from credit notes when rows are
            // folded per bill.
            rows.Add(CreateRow(
                sign,
                values,
                entryType,
                invoice.InvoiceDate,
                invoice.InvoiceNo,
                invoice.Id,
                invoice.PartyId,
                meta,
                salesmanId,
                salesmanNames,
                division,
                item.ProductId,
                product,
                item.Qty,
                item.FreeQty,
                invoice.IsRetailSale ? invoice.PatientName : null,
                invoiceReturnLine: item.IsReturnLine));
        }

        return rows;
    }

    /// <summary>
    /// Returns one negative row per line of the sales-return credit notes in the range. Line costs
    /// are resolved from the original sale line where one is linked.
    /// </summary>
    private async Task<List<ReportDisplayRow>> BuildCreditNoteRowsAsync(
        YearDbContext year,
        MasterDbContext master,
        ReportRunOptions options,
        DateTime from,
        DateTime to,
        Dictionary<int, PartyMeta> partyMeta,
        Dictionary<int, string> salesmanNames,
        GstStatus firmGst,
        bool includeGst,
        bool strictHistoricalReturnCost)
    {
        // Same exclusive next-midnight bound as the invoice path, so notes stamped at any time on
        // the To day are included.
        var toExclusive = to.AddDays(1);
        // Only notes flagged as sales returns are read; other credit notes do not enter this
        // report.
        var noteQuery = year.CreditNotes.AsNoTracking()
            .Where(cn => cn.IsSalesReturn && cn.NoteDate >= from && cn.NoteDate < toExclusive);
        // An empty stock-only set is passed, so only the choice derived from options shapes the
        // note query.
        noteQuery = SeriesDocumentChoice.Apply(
            noteQuery, cn => cn.DocumentSeriesId, new HashSet<int>(), SeriesDocumentChoice.From(options));

        // Party scope is handled as for invoices: Single uses the first id only, and an empty list
        // applies no filter.
        if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
        {
            var partyId = options.PartyIds[0];
            noteQuery = noteQuery.Where(cn => cn.PartyId == partyId);
        }
        else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
        {
            noteQuery = noteQuery.Where(cn => options.PartyIds.Contains(cn.PartyId));
        }

        // Keyed by note id so each line can find its header in one lookup.
        var notes = await noteQuery.ToDictionaryAsync(cn => cn.Id);
        if (notes.Count == 0)
            return new List<ReportDisplayRow>();

        var noteIds = notes.Keys.ToList();
        // The lines of the notes that passed are loaded, then the product filter is applied in
        // memory.
        var items = await year.CreditNoteItems.AsNoTracking()
            .Where(i => noteIds.Contains(i.CreditNoteId))
            .ToListAsync();
        if (options.ProductIds.Count > 0)
            items = items.Where(i => options.ProductIds.Contains(i.ProductId)).ToList();

        // Collects the distinct original sale-line ids referenced by the return lines; lines
        // without a link do not add to the lookup.
        var sourceIds = items.Where(i => i.SourceSalesInvoiceItemId is not null)
            .Select(i => i.SourceSalesInvoiceItemId!.Value).Distinct().ToList();
        // When no line references a sale line, no query is issued and an empty map is used.
        var sourceItems = sourceIds.Count == 0
            ? new Dictionary<int, SalesInvoiceItem>()
            : await LoadSourceSalesItemsAsync(year, sourceIds, strictHistoricalReturnCost);

        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await LoadProductsAsync(master, productIds);
        var divisions = await LoadProductDivisionMapAsync(master, productIds);

        var rows = new List<ReportDisplayRow>();
        foreach (var item in items)
        {
            if (!notes.TryGetValue(item.CreditNoteId, out var note))
                continue;
            if (!TryPassPartyGeoFilters(options, partyMeta, note.PartyId, out var meta))
                continue;
            // Notes carry no salesman of their own here, so the filter uses the party's salesman.
            // When any salesman is selected, a note whose party has no salesman is dropped.
            if (options.SalesmanIds.Count > 0 &&
                (meta?.SalesmanId is null || !options.SalesmanIds.Contains(meta.SalesmanId.Value)))
                continue;

            // Division fallback and the company filter work as in the invoice path: Unclassified
            // has id 0.
            if (!divisions.TryGetValue(item.ProductId, out var division))
                division = DivisionInfo.Unclassified;
            if (options.CompanyIds.Count > 0 && !options.CompanyIds.Contains(division.DivisionId))
                continue;

            products.TryGetValue(item.ProductId, out var product);
            // Picks the purchase rates used to cost the returned quantity. A false result only
            // occurs in strict mode when the original sale line could not be loaded.
            var ratesKnown = ResolveReturnCostRates(item, sourceItems, product,
                strictHistoricalReturnCost,
                out var npr, out var epr, out var pr);

            // A zero NetAmount is treated as not stored, and the amount is rebuilt from its parts:
            // Amount 100 plus GSTAmount 12 gives 112.
            var lineNet = item.NetAmount != 0m
                ? item.NetAmount
                : item.Amount + item.GSTAmount;
            // Retail notes are priced with ratesIncludeTax true, matching how retail invoices are
            // priced.
            var values = ComputeLineValues(
                item.Qty, item.FreeQty, lineNet, item.GSTAmount,
                npr, epr, pr, item.GSTRate, firmGst, includeGst,
                note.IsRetailSale);

            // Every credit-note row is passed sign -1, so its quantities, values and profit are
            // negative. The salesman shown is the party's.
            var row = CreateRow(
                -1m,
                values,
                "Sale Return",
                note.NoteDate,
                note.NoteNo,
                note.Id,
                note.PartyId,
                meta,
                meta?.SalesmanId,
                salesmanNames,
                division,
                item.ProductId,
                product,
                item.Qty,
                item.FreeQty,
                note.IsRetailSale ? note.PatientName : null);

            if (!ratesKnown)
            {
                // The row keeps its negative sale value, but its gross profit and percent are
                // cleared afterwards. This means totals include the sale amount with no profit for
                // it.
                row.CostUnknown = true;
                // Source sales item not found: profit is unknown
                row.GrossProfit = 0m;
                row.ProfitPercent = 0m;
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Looks up the original sale lines by id. crossYear receives the strict-cost flag, so only
    /// strict mode searches beyond the current year.
    /// </summary>
    private async Task<Dictionary<int, SalesInvoiceItem>> LoadSourceSalesItemsAsync(
        YearDbContext year,
        List<int> ids,
        bool crossYear)
    {
        if (!crossYear)
        {
            // In non-strict mode only the year already open is searched. A sale line from another
            // year is then not found, and the product's master rates are used instead.
            return await year.SalesInvoiceItems.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id);
        }

        // The unfiltered context is opened just for this query. Because it is disposed when the
        // method returns, after the awaited query, the materialised dictionary stays usable.
        using var allYears = _databaseManager.GetUnfilteredYearContext();
        return await allYears.SalesInvoiceItems.AsNoTracking()
            .Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id);
    }

    /// <summary>Returns false when historical cost is required but the original sale line was not found.</summary>
    private static bool ResolveReturnCostRates(
        CreditNoteItem item,
        Dictionary<int, SalesInvoiceItem> sourceItems,
        Product? product,
        bool strictHistoricalReturnCost,
        out decimal npr,
        out decimal epr,
        out decimal pr)
    {
        // First choice: the rates frozen on the linked sale line, so the return is costed as that
        // sale was.
        if (item.SourceSalesInvoiceItemId is int sid &&
            sourceItems.TryGetValue(sid, out var source))
        {
            npr = source.NetPurchaseRate;
            epr = source.EffectivePurchaseRate;
            pr = source.PurchaseRate;
            return true;
        }

        // In strict mode, no fallback is allowed: zero rates are returned and the caller marks the
        // row's cost as unknown.
        if (strictHistoricalReturnCost)
        {
            npr = 0m;
            epr = 0m;
            pr = 0m;
            return false;
        }

        // Non-strict fallback uses the product's current master rates. If the product itself is
        // not found, all three rates become 0, which prices the line at zero cost while still
        // reporting the rates as known.
        npr = product?.NetPurchaseRate ?? 0m;
        epr = product?.EffectivePurchaseRate ?? 0m;
        pr = product?.PurchaseRate ?? 0m;
        return true;
    }

    /// <summary>
    /// Prices one line without any sign. Sale and cost come from SalesProfitCalculationService,
    /// unless forceIncludeGst replaces both with tax-inclusive figures. EPR and PR values are units
    /// times rate, grossed up for GST under the condition below.
    /// </summary>
    private static LineValues ComputeLineValues(
        decimal qty,
        decimal freeQty,
        decimal lineNetAmount,
        decimal lineGstAmount,
        decimal npr,
        decimal epr,
        decimal pr,
        decimal gstRate,
        GstStatus firmGst,
        bool forceIncludeGst,
        bool ratesIncludeTax)
    {
        // Only npr is passed to the profit calculation; the epr and pr rates feed the separate
        // value columns.
        var profit = SalesProfitCalculationService.Calculate(
            qty, freeQty, lineNetAmount, lineGstAmount, npr, gstRate, firmGst, ratesIncludeTax);

        var saleValue = profit.SalesAmount;
        var costValue = profit.CostAmount;

        // With forced GST inclusion, sale is the line net rounded to paise, and cost is units
        // times npr grossed up by the GST rate. For qty 10, free 2, npr 5 and GST 12: 12 × 5 = 60,
        // times 1.12 gives 67.20.
        if (forceIncludeGst)
        {
            saleValue = Math.Round(lineNetAmount, 2, MidpointRounding.AwayFromZero);
            // Negative quantities and rates are clamped to zero so that a sign is applied only
            // once, later in CreateRow.
            costValue = (Math.Max(0m, qty) + Math.Max(0m, freeQty)) * Math.Max(0m, npr);
            if (gstRate > 0m)
                costValue *= 1m + (gstRate / 100m);
            costValue = Math.Round(costValue, 2, MidpointRounding.AwayFromZero);
        }

        // Free quantity counts as cost-bearing units alongside billed quantity.
        var units = Math.Max(0m, qty) + Math.Max(0m, freeQty);
        var eprValue = units * Math.Max(0m, epr);
        var prValue = units * Math.Max(0m, pr);
        // EPR and PR values get GST added when GST is forced, or when rates exclude tax and the
        // firm's GST status is not the enum default; a zero GST rate adds nothing. For 12 units at
        // epr 4 with 5% GST: 48 × 1.05 = 50.40.
        if ((forceIncludeGst || (!ratesIncludeTax && firmGst != default(GstStatus))) && gstRate > 0m)
        {
            eprValue *= 1m + (gstRate / 100m);
            prValue *= 1m + (gstRate / 100m);
        }
        eprValue = Math.Round(eprValue, 2, MidpointRounding.AwayFromZero);
        prValue = Math.Round(prValue, 2, MidpointRounding.AwayFromZero);

        // Profit is rounded only after subtracting the two already rounded values, so it agrees
        // with the displayed sale and cost columns.
        var gross = Math.Round(saleValue - costValue, 2, MidpointRounding.AwayFromZero);
        // A zero sale value gives 0% instead of dividing by zero.
        var pct = saleValue == 0m
            ? 0m
            : Math.Round(gross / saleValue * 100m, 2, MidpointRounding.AwayFromZero);

        // The cost figure is stored in the NprValue slot; CreateRow later copies it to both
        // NPRValue and CostValue.
        return new LineValues(saleValue, costValue, eprValue, prValue, gross, pct);
    }

    /// <summary>
    /// Applies the sign to every monetary and quantity value and fills the row's party, location,
    /// salesman, division and product columns. A patient name, when present, replaces the party
    /// name.
    /// </summary>
    private static ReportDisplayRow CreateRow(
        decimal sign,
        LineValues values,
        string entryType,
        DateTime documentDate,
        string documentNo,
        int documentId,
        int partyId,
        PartyMeta? meta,
        int? salesmanId,
        Dictionary<int, string> salesmanNames,
        DivisionInfo division,
        int productId,
        Product? product,
        decimal qty,
        decimal freeQty,
        string? patientName = null,
        bool invoiceReturnLine = false)
    {
        var saleValue = sign * values.SaleValue;
        var nprValue = sign * values.NprValue;
        var eprValue = sign * values.EprValue;
        var prValue = sign * values.PrValue;
        var gross = sign * values.GrossProfit;
        // The percent is recomputed from the signed figures. Since sale and profit flip together,
        // the ratio is unchanged: a return of -100 sale and -20 profit still shows 20%.
        var profitPct = saleValue == 0m
            ? 0m
            : Math.Round(gross / saleValue * 100m, 2, MidpointRounding.AwayFromZero);

        // CostValue is set to the same signed figure as NPRValue, so the cost column and the NPR
        // value column match on every detail row.
        var row = new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            EntryType = entryType,
            IsMergedReturnLine = invoiceReturnLine,
            DocumentDate = documentDate,
            DocumentNo = documentNo,
            DocumentId = documentId,
            PartyId = partyId,
            PartyName = string.IsNullOrWhiteSpace(patientName)
                ? meta?.PartyName ?? $"Party #{partyId}"
                : patientName!,
            PatientName = patientName,
            City = meta?.CityName,
            AreaName = meta?.AreaName,
            RouteName = meta?.RouteName,
            SalesmanName = salesmanId is int sid && salesmanNames.TryGetValue(sid, out var sname)
                ? sname
                : meta?.SalesmanName,
            CompanyName = division.CompanyName,
            CompanyDivisionId = division.DivisionId,
            CompanyDivisionName = division.DivisionName,
            ProductId = productId,
            ProductCode = product?.Code,
            ProductName = FormatProductName(product),
            Pack = product?.Pack,
            Qty = sign * qty,
            FreeQty = sign * freeQty,
            SaleValue = saleValue,
            NPRValue = nprValue,
            EPRValue = eprValue,
            PRValue = prValue,
            CostValue = nprValue,
            GrossProfit = gross,
            ProfitPercent = profitPct,
            SubTotal = saleValue,
            NetTotal = saleValue,
            NPR = Math.Max(0m, values.NprValue == 0m || (Math.Abs(qty) + Math.Abs(freeQty)) == 0m
                ? 0m
                : values.NprValue / (Math.Max(0m, Math.Abs(qty)) + Math.Max(0m, Math.Abs(freeQty))))
        };
        return row;
    }

    // ---------- Aggregation ----------

    public static List<ReportDisplayRow> AggregateByBill(List<ReportDisplayRow> detailRows)
    {
        // Rows are keyed by entry type, merged-return flag and document id together because
        // invoice and credit-note ids come from different tables and may coincide. Sale return
        // lines inside an invoice share the "Sale Return" type with credit notes, so the flag
        // keeps them in their own row for that invoice id.
        return detailRows
            .GroupBy(r => (r.EntryType, r.IsMergedReturnLine, r.DocumentId))
            .Select(g =>
            {
                // Header fields come from the first line; all lines of one document share them.
                var first = g.First();
                // Sums are taken over the signed line values. The percent is recomputed from the
                // summed totals rather than averaged: lines of 100/10 and 300/60 give 70 / 400 =
                // 17.5%.
                return new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    EntryType = first.EntryType,
                    DocumentDate = first.DocumentDate,
                    DocumentNo = first.DocumentNo,
                    DocumentId = first.DocumentId,
                    PartyId = first.PartyId,
                    PartyName = first.PartyName,
                    PatientName = first.PatientName,
                    City = first.City,
                    AreaName = first.AreaName,
                    RouteName = first.RouteName,
                    SalesmanName = first.SalesmanName,
                    Qty = g.Sum(x => x.Qty),
                    FreeQty = g.Sum(x => x.FreeQty),
                    SaleValue = g.Sum(x => x.SaleValue),
                    NPRValue = g.Sum(x => x.NPRValue),
                    EPRValue = g.Sum(x => x.EPRValue),
                    PRValue = g.Sum(x => x.PRValue),
                    CostValue = g.Sum(x => x.CostValue),
                    GrossProfit = g.Sum(x => x.GrossProfit),
                    ProfitPercent = g.Sum(x => x.SaleValue) == 0m
                        ? 0m
                        : Math.Round(g.Sum(x => x.GrossProfit) / g.Sum(x => x.SaleValue) * 100m, 2, MidpointRounding.AwayFromZero),
                    SubTotal = g.Sum(x => x.SaleValue),
                    NetTotal = g.Sum(x => x.SaleValue)
                };
            })
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ToList();
    }

    /// <summary>Hierarchy summary when grouped only by non-product dimensions (date, party, …).</summary>
    private static List<ReportDisplayRow> AggregateByGroupOnly(
        List<ReportDisplayRow> detailRows,
        IReadOnlyList<ReportGroupLevel> groupLevels)
    {
        // The group key joins every level as name:value, so two groups match only when every level
        // value matches. Empty values from missing fields group together under an empty string.
        return detailRows
            .GroupBy(row => string.Join("|", groupLevels.Select(l => $"{l}:{GetGroupKey(row, l)}")))
            .Select(g =>
            {
                // Non-grouped columns such as city or division are copied from the first row of
                // each group in detail-row order, so they describe that row rather than the whole
                // group.
                var first = g.First();
                var saleSum = g.Sum(x => x.SaleValue);
                var profitSum = g.Sum(x => x.GrossProfit);
                // A single level is used directly as the label; several levels are joined with " /
                // ", for example Party A / Mar-2024.
                var groupLabel = groupLevels.Count == 1
                    ? GetGroupKey(first, groupLevels[0])
                    : string.Join(" / ", groupLevels.Select(l => GetGroupKey(first, l)));

                // The label is written into ProductName, and also into PartyName unless Party is
                // one of the levels. This way the summary shows its key in the name columns.
                return new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    EntryType = "Summary",
                    DocumentDate = groupLevels.Contains(ReportGroupLevel.Date)
                        ? first.DocumentDate?.Date
                        : groupLevels.Contains(ReportGroupLevel.Month)
                            ? first.DocumentDate?.Date
                            : first.DocumentDate,
                    DocumentNo = null,
                    PartyName = groupLevels.Contains(ReportGroupLevel.Party) ? first.PartyName : groupLabel,
                    City = first.City,
                    AreaName = first.AreaName,
                    RouteName = first.RouteName,
                    SalesmanName = first.SalesmanName,
                    CompanyName = first.CompanyName,
                    CompanyDivisionId = first.CompanyDivisionId,
                    CompanyDivisionName = first.CompanyDivisionName,
                    ProductName = groupLabel,
                    Qty = g.Sum(x => x.Qty),
                    FreeQty = g.Sum(x => x.FreeQty),
                    SaleValue = saleSum,
                    NPRValue = g.Sum(x => x.NPRValue),
                    EPRValue = g.Sum(x => x.EPRValue),
                    PRValue = g.Sum(x => x.PRValue),
                    CostValue = g.Sum(x => x.CostValue),
                    GrossProfit = profitSum,
                    ProfitPercent = saleSum == 0m
                        ? 0m
                        : Math.Round(profitSum / saleSum * 100m, 2, MidpointRounding.AwayFromZero),
                    SubTotal = saleSum,
                    NetTotal = saleSum,
                    GroupLabel = groupLabel
                };
            })
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.CompanyDivisionName)
            .ThenBy(r => r.PartyName)
            .ThenBy(r => r.ProductName)
            .ToList();
    }

    /// <summary>
    /// Folds rows per product, nested under any non-product grouping levels. Product and Item
    /// levels are removed from the level list because the product id is always the last part of the
    /// key.
    /// </summary>
    private static List<ReportDisplayRow> AggregateByProduct(
        List<ReportDisplayRow> detailRows,
        IReadOnlyList<ReportGroupLevel>? groupLevels = null)
    {
        var levels = (groupLevels ?? Array.Empty<ReportGroupLevel>())
            .Where(l => l is not (ReportGroupLevel.None or ReportGroupLevel.Product or ReportGroupLevel.Item))
            .ToList();

        // Each aggregated row takes its header columns from the first row of its key in detail-row
        // order. DocumentNo is kept only when there are no grouping levels, where it still comes
        // from that one first row.
        var agg = detailRows
            .GroupBy(r => BuildSummaryAggregateKey(r, levels))
            .Select(g =>
            {
                var first = g.First();
                var saleSum = g.Sum(x => x.SaleValue);
                var profitSum = g.Sum(x => x.GrossProfit);
                // Units are taken as the absolute net sums, so returns reduce the count: 10 units
                // sold and 2 returned give 8.
                var qtySum = Math.Abs(g.Sum(x => x.Qty)) + Math.Abs(g.Sum(x => x.FreeQty));
                var nprSum = g.Sum(x => x.NPRValue);
                return new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    EntryType = "Product",
                    DocumentDate = first.DocumentDate,
                    DocumentNo = levels.Count > 0 ? null : first.DocumentNo,
                    PartyId = first.PartyId,
                    PartyName = first.PartyName,
                    PatientName = first.PatientName,
                    City = first.City,
                    AreaName = first.AreaName,
                    RouteName = first.RouteName,
                    SalesmanName = first.SalesmanName,
                    CompanyName = first.CompanyName,
                    CompanyDivisionId = first.CompanyDivisionId,
                    CompanyDivisionName = first.CompanyDivisionName,
                    ProductId = first.ProductId,
                    ProductCode = first.ProductCode,
                    ProductName = first.ProductName,
                    Pack = first.Pack,
                    Qty = g.Sum(x => x.Qty),
                    FreeQty = g.Sum(x => x.FreeQty),
                    SaleValue = saleSum,
                    NPRValue = nprSum,
                    EPRValue = g.Sum(x => x.EPRValue),
                    PRValue = g.Sum(x => x.PRValue),
                    CostValue = g.Sum(x => x.CostValue),
                    GrossProfit = profitSum,
                    ProfitPercent = saleSum == 0m
                        ? 0m
                        : Math.Round(profitSum / saleSum * 100m, 2, MidpointRounding.AwayFromZero),
                    SubTotal = saleSum,
                    NetTotal = saleSum,
                    NPR = qtySum == 0m
                        ? 0m
                        : Math.Round(Math.Abs(nprSum) / qtySum, 2, MidpointRounding.AwayFromZero)
                };
            }).ToList();

        // A plain product summary ranks the most profitable products first, with the name as
        // tie-breaker.
        if (levels.Count == 0)
            return agg.OrderByDescending(r => r.GrossProfit).ThenBy(r => r.ProductName).ToList();

        // With grouping levels, rows are ordered by date, division, party and product instead, so
        // related groups sit together.
        return agg
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.CompanyDivisionName)
            .ThenBy(r => r.PartyName)
            .ThenBy(r => r.ProductName)
            .ToList();
    }

    /// <summary>
    /// The key always ends with the product id. Two products with the same name stay separate,
    /// while the level values in front split a product across groups.
    /// </summary>
    private static string BuildSummaryAggregateKey(ReportDisplayRow row, IReadOnlyList<ReportGroupLevel> levels)
    {
        if (levels.Count == 0)
            return $"P:{row.ProductId}";

        var parts = new List<string>(levels.Count + 1);
        foreach (var level in levels)
            parts.Add($"{level}:{GetGroupKey(row, level)}");
        parts.Add($"P:{row.ProductId}");
        return string.Join("|", parts);
    }

    /// <summary>
    /// Converts a row's value for a level into a grouping string, with an empty string for a null
    /// field or an unknown level. Dates use the current culture for month names, and Month keys put
    /// every day of a month into one group.
    /// </summary>
    private static string GetGroupKey(ReportDisplayRow row, ReportGroupLevel level) => level switch
    {
        ReportGroupLevel.Date => row.DocumentDate?.ToString("dd-MM-yyyy") ?? "",
        ReportGroupLevel.Month => row.DocumentDate?.ToString("MMM-yyyy") ?? "",
        ReportGroupLevel.Company => row.CompanyName ?? "",
        ReportGroupLevel.Division => row.CompanyDivisionName ?? "",
        ReportGroupLevel.Party => row.PartyName ?? "",
        ReportGroupLevel.Product or ReportGroupLevel.Item => row.ProductName ?? "",
        ReportGroupLevel.Area => row.AreaName ?? "",
        ReportGroupLevel.City => row.City ?? "",
        ReportGroupLevel.Route => row.RouteName ?? "",
        ReportGroupLevel.Salesman => row.SalesmanName ?? "",
        _ => ""
    };

    // ---------- Helpers ----------

    private static bool TryPassPartyGeoFilters(
        ReportRunOptions options,
        Dictionary<int, PartyMeta> partyMeta,
        int partyId,
        out PartyMeta? meta)
    {
        // meta is filled whether or not any filter is active, so the caller can name the row even
        // when no geo filter is set.
        partyMeta.TryGetValue(partyId, out meta);

        // Each non-empty id list must match the party's id for that field. A party that is not in
        // the map, or that has no value for that field, is rejected.
        if (options.CityIds.Count > 0)
        {
            if (meta?.CityId is not int cityId || !options.CityIds.Contains(cityId))
                return false;
        }

        if (options.AreaIds.Count > 0)
        {
            if (meta?.AreaId is not int areaId || !options.AreaIds.Contains(areaId))
                return false;
        }

        // RootIds filters on the party's route id.
        if (options.RootIds.Count > 0)
        {
            if (meta?.RouteId is not int routeId || !options.RootIds.Contains(routeId))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The pack is appended in brackets when present, so two packs of the same item stay
    /// distinguishable in detail rows.
    /// </summary>
    private static string FormatProductName(Product? product)
    {
        if (product is null)
            return "(Unknown product)";
        return string.IsNullOrWhiteSpace(product.Pack)
            ? product.ItemName
            : product.ItemName + " (" + product.Pack + ")";
    }

    /// <summary>
    /// An empty id list returns an empty map without querying the database.
    /// </summary>
    private static async Task<Dictionary<int, Product>> LoadProductsAsync(MasterDbContext master, List<int> productIds)
    {
        if (productIds.Count == 0)
            return new Dictionary<int, Product>();
        return await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);
    }

    /// <summary>
    /// Maps each product to its division and top-level company in three batched lookups: product to
    /// division, division to main company, then company names. A product that is not found in the
    /// master table gets no entry, and callers fall back to Unclassified.
    /// </summary>
    private static async Task<Dictionary<int, DivisionInfo>> LoadProductDivisionMapAsync(MasterDbContext master, List<int> productIds)
    {
        if (productIds.Count == 0)
            return new Dictionary<int, DivisionInfo>();

        var productRows = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.CompanyDivisionId })
            .ToListAsync();

        var divisionIds = productRows.Where(p => p.CompanyDivisionId is not null)
            .Select(p => p.CompanyDivisionId!.Value).Distinct().ToList();
        // The division name and its optional main company id are stored together, so the company
        // can be resolved without another query per product.
        Dictionary<int, (string Name, int? MainCompanyId)> divisions = divisionIds.Count == 0
            ? new Dictionary<int, (string Name, int? MainCompanyId)>()
            : await master.CompanyDivisions.AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => (d.Name, (int?)d.MainCompanyId));

        var mainIds = divisions.Values.Where(v => v.MainCompanyId is not null)
            .Select(v => v.MainCompanyId!.Value).Distinct().ToList();
        var mains = mainIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.MainCompanies.AsNoTracking()
                .Where(c => mainIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);

        var map = new Dictionary<int, DivisionInfo>();
        foreach (var row in productRows)
        {
            // A product with no division, or one whose division row cannot be found, maps to the
            // shared Unclassified entry.
            if (row.CompanyDivisionId is null)
            {
                map[row.Id] = DivisionInfo.Unclassified;
                continue;
            }

            if (!divisions.TryGetValue(row.CompanyDivisionId.Value, out var division))
            {
                map[row.Id] = DivisionInfo.Unclassified;
                continue;
            }

            // A division with no main company, or with a main company that cannot be found, uses
            // its own name as the company name.
            var company = division.MainCompanyId is not null &&
                          mains.TryGetValue(division.MainCompanyId.Value, out var companyName)
                ? companyName
                : division.Name;

            map[row.Id] = new DivisionInfo
            {
                DivisionId = row.CompanyDivisionId.Value,
                CompanyName = company,
                DivisionName = division.Name
            };
        }

        return map;
    }

    /// <summary>
    /// Loads every party, not just those in the range, along with their city, area, route and
    /// salesman names. Each name set is looked up in one query, which is skipped when no party has
    /// that field.
    /// </summary>
    private static async Task<Dictionary<int, PartyMeta>> LoadPartyMetaAsync(MasterDbContext master)
    {
        var parties = await master.Parties.AsNoTracking().ToListAsync();
        var cityIds = parties.Where(p => p.CityId is not null).Select(p => p.CityId!.Value).Distinct().ToList();
        var areaIds = parties.Where(p => p.AreaId is not null).Select(p => p.AreaId!.Value).Distinct().ToList();
        var routeIds = parties.Where(p => p.RootId is not null).Select(p => p.RootId!.Value).Distinct().ToList();
        var salesmanIds = parties.Where(p => p.SalesmanId is not null).Select(p => p.SalesmanId!.Value).Distinct().ToList();

        var cities = cityIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Cities.AsNoTracking().Where(c => cityIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);
        var areas = areaIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Areas.AsNoTracking().Where(a => areaIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name);
        var routes = routeIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Roots.AsNoTracking().Where(r => routeIds.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, r => r.Name);
        var salesmen = salesmanIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name);

        // Names that cannot be resolved become null through GetValueOrDefault, so the row columns
        // show nothing rather than throwing.
        return parties.ToDictionary(p => p.Id, p => new PartyMeta
        {
            PartyName = p.Name,
            CityId = p.CityId,
            AreaId = p.AreaId,
            RouteId = p.RootId,
            SalesmanId = p.SalesmanId,
            CityName = p.CityId is int cid ? cities.GetValueOrDefault(cid) : null,
            AreaName = p.AreaId is int aid ? areas.GetValueOrDefault(aid) : null,
            RouteName = p.RootId is int rid ? routes.GetValueOrDefault(rid) : null,
            SalesmanName = p.SalesmanId is int sid ? salesmen.GetValueOrDefault(sid) : null
        });
    }

    /// <summary>
    /// Unsigned per-line results from ComputeLineValues. NprValue carries the line's cost figure;
    /// CreateRow applies the sign.
    /// </summary>
    private readonly record struct LineValues(
        decimal SaleValue,
        decimal NprValue,
        decimal EprValue,
        decimal PrValue,
        decimal GrossProfit,
        decimal ProfitPercent);

    /// <summary>
    /// Division and company names resolved for a product; DivisionId is what the CompanyIds filter
    /// compares against.
    /// </summary>
    private sealed class DivisionInfo
    {
        public int DivisionId { get; init; }
        public string? DivisionName { get; init; }
        public string CompanyName { get; init; } = string.Empty;

        /// <summary>
        /// One shared instance is used for every product without a resolvable division. Its id of 0
        /// is the only way to select it through CompanyIds.
        /// </summary>
        public static DivisionInfo Unclassified { get; } = new()
        {
            DivisionId = 0,
            CompanyName = "Unclassified",
            DivisionName = null
        };
    }

    /// <summary>
    /// Party name, location and salesman data, held as both ids and names. The ids are used by the
    /// filters and the names by the row columns.
    /// </summary>
    private sealed class PartyMeta
    {
        public string? CityName { get; init; }
        public string? AreaName { get; init; }
        public string? RouteName { get; init; }
        public string? SalesmanName { get; init; }
        public int? CityId { get; init; }
        public int? AreaId { get; init; }
        public int? RouteId { get; init; }
        public int? SalesmanId { get; init; }
        /// <summary>
        /// Defaults to empty so a row never gets a null party name from this object.
        /// </summary>
        public string PartyName { get; init; } = string.Empty;
    }
}
