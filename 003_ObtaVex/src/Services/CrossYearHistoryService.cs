/*
 * Reads sales, purchase, credit-note and challan rows for a party, a product or a party–product
 * pair across several financial years, and shapes them into history lists, totals and last-value
 * lookups. The history methods first resolve year ids through IDatabaseManager and open a fresh
 * unfiltered year context per call. They run one query per document kind, merge the results in
 * memory and sort them. Party names and cities come from a separate master context. The two
 * summary methods reuse GetPartyHistory and GetItemHistory. The product summary and the last
 * free-qty and last-rate lookups run raw PostgreSQL through Dapper, and the two lookups share
 * static caches across every instance.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Party and item history across financial years. History needs rows across
/// the current year **and** past years, so it always uses the unfiltered
/// <see cref="YearDbContext"/>.
///
/// Connection model: a fresh <see cref="YearDbContext"/> is created per call
/// via <see cref="IDatabaseManager.GetUnfilteredYearContext"/> so that
/// concurrent callers don't share one context instance.
/// </summary>
public class CrossYearHistoryService : ICrossYearHistoryService
{
    /// <summary>
    /// Source of financial-year ids and of the year and master contexts. The constructor guarantees
    /// it is non-null.
    /// </summary>
    private readonly IDatabaseManager _dbManager;

    // ------------------------------------------------------------------
    // Last free-qty / last-rate caches
    // Keyed by (partyId, productId). Each entry holds the value found on the
    // most recent invoice for that party–product pair. TTL-based: a hit is used
    // while it is no older than LastFreeCacheTtl; expired entries are re-queried.
    // Protected by a plain ConcurrentDictionary — no lock needed on reads.
    // ------------------------------------------------------------------
    private sealed class CacheEntry
    {
        public decimal Value { get; init; }
        /// <summary>
        /// UTC tick count taken when the entry was written. Lookups compare it with
        /// DateTime.UtcNow.Ticks to decide whether the entry is still fresh.
        /// </summary>
        public long CachedAtTicks { get; init; }
    }

    /// <summary>
    /// Static, so every instance of the service in the process shares it. The class only adds or
    /// overwrites entries and never removes them, so a stale entry stays until the same pair is
    /// queried again.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        (int partyId, int productId), CacheEntry> LastFreeCache = new();

    /// <summary>
    /// Kept separate from LastFreeCache so that a rate and a free quantity for the same (party,
    /// product) key don't overwrite each other. It is checked against the same TTL.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        (int partyId, int productId), CacheEntry> LastRateCache = new();

    /// <summary>
    /// Used by both caches. An entry written 90 seconds ago is returned as is, and one written 121
    /// seconds ago triggers a fresh query that overwrites it.
    /// </summary>
    private static readonly TimeSpan LastFreeCacheTtl = TimeSpan.FromMinutes(2);

    public CrossYearHistoryService(IDatabaseManager dbManager)
    {
        // Fails fast on a null manager so that later calls never need to check it.
        _dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
    }

    /// <inheritdoc />
    public async Task<List<PartyTransactionHistory>> GetPartyHistory(
        int partyId,
        int yearsBack = 5,
        TransactionType? type = null)
    {
        // With no year ids there is nothing to search, so the method returns an empty list before
        // opening any context.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return new();

        // Open a fresh per-request context so concurrent loads never share
        // one context instance.
        await using var context = _dbManager.GetUnfilteredYearContext();

        // Sales and purchases are collected here and sorted together at the end.
        var results = new List<PartyTransactionHistory>();

        // A null type means both kinds. Sale or Purchase selects one kind, and any other
        // TransactionType value matches neither branch and yields an empty list.
        if (type == null || type == TransactionType.Sale)
        {
            // FinancialYear holds the numeric year id as text, not a label. ItemCount is counted
            // inside the database query, so the line items are never loaded.
            var salesList = await context.SalesInvoices
                .AsNoTracking()
                .Where(si => fyIds.Contains(si.FinancialYearId) && si.PartyId == partyId)
                .Select(si => new PartyTransactionHistory
                {
                    FinancialYear = si.FinancialYearId.ToString(),
                    InvoiceDate = si.InvoiceDate,
                    InvoiceNo = si.InvoiceNo,
                    Type = TransactionType.Sale,
                    NetAmount = si.NetTotal,
                    TaxAmount = si.GSTAmount,
                    ItemCount = si.Items.Count
                })
                .ToListAsync();
            results.AddRange(salesList);
        }

        if (type == null || type == TransactionType.Purchase)
        {
            var purchasesList = await context.PurchaseInvoices
                .AsNoTracking()
                .Where(pi => fyIds.Contains(pi.FinancialYearId) && pi.PartyId == partyId)
                .Select(pi => new PartyTransactionHistory
                {
                    FinancialYear = pi.FinancialYearId.ToString(),
                    InvoiceDate = pi.InvoiceDate,
                    InvoiceNo = pi.InvoiceNo,
                    Type = TransactionType.Purchase,
                    NetAmount = pi.NetTotal,
                    TaxAmount = pi.GSTAmount,
                    ItemCount = pi.Items.Count
                })
                .ToListAsync();
            results.AddRange(purchasesList);
        }

        // Sorting happens in memory after both queries. OrderByDescending is stable, so on the
        // same InvoiceDate the sales rows, added first, stay ahead of the purchases.
        return results
            .OrderByDescending(r => r.InvoiceDate)
            .ToList();
    }

    /// <inheritdoc />
    public Task<List<ItemTransactionHistory>> GetItemHistory(
        int productId,
        int yearsBack = 5,
        TransactionType? type = null)
        => GetItemHistoryInternal(productId, yearsBack, type);

    /// <summary>
    /// Builds per-line history for one product. Each row carries the invoice's PartyId, and
    /// FillPartyNamesAsync turns that into a name after both queries have run.
    /// </summary>
    private async Task<List<ItemTransactionHistory>> GetItemHistoryInternal(
        int productId,
        int yearsBack,
        TransactionType? type)
    {
        // No resolved years means an empty result with no database work.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return new();

        await using var context = _dbManager.GetUnfilteredYearContext();

        var results = new List<ItemTransactionHistory>();

        if (type == null || type == TransactionType.Sale)
        {
            // Sales lines are limited by the year of the joined invoice only. Every sales line of
            // the product is matched against the invoices of the selected years.
            var salesList = await context.SalesInvoiceItems
                .AsNoTracking()
                .Where(i => i.ProductId == productId)
                .Join(
                    context.SalesInvoices.AsNoTracking()
                        .Where(si => fyIds.Contains(si.FinancialYearId)),
                    i => i.SalesInvoiceId,
                    si => si.Id,
                    (i, si) => new ItemTransactionHistory
                    {
                        FinancialYear = si.FinancialYearId.ToString(),
                        InvoiceDate   = si.InvoiceDate,
                        InvoiceNo     = si.InvoiceNo,
                        Type          = TransactionType.Sale,
                        Qty           = i.Qty,
                        FreeQty       = i.FreeQty,
                        Rate          = i.Rate,
                        Amount        = i.Amount,
                        BatchNo       = i.BatchNo ?? string.Empty,
                        PartyId       = si.PartyId
                    })
                .ToListAsync();
            results.AddRange(salesList);
        }

        if (type == null || type == TransactionType.Purchase)
        {
            // Here both the line item's own FinancialYearId and the invoice's year must be in the
            // list. FinancialYear is taken from the item's year id.
            var purchasesList = await context.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i => fyIds.Contains(i.FinancialYearId) && i.ProductId == productId)
                .Join(
                    context.PurchaseInvoices.AsNoTracking()
                        .Where(pi => fyIds.Contains(pi.FinancialYearId)),
                    i => i.PurchaseInvoiceId,
                    pi => pi.Id,
                    (i, pi) => new ItemTransactionHistory
                    {
                        FinancialYear = i.FinancialYearId.ToString(),
                        InvoiceDate   = pi.InvoiceDate,
                        InvoiceNo     = pi.InvoiceNo,
                        Type          = TransactionType.Purchase,
                        Qty           = i.Qty,
                        FreeQty       = i.FreeQty,
                        Rate          = i.Rate,
                        Amount        = i.Amount,
                        BatchNo       = i.BatchNo ?? string.Empty,
                        PartyId       = pi.PartyId
                    })
                .ToListAsync();
            results.AddRange(purchasesList);
        }

        // Names are filled after the merge so that a single master-context query covers the
        // parties of both sales and purchase rows.
        await FillPartyNamesAsync(results);

        // Stable in-memory sort by date, newest first. On equal dates sales stay before purchases.
        return results
            .OrderByDescending(r => r.InvoiceDate)
            .ToList();
    }

    /// <summary>
    /// Sets PartyName in place on each row whose party exists in the master data. Rows whose id is
    /// unknown keep whatever PartyName they already had.
    /// </summary>
    private async Task FillPartyNamesAsync(List<ItemTransactionHistory> rows)
    {
        // Ids of zero or less are skipped, and duplicates are collapsed so that each party is
        // requested once. If no id is left, the master context is never opened.
        var partyIds = rows.Select(r => r.PartyId).Where(id => id > 0).Distinct().ToList();
        if (partyIds.Count == 0)
            return;

        await using var master = _dbManager.GetMasterContext();
        // Produces an id-to-name map, so the loop below costs one dictionary lookup per row.
        var parties = await master.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        foreach (var row in rows)
        {
            if (parties.TryGetValue(row.PartyId, out var name))
                row.PartyName = name;
        }
    }

    /// <inheritdoc />
    public async Task<List<PartyItemHistory>> GetPartyItemHistory(int partyId, int productId, int yearsBack = 5)
    {
        // Same year resolution as the other history methods. An empty id list returns an empty
        // list.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return new();

        await using var context = _dbManager.GetUnfilteredYearContext();

        // Both the party and the year filters sit on the invoice side of the join. The item side
        // only narrows to the product.
        var sales = await context.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(context.SalesInvoices.AsNoTracking()
                    .Where(si => si.PartyId == partyId && fyIds.Contains(si.FinancialYearId)),
                i => i.SalesInvoiceId,
                si => si.Id,
                (i, si) => new PartyItemHistory
                {
                    FinancialYear = si.FinancialYearId.ToString(),
                    InvoiceDate   = si.InvoiceDate,
                    InvoiceNo     = si.InvoiceNo,
                    Type          = TransactionType.Sale,
                    Qty           = i.Qty,
                    Rate          = i.Rate,
                    Discount      = i.Discount,
                    Amount        = i.Amount,
                    BatchNo       = i.BatchNo ?? string.Empty
                })
            .ToListAsync();

        // The purchase side has the same shape as the sales query. Both queries always run,
        // because this method takes no type filter.
        var purchases = await context.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(context.PurchaseInvoices.AsNoTracking()
                    .Where(pi => pi.PartyId == partyId && fyIds.Contains(pi.FinancialYearId)),
                i => i.PurchaseInvoiceId,
                pi => pi.Id,
                (i, pi) => new PartyItemHistory
                {
                    FinancialYear = pi.FinancialYearId.ToString(),
                    InvoiceDate   = pi.InvoiceDate,
                    InvoiceNo     = pi.InvoiceNo,
                    Type          = TransactionType.Purchase,
                    Qty           = i.Qty,
                    Rate          = i.Rate,
                    Discount      = i.Discount,
                    Amount        = i.Amount,
                    BatchNo       = i.BatchNo ?? string.Empty
                })
            .ToListAsync();

        // Concatenating sales first, then doing a stable sort, keeps sales ahead of purchases on
        // the same date.
        return sales.Concat(purchases)
            .OrderByDescending(r => r.InvoiceDate)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<List<EntryHistoryLine>> GetPartyProductEntryHistory(
        int partyId,
        int productId,
        int maxSales = 3,
        int maxReturns = 2,
        int maxPurchases = 2,
        int maxChallans = 2,
        int yearsBack = 5,
        EntryHistoryContext entryContext = EntryHistoryContext.SalesOrReturn)
    {
        // Non-positive ids return an empty list before any context is opened.
        if (partyId <= 0 || productId <= 0)
            return new List<EntryHistoryLine>();

        // These queries select by party and product and cap each document kind by its own max
        // count instead of by a list of financial years.
        await using var context = _dbManager.GetUnfilteredYearContext();

        var allLines = new List<EntryHistoryLine>();
        // Seeded with the requested party. Purchase parties are added later so that one master
        // query resolves every name and city needed. The sales query below takes the newest
        // maxSales lines, ordered by date then invoice Id in SQL.
        var partyIds = new HashSet<int> { partyId };

        // --- Sales ---
        var salesRows = await context.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(context.SalesInvoices.AsNoTracking()
                    .Where(si => si.PartyId == partyId),
                i => i.SalesInvoiceId,
                si => si.Id,
                (i, si) => new { i, si })
            .OrderByDescending(x => x.si.InvoiceDate)
            .ThenByDescending(x => x.si.Id)
            .Take(maxSales)
            .ToListAsync();

        // --- Open delivery challans (sale side) ---
        var saleChallanRows = new List<(SalesChallanItem i, SalesChallan c)>();
        // Sale challans are merged only in the SalesOrReturn context and only when maxChallans is
        // positive. Only lines of non-cancelled challans with PendingQty above zero are fetched.
        if (entryContext == EntryHistoryContext.SalesOrReturn && maxChallans > 0)
        {
            try
            {
                var scItems = await context.SalesChallanItems.AsNoTracking()
                    .Where(i => i.ProductId == productId)
                    .Join(context.SalesChallans.AsNoTracking()
                            .Where(c => c.PartyId == partyId
                                        && c.Status != ChallanStatus.Cancelled),
                        i => i.SalesChallanId,
                        c => c.Id,
                        (i, c) => new { i, c })
                    .Where(x => x.i.PendingQty > 0m)
                    .Select(x => new { x.i, x.c })
                    .ToListAsync();

                // Ordering by a bool descending puts true first. Open challans come first, then
                // partially converted ones, then the rest, each group newest first. For example,
                // an older Open challan still precedes a newer partially converted one.
                saleChallanRows = scItems
                    .OrderByDescending(x => x.c.Status == ChallanStatus.Open)
                    .ThenByDescending(x => x.c.Status == ChallanStatus.PartiallyConverted)
                    .ThenByDescending(x => x.c.ChallanDate)
                    .ThenByDescending(x => x.c.Id)
                    .Take(maxChallans)
                    .Select(x => (x.i, x.c))
                    .ToList();
            }
            catch
            {
                // Older databases may lack the sales challan tables — skip challan merge.
            }
        }

        // --- Credit notes (sales returns) ---
        var crRows = await context.CreditNoteItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(context.CreditNotes.AsNoTracking()
                    .Where(cn => cn.PartyId == partyId && cn.IsSalesReturn),
                i => i.CreditNoteId,
                cn => cn.Id,
                (i, cn) => new { i, cn })
            .OrderByDescending(x => x.cn.NoteDate)
            .ThenByDescending(x => x.cn.Id)
            .Take(maxReturns)
            .ToListAsync();

        // --- Open return challans ---
        var returnChallanRows = new List<(SalesReturnChallanItem i, SalesReturnChallan c)>();
        // Return challans follow the same pending-quantity and status rules. The credit-note query
        // above runs in every context, takes only notes flagged IsSalesReturn for this party, and
        // keeps the newest maxReturns.
        if (entryContext == EntryHistoryContext.SalesOrReturn && maxChallans > 0)
        {
            try
            {
                var rcItems = await context.SalesReturnChallanItems.AsNoTracking()
                    .Where(i => i.ProductId == productId)
                    .Join(context.SalesReturnChallans.AsNoTracking()
                            .Where(c => c.PartyId == partyId
                                        && c.Status != ChallanStatus.Cancelled),
                        i => i.SalesReturnChallanId,
                        c => c.Id,
                        (i, c) => new { i, c })
                    .Where(x => x.i.PendingQty > 0m)
                    .Select(x => new { x.i, x.c })
                    .ToListAsync();

                returnChallanRows = rcItems
                    .OrderByDescending(x => x.c.Status == ChallanStatus.Open)
                    .ThenByDescending(x => x.c.Status == ChallanStatus.PartiallyConverted)
                    .ThenByDescending(x => x.c.ChallanDate)
                    .ThenByDescending(x => x.c.Id)
                    .Take(maxChallans)
                    .Select(x => (x.i, x.c))
                    .ToList();
            }
            catch
            {
                // Table may not exist on older databases.
            }
        }

        // --- Purchases ---
        var purQuery = context.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(context.PurchaseInvoices.AsNoTracking(),
                i => i.PurchaseInvoiceId,
                pi => pi.Id,
                (i, pi) => new { i, pi });

        // In the Purchase context the purchases are limited to this party. In the SalesOrReturn
        // context the latest purchases of the product from any party are listed, each labelled
        // with its own supplier.
        if (entryContext == EntryHistoryContext.Purchase)
        {
            purQuery = purQuery.Where(x => x.pi.PartyId == partyId);
        }

        // Ordering and Take run in SQL, so only maxPurchases rows come back.
        var purRows = await purQuery
            .OrderByDescending(x => x.pi.InvoiceDate)
            .ThenByDescending(x => x.pi.Id)
            .Take(maxPurchases)
            .ToListAsync();

        // --- Open purchase challans ---
        var purchaseChallanRows = new List<(PurchaseChallanItem i, PurchaseChallan c)>();
        // Purchase challans are merged only in the Purchase context.
        if (entryContext == EntryHistoryContext.Purchase && maxChallans > 0)
        {
            try
            {
                // The party, status and pending-quantity filters are applied after the join, so
                // they can test columns of both tables.
                var raw = await context.PurchaseChallanItems.AsNoTracking()
                    .Join(context.PurchaseChallans.AsNoTracking(),
                        i => i.PurchaseChallanId,
                        c => c.Id,
                        (i, c) => new { i, c })
                    .Where(x => x.i.ProductId == productId
                                && x.c.PartyId == partyId
                                && x.c.Status != ChallanStatus.Cancelled
                                && x.i.PendingQty > 0m)
                    .Select(x => new { x.i, x.c })
                    .ToListAsync();

                // Same priority as the sale challans: Open, then PartiallyConverted, then date and
                // Id, newest first.
                purchaseChallanRows = raw
                    .OrderByDescending(x => x.c.Status == ChallanStatus.Open)
                    .ThenByDescending(x => x.c.Status == ChallanStatus.PartiallyConverted)
                    .ThenByDescending(x => x.c.ChallanDate)
                    .ThenByDescending(x => x.c.Id)
                    .Take(maxChallans)
                    .Select(x => (x.i, x.c))
                    .ToList();
            }
            catch
            {
                // Table may not exist on older databases — ignore merge.
            }
        }

        // Purchase rows may belong to other parties, so their ids join the set before names are
        // resolved.
        foreach (var x in purRows)
        {
            partyIds.Add(x.pi.PartyId);
        }

        // A single master query returns the name and city for every collected id.
        var partyDisplay = await ResolvePartyDisplayAsync(partyIds);
        // A party missing from the map leaves partyLabel as the default tuple, whose members are
        // null.
        partyDisplay.TryGetValue(partyId, out var partyLabel);
        // Null or empty names become an empty pair, so the sales, challan and return lines below
        // never carry a null name or city.
        if (string.IsNullOrEmpty(partyLabel.Item1))
            partyLabel = (string.Empty, string.Empty);

        // Sale lines show the bill number with its challan reference appended, when there is one.
        foreach (var x in salesRows)
        {
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "Sale",
                Type = TransactionType.Sale,
                InvoiceNo = FormatInvoiceNoWithChallan(x.si.InvoiceNo, x.si.ChallanNo),
                InvoiceDate = x.si.InvoiceDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = x.i.Discount3,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.si.NetTotal,
                PartyName = partyLabel.Item1,
                CityName = partyLabel.Item2,
                Source = new PartyItemHistory
                {
                    FinancialYear = x.si.FinancialYearId.ToString(),
                    InvoiceDate = x.si.InvoiceDate,
                    InvoiceNo = x.si.InvoiceNo,
                    Type = TransactionType.Sale,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        // Challan lines use the challan number and date in the invoice columns. Their TypeLabel
        // places them in the same section as sales.
        foreach (var x in saleChallanRows)
        {
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "S.Ch",
                Type = TransactionType.Sale,
                InvoiceNo = x.c.ChallanNo,
                InvoiceDate = x.c.ChallanDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = x.i.Discount3,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.c.NetTotal,
                PartyName = partyLabel.Item1,
                CityName = partyLabel.Item2,
                Source = new PartyItemHistory
                {
                    FinancialYear = x.c.FinancialYearId.ToString(),
                    InvoiceDate = x.c.ChallanDate,
                    InvoiceNo = x.c.ChallanNo,
                    Type = TransactionType.Sale,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        foreach (var x in crRows)
        {
            // A credit-note line prefers its stored Expiry text and falls back to formatting
            // ExpiryDate only when that text is blank. Disc3 is fixed at zero for these lines.
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "Return",
                Type = TransactionType.SaleReturn,
                InvoiceNo = x.cn.NoteNo,
                InvoiceDate = x.cn.NoteDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = !string.IsNullOrWhiteSpace(x.i.Expiry)
                    ? x.i.Expiry
                    : ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = 0m,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.cn.NetAmount,
                PartyName = partyLabel.Item1,
                CityName = partyLabel.Item2,
                Source = new PartyItemHistory
                {
                    InvoiceDate = x.cn.NoteDate,
                    InvoiceNo = x.cn.NoteNo,
                    Type = TransactionType.SaleReturn,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        // Return-challan lines go into the Return section through their Ret.Ch label.
        foreach (var x in returnChallanRows)
        {
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "Ret.Ch",
                Type = TransactionType.SaleReturn,
                InvoiceNo = x.c.ChallanNo,
                InvoiceDate = x.c.ChallanDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = x.i.Discount3,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.c.NetTotal,
                PartyName = partyLabel.Item1,
                CityName = partyLabel.Item2,
                Source = new PartyItemHistory
                {
                    FinancialYear = x.c.FinancialYearId.ToString(),
                    InvoiceDate = x.c.ChallanDate,
                    InvoiceNo = x.c.ChallanNo,
                    Type = TransactionType.SaleReturn,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        foreach (var x in purRows)
        {
            // Each purchase looks up its own party, because in the SalesOrReturn context it may
            // come from a supplier other than partyId.
            partyDisplay.TryGetValue(x.pi.PartyId, out var purParty);
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "Pur",
                Type = TransactionType.Purchase,
                InvoiceNo = FormatInvoiceNoWithChallan(x.pi.InvoiceNo, x.pi.ChallanNo),
                InvoiceDate = x.pi.InvoiceDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = x.i.Discount3,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.pi.NetTotal,
                PartyName = purParty.Item1,
                CityName = purParty.Item2,
                Source = new PartyItemHistory
                {
                    FinancialYear = x.pi.FinancialYearId.ToString(),
                    InvoiceDate = x.pi.InvoiceDate,
                    InvoiceNo = x.pi.InvoiceNo,
                    Type = TransactionType.Purchase,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        foreach (var x in purchaseChallanRows)
        {
            // Purchase challans were filtered to partyId, so this lookup always resolves the
            // requested party.
            partyDisplay.TryGetValue(x.c.PartyId, out var challanParty);
            allLines.Add(new EntryHistoryLine
            {
                TypeLabel = "P.Ch",
                Type = TransactionType.Purchase,
                InvoiceNo = x.c.ChallanNo,
                InvoiceDate = x.c.ChallanDate,
                BatchNo = x.i.BatchNo ?? string.Empty,
                ExpiryDisplay = ExpiryDateService.ToDisplayString(x.i.ExpiryDate),
                Mrp = x.i.Mrp,
                Qty = x.i.Qty,
                FreeQty = x.i.FreeQty,
                Rate = x.i.Rate,
                Disc1 = x.i.Discount1,
                Disc2 = x.i.Discount2,
                Disc3 = x.i.Discount3,
                DiscAmt = x.i.Discount,
                GstAmount = x.i.GSTAmount,
                Amount = x.i.Amount,
                BillTotal = x.c.NetTotal,
                PartyName = challanParty.Item1,
                CityName = challanParty.Item2,
                Source = new PartyItemHistory
                {
                    FinancialYear = x.c.FinancialYearId.ToString(),
                    InvoiceDate = x.c.ChallanDate,
                    InvoiceNo = x.c.ChallanNo,
                    Type = TransactionType.Purchase,
                    Qty = x.i.Qty,
                    Rate = x.i.Rate,
                    Discount = x.i.Discount,
                    Amount = x.i.Amount,
                    BatchNo = x.i.BatchNo ?? string.Empty
                }
            });
        }

        // Sections come first: Sale and S.Ch, then Return and Ret.Ch, then Pur and P.Ch. Within a
        // section lines go newest first, then by number descending, ignoring case. So a sale from
        // last month still sorts above a purchase from today.
        var ordered = allLines
            .OrderBy(r => GetEntryHistorySectionOrder(r.TypeLabel))
            .ThenByDescending(r => r.InvoiceDate)
            .ThenByDescending(r => r.InvoiceNo, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return ordered;
    }

    /// <summary>
    /// Bill no with challan ref, e.g. <c>1182 (Ch:CH/1)</c>.
    /// </summary>
    private static string FormatInvoiceNoWithChallan(string invoiceNo, string? challanNo)
    {
        // A null, empty or whitespace challan number leaves the bill number unchanged.
        if (string.IsNullOrWhiteSpace(challanNo))
            return invoiceNo;

        // The challan number is trimmed, so " CH/1 " still renders as "(Ch:CH/1)".
        return $"{invoiceNo} (Ch:{challanNo.Trim()})";
    }

    /// <summary>
    /// The labels must match the TypeLabel strings set in GetPartyProductEntryHistory. Any other
    /// label gets 9 and sorts after the three known sections.
    /// </summary>
    private static int GetEntryHistorySectionOrder(string typeLabel)
        => typeLabel switch
        {
            "Sale" or "S.Ch" => 0,
            "Return" or "Ret.Ch" => 1,
            "Pur" or "P.Ch" => 2,
            _ => 9
        };

    /// <summary>
    /// Earliest start date and latest end date of the given financial years,
    /// or nulls when none of them is found.
    /// </summary>
    private async Task<(DateTime? From, DateTime? To)> ResolveFinancialYearDateRangeAsync(int[] fyIds)
    {
        // Financial-year dates are read from the master context, not the year context.
        using var master = _dbManager.GetMasterContext();
        var ranges = await master.FinancialYears.AsNoTracking()
            .Where(fy => fyIds.Contains(fy.Id))
            .Select(fy => new { fy.StartDate, fy.EndDate })
            .ToListAsync();

        // None of the ids matched, so both ends of the range are null.
        if (ranges.Count == 0)
            return (null, null);

        // Takes the earliest start and the latest end independently. Two non-adjacent years
        // therefore yield one range that also covers the gap between them.
        return (ranges.Min(r => r.StartDate), ranges.Max(r => r.EndDate));
    }

    /// <summary>
    /// Maps party id to a (Name, City) pair used to label entry-history lines.
    /// </summary>
    private async Task<Dictionary<int, (string Name, string City)>> ResolvePartyDisplayAsync(
        IEnumerable<int> partyIds)
    {
        // Ids of zero or less and duplicates are dropped. An empty remainder returns an empty map
        // without opening the master context.
        var ids = partyIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, (string, string)>();

        using var master = _dbManager.GetMasterContext();
        // City is read through the party's City navigation and becomes null when the party has
        // none.
        var rows = await master.Parties.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, Name = p.Name, CityName = p.City != null ? p.City.Name : null })
            .ToListAsync();

        // A missing city becomes an empty string. The name is passed through as stored.
        return rows.ToDictionary(r => r.Id, r => (r.Name, r.CityName ?? string.Empty));
    }

    /// <inheritdoc />
    public async Task<PartySummary> GetPartyCrossYearSummary(int partyId, int yearsBack = 5)
    {
        // Reuses GetPartyHistory with both transaction types, so the totals cover exactly the rows
        // that method returns.
        var history = await GetPartyHistory(partyId, yearsBack);
        // NetBusiness adds sales and purchases together. With sales of 1000 and purchases of 400,
        // TotalSales is 1000, TotalPurchases is 400 and NetBusiness is 1400.
        return new PartySummary
        {
            PartyId = partyId,
            TotalSales = history.Where(h => h.Type == TransactionType.Sale).Sum(h => h.NetAmount),
            TotalPurchases = history.Where(h => h.Type == TransactionType.Purchase).Sum(h => h.NetAmount),
            NetBusiness = history.Sum(h => h.NetAmount)
        };
    }

    /// <inheritdoc />
    public async Task<ItemSummary> GetItemCrossYearSummary(int productId, int yearsBack = 5)
    {
        // Builds on GetItemHistory with no type filter, so both sales and purchase lines are
        // included.
        var history = await GetItemHistory(productId, yearsBack);
        // The averages are plain means over line rates, not weighted by quantity. Sale lines at 10
        // (qty 1) and 20 (qty 100) average 15. With no matching lines, DefaultIfEmpty yields a
        // single null that maps to 0, which avoids the exception Average throws on an empty
        // sequence.
        return new ItemSummary
        {
            ProductId = productId,
            TotalQtySold = history.Where(h => h.Type == TransactionType.Sale).Sum(h => h.Qty),
            TotalQtyPurchased = history.Where(h => h.Type == TransactionType.Purchase).Sum(h => h.Qty),
            AverageSaleRate = history.Where(h => h.Type == TransactionType.Sale).DefaultIfEmpty().Average(h => h?.Rate ?? 0),
            AveragePurchaseRate = history.Where(h => h.Type == TransactionType.Purchase).DefaultIfEmpty().Average(h => h?.Rate ?? 0)
        };
    }

    /// <inheritdoc />
    public async Task<List<PartySalesProductSummaryLine>> GetPartySalesProductSummary(int partyId, int yearsBack = 5)
    {
        // A non-positive party id returns an empty list before the years are resolved.
        if (partyId <= 0)
            return new List<PartySalesProductSummaryLine>();

        // No resolved years means nothing to aggregate.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return new List<PartySalesProductSummaryLine>();

        // Uses a raw connection from the report factory instead of an EF context. await using
        // disposes it when the method exits.
        await using var connection = new DapperReportConnectionFactory().CreateConnection();
        await connection.OpenAsync();

        // filtered keeps this party's sales lines in the chosen years. It drops invoices whose
        // series has AccountEffect false, StockEffect true and DocumentType 1. aggregated sums
        // quantities per product. latest uses DISTINCT ON to keep each product's first row by
        // date, then invoice Id, newest first. Products absent from the product table are removed
        // by the inner join. The GST rate falls back to 0, and the sale rate to Mrp and then 0.
        // For example, lines of 10+2 and 5+0 give TotalQty 15, TotalFreeQty 2 and a sort key of
        // 17.
        const string sql = """
            WITH filtered AS (
                SELECT
                    i."ProductId",
                    i."Qty",
                    i."FreeQty",
                    i."Rate",
                    i."Mrp",
                    i."Discount1",
                    i."Discount2",
                    i."Discount",
                    si."InvoiceNo",
                    si."InvoiceDate",
                    si."Id" AS "InvoiceId"
                FROM transactions."SalesInvoiceItems" i
                INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
                WHERE si."PartyId" = @PartyId
                  AND si."FinancialYearId" = ANY(@FyIds)
                  AND NOT EXISTS (
                      SELECT 1 FROM transactions."DocumentSeries" ds
                      WHERE ds."Id" = si."DocumentSeriesId"
                        AND ds."AccountEffect" = FALSE
                        AND ds."StockEffect" = TRUE
                        AND ds."DocumentType" = 1
                  )
            ),
            aggregated AS (
                SELECT
                    "ProductId",
                    SUM("Qty") AS "TotalQty",
                    SUM("FreeQty") AS "TotalFreeQty"
                FROM filtered
                GROUP BY "ProductId"
            ),
            latest AS (
                SELECT DISTINCT ON ("ProductId")
                    "ProductId",
                    "Rate",
                    "Mrp",
                    "Qty",
                    "FreeQty",
                    "Discount1",
                    "Discount2",
                    "Discount",
                    "InvoiceNo",
                    "InvoiceDate"
                FROM filtered
                ORDER BY "ProductId", "InvoiceDate" DESC, "InvoiceId" DESC
            )
            SELECT
                a."ProductId",
                pr."Code" AS "ProductCode",
                pr."ItemName" AS "ProductName",
                COALESCE(pr."Pack", '') AS "Pack",
                a."TotalQty",
                a."TotalFreeQty",
                l."Rate" AS "LastRate",
                l."Mrp" AS "LastMrp",
                l."Qty" AS "LastQty",
                l."FreeQty" AS "LastFreeQty",
                l."Discount1" AS "LastDisc1",
                l."Discount2" AS "LastDisc2",
                l."Discount" AS "LastDiscAmt",
                COALESCE(t."Rate", 0) AS "ProductGstRate",
                COALESCE(pr."SaleRate1", pr."Mrp", 0) AS "ProductSaleRate",
                l."InvoiceNo" AS "LastInvoiceNo",
                l."InvoiceDate" AS "LastInvoiceDate"
            FROM aggregated a
            INNER JOIN latest l ON l."ProductId" = a."ProductId"
            INNER JOIN master."Products" pr ON pr."Id" = a."ProductId"
            LEFT JOIN master."Taxes" t ON t."Id" = pr."TaxId"
            ORDER BY (a."TotalQty" + a."TotalFreeQty") DESC, pr."ItemName"
            """;

        // The int array of year ids is bound as a PostgreSQL array parameter, which ANY(@FyIds)
        // matches. Dapper maps the columns onto the row type by their aliases.
        var rows = (await connection.QueryAsync<PartySalesProductSummaryRow>(
            sql,
            new { PartyId = partyId, FyIds = fyIds })).ToList();

        // Copies each row field for field into the public line type, keeping the SQL order.
        return rows.Select(row => new PartySalesProductSummaryLine
        {
            ProductId = row.ProductId,
            ProductCode = row.ProductCode,
            ProductName = row.ProductName,
            Pack = row.Pack,
            TotalQty = row.TotalQty,
            TotalFreeQty = row.TotalFreeQty,
            ProductGstRate = row.ProductGstRate,
            ProductSaleRate = row.ProductSaleRate,
            LastInvoiceNo = row.LastInvoiceNo,
            LastInvoiceDate = row.LastInvoiceDate,
            LastRate = row.LastRate,
            LastMrp = row.LastMrp,
            LastQty = row.LastQty,
            LastFreeQty = row.LastFreeQty,
            LastDisc1 = row.LastDisc1,
            LastDisc2 = row.LastDisc2,
            LastDiscAmt = row.LastDiscAmt
        }).ToList();
    }

    /// <summary>
    /// Free qty on the last sales invoice for this party × product, resolved across
    /// financial years. Default window is 5 years.
    /// Results are cached per (partyId, productId) for 2 minutes, so repeated lookups
    /// for the same pair return from cache.
    /// </summary>
    public decimal GetPartyProductLastFreeQty(int partyId, int productId, int yearsBack = 5)
    {
        // Non-positive ids return 0 without touching the cache or the database.
        if (partyId <= 0 || productId <= 0)
            return 0m;

        // The cache is keyed by the pair only, not by yearsBack. A hit made with one window is
        // returned for a call with another window until it expires.
        var cacheKey = (partyId, productId);
        if (LastFreeCache.TryGetValue(cacheKey, out var hit))
        {
            // Age is the tick difference between now and the time of writing, both in UTC.
            var age = new TimeSpan(DateTime.UtcNow.Ticks - hit.CachedAtTicks);
            // The check uses <=, so an entry exactly two minutes old still counts as a hit.
            if (age <= LastFreeCacheTtl)
                return hit.Value;
        }

        // Resolved only on a cache miss. No years returns 0 and writes nothing to the cache.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return 0m;

        // A synchronous connection is opened for this single-value query and disposed when the
        // method exits.
        using var connection = new DapperReportConnectionFactory().CreateConnection();
        connection.Open();

        // Same invoice filter as the product summary, including the excluded document-series case.
        // ORDER BY date, then invoice Id, with LIMIT 1 picks the most recent line, so two invoices
        // on the same day resolve to the higher Id.
        const string sql = """
            SELECT i."FreeQty"
            FROM transactions."SalesInvoiceItems" i
            INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
            WHERE si."PartyId" = @PartyId
              AND i."ProductId" = @ProductId
              AND si."FinancialYearId" = ANY(@FyIds)
              AND NOT EXISTS (
                  SELECT 1 FROM transactions."DocumentSeries" ds
                  WHERE ds."Id" = si."DocumentSeriesId"
                    AND ds."AccountEffect" = FALSE
                    AND ds."StockEffect" = TRUE
                    AND ds."DocumentType" = 1
              )
            ORDER BY si."InvoiceDate" DESC, si."Id" DESC
            LIMIT 1
            """;

        // No matching line yields null, which becomes 0.
        var result = connection.QuerySingleOrDefault<decimal?>(
            sql,
            new { PartyId = partyId, ProductId = productId, FyIds = fyIds })
            ?? 0m;

        // Zero results are cached too, so a pair with no sales isn't re-queried for two minutes.
        // Concurrent misses may both query, and the last write wins.
        LastFreeCache[cacheKey] = new CacheEntry { Value = result, CachedAtTicks = DateTime.UtcNow.Ticks };
        return result;
    }

    /// <summary>
    /// Rate from the last sales invoice for this party × product, resolved across
    /// financial years. Default window is 5 years.
    /// </summary>
    public decimal GetPartyProductLastRate(int partyId, int productId, int yearsBack = 5)
    {
        // The same guards, cache check, query shape and fallback as GetPartyProductLastFreeQty,
        // but the query selects the line's Rate.
        if (partyId <= 0 || productId <= 0)
            return 0m;

        // Keyed by the pair alone, like the free-qty cache, so yearsBack does not affect hits.
        var cacheKey = (partyId, productId);
        if (LastRateCache.TryGetValue(cacheKey, out var hit))
        {
            var age = new TimeSpan(DateTime.UtcNow.Ticks - hit.CachedAtTicks);
            // Shares the two-minute TTL constant with the free-qty cache.
            if (age <= LastFreeCacheTtl)
                return hit.Value;
        }

        // No resolved years returns 0 without caching.
        var fyIds = _dbManager.ResolveFinancialYearIds(yearsBack);
        if (fyIds.Length == 0)
            return 0m;

        using var connection = new DapperReportConnectionFactory().CreateConnection();
        connection.Open();

        const string sql = """
            SELECT i."Rate"
            FROM transactions."SalesInvoiceItems" i
            INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
            WHERE si."PartyId" = @PartyId
              AND i."ProductId" = @ProductId
              AND si."FinancialYearId" = ANY(@FyIds)
              AND NOT EXISTS (
                  SELECT 1 FROM transactions."DocumentSeries" ds
                  WHERE ds."Id" = si."DocumentSeriesId"
                    AND ds."AccountEffect" = FALSE
                    AND ds."StockEffect" = TRUE
                    AND ds."DocumentType" = 1
              )
            ORDER BY si."InvoiceDate" DESC, si."Id" DESC
            LIMIT 1
            """;

        // A missing line gives null, which becomes a rate of 0.
        var result = connection.QuerySingleOrDefault<decimal?>(
            sql,
            new { PartyId = partyId, ProductId = productId, FyIds = fyIds })
            ?? 0m;

        // Stores the result, including 0, with the current UTC ticks. The next call within two
        // minutes returns it directly.
        LastRateCache[cacheKey] = new CacheEntry { Value = result, CachedAtTicks = DateTime.UtcNow.Ticks };
        return result;
    }
}
