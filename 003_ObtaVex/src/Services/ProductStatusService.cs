/*
 * Builds a read-only status snapshot of one product for a dashboard: its master details, its
 * in-stock batches, its newest purchase per batch and its newest sale. LoadSnapshotAsync reads the
 * product from the master context and its batches through the sales-entry bridge. It then runs two
 * year-context queries, LoadLastPurchaseByBatchAsync and LoadLastSaleAsync, and passes the rows
 * through the static formatters to get summary text and per-batch detail lines. The active
 * financial year is captured first and checked again before returning, so a year switch during the
 * awaits raises an exception instead of mixing data. Each helper opens and disposes its own
 * contexts; the class holds no state besides the two injected services.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    /// <summary>
    /// Read-only composer for the Product Status dashboard.
    /// </summary>
    public sealed class ProductStatusService
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;

        public ProductStatusService(IDatabaseManager databaseManager, ISalesEntryDataBridge salesEntryDataBridge)
        {
            _databaseManager = databaseManager;
            _salesEntryDataBridge = salesEntryDataBridge;
        }

        /// <summary>
        /// Reads the manager's value on every access, so it can differ from the FinancialYearId
        /// stored in a snapshot loaded earlier.
        /// </summary>
        public int CurrentFinancialYearId => _databaseManager.ActiveFinancialYearId;

        /// <summary>
        /// Returns null when no product has this id; throws InvalidOperationException if the active
        /// year changes before the snapshot is assembled.
        /// </summary>
        public async Task<ProductStatusSnapshot> LoadSnapshotAsync(int productId)
        {
            // Captured once so the check below can detect a year switch that happened while the
            // awaited queries ran.
            int financialYearId = _databaseManager.ActiveFinancialYearId;
            using var masterContext = _databaseManager.GetMasterContext();
            // Lookup relations are eagerly loaded because their names are read later with ?., so a
            // product without a relation just yields a null name.
            var product = await masterContext.Products
                .AsNoTracking()
                .Include(p => p.CompanyDivision)
                .Include(p => p.ItemGroup)
                .Include(p => p.ItemCategory)
                .Include(p => p.HSN)
                .Include(p => p.Tax)
                .Include(p => p.DrugSalt)
                .Include(p => p.DrugSchedule)
                .FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return null;
            }

            var openingBatches = _salesEntryDataBridge.GetStockBatchesForProduct(
                productId,
                allowNegative: false,
                productSnapshot: product,
                forSalesBilling: false,
                includeLocked: true).ToList();
            // Drops batches whose paid and free closing quantities are both zero, then orders by
            // expiry with undated batches last (treated as DateTime.MaxValue) and ties broken by
            // batch number.
            var batches = openingBatches
                .Where(b => b.ClosingQty != 0 || b.ClosingFreeQty != 0)
                .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue)
                .ThenBy(b => b.BatchNo)
                .ToList();

            var purchaseByBatch = await LoadLastPurchaseByBatchAsync(productId);
            // Each dictionary value is already the newest line for its batch, so the one with the
            // latest InvoiceDate is the newest purchase line for the product overall.
            var lastPurchase = purchaseByBatch.Values
                .OrderByDescending(p => p.InvoiceDate)
                .FirstOrDefault();
            var lastSale = await LoadLastSaleAsync(productId);
            // Read once so every batch row is classified against the same threshold.
            int expiryDays = ListRowAlerts.ReadExpiryDays();
            var batchLines = batches
                .Select(batch =>
                {
                    // Uses the same normalization as the dictionary keys; when no purchase
                    // matches, purchase stays null and the detail line falls back to the batch
                    // creation date.
                    purchaseByBatch.TryGetValue(NormalizeBatch(batch.BatchNo), out var purchase);
                    return new ProductStatusBatchLine
                    {
                        BatchNo = batch.BatchNo,
                        ExpiryDate = batch.ExpiryDate,
                        DaysToExpiry = batch.ExpiryDate.HasValue
                            ? Math.Max(0, (batch.ExpiryDate.Value.Date - DateTime.Today).Days)
                            : 0,
                        ClosingQty = batch.ClosingQty,
                        ClosingFreeQty = batch.ClosingFreeQty,
                        Mrp = batch.MRP,
                        Ptr = batch.SaleRate,
                        Pts = batch.PurchaseRate,
                        Epr = batch.EPR,
                        Npr = batch.NPR,
                        ExpiryAlertLevel = ListRowAlerts.ClassifyExpiry(batch.ExpiryDate, DateTime.Today, expiryDays),
                        DetailLine = BuildBatchDetailLine(batch, purchase)
                    };
                })
                .ToList();

            // Guards against returning a snapshot whose batch and invoice data came from a
            // different year than the one recorded in FinancialYearId.
            if (_databaseManager.ActiveFinancialYearId != financialYearId)
            {
                throw new InvalidOperationException("The financial year changed while Product Status was loading. Refresh this item.");
            }

            return new ProductStatusSnapshot
            {
                ProductId = product.Id,
                FinancialYearId = financialYearId,
                ProductCode = product.Code,
                ItemName = product.ItemName,
                Pack = product.Pack,
                Shelf = product.Shelf,
                Rack = product.Rack,
                CompanyName = product.CompanyDivision?.Name,
                ItemGroupName = product.ItemGroup?.Name,
                ItemCategoryName = product.ItemCategory?.Name,
                HsnCode = product.HSN?.Code,
                TaxName = product.Tax?.Name,
                DrugSaltName = product.DrugSalt?.Name,
                DrugScheduleName = product.DrugSchedule?.Name,
                PrimaryUnit = product.PrimaryUnit,
                SecondaryUnit = product.SecondaryUnit,
                SecondaryConversion = product.SecondaryConversion,
                ScheduleFlags = BuildScheduleFlags(product),
                NoDiscount = product.NoDiscount,
                Remark = product.Remark,
                ClosingQty = openingBatches.Sum(b => b.ClosingQty),
                ClosingFreeQty = openingBatches.Sum(b => b.ClosingFreeQty),
                Mrp = product.Mrp,
                Ptr = product.SaleRate1,
                Pts = product.PurchaseRate,
                Epr = product.EffectivePurchaseRate,
                Npr = product.NetPurchaseRate,
                MinStock = product.MinStock,
                MaxStock = product.MaxStock,
                ReorderLevel = product.ReorderLevel,
                LastPurchaseSummary = FormatDocumentSummary(
                    "Last Purchase",
                    lastPurchase?.InvoiceDate,
                    lastPurchase?.PartyName,
                    lastPurchase?.InvoiceNo),
                LastSaleSummary = FormatDocumentSummary(
                    "Last Sale",
                    lastSale?.InvoiceDate,
                    lastSale?.PartyName,
                    lastSale?.InvoiceNo),
                Batches = batchLines
            };
        }

        /// <summary>
        /// Returns the newest purchase line per normalized batch number, matched
        /// case-insensitively. Rows arrive newest first, by invoice date and then by invoice number
        /// descending, so the first row seen for a key wins. Null or blank batch numbers all
        /// collapse to the empty key and share one entry.
        /// </summary>
        private async Task<Dictionary<string, LastPurchaseInfo>> LoadLastPurchaseByBatchAsync(int productId)
        {
            using var yearContext = _databaseManager.GetUnfilteredYearContext();
            using var masterContext = _databaseManager.GetMasterContext();

            var purchaseItems = await yearContext.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i => i.ProductId == productId)
                .Join(
                    yearContext.PurchaseInvoices.AsNoTracking(),
                    item => item.PurchaseInvoiceId,
                    invoice => invoice.Id,
                    (item, invoice) => new
                    {
                        item.BatchNo,
                        item.SchemeQty,
                        item.SchemeFreeQty,
                        item.Qty,
                        item.FreeQty,
                        invoice.InvoiceDate,
                        invoice.InvoiceNo,
                        invoice.PartyId
                    })
                .OrderByDescending(x => x.InvoiceDate)
                .ThenByDescending(x => x.InvoiceNo)
                .ToListAsync();

            var partyIds = purchaseItems.Select(x => x.PartyId).Distinct().ToList();
            // Party names are fetched from the master context in one query for all distinct party
            // ids rather than once per row.
            var partyNames = await masterContext.Parties
                .AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            var result = new Dictionary<string, LastPurchaseInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var purchase in purchaseItems)
            {
                string key = NormalizeBatch(purchase.BatchNo);
                // A later row for a key already stored is older under the query ordering, so it is
                // skipped.
                if (result.ContainsKey(key))
                {
                    continue;
                }

                // A party id with no match in the master data leaves partyName null, stored as an
                // empty string.
                partyNames.TryGetValue(purchase.PartyId, out var partyName);
                result[key] = new LastPurchaseInfo
                {
                    BatchNo = purchase.BatchNo ?? string.Empty,
                    InvoiceDate = purchase.InvoiceDate,
                    InvoiceNo = purchase.InvoiceNo,
                    PartyName = partyName ?? string.Empty,
                    SchemeQty = purchase.SchemeQty,
                    SchemeFreeQty = purchase.SchemeFreeQty,
                    Qty = purchase.Qty,
                    FreeQty = purchase.FreeQty
                };
            }

            return result;
        }

        /// <summary>
        /// Finds the single newest sale line for the product by invoice date, then invoice number.
        /// Returns null when the product has no sales, which makes the sale summary null.
        /// </summary>
        private async Task<LastDocumentInfo> LoadLastSaleAsync(int productId)
        {
            using var yearContext = _databaseManager.GetUnfilteredYearContext();
            using var masterContext = _databaseManager.GetMasterContext();

            var sale = await yearContext.SalesInvoiceItems
                .AsNoTracking()
                .Where(i => i.ProductId == productId)
                .Join(
                    yearContext.SalesInvoices.AsNoTracking(),
                    item => item.SalesInvoiceId,
                    invoice => invoice.Id,
                    (item, invoice) => new
                    {
                        invoice.InvoiceDate,
                        invoice.InvoiceNo,
                        invoice.PartyId
                    })
                .OrderByDescending(x => x.InvoiceDate)
                .ThenByDescending(x => x.InvoiceNo)
                .FirstOrDefaultAsync();
            if (sale == null)
            {
                return null;
            }

            // Separate lookup in the master context; a missing party gives an empty name rather
            // than failing.
            var partyName = await masterContext.Parties
                .AsNoTracking()
                .Where(p => p.Id == sale.PartyId)
                .Select(p => p.Name)
                .FirstOrDefaultAsync();

            return new LastDocumentInfo
            {
                InvoiceDate = sale.InvoiceDate,
                InvoiceNo = sale.InvoiceNo,
                PartyName = partyName ?? string.Empty
            };
        }

        /// <summary>
        /// Joins non-empty parts with "  |  ". Purchase data takes priority; without it the batch
        /// creation date is used if set. A positive free quantity is always appended. If nothing
        /// applies, it returns "—", for example for a batch with no purchase, no creation date and
        /// no free stock.
        /// </summary>
        private static string BuildBatchDetailLine(StockBatch batch, LastPurchaseInfo purchase)
        {
            var parts = new List<string>();

            if (purchase != null)
            {
                parts.Add($"Last Rcvd: {purchase.InvoiceDate:dd-MMM-yy}");
                if (!string.IsNullOrWhiteSpace(purchase.PartyName))
                {
                    parts.Add(purchase.PartyName.Trim());
                }

                if (!string.IsNullOrWhiteSpace(purchase.InvoiceNo))
                {
                    parts.Add(purchase.InvoiceNo.Trim());
                }

                // The scheme part is omitted when FormatScheme returns empty, which happens when
                // neither paid nor free quantity is positive.
                string scheme = FormatScheme(purchase);
                if (!string.IsNullOrWhiteSpace(scheme))
                {
                    parts.Add("Scheme: " + scheme);
                }
            }
            else if (batch.CreatedDate != default)
            {
                parts.Add($"Batch Created: {batch.CreatedDate:dd-MMM-yy}");
            }

            if (batch.ClosingFreeQty > 0)
            {
                parts.Add("Free: " + batch.ClosingFreeQty.ToString("N0", CultureInfo.CurrentCulture));
            }

            return parts.Count > 0 ? string.Join("  |  ", parts) : "—";
        }

        /// <summary>
        /// Chooses each side independently: the scheme quantity when positive, otherwise the billed
        /// quantity. Example: SchemeQty 0, Qty 10, SchemeFreeQty 0, FreeQty 1 gives paid 10 and
        /// free 1 to the shared formatter.
        /// </summary>
        private static string FormatScheme(LastPurchaseInfo purchase)
        {
            decimal schemePaid = purchase.SchemeQty > 0 ? purchase.SchemeQty : purchase.Qty;
            decimal schemeFree = purchase.SchemeFreeQty > 0 ? purchase.SchemeFreeQty : purchase.FreeQty;
            if (schemePaid <= 0 && schemeFree <= 0)
            {
                return string.Empty;
            }

            return TransactionEntrySummaryHelper.FormatScheme(schemePaid, schemeFree);
        }

        /// <summary>
        /// Flags appear in a fixed order regardless of how they are stored; a product with Schedule
        /// H and X gives "H, X", and one with none gives "—".
        /// </summary>
        private static string BuildScheduleFlags(Product product)
        {
            var flags = new List<string>();
            if (product.ScheduleH)
            {
                flags.Add("H");
            }

            if (product.ScheduleH1)
            {
                flags.Add("H1");
            }

            if (product.ScheduleX)
            {
                flags.Add("X");
            }

            if (product.Narcotic)
            {
                flags.Add("NRx");
            }

            if (product.TbDrug)
            {
                flags.Add("TB");
            }

            return flags.Count > 0 ? string.Join(", ", flags) : "—";
        }

        /// <summary>
        /// Returns null only when date, party and document number are all missing; otherwise it
        /// prints the present parts after the label, e.g. "Last Sale: &lt;date&gt;  |
        /// &lt;party&gt;  |  &lt;number&gt;".
        /// </summary>
        private static string FormatDocumentSummary(
            string label,
            DateTime? date,
            string partyName,
            string docNo)
        {
            if (!date.HasValue && string.IsNullOrWhiteSpace(partyName) && string.IsNullOrWhiteSpace(docNo))
            {
                return null;
            }

            var parts = new List<string>();
            if (date.HasValue)
            {
                parts.Add(date.Value.ToString("dd-MMM-yy", CultureInfo.CurrentCulture));
            }

            if (!string.IsNullOrWhiteSpace(partyName))
            {
                parts.Add(partyName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(docNo))
            {
                parts.Add(docNo.Trim());
            }

            return label + ": " + string.Join("  |  ", parts);
        }

        /// <summary>
        /// Trims the batch number and maps null or whitespace to an empty string so purchase keys
        /// and batch lookups agree.
        /// </summary>
        private static string NormalizeBatch(string batchNo)
        {
            return string.IsNullOrWhiteSpace(batchNo) ? string.Empty : batchNo.Trim();
        }

        /// <summary>
        /// Newest purchase line for one batch; the paid and free quantities feed FormatScheme and
        /// the invoice fields feed the detail line and last-purchase summary.
        /// </summary>
        private sealed class LastPurchaseInfo
        {
            public string BatchNo { get; init; } = string.Empty;

            public DateTime InvoiceDate { get; init; }

            public string InvoiceNo { get; init; } = string.Empty;

            public string PartyName { get; init; } = string.Empty;

            public decimal SchemeQty { get; init; }

            public decimal SchemeFreeQty { get; init; }

            public decimal Qty { get; init; }

            public decimal FreeQty { get; init; }
        }

        /// <summary>
        /// Newest sale header data for the product, used only to build the last-sale summary.
        /// </summary>
        private sealed class LastDocumentInfo
        {
            public DateTime InvoiceDate { get; init; }

            public string InvoiceNo { get; init; } = string.Empty;

            public string PartyName { get; init; } = string.Empty;
        }
    }
}
