/*
 * Builds a catalog snapshot of active parties, products and in-stock batches from the local master
 * and active-year databases, and posts it as JSON to the sync service. PushCatalogAsync runs the
 * reads one after another, then merges per-product stock totals into the product rows. It then
 * adds inventory label settings and firm details to one request. Report is called between steps
 * with rising values from 22 to 41, and the parsed response body becomes the result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ServiceHost;

public sealed partial class MobileSyncAgent
{
    public async Task<SyncPushResult> PushCatalogAsync(
        IDatabaseManager db, HttpClient http)
    {
        Report(22, "Catalog", "Reading active parties from the local database…", true);
        // Parties and products come from the master context; stock batches come from the
        // active-year context. Both contexts are disposed when the method returns.
        using var master = db.GetMasterContext();
        using var year = db.GetActiveYearContext();

        // Mobile falls back to Phone when Mobile is null, and City, Area and Route names stay null
        // when there is no related row.
        var parties = await master.Parties
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new PartyDto
            {
                LocalPartyId = p.Id,
                Code = p.Code,
                Name = p.Name,
                Mobile = p.Mobile ?? p.Phone,
                Address = p.Address,
                Gstin = p.GSTIN,
                Pan = p.PanNumber,
                DrugLicense = p.DrugLicenseNumber,
                City = p.City != null ? p.City.Name : null,
                PinCode = p.PinCode,
                Area = p.Area != null ? p.Area.Name : null,
                Route = p.Root != null ? p.Root.Name : null,
                LocalCityId = p.CityId,
                LocalAreaId = p.AreaId,
                LocalRouteId = p.RootId,
                IsActive = p.IsActive,
            })
            .ToListAsync();

        Report(29, "Catalog", $"Read {parties.Count} parties. Reading stock batches…", true);

        // Sums the closing quantity over every active batch of a product, including zero and
        // negative ones. For example, batches holding 10 and -2 give a total of 8.
        var stockByProduct = await year.StockBatches
            .AsNoTracking()
            .Where(x => x.IsActive)
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, ClosingQty = g.Sum(x => x.ClosingQty) })
            .ToDictionaryAsync(x => x.ProductId, x => x.ClosingQty);

        // Unlike the totals above, only batches with a positive closing quantity are sent.
        // Ordering by expiry puts each product's earliest-expiring batch first.
        var batches = await year.StockBatches
            .AsNoTracking()
            .Where(x => x.IsActive && x.ClosingQty > 0m)
            .OrderBy(x => x.ProductId).ThenBy(x => x.ExpiryDate)
            .Select(x => new BatchCatalogDto
            {
                LocalBatchId = x.Id,
                LocalProductId = x.ProductId,
                BatchNo = x.BatchNo,
                ExpiryDate = x.ExpiryDate,
                Mrp = x.MRP,
                SaleRate1 = x.SaleRate,
                SaleRate2 = x.SaleRate2,
                SaleRate3 = x.SaleRate3,
                SaleRate4 = x.SaleRate4,
                ClosingQty = x.ClosingQty,
                IsActive = x.IsActive,
            })
            .ToListAsync();

        Report(35, "Catalog", $"Read {batches.Count} batches. Reading products…", true);

        // CompanyShort uses the division's ShortName, then its Code, then the main company name.
        // It is null when the product has no division.
        var products = await master.Products
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.ItemName)
            .Select(p => new ProductCatalogDto
            {
                LocalProductId = p.Id,
                Code = p.Code,
                ItemName = p.ItemName,
                Pack = p.Pack,
                CompanyShort =
                    p.CompanyDivision == null
                        ? null
                        : (p.CompanyDivision.ShortName
                           ?? p.CompanyDivision.Code
                           ?? (p.CompanyDivision.MainCompany != null
                               ? p.CompanyDivision.MainCompany.Name
                               : null)),
                PrimaryUnit = p.PrimaryUnit,
                SecondaryUnit = p.SecondaryUnit,
                SecondaryConversion = p.SecondaryConversion,
                Mrp = p.Mrp,
                SaleRate1 = p.SaleRate1,
                SaleRate2 = p.SaleRate2,
                SaleRate3 = p.SaleRate3,
                SaleRate4 = p.SaleRate4,
                IsActive = p.IsActive,
            })
            .ToListAsync();

        foreach (var prod in products)
        {
            // A product with no active batches is missing from the dictionary, so its quantity
            // becomes the default of 0.
            prod.ClosingQty = stockByProduct.GetValueOrDefault(prod.LocalProductId);

            // Names longer than 18 characters are cut to their first 18 characters; shorter or
            // blank names are kept as they are.
            if (!string.IsNullOrWhiteSpace(prod.CompanyShort) && prod.CompanyShort.Length > 18)
            {
                prod.CompanyShort = prod.CompanyShort[..18];
            }
        }

        Report(41, "Catalog", $"Uploading {parties.Count} parties, {products.Count} products, and {batches.Count} batches…", true);

        var req = new CatalogPushRequest
        {
            ClientCode = _settings.ClientCode,
            PushedAtUtc = DateTime.UtcNow,
            Parties = parties,
            Products = products,
            Batches = batches,
            BatchLabel = InventoryLabelSettings.BatchLabel,
            ShowBatchOnMobile = InventoryLabelSettings.ShowBatch,
            ShowExpiryOnMobile = InventoryLabelSettings.ShowExpiry,
            ShowMrpOnMobile = InventoryLabelSettings.ShowMrp,
        };

        req.Firm = ToFirmSnapshotSafe(db);

        var resp = await http.PostAsJsonAsync("api/sync/catalog", req, JsonOptions);
        // A non-success status throws here, so nothing is returned for a rejected upload.
        resp.EnsureSuccessStatusCode();
        // If the body deserializes to null, a result with Success set to true is returned instead.
        return await resp.Content.ReadFromJsonAsync<SyncPushResult>(JsonOptions)
               ?? new SyncPushResult { Success = true };
    }
}
