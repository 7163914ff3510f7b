/*
 * Loads the line items of one transaction document for a read-only drill-down view and turns them
 * into display rows. LoadLines maps a case-insensitive list key to its stored spelling, then
 * switches on it to a per-document-type loader. Each loader reads the items from the year
 * database, then fetches product names from the master database in one separate query through
 * LoadProductNames, and projects each item into a TransactionListLineDisplayRow. Most loaders keep
 * the stored LineNo, while stock adjustment and self expiry number their lines by position.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services
{
    /// <summary>Read-only line items for Transaction Lists drill-down.</summary>
    public static class TransactionListItemDrillService
    {
        /// <summary>
        /// The set ignores case when matching, and TryGetValue in LoadLines returns the spelling
        /// stored here. Every entry needs a matching arm in the LoadLines switch, written with
        /// exactly this casing; a key added here without an arm yields an empty result.
        /// </summary>
        private static readonly HashSet<string> SupportedListKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "SalesInvoice",
            "RetailSalesInvoice",
            "PurchaseInvoice",
            "SalesChallan",
            "PurchaseChallan",
            "SalesReturn",
            "RetailSalesReturn",
            "PurchaseReturn",
            "SalesReturnChallan",
            "PurchaseReturnChallan",
            "StockAdjustment",
            "SelfExpiry"
        };

        /// <summary>
        /// Lets callers check a key before asking for lines; it uses the same case-insensitive set
        /// that LoadLines uses.
        /// </summary>
        public static bool SupportsListKey(string listStorageKey) =>
            SupportedListKeys.Contains(listStorageKey);

        /// <summary>Stock adjustment drill uses SystemQty / RackQty / AdjustmentQty columns.</summary>
        public static bool UsesStockAdjustmentColumns(string listStorageKey) =>
            string.Equals(listStorageKey, "StockAdjustment", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns an empty array for an unknown key. Retail sales invoices share the sales invoice
        /// loader, and retail sales returns share the credit note loader, so both variants read the
        /// same item tables.
        /// </summary>
        public static IReadOnlyList<TransactionListLineDisplayRow> LoadLines(
            string listStorageKey,
            YearDbContext year,
            MasterDbContext master,
            int documentId)
        {
            // TryGetValue gives back the stored element, so "salesinvoice" comes out as
            // "SalesInvoice". The switch patterns below compare exactly, so without this step a
            // differently cased key would fall through to the empty default.
            if (!SupportedListKeys.TryGetValue(listStorageKey, out var canonicalKey))
                return Array.Empty<TransactionListLineDisplayRow>();

            // The default arm only runs if this switch and SupportedListKeys stop agreeing.
            return canonicalKey switch
            {
                "SalesInvoice" or "RetailSalesInvoice" => LoadSalesInvoiceLines(year, master, documentId),
                "PurchaseInvoice" => LoadPurchaseInvoiceLines(year, master, documentId),
                "SalesChallan" => LoadSalesChallanLines(year, master, documentId),
                "PurchaseChallan" => LoadPurchaseChallanLines(year, master, documentId),
                "SalesReturn" or "RetailSalesReturn" => LoadCreditNoteLines(year, master, documentId),
                "PurchaseReturn" => LoadDebitNoteLines(year, master, documentId),
                "SalesReturnChallan" => LoadSalesReturnChallanLines(year, master, documentId),
                "PurchaseReturnChallan" => LoadPurchaseReturnChallanLines(year, master, documentId),
                "StockAdjustment" => LoadStockAdjustmentLines(year, master, documentId),
                "SelfExpiry" => LoadSelfExpiryLines(year, master, documentId),
                _ => Array.Empty<TransactionListLineDisplayRow>()
            };
        }

        /// <summary>
        /// Returns a product Id to ItemName map for the given ids. Ids of zero or less are dropped
        /// and duplicates removed before querying, and if nothing is left no database call is made.
        /// Ids with no matching product are simply missing from the map, and callers show a
        /// placeholder for them.
        /// </summary>
        private static Dictionary<int, string> LoadProductNames(MasterDbContext master, IEnumerable<int> productIds)
        {
            var ids = productIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
                return new Dictionary<int, string>();

            // The in-memory id list is used as a Contains filter, so EF Core sends it to the
            // database as an IN list and one query fetches every name.
            return master.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionary(p => p.Id, p => p.ItemName);
        }

        /// <summary>
        /// Formats a date as two-digit month and year, so 15 March 2026 becomes "03/26", and null
        /// becomes an empty string. In a .NET custom format "/" is the current culture's date
        /// separator, so some cultures print "03.26" instead.
        /// </summary>
        private static string FormatExpiry(DateTime? expiry) =>
            expiry.HasValue ? expiry.Value.ToString("MM/yy") : string.Empty;

        private static IReadOnlyList<TransactionListLineDisplayRow> LoadSalesInvoiceLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            // Ordering by LineNo and then Id keeps the row order stable when two items share a
            // line number. AsNoTracking suits this read-only use because nothing is saved back.
            var items = year.SalesInvoiceItems.AsNoTracking()
                .Where(i => i.SalesInvoiceId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            // Names come from the master context in a second query instead of a join, because the
            // items live in the year context.
            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            // If no product is found the name falls back to "#" plus the id, so id 42 shows as
            // "#42". Null batch and source challan numbers become empty strings so the grid never
            // shows null.
            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount,
                SourceChallanNo = i.SourceChallanNo ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// Same shape as the sales invoice loader but reads purchase invoice items. It also carries
        /// SourceChallanNo, which only the two invoice loaders fill.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadPurchaseInvoiceLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.PurchaseInvoiceItems.AsNoTracking()
                .Where(i => i.PurchaseInvoiceId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount,
                SourceChallanNo = i.SourceChallanNo ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// Reads sales challan items. SourceChallanNo is not assigned, so it keeps the row type's
        /// default.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadSalesChallanLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.SalesChallanItems.AsNoTracking()
                .Where(i => i.SalesChallanId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Reads purchase challan items with the same columns as the sales challan loader.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadPurchaseChallanLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.PurchaseChallanItems.AsNoTracking()
                .Where(i => i.PurchaseChallanId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Serves both SalesReturn and RetailSalesReturn by reading credit note items for the given
        /// document id.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadCreditNoteLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.CreditNoteItems.AsNoTracking()
                .Where(i => i.CreditNoteId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Serves PurchaseReturn by reading debit note items.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadDebitNoteLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.DebitNoteItems.AsNoTracking()
                .Where(i => i.DebitNoteId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Reads sales return challan items with the quantity, free quantity, rate and amount
        /// columns.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadSalesReturnChallanLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.SalesReturnChallanItems.AsNoTracking()
                .Where(i => i.SalesReturnChallanId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Unlike the other loaders, this one does not read a free quantity from the item and sets
        /// FreeQty to 0 on every row.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadPurchaseReturnChallanLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.PurchaseReturnChallanItems.AsNoTracking()
                .Where(i => i.PurchaseReturnChallanId == documentId)
                .OrderBy(i => i.LineNo)
                .ThenBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select(i => new TransactionListLineDisplayRow
            {
                LineNo = i.LineNo,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo ?? string.Empty,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                FreeQty = 0m,
                Rate = i.Rate,
                Amount = i.Amount
            }).ToList();
        }

        /// <summary>
        /// Stock adjustment rows fill SystemQty, RackQty and AdjustmentQty in place of Qty, FreeQty
        /// and Amount. That is the column set UsesStockAdjustmentColumns tells callers to show.
        /// Items are ordered by Id only.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadStockAdjustmentLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.StockAdjustmentEntryItems.AsNoTracking()
                .Where(i => i.StockAdjustmentEntryId == documentId)
                .OrderBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            return items.Select((i, index) => new TransactionListLineDisplayRow
            {
                LineNo = index + 1,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                SystemQty = i.SystemQty,
                RackQty = i.RackQty,
                AdjustmentQty = i.AdjustmentQty,
                Rate = i.Rate
            }).ToList();
        }

        /// <summary>
        /// Self expiry lines are also ordered by Id and numbered by position from 1.
        /// </summary>
        private static IReadOnlyList<TransactionListLineDisplayRow> LoadSelfExpiryLines(
            YearDbContext year, MasterDbContext master, int documentId)
        {
            var items = year.SelfExpiryEntryItems.AsNoTracking()
                .Where(i => i.SelfExpiryEntryId == documentId)
                .OrderBy(i => i.Id)
                .ToList();

            var products = LoadProductNames(master, items.Select(i => i.ProductId));

            // Amount is not read from the item but computed per row as Qty times Rate, so 12 units
            // at 4.50 give 54.00.
            return items.Select((i, index) => new TransactionListLineDisplayRow
            {
                LineNo = index + 1,
                ProductName = products.GetValueOrDefault(i.ProductId, $"#{i.ProductId}"),
                BatchNo = i.BatchNo,
                ExpiryDisplay = FormatExpiry(i.ExpiryDate),
                Qty = i.Qty,
                Rate = i.Rate,
                Amount = i.Qty * i.Rate
            }).ToList();
        }
    }
}
