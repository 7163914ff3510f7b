/*
 * Builds and uploads a snapshot of what each party still owes, along with the pending bills behind
 * those amounts. The outstanding report is run up to today and its entries are summed per party.
 * Those sums are attached to the active parties read from the master context. Each report entry
 * becomes a bill; sales-invoice bills are then filled in with invoice header, party, line item and
 * product details from the year and master contexts, plus optional firm print details. The payload
 * is posted as JSON, and the server's result is returned, or a default success result when the
 * body deserializes to null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.ServiceHost;

public sealed partial class MobileSyncAgent
{
    /// <summary>
    /// Progress moves from 50 to 57 across this step. It uses reportEngine with the null-forgiving
    /// operator, so that engine must already be set.
    /// </summary>
    private async Task<SyncPushResult> DoOutstandingSyncAsync()
    {
        Report(50, "Outstanding", "Calculating party outstanding balances…", true);
        // Stock-only documents are included, and the report's own AsOfDate is reused for every
        // party row and for the payload.
        var data = await reportEngine!.GenerateOutstanding(
            new ReportFilter { ToDate = DateTime.Today, IncludeStockOnlyDocuments = true });
        // Outstanding is summed per party across all its bills; for example, a party with bills of
        // 1200 and 300 outstanding gets 1500.
        var ledgerMap = data.Entries
            .GroupBy(e => e.PartyId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OutstandingAmount));
        // Both contexts are disposed when the method returns: master serves parties and products,
        // and year serves invoices and their lines.
        using var master = db.GetMasterContext();
        using var year = db.GetActiveYearContext();

        // Only active parties are listed, ordered by name. LedgerBalance comes from the stored
        // closing balance, independent of the report.
        var entries = await master.Parties.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new OutstandingDto
            {
                LocalPartyId = x.Id,
                PartyCode = x.Code,
                PartyName = x.Name,
                LedgerBalance = x.ClosingBalance,
                AsOfDate = data.AsOfDate,
            })
            .ToListAsync();
        // Active parties with no report entries get 0. Parties that appear in the report but are
        // inactive get no row here, though their bills still go into the bill list.
        foreach (var e in entries)
            e.OutstandingAmount = ledgerMap.GetValueOrDefault(e.LocalPartyId, 0);

        // One bill per report entry, with no merging. Entries with InvoiceId of zero or less are
        // typed as opening bills.
        var bills = data.Entries
            .Select(x => new OutstandingBillDto
            {
                SourceDocumentNo = x.BillNo,
                // The outstanding report keeps sales invoices under their own id and opening bills
                // under a negative id.
                DocumentType = x.InvoiceId > 0 ? nameof(SalesInvoice) : "OpeningBill",
                SourceDocumentId = x.InvoiceId,
                PartyId = x.PartyId,
                BillAmount = x.BillAmount,
                PaidAmount = x.PaidAmount,
                OutstandingAmount = x.OutstandingAmount,
                DocumentDate = x.BillDate,
            })
            .ToList();

        // Only sales invoices with a positive id are enriched; Distinct makes each invoice queried
        // once.
        var invoiceIds = bills
            .Where(x => x.SourceDocumentId > 0 && x.DocumentType == nameof(SalesInvoice))
            .Select(x => x.SourceDocumentId)
            .Distinct()
            .ToList();
        // Firm details stay null if the service throws or reports itself unconfigured, so this
        // never stops the sync.
        FirmPrintSnapshotDto? firm = null;
        try
        {
            var fd = HeadlessReportServiceBootstrap.GetRequiredService<IFirmContextService>().GetPrintDetails();
            if (fd.IsConfigured)
                firm = ToFirmSnapshot(fd);
        }
        catch
        {
            /* optional */
        }

        // With no invoice bills, all enrichment is skipped and no bill gets Firm set, although the
        // payload still carries firm at the top level.
        if (invoiceIds.Count > 0)
        {
            var invMeta = await year.SalesInvoices.AsNoTracking()
                .Where(x => invoiceIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.PartyId,
                    x.BillType,
                    x.DueDate,
                    x.SubTotal,
                    x.Discount,
                    x.GSTAmount,
                    x.NetTotal,
                })
                .ToDictionaryAsync(x => x.Id);

            // Party details are looked up by the invoice's own PartyId, not the report entry's.
            var partyIds = invMeta.Values.Select(x => x.PartyId).Distinct().ToList();
            // Mobile falls back from Mobile to Phone to Phone1.
            var partyMeta = await master.Parties.AsNoTracking()
                .Where(x => partyIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.Code,
                    x.Name,
                    x.PrintName,
                    x.Address,
                    x.AddressLine1,
                    x.AddressLine2,
                    x.AddressLine3,
                    City = x.City != null ? x.City.Name : null,
                    x.PinCode,
                    Mobile = x.Mobile ?? x.Phone ?? x.Phone1,
                    x.GSTIN,
                    x.PanNumber,
                    DrugLicenseNumber = x.DrugLicenseNumber,
                })
                .ToDictionaryAsync(x => x.Id);

            // Sorting here keeps each invoice's lines in LineNo order after grouping, because
            // GroupBy preserves source order.
            var itemsRaw = await year.SalesInvoiceItems.AsNoTracking()
                .Where(x => invoiceIds.Contains(x.SalesInvoiceId))
                .OrderBy(x => x.SalesInvoiceId).ThenBy(x => x.LineNo).ThenBy(x => x.Id)
                .Select(x => new
                {
                    x.SalesInvoiceId,
                    x.LineNo,
                    x.ProductId,
                    x.BatchNo,
                    x.ExpiryDate,
                    x.Qty,
                    x.FreeQty,
                    x.Rate,
                    x.Mrp,
                    x.Discount,
                    x.Discount1,
                    x.Discount2,
                    x.Discount3,
                    x.Discount4,
                    x.GSTRate,
                    x.GSTAmount,
                    x.Amount,
                    x.HSNCode,
                })
                .ToListAsync();

            // Manufacturer code prefers the division's ShortName, then its Code, then its Name.
            var productIds = itemsRaw.Select(x => x.ProductId).Distinct().ToList();
            var productMeta = await master.Products.AsNoTracking()
                .Where(x => productIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.ItemName,
                    x.Pack,
                    x.Mrp,
                    Hsn = x.HSN != null ? x.HSN.Code : null,
                    Mfg = x.CompanyDivision != null
                        ? x.CompanyDivision.ShortName ?? x.CompanyDivision.Code ?? x.CompanyDivision.Name
                        : null,
                })
                .ToDictionaryAsync(x => x.Id);

            var linesBySale = itemsRaw
                .GroupBy(x => x.SalesInvoiceId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(i =>
                    {
                        // A missing product leaves pm null, so name, pack and manufacturer stay
                        // null and Mrp falls back to the line's own value.
                        productMeta.TryGetValue(i.ProductId, out var pm);
                        // The five discount fields are added, e.g. 5 + 2 + 0 + 0 + 1 gives 8.
                        var totalD = i.Discount1 + i.Discount2 + i.Discount3 + i.Discount4 + i.Discount;
                        return new OutstandingBillLineDto
                        {
                            LineNo = i.LineNo,
                            ProductId = i.ProductId,
                            ProductName = pm?.ItemName,
                            Pack = pm?.Pack,
                            Mrp = pm != null ? pm.Mrp : i.Mrp,
                            BatchNo = i.BatchNo,
                            ExpiryMonthYear = i.ExpiryDate?.ToString("MM/yy"),
                            HsnCode = i.HSNCode ?? pm?.Hsn,
                            ManufacturerCode = pm?.Mfg,
                            Quantity = i.Qty,
                            FreeQty = i.FreeQty,
                            Rate = i.Rate,
                            DiscountPercent = totalD,
                            GstPercent = i.GSTRate,
                            TotalAmount = i.Amount,
                            GstAmount = i.GSTAmount,
                        };
                    }).ToList());

            foreach (var b in bills)
            {
                // Bills with no matching lines, such as opening bills, keep their Items unchanged.
                if (linesBySale.TryGetValue(b.SourceDocumentId, out var lines))
                    b.Items = lines;
                // Every bill in this branch gets the firm snapshot, opening bills included.
                b.Firm = firm;

                if (invMeta.TryGetValue(b.SourceDocumentId, out var inv))
                {
                    b.BillType = inv.BillType.ToString();
                    b.DueDate = inv.DueDate;
                    b.GrossAmount = inv.SubTotal;
                    b.DiscountAmount = inv.Discount;
                    // Clamped at zero, so a subtotal of 100 with a discount of 120 gives 0 rather
                    // than -20.
                    b.TaxableAmount = Math.Max(0, inv.SubTotal - inv.Discount);
                    b.GstAmount = inv.GSTAmount;
                    // A net total of zero or less falls back to the report's bill amount.
                    b.NetTotal = inv.NetTotal > 0 ? inv.NetTotal : b.BillAmount;
                    if (partyMeta.TryGetValue(inv.PartyId, out var pm))
                    {
                        // The print name wins unless it is blank.
                        b.PartyName = string.IsNullOrWhiteSpace(pm.PrintName) ? pm.Name : pm.PrintName;
                        b.PartyCode = pm.Code;
                        // The three address lines are passed first and the single Address field
                        // last.
                        b.PartyAddress = JoinNonEmpty(pm.AddressLine1, pm.AddressLine2, pm.AddressLine3, pm.Address);
                        b.PartyCity = pm.City;
                        b.PartyPin = pm.PinCode;
                        b.PartyMobile = pm.Mobile;
                        b.PartyGstin = pm.GSTIN;
                        b.PartyPan = pm.PanNumber;
                        b.PartyDl = pm.DrugLicenseNumber;
                    }
                }
            }
        }

        Report(57, "Outstanding", $"Uploading {entries.Count} party balances and {bills.Count} pending bills…", true);
        var payload = new OutstandingPushRequest
        {
            ClientCode = _settings.ClientCode,
            AsOfDate = data.AsOfDate,
            PushedAtUtc = DateTime.UtcNow,
            Firm = firm,
            Entries = entries,
            Bills = bills,
        };
        // EnsureSuccessStatusCode throws on a non-success status, so a rejected upload surfaces as
        // an exception rather than a failed result.
        var resp = await http.PostAsJsonAsync("api/sync/outstanding", payload, JsonOptions);
        resp.EnsureSuccessStatusCode();
        // An empty or null JSON body is treated as success.
        return await resp.Content.ReadFromJsonAsync<SyncPushResult>(JsonOptions)
               ?? new SyncPushResult { Success = true };
    }
}
