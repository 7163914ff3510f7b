using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.MobileContracts;
using System.Text.Json;

namespace ObtaVex.ServiceHost;

// Reports sync progress: an overall percentage, the current stage and a
// per-step detail. IsIndeterminate marks a stage whose size is unknown.
public sealed record MobileSyncProgress(
    int Percent, string Stage, string Detail, bool IsIndeterminate = false);

public sealed partial class MobileSyncAgent
{
    // All party purchase bill lines from a start date to today. Reads the raw
    // query rows, then joins product name/pack, so the caller gets
    // self-contained DTOs.
    internal static async Task<List<PartyPurchaseLineDto>> GetPartyPurchaseLinesAsync(
        System.DateTime fromDate, System.DateTime today, YearDbContext year,
        Dictionary<int, (string name, string? packing)> products, int yearStart)
    {
        // The end bound is exclusive and set to the day after today, so invoices at any time today
        // are included. For example, today 10 March gives end 11 March 00:00, and "< end" keeps
        // everything stamped on 10 March. This only holds if today carries no time part.
        var end = today.AddDays(1);
        // Return lines and zero-quantity lines are left out, so only positive sales activity
        // reaches the device.
        var rows = await year.SalesInvoiceItems.AsNoTracking()
            .Join(year.SalesInvoices.AsNoTracking(),
                item => item.SalesInvoiceId, inv => inv.Id, (item, inv) => new { item, inv })
            .Where(x => x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate < end
                && !x.item.IsReturnLine && x.item.Qty != 0)
            .Select(x => new
            {
                x.inv.PartyId, InvoiceId = x.inv.Id, x.inv.InvoiceNo, x.inv.InvoiceDate,
                x.item.Id, x.item.ProductId, x.item.Qty, x.item.Rate
            })
            .ToListAsync();

        var lines = new List<PartyPurchaseLineDto>(rows.Count);
        foreach (var r in rows)
        {
            // A product missing from the dictionary still yields a line, with an empty name and no
            // pack.
            var prodName = ""; string? pack = null;
            if (products.TryGetValue(r.ProductId, out var pInfo))
                (prodName, pack) = (pInfo.name, pInfo.packing);

            lines.Add(new PartyPurchaseLineDto
            {
                LocalPartyId = r.PartyId,
                YearStart = yearStart,
                LocalInvoiceId = r.InvoiceId,
                LocalLineId = r.Id,
                BillNo = r.InvoiceNo ?? "",
                BillDate = r.InvoiceDate,
                LocalProductId = r.ProductId,
                ProductName = prodName,
                Pack = pack,
                Qty = r.Qty,
                Rate = r.Rate
            });
        }
        return lines;
    }
}
