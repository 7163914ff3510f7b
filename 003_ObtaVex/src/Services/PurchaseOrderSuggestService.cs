using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Suggests purchase-order lines: quantity to order per product from product-level sales
/// over a period x a ratio, minus closing stock, combined with the need (Min/Max) and
/// pending indent demand, all from this database, for the picked company divisions.
/// </summary>
public static class PurchaseOrderSuggestService
{
	/// <summary>Default sales-to-order ratio.</summary>
	public const decimal DefaultRatio = 1.5m;

	/// <summary>
	/// The order qty for one product: <c>Round(salesQty * ratio - closingQty)</c> over the
	/// period, where salesQty is the product's sales in the period (product-level sales).
	/// </summary>
	public static decimal ComputeOrderQty(decimal salesQty, decimal closingQty, decimal ratio)
		=> Math.Round(salesQty * ratio - closingQty, 0, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Builds the suggestion from the options, combining three bases that together cover the
	/// whole division (not just products that sold):
	/// Sales (product-level sales) — zero/negative dropped; Min/Max need; Indents — the
	/// pending indent balance. Lines are ordered by product name. Taxes are read from this DB.
	/// </summary>
	public static List<PurchaseOrderSuggestLine> Suggest(
		IDatabaseManager databaseManager,
		IReadOnlyList<int> divisionIds,
		DateTime periodFrom,
		DateTime periodTo,
		decimal ratio,
		bool sales = true,
		bool minMax = false,
		bool indents = false,
		int supplierId = 0,
		int orderId = 0)
	{
		if (!sales && !minMax && !indents)
			throw new InvalidOperationException("Select Sales, Min/Max and/or Indents.");

		// Non-positive and duplicate division ids are discarded before the empty check, so a list
		// of only zeros is rejected.
		var ids = (divisionIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
		if (ids.Count == 0)
			throw new InvalidOperationException("Select at least one division.");
		// Ratio is only checked when Sales is on, since the other bases never use it.
		if (sales && ratio <= 0)
			throw new InvalidOperationException("Ratio must be greater than zero.");

		// Time of day is dropped so the period covers whole days.
		var from = periodFrom.Date;
		var to = periodTo.Date;
		if (to < from)
			throw new InvalidOperationException("Period To cannot be before Period From.");

		using var context = databaseManager.GetMasterContext();
		var products = context.Products.AsNoTracking()
			.Where(p => p.IsActive && p.CompanyDivisionId != null && ids.Contains(p.CompanyDivisionId.Value))
			.Select(p => new
			{
				p.Id, p.ItemName, p.Pack, p.ClosingQty, p.MinStock, p.MaxStock, p.ReorderLevel,
				p.PurchaseRate, p.EffectivePurchaseRate, p.NetPurchaseRate,
				p.Mrp, p.SaleRate1, p.SaleRate2, p.SaleRate3, p.SaleRate4, p.TaxId
			})
			.ToList();
		if (products.Count == 0)
			return new List<PurchaseOrderSuggestLine>();

		// Taxes are loaded in one query for all products instead of one per line.
		var taxIds = products.Where(p => p.TaxId != null).Select(p => p.TaxId!.Value).Distinct().ToList();
		var taxes = taxIds.Count == 0
			? new Dictionary<int, decimal>()
			: context.Taxes.AsNoTracking().Where(t => taxIds.Contains(t.Id)).ToDictionary(t => t.Id, t => t.Rate);

		var productIds = products.Select(p => p.Id).ToList();
		var salesMap = sales ? PurchasePlanningService.Sales(databaseManager, productIds, from, to) : new Dictionary<int, decimal>();
		var indentMap = indents
			? PurchasePlanningService.Pending(databaseManager, supplierId, ids, orderId)
			: new List<(int IndentId, int ProductId, decimal Qty)>();

		var result = new List<PurchaseOrderSuggestLine>();
		foreach (var product in products.OrderBy(p => p.ItemName))
		{
			// A product with no sales in the period gets salesQty 0, so its sales basis becomes
			// minus closing stock.
			salesMap.TryGetValue(product.Id, out var salesQty);
			// All pending indent rows of the product are kept so their ids travel with the line.
			var pending = indentMap.Where(i => i.ProductId == product.Id).ToList();
			// The three bases are combined by taking the largest, not the sum; a disabled basis
			// contributes 0. Example: sales 10 x 1.5 - closing 4 = 11, Min/Max need 8, pending
			// indents 5 gives 11.
			var qty = Math.Max(sales ? ComputeOrderQty(salesQty, product.ClosingQty, ratio) : 0,
				Math.Max(minMax ? PurchasePlanningService.MinMaxQty(product.ClosingQty, product.MinStock, product.MaxStock, product.ReorderLevel) : 0,
					pending.Sum(i => i.Qty)));
			// Negative results (closing stock above demand on every basis) and zero are dropped,
			// so a product appears only when something must be ordered.
			if (qty <= 0)
				continue;

			// First positive rate wins: purchase, then effective, then net; net is used as is even
			// when zero.
			var rate = product.PurchaseRate > 0 ? product.PurchaseRate
				: product.EffectivePurchaseRate > 0 ? product.EffectivePurchaseRate
				: product.NetPurchaseRate;
			// A product with no tax, or a tax id not found in this database, gets a GST rate of 0.
			var gstRate = product.TaxId is { } taxId && taxes.TryGetValue(taxId, out var taxRate) ? taxRate : 0m;

			result.Add(new PurchaseOrderSuggestLine
			{
				ProductId = product.Id,
				IndentIds = pending.Select(i => i.IndentId).ToList(),
				ProductName = product.ItemName,
				Pack = product.Pack ?? string.Empty,
				SalesQty = salesQty,
				ClosingQty = product.ClosingQty,
				OrderQty = qty,
				Rate = rate,
				GstRate = gstRate,
				Mrp = product.Mrp,
				PurchaseRate = product.PurchaseRate,
				EffectivePurchaseRate = product.EffectivePurchaseRate,
				NetPurchaseRate = product.NetPurchaseRate,
				SaleRate1 = product.SaleRate1,
				SaleRate2 = product.SaleRate2,
				SaleRate3 = product.SaleRate3,
				SaleRate4 = product.SaleRate4
			});
		}

		return result;
	}
}
