/*
 * Loads and saves the billed-versus-received comparison for one purchase invoice. Load reads the
 * invoice items and any saved difference lines from the active-year database, and product,
 * division and supplier details from the master database. It pairs each item with at most one
 * saved line to fill in the billed side. Save re-evaluates each submitted line and replaces all
 * stored differences for the invoice in one transaction, keeping only lines that still differ.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVex.Services
{
    public sealed class PurchaseDifferenceService
    {
        private readonly IDatabaseManager _database;
        private readonly IFirmContextService _firms;
        public PurchaseDifferenceService(IDatabaseManager database, IFirmContextService firms)
        {
            _database = database;
            _firms = firms;
        }

        /// <summary>
        /// Throws when the invoice is not in the open financial year. Invoice lines whose product
        /// is missing from the master data still appear, with an empty name and pack.
        /// </summary>
        public PurchaseDifferenceSheet Load(int purchaseInvoiceId)
        {
            using var context = _database.GetActiveYearContext();
            var invoice = context.PurchaseInvoices.AsNoTracking()
                .Include(item => item.Items)
                .FirstOrDefault(item => item.Id == purchaseInvoiceId)
                ?? throw new InvalidOperationException("Purchase invoice was not found in the open financial year.");
            var saved = context.PurchaseDifferenceLines.AsNoTracking().Where(line => line.PurchaseInvoiceId == invoice.Id).ToList();
            // A working copy; each matched saved line is removed so it cannot fill a second item,
            // for example two items with the same product, batch and quantities.
            var remaining = saved.ToList();

            using var master = _database.GetMasterContext();
            var supplier = master.Parties.AsNoTracking().Where(item => item.Id == invoice.PartyId)
                .Select(item => new { item.Name, item.Email }).FirstOrDefault();
            var productIds = invoice.Items.Select(item => item.ProductId).Distinct().ToList();
            var products = master.Products.AsNoTracking().Where(item => productIds.Contains(item.Id))
                .Select(item => new { item.Id, item.ItemName, item.Pack, item.CompanyDivisionId })
                .ToList().ToDictionary(item => item.Id);
            var divisionIds = products.Values.Where(item => item.CompanyDivisionId.HasValue)
                .Select(item => item.CompanyDivisionId!.Value).Distinct().ToList();
            var divisions = master.CompanyDivisions.AsNoTracking().Where(item => divisionIds.Contains(item.Id))
                .Select(item => new { item.Id, item.Name, item.MultipleEmails })
                .ToList().ToDictionary(item => item.Id);

            var lines = invoice.Items.OrderBy(item => item.LineNo).ThenBy(item => item.Id)
                .Select(item =>
                {
                    products.TryGetValue(item.ProductId, out var product);
                    var divisionId = product?.CompanyDivisionId;
                    // A product without a division is looked up as id 0, so division stays null
                    // unless a division with that id exists.
                    divisions.TryGetValue(divisionId ?? 0, out var division);
                    var previous = Match(remaining, item);
                    if (previous != null) remaining.Remove(previous);
                    return new PurchaseDifferenceSheetLine
                    {
                        PurchaseInvoiceItemId = item.Id, ProductId = item.ProductId, LineNo = item.LineNo,
                        ProductName = product?.ItemName ?? "", Pack = product?.Pack ?? "",
                        ReceivedQty = item.Qty, ReceivedFreeQty = item.FreeQty, PhysicalBatch = item.BatchNo ?? "",
                        PhysicalExpiry = item.ExpiryDate, Rate = item.PurchaseRate == 0 ? item.Rate : item.PurchaseRate,
                        DivisionId = divisionId, DivisionName = division?.Name ?? "", DivisionEmails = division?.MultipleEmails ?? "",
                        BilledQty = previous?.BilledQty, BilledFreeQty = previous?.BilledFreeQty,
                        BilledBatch = previous?.BilledBatchNo, BilledExpiry = previous?.BilledExpiry
                    };
                }).ToList();
            return new PurchaseDifferenceSheet
            {
                PurchaseInvoiceId = invoice.Id, FinancialYearId = invoice.FinancialYearId,
                InvoiceNo = invoice.InvoiceNo, InvoiceDate = invoice.InvoiceDate,
                SupplierName = supplier?.Name ?? "", SupplierEmail = supplier?.Email ?? "",
                FirmName = _firms.GetPrintDetails().Name, Lines = lines
            };
        }

        /// <summary>
        /// Needs edit or create rights. Returns how many difference lines were stored, which can be
        /// fewer than the lines passed in.
        /// </summary>
        public int Save(int purchaseInvoiceId, IReadOnlyList<PurchaseDifferenceSaveLine> lines)
        {
            if (!UserAuthorization.CanEditTransactions && !UserAuthorization.CanCreateTransactions)
                throw new UnauthorizedAccessException("Your role cannot save a purchase difference.");

            using var context = _database.GetActiveYearContext();
            var invoice = context.PurchaseInvoices.AsNoTracking().Where(item => item.Id == purchaseInvoiceId)
                .Select(item => new { item.Id, item.FinancialYearId }).FirstOrDefault()
                ?? throw new InvalidOperationException("Purchase invoice was not found in the open financial year.");
            var records = new List<PurchaseDifferenceLine>();
            foreach (var line in lines)
            {
                var snapshot = PurchaseDifferenceMath.Evaluate(new PurchaseDifferenceFacts
                {
                    ReceivedQty = line.ReceivedQty, ReceivedFreeQty = line.ReceivedFreeQty,
                    PhysicalBatch = line.PhysicalBatch, PhysicalExpiry = line.PhysicalExpiry,
                    BilledQty = line.BilledQty, BilledFreeQty = line.BilledFreeQty,
                    BilledBatch = line.BilledBatch, BilledExpiry = line.BilledExpiry, Rate = line.Rate
                });
                // Lines that PurchaseDifferenceMath.Evaluate finds without any difference are not
                // stored.
                if (!snapshot.HasDifference) continue;
                records.Add(new PurchaseDifferenceLine
                {
                    FinancialYearId = invoice.FinancialYearId, PurchaseInvoiceId = invoice.Id,
                    PurchaseInvoiceItemId = line.PurchaseInvoiceItemId, ProductId = line.ProductId,
                    LineNo = line.LineNo, PhysicalQty = line.ReceivedQty, PhysicalFreeQty = line.ReceivedFreeQty,
                    PhysicalBatchNo = string.IsNullOrWhiteSpace(line.PhysicalBatch) ? null : line.PhysicalBatch.Trim(),
                    PhysicalExpiry = line.PhysicalExpiry, BilledQty = line.BilledQty,
                    BilledFreeQty = line.BilledFreeQty, BilledBatchNo = string.IsNullOrWhiteSpace(line.BilledBatch) ? null : line.BilledBatch.Trim(),
                    BilledExpiry = line.BilledExpiry, SavedAt = DateTime.Now
                });
            }

            // The old rows are deleted and the new ones inserted in one transaction. If
            // SaveChanges throws, Commit is never reached and disposing the transaction rolls it
            // back, leaving the earlier saved lines in place.
            var transaction = context.Database.BeginTransaction();
            try
            {
                // Removes every saved line of the invoice, including ones for items not among the
                // submitted lines.
                var old = context.PurchaseDifferenceLines.Where(line => line.PurchaseInvoiceId == invoice.Id).ToList();
                context.PurchaseDifferenceLines.RemoveRange(old);
                context.PurchaseDifferenceLines.AddRange(records);
                context.SaveChanges();
                transaction.Commit();
                return records.Count;
            }
            finally { transaction.Dispose(); }
        }

        /// <summary>
        /// Three tries, in order: first the same invoice item id. Then the same product, batch,
        /// expiry month, quantity and free quantity. Last, the same product and line number. So a
        /// saved line can still find its item when the item id no longer matches but the goods do.
        /// </summary>
        private static PurchaseDifferenceLine? Match(IReadOnlyList<PurchaseDifferenceLine> saved, PurchaseInvoiceItem item) =>
            saved.FirstOrDefault(line => line.PurchaseInvoiceItemId == item.Id)
            ?? saved.FirstOrDefault(line => line.ProductId == item.ProductId
                && SameText(line.PhysicalBatchNo, item.BatchNo)
                && SameMonth(line.PhysicalExpiry, item.ExpiryDate)
                && line.PhysicalQty == item.Qty
                && line.PhysicalFreeQty == item.FreeQty)
            ?? saved.FirstOrDefault(line => line.ProductId == item.ProductId && line.LineNo == item.LineNo);
        /// <summary>
        /// Null counts as empty, and comparison ignores surrounding spaces and case, so " b12 "
        /// equals "B12".
        /// </summary>
        private static bool SameText(string? left, string? right) => string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Two nulls match, but one null does not. Otherwise only year and month are compared, so
        /// the 1st and the 31st of one month are equal.
        /// </summary>
        private static bool SameMonth(DateTime? left, DateTime? right) =>
            !left.HasValue && !right.HasValue || left.HasValue && right.HasValue && left.Value.Year == right.Value.Year && left.Value.Month == right.Value.Month;
    }
}
