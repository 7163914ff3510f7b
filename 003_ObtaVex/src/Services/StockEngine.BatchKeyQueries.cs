/*
 * Collects sets of (product, batch) pairs that a financial year's stock touches, in two ways.
 * GetOpeningBatchKeysFromMasterAsync reads opening stock entries dated on the reference day from
 * the master database. It drops those linked to a series that does not manage stock, then gathers
 * their product lines in slices of 500. GetStockImpactingBatchKeysSinceDateAsync gathers keys from
 * saved purchases, return challans, sales, stock transfers and scheme sales within the year's
 * range. When _productCatalogContext is set, it skips documents of non-stock series. Both return a
 * HashSet built with BatchKeyComparer.Instance, so each pair appears once under that comparer.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Data.Interceptors;
using ObtaVex.Models;
using ObtaVex.Models.Master;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class StockEngine : IStockEngine
    {
        public async Task<HashSet<(int ProductId, string BatchNo)>> GetOpeningBatchKeysFromMasterAsync(
            PharmaDbContext masterContext,
            int financialYearId,
            DateTime referenceDate)
        {
            if (masterContext == null)
            {
                throw new ArgumentNullException(nameof(masterContext));
            }

            // Selects opening entries of this year dated on the reference day; comparing .Date on
            // both sides ignores the time, so any time on that day matches.
            var ids = await masterContext.OpeningStocks
                .AsNoTracking()
                .Where(o =>
                    o.FinancialYearId == financialYearId &&
                    o.Date.Date == referenceDate.Date &&
                    o.Id != null)
                .Select(o => o.Id)
                .ToListAsync();

            // Collects ids of openings linked to a series with IsStockManaged off; these are
            // removed from ids below, so their lines give no keys.
            var nonStockSeriesIds = await masterContext.OpeningStockSeries
                .AsNoTracking()
                .Where(s =>
                    s.FinancialYearId == financialYearId &&
                    !s.IsStockManaged &&
                    s.OpeningStockId > 0)
                .Select(s => s.OpeningStockId)
                .Distinct()
                .ToListAsync();

            if (nonStockSeriesIds.Count > 0)
            {
                ids = ids
                    .Where(id => !nonStockSeriesIds.Contains(id))
                    .ToList();
            }

            var keys = new HashSet<(int ProductId, string BatchNo)>(BatchKeyComparer.Instance);
            // No openings left means no product query at all and an empty set.
            if (ids.Count == 0) return keys;

            const int BatchSize = 500;
            // Ids go to the database at most 500 per query. For example, 1,234 ids run three
            // queries at offsets 0, 500 and 1,000, with 500, 500 and 234 ids.
            for (var offset = 0; offset < ids.Count; offset += BatchSize)
            {
                var slice = ids.Skip(offset).Take(BatchSize).ToList();
                var rows = await masterContext.OpeningStockProducts
                    .AsNoTracking()
                    .Where(p =>
                        slice.Contains(p.OpeningStockId) &&
                        p.Id != null &&
                        p.ProductId != null)
                    .ToListAsync();

                foreach (var row in rows)
                {
                    // Opening lines with a blank batch are keyed as N/A and others are trimmed, so
                    // " B1 " and "B1" give one key.
                    var batchNo = !string.IsNullOrWhiteSpace(row.BatchNo) ? row.BatchNo!.Trim() : "N/A";
                    // ProductId is non-null here because the query filtered nulls out.
                    keys.Add((row.ProductId!.Value, batchNo));
                }
            }

            return keys;
        }

        public async Task<HashSet<(int ProductId, string BatchNo)>> GetStockImpactingBatchKeysSinceDateAsync(
            int activeFyId,
            DateTime fyStart,
            DateTime fyEnd,
            YearDbContext yearContext)
        {
            if (yearContext == null)
            {
                throw new ArgumentNullException(nameof(yearContext));
            }

            var keys = new HashSet<(int ProductId, string BatchNo)>(BatchKeyComparer.Instance);

            // Every source below goes through Add. Rows with a product id of 0 or less or a blank
            // batch are dropped, and batches are trimmed. A null batch has already become N/A in
            // each select, so it is kept under that name, unlike an empty or whitespace one.
            void Add(IEnumerable<(int ProductId, string BatchNo)> rows)
            {
                foreach (var row in rows)
                {
                    var id = row.ProductId;
                    var batchNo = row.BatchNo;
                    if (id <= 0 || string.IsNullOrWhiteSpace(batchNo)) continue;
                    keys.Add((id, batchNo.Trim()));
                }
            }

            // The header queries stay unexecuted IQueryables, so EF Core sends each one with its
            // lines query as a single SQL statement containing a subquery.
            var purchaseIds = yearContext.PurchaseInvoices
                .AsNoTracking()
                .Where(x =>
                    x.FinancialYearId == activeFyId &&
                    x.Status == (int)BillStatus.Saved &&
                    x.InvoiceDate.Date >= fyStart.Date &&
                    x.InvoiceDate.Date <= fyEnd.Date)
                .Select(x => x.Id);

            var purchaseRows = await yearContext.PurchaseLines
                .AsNoTracking()
                .Where(l => l.PurchaseInvoiceId != null && purchaseIds.Contains(l.PurchaseInvoiceId.Value))
                .Select(l => new ValueTuple<int, string>(l.ProductId, l.BatchNo ?? "N/A"))
                .ToListAsync();

            Add(purchaseRows);

            // Takes saved return challans of the year in range with no series filter; their lines
            // are matched through a correlated Any.
            var returnChallanIds = yearContext.ReturnChallans
                .AsNoTracking()
                .Where(x =>
                    x.FinancialYearId == activeFyId &&
                    x.Status == (int)BillStatus.Saved &&
                    x.ChallanDate.Date >= fyStart.Date &&
                    x.ChallanDate.Date <= fyEnd.Date);

            var returnRows = await yearContext.ReturnChallanItems
                .AsNoTracking()
                .Where(i => i.ReturnChallanId != null && returnChallanIds.Any(c => c.Id == i.ReturnChallanId))
                .Select(i => new ValueTuple<int, string>(i.ProductId, i.BatchNo ?? "N/A"))
                .ToListAsync();

            Add(returnRows);

            // The series-based passes need _productCatalogContext. When it is null, sales lines,
            // the series-filtered challan pass and scheme sales add no keys.
            if (_productCatalogContext != null)
            {
                // A series with UsageType SALES, null or empty and IsStockManaged off counts as
                // non-stock for sales. A blank usage type therefore lands in both this list and
                // the purchase list below.
                var nonStockSalesSeriesIds = await _productCatalogContext!.SalesInvoiceSeries
                    .AsNoTracking()
                    .Where(s =>
                        s.FinancialYearId == activeFyId &&
                        (s.UsageType == "SALES" || s.UsageType == null || s.UsageType == "") &&
                        !s.IsStockManaged &&
                        s.Id > 0)
                    .Select(s => s.Id)
                    .ToListAsync();

                var nonStockPurchaseSeriesIds = await _productCatalogContext!.SalesInvoiceSeries
                    .AsNoTracking()
                    .Where(s =>
                        s.FinancialYearId == activeFyId &&
                        (s.UsageType == "PURCHASE" || s.UsageType == null || s.UsageType == "") &&
                        !s.IsStockManaged &&
                        s.Id > 0)
                    .Select(s => s.Id)
                    .ToListAsync();

                // When non-stock series exist, only invoices whose series lies outside that list
                // count, so an invoice with no series is left out. When there are none, every
                // saved invoice in range counts, with or without a series.
                var stockSalesInvoiceIds =
                    nonStockSalesSeriesIds.Count > 0
                        ? yearContext.SalesInvoices
                            .AsNoTracking()
                            .Where(x =>
                                x.FinancialYearId == activeFyId &&
                                x.Status == (int)BillStatus.Saved &&
                                x.InvoiceSeriesId != null &&
                                !nonStockSalesSeriesIds.Contains(x.InvoiceSeriesId!.Value) &&
                                x.InvoiceDate.Date >= fyStart.Date &&
                                x.InvoiceDate.Date <= fyEnd.Date)
                            .Select(x => x.Id)
                        : yearContext.SalesInvoices
                            .AsNoTracking()
                            .Where(x =>
                                x.FinancialYearId == activeFyId &&
                                x.Status == (int)BillStatus.Saved &&
                                x.InvoiceDate.Date >= fyStart.Date &&
                                x.InvoiceDate.Date <= fyEnd.Date)
                            .Select(x => x.Id);

                var saleRows = await yearContext.SalesInvoiceLines
                    .AsNoTracking()
                    .Where(l => l.SalesInvoiceId != null && stockSalesInvoiceIds.Contains(l.SalesInvoiceId.Value))
                    .Select(l => new ValueTuple<int, string>(l.ProductId, l.BatchNo ?? "N/A"))
                    .ToListAsync();

                Add(saleRows);

                // Return challans follow the same rule against the purchase-side series. Challans
                // already keyed by the unfiltered pass above stay in the set, and the HashSet
                // absorbs repeats.
                var stockReturnChallanIds =
                    nonStockPurchaseSeriesIds.Count > 0
                        ? yearContext.ReturnChallans
                            .AsNoTracking()
                            .Where(x =>
                                x.FinancialYearId == activeFyId &&
                                x.Status == (int)BillStatus.Saved &&
                                x.InvoiceSeriesId != null &&
                                !nonStockPurchaseSeriesIds.Contains(x.InvoiceSeriesId!.Value) &&
                                x.ChallanDate.Date >= fyStart.Date &&
                                x.ChallanDate.Date <= fyEnd.Date)
                            .Select(x => x.Id)
                        : yearContext.ReturnChallans
                            .AsNoTracking()
                            .Where(x =>
                                x.FinancialYearId == activeFyId &&
                                x.Status == (int)BillStatus.Saved &&
                                x.ChallanDate.Date >= fyStart.Date &&
                                x.ChallanDate.Date <= fyEnd.Date)
                            .Select(x => x.Id);

                var stockReturnChallanItemRows = await yearContext.ReturnChallanItems
                    .AsNoTracking()
                    .Where(i => i.ReturnChallanId != null && stockReturnChallanIds.Contains(i.ReturnChallanId.Value))
                    .Select(i => new ValueTuple<int, string>(i.ProductId, i.BatchNo ?? "N/A"))
                    .ToListAsync();

                Add(stockReturnChallanItemRows);
            }

            // Takes saved stock transfer notes in range, with no series filter.
            var transferIds = yearContext.StockTransferNotes
                .AsNoTracking()
                .Where(x =>
                    x.FinancialYearId == activeFyId &&
                    x.Status == (int)BillStatus.Saved &&
                    x.TransferDate.Date >= fyStart.Date &&
                    x.TransferDate.Date <= fyEnd.Date)
                .Select(x => x.Id);

            var transferRows = await yearContext.StockTransferNoteItems
                .AsNoTracking()
                .Where(i => i.StockTransferNoteId != null && transferIds.Contains(i.StockTransferNoteId.Value))
                .Select(i => new ValueTuple<int, string>(i.ProductId, i.BatchNo ?? "N/A"))
                .ToListAsync();

            Add(transferRows);

            if (_productCatalogContext != null)
            {
                // Only a series whose UsageType is exactly SCHEME_SALES is excluded here; this
                // query also stays unexecuted and is used as a subquery.
                var nonStockSchemeSeriesIds = _productCatalogContext!.SalesInvoiceSeries
                    .AsNoTracking()
                    .Where(s =>
                        s.FinancialYearId == activeFyId &&
                        s.UsageType == "SCHEME_SALES" &&
                        !s.IsStockManaged)
                    .Select(s => s.Id);

                // Scheme invoices and their lines are read from _productCatalogContext, not
                // yearContext. Unlike the sales pass, they always require a series id.
                var schemeInvoiceIds = _productCatalogContext!.SalesInvoices
                    .AsNoTracking()
                    .Where(x =>
                        x.FinancialYearId == activeFyId &&
                        x.Status == (int)BillStatus.Saved &&
                        x.InvoiceSeriesId != null &&
                        !nonStockSchemeSeriesIds.Contains(x.InvoiceSeriesId!.Value) &&
                        x.InvoiceDate.Date >= fyStart.Date &&
                        x.InvoiceDate.Date <= fyEnd.Date)
                    .Select(x => x.Id);

                var schemeRows = await _productCatalogContext!.SalesInvoiceLines
                    .AsNoTracking()
                    .Where(l => l.SalesInvoiceId != null && schemeInvoiceIds.Contains(l.SalesInvoiceId.Value))
                    .Select(l => new ValueTuple<int, string>(l.ProductId, l.BatchNo ?? "N/A"))
                    .ToListAsync();

                Add(schemeRows);
            }

            // The set holds keys from every source that ran, each pair once under
            // BatchKeyComparer.Instance.
            return keys;
        }
    }
}
