/*
 * Builds GST analytical sale or purchase reports for the active firm. It loads invoices,
 * credit/debit notes and account-voucher GST entries within a date range and turns them into flat
 * source lines. Those lines are then grouped tax-wise, HSN-wise or party-wise, in either detail or
 * summary form. BuildAsync calls LoadLinesAsync, which reads the master lookups once and passes
 * them to the side-specific loader and then to the account-voucher loader; both append to one
 * shared list. Every invoice or note line gets its inter-state flag and place of supply from
 * ResolvePartyTax. When no product filter is set, AlignToDocumentTaxable spreads document-level
 * discount and other charges over the lines. Return lines are negated, so the sums in each
 * grouping net them against the documents.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// GST analytic sale / purchase reports for the active firm.
/// </summary>
public sealed class GstAnalyticalReportBuilder
{
    /// <summary>
    /// Source of the year context (documents) and master context (parties, products, HSN, states,
    /// cities) opened for each load.
    /// </summary>
    private readonly IDatabaseManager _db;
    /// <summary>
    /// Supplies the active firm's GSTIN and state, which ResolvePartyTax compares against each
    /// party.
    /// </summary>
    private readonly IFirmContextService _firm;
    /// <summary>
    /// Used only for the GSTIN-based inter-state test in ResolvePartyTax.
    /// </summary>
    private readonly IGSTEngine _gstEngine;

    public GstAnalyticalReportBuilder(
        IDatabaseManager databaseManager,
        IFirmContextService firmContext,
        IGSTEngine gstEngine)
    {
        // Each dependency is required; a null argument throws at construction instead of failing
        // later inside a report run.
        _db = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _firm = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
        _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
    }

    /// <summary>
    /// Entry point. It loads the filtered source lines for one side, then shapes them by kind, and
    /// ReportRunOptions.DetailMode picks summary or detail.
    /// </summary>
    public async Task<List<GstAnalyticalRow>> BuildAsync(
        GstAnalyticalSide side,
        GstAnalyticalKind kind,
        ReportRunOptions options)
    {
        // Only the calendar date of each bound is kept. Document dates are compared inclusively
        // against these midnight values in the loaders.
        var from = options.Filter.FromDate.Date;
        var to = options.Filter.ToDate.Date;
        // A reversed range is swapped instead of yielding an empty report; for example, from 31st
        // and to 1st becomes 1st to 31st.
        if (to < from) (from, to) = (to, from);

        // All loading and the B2B/B2C/CDN filtering finish here, so the shaping methods below only
        // group, round and sort.
        var lines = await LoadLinesAsync(side, from, to, options);
        var summary = options.DetailMode == ReportDetailMode.Summary;

        // An unrecognised kind falls back to the tax-wise detail layout, even when summary mode
        // was requested.
        return kind switch
        {
            GstAnalyticalKind.TaxWise => summary ? SummarizeTaxWise(lines) : DetailTaxWise(lines),
            GstAnalyticalKind.HsnWise => summary ? SummarizeHsnWise(lines) : DetailHsnWise(lines),
            GstAnalyticalKind.PartyWise => summary ? SummarizePartyWise(lines) : DetailPartyWise(lines),
            _ => DetailTaxWise(lines)
        };
    }

    /// <summary>
    /// Loads master data into in-memory dictionaries and collects source lines for one side. The
    /// sale or purchase documents come first, then the account-voucher lines, and the
    /// supply-section filter runs last over the combined list.
    /// </summary>
    private async Task<List<SourceLine>> LoadLinesAsync(
        GstAnalyticalSide side,
        DateTime from,
        DateTime to,
        ReportRunOptions options)
    {
        // Both contexts are disposed when this method returns. The add methods receive the year
        // context and must finish their queries before then, which the awaits ensure.
        using var year = _db.GetActiveYearContext();
        using var master = _db.GetMasterContext();

        // A missing firm GSTIN becomes an empty string, so the GST engine always receives a
        // non-null firm value.
        var firmGstin = _firm.GetActiveFirmGstin() ?? string.Empty;
        var firmStateId = _firm.GetActiveFirm()?.StateId;

        // Cities are read first because the party lookup below resolves each party's city name
        // from this dictionary.
        var cityLookup = (await master.Cities.AsNoTracking()
            .Select(c => new { c.Id, c.Name })
            .ToListAsync())
            .ToDictionary(c => c.Id, c => c.Name ?? "");

        // Each party becomes a PartyInfo keyed by id. The city name is "" when the party has no
        // city or the city id is not found, so later code never sees a null from this lookup.
        var partyLookup = (await master.Parties.AsNoTracking()
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.GSTIN,
                p.StateId,
                p.CityId
            })
            .ToListAsync())
            .ToDictionary(
                p => p.Id,
                p => new PartyInfo(
                    p.Id,
                    p.Name,
                    p.GSTIN,
                    p.StateId,
                    p.CityId,
                    p.CityId.HasValue && cityLookup.TryGetValue(p.CityId.Value, out var cn) ? cn : ""));

        // Products, HSN records and states are keyed by id so CreateLine and ResolvePartyTax can
        // resolve them without further queries.
        var productLookup = (await master.Products.AsNoTracking()
            .Select(p => new ProductInfo(p.Id, p.ItemName, p.HSNId, p.PrimaryUnit))
            .ToListAsync())
            .ToDictionary(p => p.Id);

        var hsnLookup = (await master.HSNs.AsNoTracking()
            .ToListAsync())
            .ToDictionary(h => h.Id);

        var stateLookup = (await master.States.AsNoTracking()
            .Select(s => new StateInfo(s.Id, s.Name, s.GSTCode))
            .ToListAsync())
            .ToDictionary(s => s.Id);

        // An empty or null id list means no filter (null), not "match nothing". The filter methods
        // test for null before calling Contains.
        var partyFilter = options.PartyIds is { Count: > 0 } ? options.PartyIds.ToHashSet() : null;
        var productFilter = options.ProductIds is { Count: > 0 } ? options.ProductIds.ToHashSet() : null;
        var cityFilter = options.CityIds is { Count: > 0 } ? options.CityIds.ToHashSet() : null;
        var lines = new List<SourceLine>();

        // Only one side's documents are loaded. A purchase report never reads sales invoices or
        // credit notes, and a sale report never reads purchases or debit notes.
        if (side == GstAnalyticalSide.Sale)
            await AddSaleLinesAsync(
                year, from, to, lines, partyLookup, productLookup, hsnLookup, stateLookup,
                firmGstin, firmStateId, partyFilter, productFilter, cityFilter,
                options.IncludeStockOnlyDocuments, options.IncludeSales, options.IncludeSalesReturn);
        else
            await AddPurchaseLinesAsync(
                year, from, to, lines, partyLookup, productLookup, hsnLookup, stateLookup,
                firmGstin, firmStateId, partyFilter, productFilter, cityFilter,
                options.IncludeStockOnlyDocuments, options.IncludePurchase, options.IncludePurchaseReturn);

        // Account-voucher GST entries are always considered for the chosen side. The invoice flag
        // governs ordinary entries, and the return flag governs reduction entries.
        AddAccountVoucherLines(
            year, from, to, side, lines, partyLookup, stateLookup,
            firmGstin, firmStateId, partyFilter, cityFilter,
            includeDocuments: side == GstAnalyticalSide.Sale ? options.IncludeSales : options.IncludePurchase,
            includeReturns: side == GstAnalyticalSide.Sale ? options.IncludeSalesReturn : options.IncludePurchaseReturn);

        // Runs last, so B2B/B2C/CDN selection also applies to account-voucher lines.
        return FilterByGstSupplySection(lines, options);
    }

    /// <summary>
    /// B2B = counterparties with a GSTIN;
    /// B2C = blank GSTIN.
    /// CDN = credit / debit notes (returns, account CN/DN) against either bucket.
    /// </summary>
    private static List<SourceLine> FilterByGstSupplySection(List<SourceLine> lines, ReportRunOptions options)
    {
        // When all three sections are selected, the original list is returned unchanged without
        // copying.
        if (options.IncludeGstB2B && options.IncludeGstB2C && options.IncludeGstCdn)
            return lines;

        return lines.Where(line =>
        {
            // The CDN test comes before the GSTIN test. A return to a registered party therefore
            // appears only when CDN is selected, and the B2B flag does not affect it.
            if (IsCdnEntry(line.EntryType))
                return options.IncludeGstCdn;

            // A GSTIN shorter than two characters counts as blank and puts the line in B2C,
            // matching the length rule in ResolvePartyTax.
            var hasGstin = !string.IsNullOrWhiteSpace(line.GSTIN) && line.GSTIN.Length >= 2;
            return hasGstin ? options.IncludeGstB2B : options.IncludeGstB2C;
        }).ToList();
    }

    /// <summary>
    /// For the entry types built in this class, "Sale Return" and "Purchase Return" match on
    /// "Return", and both account-voucher types match by exact name. "Sale" and "Purchase" do not
    /// match.
    /// </summary>
    private static bool IsCdnEntry(string entryType) =>
        entryType.Contains("Return", StringComparison.OrdinalIgnoreCase)
        || entryType.Equals("Account CN", StringComparison.OrdinalIgnoreCase)
        || entryType.Equals("Account DN/Exp", StringComparison.OrdinalIgnoreCase)
        || entryType.Contains("Credit", StringComparison.OrdinalIgnoreCase)
        || entryType.Contains("Debit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both filters must pass. A null filter passes every party, and a party with no city fails
    /// whenever a city filter is active.
    /// </summary>
    private static bool PassesPartyCityFilter(
        PartyInfo party,
        HashSet<int>? partyFilter,
        HashSet<int>? cityFilter)
    {
        if (partyFilter is not null && !partyFilter.Contains(party.Id))
            return false;
        if (cityFilter is not null
            && (!party.CityId.HasValue || !cityFilter.Contains(party.CityId.Value)))
            return false;
        return true;
    }

    /// <summary>
    /// Appends sales invoice lines and credit-note lines, each restricted to the date range,
    /// party/city filter and product filter. Both document kinds go through the same party tax
    /// resolution and taxable alignment before CreateLine builds each row.
    /// </summary>
    private async Task AddSaleLinesAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        List<SourceLine> lines,
        Dictionary<int, PartyInfo> partyLookup,
        Dictionary<int, ProductInfo> productLookup,
        Dictionary<int, HSN> hsnLookup,
        Dictionary<int, StateInfo> stateLookup,
        string firmGstin,
        int? firmStateId,
        HashSet<int>? partyFilter,
        HashSet<int>? productFilter,
        HashSet<int>? cityFilter,
        bool includeStockOnly,
        bool includeSales,
        bool includeReturns)
    {
        // The stock-only series ids are loaded once and used to include or exclude stock-only
        // invoices according to includeStockOnly.
        var stockOnlySeries = StockOnlySeriesHelper.Load(year);

        if (includeSales)
        {
            var sales = await StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking()
                .Include(si => si.Items)
                .Where(si => si.InvoiceDate >= from && si.InvoiceDate <= to), stockOnlySeries.StockOnlySalesSeriesIds, includeStockOnly)
                .ToListAsync();

            foreach (var inv in sales)
            {
                // Invoices whose party is missing from the master lookup are skipped entirely, as
                // are parties outside the party/city filter.
                if (!partyLookup.TryGetValue(inv.PartyId, out var party) || !PassesPartyCityFilter(party, partyFilter, cityFilter))
                    continue;

                var tax = ResolvePartyTax(party, firmGstin, firmStateId, stateLookup);
                // The tuple keeps already-signed taxable, GST and quantity, because a sales
                // invoice can mix normal and return lines.
                var lineItems = new List<(ObtaVex.Models.SalesInvoiceItem Item, decimal Taxable, decimal Gst, decimal Qty)>();
                foreach (var item in inv.Items ?? [])
                {
                    if (productFilter is not null && !productFilter.Contains(item.ProductId))
                        continue;
                    // A return line inside an invoice is negated here. CreateLine is then called
                    // with its default sign of 1, so the sign is not applied twice.
                    var sign = item.IsReturnLine ? -1m : 1m;
                    // Line taxable is derived as amount minus GST. For example, Amount 1180 with
                    // GSTAmount 180 gives taxable 1000; free quantity is added to billed quantity.
                    lineItems.Add((item, sign * (item.Amount - item.GSTAmount), sign * item.GSTAmount, sign * (item.Qty + item.FreeQty)));
                }

                var taxableList = lineItems.Select(t => t.Taxable).ToList();
                // Alignment to the invoice total happens only without a product filter. With a
                // filter the kept lines cover just part of the document, so forcing them to the
                // full document taxable would misstate them.
                if (productFilter is null)
                    taxableList = AlignToDocumentTaxable(
                        taxableList,
                        InvoiceGstTaxable(inv.SubTotal, inv.Discount, inv.OtherCharges));

                for (var i = 0; i < lineItems.Count; i++)
                {
                    // The quantity taken from the tuple is already signed for return lines.
                    var (item, _, _, qtyDoc) = lineItems[i];
                    lines.Add(CreateLine(
                        "Sale",
                        inv.Id,
                        inv.InvoiceNo,
                        inv.InvoiceDate,
                        party,
                        tax,
                        item.ProductId,
                        qtyDoc,
                        item.GSTRate,
                        taxableList[i],
                        lineItems[i].Gst,
                        productLookup,
                        hsnLookup));
                }
            }
        }

        if (!includeReturns)
            return;

        // Credit notes are read on their note date with the same inclusive range. No stock-only
        // filtering is applied to them.
        var returns = await year.CreditNotes.AsNoTracking()
            .Include(cn => cn.Items)
            .Where(cn => cn.NoteDate >= from && cn.NoteDate <= to)
            .ToListAsync();

        foreach (var cn in returns)
        {
            if (!partyLookup.TryGetValue(cn.PartyId, out var party) || !PassesPartyCityFilter(party, partyFilter, cityFilter))
                continue;

            var tax = ResolvePartyTax(party, firmGstin, firmStateId, stateLookup);
            // Items are filtered before the taxable list is built, so taxableList indexes line up
            // with items in the loop below.
            var items = (cn.Items ?? []).Where(item => productFilter is null || productFilter.Contains(item.ProductId)).ToList();
            // Credit-note line taxable starts from the item Amount as stored, without subtracting
            // GSTAmount as the invoice path does.
            var taxableList = items.Select(item => item.Amount).ToList();
            if (productFilter is null)
                taxableList = AlignToDocumentTaxable(
                    taxableList,
                    InvoiceGstTaxable(cn.Amount, cn.FooterDiscount, cn.OtherCharges));

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                lines.Add(CreateLine(
                    "Sale Return",
                    cn.Id,
                    cn.NoteNo,
                    cn.NoteDate,
                    party,
                    tax,
                    item.ProductId,
                    item.Qty + item.FreeQty,
                    item.GSTRate,
                    taxableList[i],
                    item.GSTAmount,
                    productLookup,
                    hsnLookup,
                    sign: -1m));
            }
        }
    }

    /// <summary>
    /// Purchase counterpart of AddSaleLinesAsync. It reads purchase invoices and debit notes with
    /// the same party, city and product filtering and the same alignment, but derives invoice line
    /// taxable from rate and quantity.
    /// </summary>
    private async Task AddPurchaseLinesAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        List<SourceLine> lines,
        Dictionary<int, PartyInfo> partyLookup,
        Dictionary<int, ProductInfo> productLookup,
        Dictionary<int, HSN> hsnLookup,
        Dictionary<int, StateInfo> stateLookup,
        string firmGstin,
        int? firmStateId,
        HashSet<int>? partyFilter,
        HashSet<int>? productFilter,
        HashSet<int>? cityFilter,
        bool includeStockOnly,
        bool includePurchases,
        bool includeReturns)
    {
        var stockOnlySeries = StockOnlySeriesHelper.Load(year);

        if (includePurchases)
        {
            var purchases = await StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking()
                .Include(pi => pi.Items)
                .Where(pi => pi.InvoiceDate >= from && pi.InvoiceDate <= to), stockOnlySeries.StockOnlyPurchaseSeriesIds, includeStockOnly)
                .ToListAsync();

            foreach (var inv in purchases)
            {
                if (!partyLookup.TryGetValue(inv.PartyId, out var party) || !PassesPartyCityFilter(party, partyFilter, cityFilter))
                    continue;

                var tax = ResolvePartyTax(party, firmGstin, firmStateId, stateLookup);
                var lineItems = new List<(ObtaVex.Models.PurchaseInvoiceItem Item, decimal Taxable)>();
                foreach (var item in inv.Items ?? [])
                {
                    if (productFilter is not null && !productFilter.Contains(item.ProductId))
                        continue;
                    // The taxable value is rebuilt from quantity, rate and line discount. For
                    // example, Qty 10 at Rate 50 with Discount 20 gives 480.
                    var taxable = item.Qty * item.Rate - item.Discount;
                    // When the rebuilt value is zero or negative but the line has an amount,
                    // taxable falls back to amount minus GST. For example, Rate 0 with Amount 118
                    // and GST 18 gives 100.
                    if (taxable <= 0 && item.Amount != 0)
                        taxable = item.Amount - item.GSTAmount;
                    lineItems.Add((item, taxable));
                }

                var taxableList = lineItems.Select(t => t.Taxable).ToList();
                // As on the sale side, header discount and other charges are spread over the lines
                // only when every line of the invoice is kept.
                if (productFilter is null)
                    taxableList = AlignToDocumentTaxable(
                        taxableList,
                        InvoiceGstTaxable(inv.SubTotal, inv.Discount, inv.OtherCharges));
                for (var i = 0; i < lineItems.Count; i++)
                {
                    var item = lineItems[i].Item;
                    // Purchase invoice lines are always added with a positive sign; no per-line
                    // return flag is read here.
                    lines.Add(CreateLine(
                        "Purchase",
                        inv.Id,
                        inv.InvoiceNo,
                        inv.InvoiceDate,
                        party,
                        tax,
                        item.ProductId,
                        item.Qty + item.FreeQty,
                        item.GSTRate,
                        taxableList[i],
                        item.GSTAmount,
                        productLookup,
                        hsnLookup));
                }
            }
        }

        if (!includeReturns)
            return;

        // Debit notes are read on their note date within the inclusive range, without stock-only
        // filtering.
        var returns = await year.DebitNotes.AsNoTracking()
            .Include(dn => dn.Items)
            .Where(dn => dn.NoteDate >= from && dn.NoteDate <= to)
            .ToListAsync();

        foreach (var dn in returns)
        {
            if (!partyLookup.TryGetValue(dn.PartyId, out var party) || !PassesPartyCityFilter(party, partyFilter, cityFilter))
                continue;

            var tax = ResolvePartyTax(party, firmGstin, firmStateId, stateLookup);
            var items = (dn.Items ?? []).Where(item => productFilter is null || productFilter.Contains(item.ProductId)).ToList();
            // Debit-note line taxable starts from item Amount, the same as credit notes on the
            // sale side.
            var taxableList = items.Select(item => item.Amount).ToList();
            if (productFilter is null)
                taxableList = AlignToDocumentTaxable(
                    taxableList,
                    InvoiceGstTaxable(dn.Amount, dn.FooterDiscount, dn.OtherCharges));
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                lines.Add(CreateLine(
                    "Purchase Return",
                    dn.Id,
                    dn.NoteNo,
                    dn.NoteDate,
                    party,
                    tax,
                    item.ProductId,
                    item.Qty + item.FreeQty,
                    item.GSTRate,
                    taxableList[i],
                    item.GSTAmount,
                    productLookup,
                    hsnLookup,
                    sign: -1m));
            }
        }
    }

    /// <summary>
    /// Adds GST lines posted through account vouchers for the matching side: Output for sales and
    /// Input for purchases. Reductions are controlled by the returns flag and other entries by the
    /// documents flag.
    /// </summary>
    private void AddAccountVoucherLines(
        YearDbContext year,
        DateTime from,
        DateTime to,
        GstAnalyticalSide side,
        List<SourceLine> lines,
        Dictionary<int, PartyInfo> partyLookup,
        Dictionary<int, StateInfo> stateLookup,
        string firmGstin,
        int? firmStateId,
        HashSet<int>? partyFilter,
        HashSet<int>? cityFilter,
        bool includeDocuments,
        bool includeReturns)
    {
        // With neither flag set, the voucher helper is not called at all.
        if (!includeDocuments && !includeReturns)
            return;

        var wantSide = side == GstAnalyticalSide.Sale ? GstReportSide.Output : GstReportSide.Input;
        var entries = AccountVoucherGstReportHelper.LoadLines(year, from, to)
            .Where(l => l.Side == wantSide);

        foreach (var entry in entries)
        {
            // A reduction entry needs includeReturns, and any other entry needs includeDocuments.
            if (entry.IsReduction ? !includeReturns : !includeDocuments)
                continue;

            // An entry whose party is not in the master lookup is still reported, using a blank
            // placeholder party. This happens only when no party or city filter is active, since
            // such a party could not be shown to match.
            if (!partyLookup.TryGetValue(entry.PartyId, out var party))
            {
                if (partyFilter is not null || cityFilter is not null)
                    continue;
                party = new PartyInfo(entry.PartyId, "", null, null, null, "");
            }
            else if (!PassesPartyCityFilter(party, partyFilter, cityFilter))
                continue;

            // The placeholder party has no GSTIN or state, so it resolves as intra-state with an
            // empty place of supply.
            var tax = ResolvePartyTax(party, firmGstin, firmStateId, stateLookup);
            decimal cgst = entry.CgstAmount;
            decimal sgst = entry.SgstAmount;
            decimal igst = entry.IgstAmount;
            // When the entry carries only a total GST with no components, the total is split by
            // the party's inter-state status. For example, 180 intra-state becomes CGST 90 and
            // SGST 90.
            if (cgst == 0 && sgst == 0 && igst == 0 && entry.GstAmount != 0)
                SplitGst(entry.GstAmount, tax.IsInterState, out cgst, out sgst, out igst);

            // Amounts are taken from the entry as given and not negated here. Unlike document
            // lines, these lines have DocumentId 0 and ProductId 0.
            lines.Add(new SourceLine
            {
                EntryType = entry.IsReduction ? "Account CN" : "Account DN/Exp",
                DocumentId = 0,
                DocumentNo = entry.DocumentNo,
                DocumentDate = entry.DocumentDate,
                PartyId = entry.PartyId,
                PartyName = party.Name ?? "",
                City = party.CityName ?? "",
                GSTIN = tax.Gstin,
                IsInterState = tax.IsInterState,
                PlaceOfSupply = tax.PlaceOfSupply,
                ProductName = string.IsNullOrWhiteSpace(entry.Description)
                    ? "Account Voucher"
                    : entry.Description,
                HSNCode = string.IsNullOrWhiteSpace(entry.HsnCode) ? "" : entry.HsnCode.Trim(),
                HsnDescription = entry.Description,
                UQC = "NOS",
                Qty = entry.Qty,
                GSTRate = entry.GstRate,
                TaxableAmount = entry.TaxableAmount,
                CGSTAmount = cgst,
                SGSTAmount = sgst,
                IGSTAmount = igst,
                GSTAmount = entry.GstAmount
            });
        }
    }

    /// <summary>
    /// Builds one SourceLine from a document line. It resolves the product name, unit and HSN from
    /// the lookups and applies sign to quantity, taxable and GST, so the CGST/SGST/IGST split
    /// carries the same sign.
    /// </summary>
    private SourceLine CreateLine(
        string entryType,
        int documentId,
        string documentNo,
        DateTime documentDate,
        PartyInfo party,
        PartyTaxInfo tax,
        int productId,
        decimal qty,
        decimal gstRate,
        decimal taxable,
        decimal gstAmount,
        Dictionary<int, ProductInfo> productLookup,
        Dictionary<int, HSN> hsnLookup,
        decimal sign = 1)
    {
        // Defaults are used when the product is missing from the lookup: blank name and HSN, and
        // unit "NOS".
        var productName = "";
        var hsnCode = "";
        var hsnDesc = "";
        var uqc = "NOS";
        if (productLookup.TryGetValue(productId, out var product))
        {
            productName = product.ItemName ?? "";
            uqc = string.IsNullOrWhiteSpace(product.PrimaryUnit) ? "NOS" : product.PrimaryUnit;
            // HSN details are filled only when the product has an HSN id that exists in the
            // lookup; otherwise they stay blank and the HSN reports show "N/A".
            if (product.HSNId is { } hsnId && hsnLookup.TryGetValue(hsnId, out var hsn))
            {
                hsnCode = hsn.Code ?? "";
                hsnDesc = hsn.Description ?? "";
            }
        }

        // The split is made on the signed amount. A return with GST 18 intra-state gives CGST -9
        // and SGST -9. Because each half is rounded, 10.01 splits to 5.00 and 5.00 under
        // Math.Round's default midpoint-to-even rule while GSTAmount stays 10.01.
        SplitGst(gstAmount * sign, tax.IsInterState, out var cgst, out var sgst, out var igst);

        return new SourceLine
        {
            EntryType = entryType,
            DocumentId = documentId,
            DocumentNo = documentNo,
            DocumentDate = documentDate,
            PartyId = party.Id,
            PartyName = party.Name,
            City = party.CityName ?? "",
            GSTIN = tax.Gstin,
            IsInterState = tax.IsInterState,
            PlaceOfSupply = tax.PlaceOfSupply,
            ProductId = productId,
            ProductName = productName,
            HSNCode = hsnCode,
            HsnDescription = hsnDesc,
            UQC = uqc,
            Qty = qty * sign,
            GSTRate = gstRate,
            TaxableAmount = taxable * sign,
            CGSTAmount = cgst,
            SGSTAmount = sgst,
            IGSTAmount = igst,
            GSTAmount = gstAmount * sign
        };
    }

    /// <summary>
    /// Party master data needed for reporting. CityName is already resolved from the city lookup
    /// when the party dictionary is built.
    /// </summary>
    private sealed record PartyInfo(
        int Id,
        string Name,
        string? Gstin,
        int? StateId,
        int? CityId,
        string? CityName);

    private sealed record ProductInfo(
        int Id,
        string? ItemName,
        int? HSNId,
        string? PrimaryUnit);

    private sealed record StateInfo(
        int Id,
        string? Name,
        string? GstCode);

    /// <summary>
    /// Per-party tax outcome: the GSTIN ("" when absent), whether supply is inter-state, and the
    /// formatted place of supply ("" when the state is unknown).
    /// </summary>
    private sealed record PartyTaxInfo(
        string Gstin,
        bool IsInterState,
        string PlaceOfSupply);

    /// <summary>
    /// One report line before grouping, with amounts already signed: returns and return lines are
    /// negative. Every report layout below is built only from these values.
    /// </summary>
    private sealed class SourceLine
    {
        public string EntryType { get; set; } = "";
        public int DocumentId { get; set; }
        public string DocumentNo { get; set; } = "";
        public DateTime? DocumentDate { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; } = "";
        public string City { get; set; } = "";
        public string GSTIN { get; set; } = "";
        public bool IsInterState { get; set; }
        public string PlaceOfSupply { get; set; } = "";
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string HSNCode { get; set; } = "";
        public string HsnDescription { get; set; } = "";
        public string UQC { get; set; } = "NOS";
        public decimal Qty { get; set; }
        public decimal GSTRate { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
        public decimal GSTAmount { get; set; }
    }

    /// <summary>
    /// One row per document and GST rate. The key carries every field copied into the row, so the
    /// values in each group are uniform; a two-rate invoice gives two rows.
    /// </summary>
    private static List<GstAnalyticalRow> DetailTaxWise(List<SourceLine> lines) =>
        [.. lines.GroupBy(l => new { l.EntryType, l.DocumentId, l.DocumentNo, l.DocumentDate, l.PartyId, l.PartyName, l.City, l.GSTIN, l.GSTRate, l.IsInterState, l.PlaceOfSupply })
            .Select(g => ToAggregatedDocRow(g.First(), g))
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ThenBy(r => r.GSTRate)];

    /// <summary>
    /// One row per GST rate across all documents. InvoiceCount counts distinct documents in that
    /// rate, so an invoice with two rates is counted under both.
    /// </summary>
    private static List<GstAnalyticalRow> SummarizeTaxWise(List<SourceLine> lines) =>
        [.. lines.GroupBy(l => l.GSTRate)
            .Select(g => new GstAnalyticalRow
            {
                GSTRate = g.Key,
                InvoiceCount = DistinctDocs(g),
                Qty = Math.Round(g.Sum(x => x.Qty), 2),
                TaxableAmount = Math.Round(g.Sum(x => x.TaxableAmount), 2),
                CGSTAmount = Math.Round(g.Sum(x => x.CGSTAmount), 2),
                SGSTAmount = Math.Round(g.Sum(x => x.SGSTAmount), 2),
                IGSTAmount = Math.Round(g.Sum(x => x.IGSTAmount), 2),
                GSTAmount = Math.Round(g.Sum(x => x.GSTAmount), 2),
                InvoiceValue = Math.Round(g.Sum(x => x.TaxableAmount + x.GSTAmount), 2)
            })
            .OrderBy(r => r.GSTRate)];

    /// <summary>
    /// No grouping: each source line becomes its own row with InvoiceCount 1, sorted by HSN code,
    /// then date and number.
    /// </summary>
    private static List<GstAnalyticalRow> DetailHsnWise(List<SourceLine> lines) =>
        [.. lines.Select(l => new GstAnalyticalRow
            {
                EntryType = l.EntryType,
                DocumentId = l.DocumentId,
                DocumentNo = l.DocumentNo,
                DocumentDate = l.DocumentDate,
                PartyId = l.PartyId,
                PartyName = l.PartyName,
                City = l.City,
                GSTIN = l.GSTIN,
                ProductName = l.ProductName,
                HSNCode = string.IsNullOrWhiteSpace(l.HSNCode) ? "N/A" : l.HSNCode,
                Description = l.HsnDescription,
                UQC = l.UQC,
                Qty = Math.Round(l.Qty, 2),
                GSTRate = l.GSTRate,
                TaxableAmount = Math.Round(l.TaxableAmount, 2),
                CGSTAmount = Math.Round(l.CGSTAmount, 2),
                SGSTAmount = Math.Round(l.SGSTAmount, 2),
                IGSTAmount = Math.Round(l.IGSTAmount, 2),
                GSTAmount = Math.Round(l.GSTAmount, 2),
                InvoiceValue = Math.Round(l.TaxableAmount + l.GSTAmount, 2),
                IsInterState = l.IsInterState,
                PlaceOfSupply = l.PlaceOfSupply,
                InvoiceCount = 1
            })
            .OrderBy(r => r.HSNCode)
            .ThenBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)];

    /// <summary>
    /// Groups by HSN code (blank becomes "N/A") and rate. Description and unit come from the first
    /// line in each group, so lines that share a code but differ in unit still show one unit.
    /// </summary>
    private static List<GstAnalyticalRow> SummarizeHsnWise(List<SourceLine> lines) =>
        [.. lines.GroupBy(l => new
            {
                Hsn = string.IsNullOrWhiteSpace(l.HSNCode) ? "N/A" : l.HSNCode,
                l.GSTRate
            })
            .Select(g =>
            {
                // Lines with a blank HSN are grouped together under "N/A", whatever their
                // products.
                var first = g.First();
                return new GstAnalyticalRow
                {
                    HSNCode = g.Key.Hsn,
                    Description = first.HsnDescription,
                    UQC = first.UQC,
                    GSTRate = g.Key.GSTRate,
                    Qty = Math.Round(g.Sum(x => x.Qty), 2),
                    InvoiceCount = DistinctDocs(g),
                    TaxableAmount = Math.Round(g.Sum(x => x.TaxableAmount), 2),
                    CGSTAmount = Math.Round(g.Sum(x => x.CGSTAmount), 2),
                    SGSTAmount = Math.Round(g.Sum(x => x.SGSTAmount), 2),
                    IGSTAmount = Math.Round(g.Sum(x => x.IGSTAmount), 2),
                    GSTAmount = Math.Round(g.Sum(x => x.GSTAmount), 2),
                    InvoiceValue = Math.Round(g.Sum(x => x.TaxableAmount + x.GSTAmount), 2)
                };
            })
            .OrderBy(r => r.HSNCode)
            .ThenBy(r => r.GSTRate)];

    /// <summary>
    /// One row per document with all rates combined. The rate key is left out, so a single rate is
    /// chosen by DominantRate.
    /// </summary>
    private static List<GstAnalyticalRow> DetailPartyWise(List<SourceLine> lines) =>
        [.. lines.GroupBy(l => new
            {
                l.EntryType,
                l.DocumentId,
                l.DocumentNo,
                l.DocumentDate,
                l.PartyId,
                l.PartyName,
                l.City,
                l.GSTIN,
                l.IsInterState,
                l.PlaceOfSupply
            })
            .Select(g =>
            {
                var first = g.First();
                // Taxable and GST are rounded before being added, so InvoiceValue is the sum of
                // the two rounded figures.
                var taxable = Math.Round(g.Sum(x => x.TaxableAmount), 2);
                var gst = Math.Round(g.Sum(x => x.GSTAmount), 2);
                return new GstAnalyticalRow
                {
                    EntryType = first.EntryType,
                    DocumentId = first.DocumentId,
                    DocumentNo = first.DocumentNo,
                    DocumentDate = first.DocumentDate,
                    PartyId = first.PartyId,
                    PartyName = first.PartyName,
                    City = first.City,
                    GSTIN = first.GSTIN,
                    IsInterState = first.IsInterState,
                    PlaceOfSupply = first.PlaceOfSupply,
                    InvoiceCount = 1,
                    TaxableAmount = taxable,
                    CGSTAmount = Math.Round(g.Sum(x => x.CGSTAmount), 2),
                    SGSTAmount = Math.Round(g.Sum(x => x.SGSTAmount), 2),
                    IGSTAmount = Math.Round(g.Sum(x => x.IGSTAmount), 2),
                    GSTAmount = gst,
                    InvoiceValue = taxable + gst,
                    GSTRate = DominantRate(g.Select(x => x.GSTRate))
                };
            })
            .OrderBy(r => r.PartyName)
            .ThenBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)];

    /// <summary>
    /// One row per party identity (id, name, city, GSTIN). Documents of all types, returns
    /// included, are netted into the party total.
    /// </summary>
    private static List<GstAnalyticalRow> SummarizePartyWise(List<SourceLine> lines) =>
        [.. lines.GroupBy(l => new { l.PartyId, l.PartyName, l.City, l.GSTIN })
            .Select(g => new GstAnalyticalRow
            {
                PartyId = g.Key.PartyId,
                PartyName = g.Key.PartyName,
                City = g.Key.City,
                GSTIN = g.Key.GSTIN,
                InvoiceCount = DistinctDocs(g),
                Qty = Math.Round(g.Sum(x => x.Qty), 2),
                TaxableAmount = Math.Round(g.Sum(x => x.TaxableAmount), 2),
                CGSTAmount = Math.Round(g.Sum(x => x.CGSTAmount), 2),
                SGSTAmount = Math.Round(g.Sum(x => x.SGSTAmount), 2),
                IGSTAmount = Math.Round(g.Sum(x => x.IGSTAmount), 2),
                GSTAmount = Math.Round(g.Sum(x => x.GSTAmount), 2),
                InvoiceValue = Math.Round(g.Sum(x => x.TaxableAmount + x.GSTAmount), 2)
            })
            .OrderBy(r => r.PartyName)];

    /// <summary>
    /// Shared by the tax-wise detail layout. Because that grouping key includes GSTRate, taking the
    /// rate from the first line represents the whole group.
    /// </summary>
    private static GstAnalyticalRow ToAggregatedDocRow(SourceLine first, IEnumerable<SourceLine> group)
    {
        var taxable = Math.Round(group.Sum(x => x.TaxableAmount), 2);
        var gst = Math.Round(group.Sum(x => x.GSTAmount), 2);
        return new GstAnalyticalRow
        {
            EntryType = first.EntryType,
            DocumentId = first.DocumentId,
            DocumentNo = first.DocumentNo,
            DocumentDate = first.DocumentDate,
            PartyId = first.PartyId,
            PartyName = first.PartyName,
            City = first.City,
            GSTIN = first.GSTIN,
            IsInterState = first.IsInterState,
            PlaceOfSupply = first.PlaceOfSupply,
            GSTRate = first.GSTRate,
            Qty = Math.Round(group.Sum(x => x.Qty), 2),
            TaxableAmount = taxable,
            CGSTAmount = Math.Round(group.Sum(x => x.CGSTAmount), 2),
            SGSTAmount = Math.Round(group.Sum(x => x.SGSTAmount), 2),
            IGSTAmount = Math.Round(group.Sum(x => x.IGSTAmount), 2),
            GSTAmount = gst,
            InvoiceValue = taxable + gst,
            InvoiceCount = 1
        };
    }

    /// <summary>
    /// Document taxable base used for alignment. For example, 1000 subtotal less 50 discount plus
    /// 20 other charges gives 970.
    /// </summary>
    private static decimal InvoiceGstTaxable(decimal grossOrLineTaxable, decimal discount, decimal otherCharges) =>
        grossOrLineTaxable - discount + otherCharges;

    /// <summary>
    /// A party GSTIN decides inter-state supply; without one the party and firm states are compared.
    /// </summary>
    private PartyTaxInfo ResolvePartyTax(
        PartyInfo party,
        string firmGstin,
        int? firmStateId,
        Dictionary<int, StateInfo> stateLookup)
    {
        // The party GSTIN is carried to the line as "", never null, and drives the B2B/B2C test
        // later.
        var gstin = party.Gstin ?? "";
        bool isInterState;
        // The GSTIN rule needs at least two characters, matching FilterByGstSupplySection, so a
        // one-character value falls back to the state comparison.
        if (!string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2)
            isInterState = _gstEngine.IsInterStateTransaction(gstin, firmGstin);
        else
            isInterState = party.StateId.HasValue
                && firmStateId.HasValue
                && party.StateId.Value != firmStateId.Value;
        string placeOfSupply = "";
        // The place of supply is shown whenever the party's state is known, whether or not the
        // party has a GSTIN.
        if (party.StateId is { } stateId && stateLookup.TryGetValue(stateId, out var state))
            placeOfSupply = GstReturnFormatting.FormatPlaceOfSupply(state.GstCode, state.Name);

        return new PartyTaxInfo(gstin, isInterState, placeOfSupply);
    }

    private static List<decimal> AlignToDocumentTaxable(
        IReadOnlyList<decimal> lineTaxables,
        decimal documentTaxable)
    {
        // An empty list stays empty; a document-level difference cannot be placed without lines.
        if (lineTaxables.Count == 0)
            return [];

        var delta = documentTaxable - lineTaxables.Sum();
        // When the lines already match, a copy is returned unchanged.
        if (delta == 0)
            return [.. lineTaxables];

        // Absolute values are used as weights so negative (return) lines still receive a share in
        // proportion to their size.
        var weights = lineTaxables.Select(Math.Abs).ToList();
        var weightSum = weights.Sum();
        var result = new List<decimal>(lineTaxables.Count);
        var allocated = 0m;
        for (var i = 0; i < lineTaxables.Count; i++)
        {
            // When every line is zero, the first iteration takes the whole gap and later lines get
            // 0, because allocated already equals delta.
            var portion = i == lineTaxables.Count - 1 || weightSum == 0
                ? delta - allocated
                : Math.Round(delta * weights[i] / weightSum, 2);
            allocated += portion;
            result.Add(lineTaxables[i] + portion);
        }

        return result;
    }

    /// <summary>
    /// A document is identified by type, id and number together. Account-voucher lines all have id
    /// 0 and are told apart by number, and a sale and a return with the same id stay separate.
    /// </summary>
    private static int DistinctDocs(IEnumerable<SourceLine> lines) =>
        lines.Select(x => (x.EntryType, x.DocumentId, x.DocumentNo)).Distinct().Count();

    /// <summary>
    /// Zero and negative rates are ignored. Ties go to the rate seen first because the ordering is
    /// stable, and with no positive rate the result is 0.
    /// </summary>
    private static decimal DominantRate(IEnumerable<decimal> rates) =>
        rates.Where(r => r > 0)
            .GroupBy(r => r)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

    /// <summary>
    /// Inter-state GST goes entirely to IGST. Intra-state GST is halved, and each half is rounded
    /// to two decimals separately.
    /// </summary>
    private static void SplitGst(decimal gstAmount, bool isInterState, out decimal cgst, out decimal sgst, out decimal igst)
    {
        if (isInterState)
        {
            cgst = 0m;
            sgst = 0m;
            igst = Math.Round(gstAmount, 2);
            return;
        }

        var half = Math.Round(gstAmount / 2m, 2);
        cgst = half;
        sgst = half;
        igst = 0m;
    }
}
