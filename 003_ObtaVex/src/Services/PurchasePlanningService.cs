/*
 * Builds purchase planning figures: a min/max order quantity, the two monthly statement periods
 * before a reference date, per-product sales in primary units, and the pending indent quantities
 * for a supplier. Metrics groups products by normalized cycle day, works out the periods once per
 * group and calls Sales twice for each group. Sales and Pending read the unfiltered year context,
 * while products, suppliers and parties come from the master context. Each method opens and
 * disposes its own context.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public static class PurchasePlanningService
{
    public static decimal MinMaxQty(decimal closing, decimal minimum, decimal maximum, decimal reorder)
    {
        // A positive reorder level takes precedence over the minimum. The result is zero unless
        // stock is at or below that baseline, and then it tops stock up to the maximum; closing 5,
        // reorder 10, maximum 30 gives 25, while closing 12 gives 0.
        var baseline = reorder > 0 ? reorder : minimum;
        if (baseline <= 0 || maximum < baseline || closing > baseline) return 0;
        return Math.Max(0, maximum - closing);
    }

    public static ((DateTime From, DateTime To) Previous, (DateTime From, DateTime To) Older) PreviousMonthlyPeriods(
        int cycle, DateTime reference)
    {
        var day = StatementCycleService.NormalizeCycleDay(cycle);
        // Clamps the cycle day to the month's length, so day 31 becomes the last day of February.
        DateTime Anchor(DateTime month) => new(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
        var preview = new DateTime(reference.Year, reference.Month, 1);
        var endExclusive = Anchor(preview);
        // This month's cycle has not started yet, so step back one month. With cycle 15 and
        // reference 10 Mar, Previous is 15 Jan–14 Feb and Older is 15 Dec–14 Jan.
        if (endExclusive > reference.Date)
        {
            preview = preview.AddMonths(-1);
            endExclusive = Anchor(preview);
        }

        var previousFrom = Anchor(preview.AddMonths(-1));
        var olderFrom = Anchor(preview.AddMonths(-2));
        // Both ranges end the day before the next anchor, so their To dates are inclusive.
        return ((previousFrom, endExclusive.AddDays(-1)), (olderFrom, previousFrom.AddDays(-1)));
    }

    public static Dictionary<int, decimal> Sales(IDatabaseManager manager, List<int> ids, DateTime from, DateTime to)
    {
        using var year = manager.GetUnfilteredYearContext();
        // The exclusive end of the day after `to` includes invoices at any time on that date.
        var start = from.Date; var end = to.Date.AddDays(1);
        // Grouping by conversion factor keeps each factor's quantity separate so it can be
        // converted correctly after loading; special sales, return lines and lines with a
        // SourceChallanNo are left out.
        var rows = year.SalesInvoices.AsNoTracking()
            .Join(year.SalesInvoiceItems.AsNoTracking(), invoice => invoice.Id, item => item.SalesInvoiceId, (invoice, item) => new { invoice, item })
            .Where(x => x.invoice.InvoiceDate >= start && x.invoice.InvoiceDate < end && !x.invoice.IsSpecialSale
                && !x.item.IsReturnLine && (x.item.SourceChallanNo == null || x.item.SourceChallanNo == "")
                && ids.Contains(x.item.ProductId))
            .GroupBy(x => new { x.item.ProductId, x.item.ConversionFactor }, x => x.item)
            .Select(g => new { g.Key.ProductId, g.Key.ConversionFactor, Qty = g.Sum(x => x.Qty) }).ToList();
        // Products with no matching sales have no key in the result.
        return rows.GroupBy(x => x.ProductId).Select(g => new
        {
            g.Key,
            Qty = g.Sum(x => ProductUnitConversionService.ToPrimary(x.Qty, x.ConversionFactor))
        }).ToDictionary(x => x.Key, x => x.Qty);
    }

    public static Dictionary<int, PurchaseProductMetrics> Metrics(
        IDatabaseManager manager, IEnumerable<int> productIds, DateTime reference)
    {
        // Products without a division fall back to cycle 1.
        var ids = productIds.Distinct().ToList();
        using var master = manager.GetMasterContext();
        var products = master.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.ClosingQty, Cycle = p.CompanyDivision == null ? 1 : p.CompanyDivision.Cycle }).ToList();
        var result = new Dictionary<int, PurchaseProductMetrics>();
        // Products sharing a normalized cycle day share one pair of Sales queries.
        foreach (var group in products.GroupBy(p => StatementCycleService.NormalizeCycleDay(p.Cycle)))
        {
            var periods = PreviousMonthlyPeriods(group.Key, reference);
            var cycleIds = group.Select(p => p.Id).ToList();
            var previous = Sales(manager, cycleIds, periods.Previous.From, periods.Previous.To);
            var older = Sales(manager, cycleIds, periods.Older.From, periods.Older.To);
            // Missing sales default to zero; ids not found in Products get no entry.
            foreach (var product in group) result[product.Id] = new(
                previous.GetValueOrDefault(product.Id), older.GetValueOrDefault(product.Id), product.ClosingQty,
                $"Previous: {periods.Previous.From:dd-MMM-yyyy} to {periods.Previous.To:dd-MMM-yyyy}; " +
                $"Older: {periods.Older.From:dd-MMM-yyyy} to {periods.Older.To:dd-MMM-yyyy}. Sales and stock in primary units.");
        }
        return result;
    }

    public static List<Party> Suppliers(IDatabaseManager manager, int productId)
    {
        using var master = manager.GetMasterContext();
        var division = master.Products.Where(p => p.Id == productId).Select(p => p.CompanyDivisionId).SingleOrDefault();
        // Active mappings to active parties, ordered with primary suppliers first, then by display
        // order, then by name.
        return master.CompanyDivisionSuppliers.AsNoTracking()
            .Join(master.Parties.AsNoTracking(), mapping => mapping.PartyId, party => party.Id, (mapping, party) => new { mapping, party })
            .Where(x => x.mapping.CompanyDivisionId == division && x.mapping.IsActive && x.party.IsActive)
            .OrderByDescending(x => x.mapping.IsPrimary).ThenBy(x => x.mapping.DisplayOrder).ThenBy(x => x.party.Name)
            .Select(x => x.party).Distinct().ToList();
    }

    public static List<(int IndentId, int ProductId, decimal Qty)> Pending(
        IDatabaseManager manager, int supplierId, List<int> divisionIds, int excludingOrderId = 0)
    {
        using var year = manager.GetUnfilteredYearContext();
        // Remaining quantity is the indent quantity minus allocations whose order status is not 3,
        // ignoring allocations on excludingOrderId; indent 100 with allocations of 30 and 20,
        // where the 20 is on the excluded order, leaves 70. Only positive remainders are returned.
        return year.PurchaseIndents.AsNoTracking().Where(i => i.SupplierId == supplierId && divisionIds.Contains(i.CompanyDivisionId))
            .Select(i => new
            {
                i.Id,
                i.ProductId,
                Qty = i.Qty - year.PurchaseIndentAllocations.Where(a => a.PurchaseIndentId == i.Id
                    && a.PurchaseOrderId != excludingOrderId && (int)a.Order!.Status != 3).Sum(a => (decimal?)a.Qty).GetValueOrDefault()
            })
            .Where(i => i.Qty > 0).ToList()
            .Select(i => (i.Id, i.ProductId, i.Qty)).ToList();
    }
}
