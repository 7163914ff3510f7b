/*
 * Finds, for each requested product, the supplier of its most recent purchase invoice and that
 * supplier's contact number. Invoice lines and headers come from the year database and are cut
 * down in memory to one latest row per product. The matching parties are then fetched from the
 * master database in a single query and joined by party id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using FastReport;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using QRCoder;


namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Returns one entry per product that has at least one purchase invoice line, keyed by
        /// ProductId; the party is the supplier of the latest purchase.
        /// </summary>
        private async Task<Dictionary<int, (string PartyName, string PartyMobile)>> GetLastPurchasePartyDetailsAsync(
            YearDbContext yearCtx,
            MasterDbContext masterCtx,
            IReadOnlyList<int> productIds)
        {
            var result = new Dictionary<int, (string PartyName, string PartyMobile)>();
            // An empty product list returns an empty dictionary without querying either database.
            if (productIds.Count == 0)
            {
                return result;
            }

            // Every matching invoice line is loaded, not only the latest, so the choice of latest
            // happens in memory below.
            var lastInvoiceHistory = await yearCtx.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i => productIds.Contains(i.ProductId))
                .Join(yearCtx.PurchaseInvoices.AsNoTracking(), item => item.PurchaseInvoiceId, invoice => invoice.Id, (item, invoice) => new
                {
                    item.ProductId,
                    invoice.InvoiceDate,
                    invoice.Id,
                    invoice.PartyId
                })
                .ToListAsync();

            // Ties on InvoiceDate go to the higher invoice Id; two invoices on the same day with
            // Ids 40 and 41 yield 41.
            var latestPerProduct = lastInvoiceHistory
                .GroupBy(x => x.ProductId)
                .Select(g => g
                    .OrderByDescending(x => x.InvoiceDate)
                    .ThenByDescending(x => x.Id)
                    .First())
                .ToList();

            if (latestPerProduct.Count == 0)
            {
                return result;
            }

            var partyIds = latestPerProduct
                .Select(x => x.PartyId)
                .Distinct()
                .ToList();

            // Mobile falls back through Phone, Phone1 and then Phone2, taking the first non-blank
            // value; if all are blank, Phone2 is used as it is, possibly null.
            var partyLookup = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .Select(p => new
                {
                    p.Id,
                    p.Name,
                    Mobile = !string.IsNullOrWhiteSpace(p.Mobile)
                        ? p.Mobile
                        : !string.IsNullOrWhiteSpace(p.Phone)
                            ? p.Phone
                            : !string.IsNullOrWhiteSpace(p.Phone1)
                                ? p.Phone1
                                : p.Phone2
                })
                .ToDictionaryAsync(p => p.Id);

            foreach (var history in latestPerProduct)
            {
                // A product whose latest supplier is absent from the master database is left out
                // of the result rather than given blank details.
                if (!partyLookup.TryGetValue(history.PartyId, out var party))
                {
                    continue;
                }

                // A null name or number becomes an empty string, and the number is trimmed.
                result[history.ProductId] = (party.Name ?? string.Empty, (party.Mobile ?? string.Empty).Trim());
            }

            return result;
        }
    }
}
