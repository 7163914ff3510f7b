/*
 * Records how purchase invoices settle scheme claims, and saves self expiry write-offs and stock
 * adjustments. Applying settlements first undoes whatever the invoice already settled, then caps
 * each new amount at the claim's remaining balance and works out the claim's status again. A self
 * expiry save validates lines and stock, stores the entry so it has ids, then reduces stock and
 * adds pool rows for lines sent to the return pool. An update undoes that stock and pool work,
 * replaces the lines and applies it again. Public methods open their own active-year context, and
 * private helpers take the caller's context so all changes go through it.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
	/// <summary>
	/// Replaces the invoice's settlements with the given ones, so passing null or an empty list
	/// only removes the existing links. Reversing first means saving the same invoice again does
	/// not count its amounts twice.
	/// </summary>
	public async Task ApplySchemeClaimSettlementsForInvoiceAsync(
		int purchaseInvoiceId,
		IReadOnlyList<SchemeClaimSettlementDto> settlements)
	{
		using var context = _databaseManager.GetActiveYearContext();

		// The reversal saves its deletions itself, but the claim totals it rebuilds are only
		// written by the SaveChangesAsync calls below.
		await ReverseSchemeClaimSettlementsForInvoiceAsync(context, purchaseInvoiceId);

		if (settlements == null || settlements.Count == 0)
		{
			await context.SaveChangesAsync();
			return;
		}

		// Lines with a non-positive claim id or amount are dropped. Grouping loads each claim
		// once, so several lines for one claim are capped against a SettledAmount that rises as
		// they go.
		foreach (var group in settlements.Where(s => s.SchemeClaimId > 0 && s.SettledAmount > 0).GroupBy(s => s.SchemeClaimId))
		{
			var claim = await context.SchemeClaims.FirstOrDefaultAsync(c => c.Id == group.Key)
						?? throw new InvalidOperationException($"Scheme claim {group.Key} not found.");

			foreach (var line in group)
			{
				// Rounding can turn a tiny amount into zero, for example 0.004 becomes 0, and that
				// line is skipped.
				var toApply = Math.Round(line.SettledAmount, 2);
				if (toApply <= 0)
					continue;

				// Remaining is never negative. For example, a claim of 1000 with 850 settled and a
				// line of 200 applies only 150. A second line on the same claim then finds 0
				// remaining and is skipped.
				var remaining = Math.Max(0m, Math.Round(claim.ClaimAmount - claim.SettledAmount, 2));
				if (toApply > remaining)
					toApply = remaining;
				if (toApply <= 0)
					continue;

				context.SchemeClaimSettlements.Add(new SchemeClaimSettlement
				{
					SchemeClaimId = claim.Id,
					PurchaseInvoiceId = purchaseInvoiceId,
					SettledAmount = toApply,
					Remarks = line.Remarks,
					CreatedDate = DateTime.Now
				});

				// Updated inside the loop so the next line in the group sees the smaller remaining
				// balance.
				claim.SettledAmount = Math.Round(claim.SettledAmount + toApply, 2);
			}

			// Status is set once per claim, after all of its lines.
			RecalcSchemeClaimStatus(claim);
		}

		await context.SaveChangesAsync();
	}

	/// <summary>
	/// Lets a caller remove an invoice's settlement links without adding new ones, in a context of
	/// its own.
	/// </summary>
	public async Task ReverseSchemeClaimSettlementsForInvoiceAsync(int purchaseInvoiceId)
	{
		using var context = _databaseManager.GetActiveYearContext();
		await ReverseSchemeClaimSettlementsForInvoiceAsync(context, purchaseInvoiceId);
		await context.SaveChangesAsync();
	}

	private async Task ReverseSchemeClaimSettlementsForInvoiceAsync(YearDbContext context, int purchaseInvoiceId)
	{
		// A non-positive id cannot have stored links, so there is nothing to undo.
		if (purchaseInvoiceId <= 0)
			return;

		var links = await context.SchemeClaimSettlements
			.Where(s => s.PurchaseInvoiceId == purchaseInvoiceId)
			.ToListAsync();

		if (links.Count == 0)
			return;

		var claimIds = links.Select(s => s.SchemeClaimId).Distinct().ToList();
		context.SchemeClaimSettlements.RemoveRange(links);
		// Saved before the rebuild because RebuildSchemeClaimTotalsAsync sums rows in the
		// database. Without this save the deleted rows would still be counted.
		await context.SaveChangesAsync();

		var claims = await context.SchemeClaims
			.Where(c => claimIds.Contains(c.Id))
			.ToListAsync();

		foreach (var claim in claims)
			await RebuildSchemeClaimTotalsAsync(context, claim);
	}

	/// <summary>
	/// Sets SettledAmount from the sum of the settlement rows that are left, instead of
	/// subtracting, so the stored total matches the rows.
	/// </summary>
	private static async Task RebuildSchemeClaimTotalsAsync(YearDbContext context, SchemeClaim claim)
	{
		var settled = await context.SchemeClaimSettlements
			.Where(s => s.SchemeClaimId == claim.Id)
			.SumAsync(s => s.SettledAmount);
		claim.SettledAmount = Math.Round(settled, 2);

		RecalcSchemeClaimStatus(claim);
	}

	/// <summary>
	/// A claim is Full when nothing remains and its amount is positive, Partial when anything is
	/// settled, and Open otherwise. With a claim of 1000, settling 1000 gives Full and settling 400
	/// gives Partial. A claim of 0 is never Full.
	/// </summary>
	private static void RecalcSchemeClaimStatus(SchemeClaim claim)
	{
		var remaining = Math.Max(0m, Math.Round(claim.ClaimAmount - claim.SettledAmount, 2));
		if (remaining <= 0 && claim.ClaimAmount > 0)
			claim.ClaimStatus = PurchaseReturnChallanClaimStatus.Full;
		else if (claim.SettledAmount > 0)
			claim.ClaimStatus = PurchaseReturnChallanClaimStatus.Partial;
		else
			claim.ClaimStatus = PurchaseReturnChallanClaimStatus.Open;
	}

	/// <summary>
	/// Checks only header fields and that lines exist. It does not look at what each line contains.
	/// </summary>
	private static void ValidateSchemeClaimDto(SchemeClaimDto dto)
	{
		if (dto == null)
			throw new ArgumentNullException(nameof(dto));

		if (dto.CompanyDivisionId <= 0)
			throw new InvalidOperationException("Company / Division is required.");

		if (dto.Items == null || dto.Items.Count == 0)
			throw new InvalidOperationException("Scheme claim must have at least one extra-scheme line.");

		if (dto.ToDate.Date < dto.FromDate.Date)
			throw new InvalidOperationException("To date cannot be before From date.");
	}

	/// <summary>
	/// Makes sure each sales invoice item sits on at most one claim. The excluded claim id lets an
	/// edited claim keep its own lines. Non-positive ids are ignored, and if no id is left the
	/// method throws.
	/// </summary>
	private static async Task EnsureUniqueSourceLinesAsync(YearDbContext context, IEnumerable<int> sourceItemIds, int? excludeClaimId)
	{
		var ids = sourceItemIds.Where(id => id > 0).Distinct().ToList();
		if (ids.Count == 0)
			throw new InvalidOperationException("Scheme claim lines must link to sales invoice items.");

		var query = context.SchemeClaimItems.AsNoTracking()
			.Where(i => ids.Contains(i.SourceSalesInvoiceItemId));
		if (excludeClaimId.HasValue)
			query = query.Where(i => i.SchemeClaimId != excludeClaimId.Value);

		var used = await query.Select(i => i.SourceSalesInvoiceItemId).ToListAsync();
		if (used.Count > 0)
			throw new InvalidOperationException("One or more extra-scheme lines are already on another scheme claim.");
	}

	/// <summary>
	/// Null text fields on lines become empty strings, and blank remarks become null. The claim
	/// amount is the sum of the rounded line amounts: 10.456 and 5.333 give 10.46 + 5.33 = 15.79. A
	/// new claim starts with nothing settled and Open status.
	/// </summary>
	private static SchemeClaim BuildSchemeClaimEntity(SchemeClaimDto dto, int financialYearId)
	{
		var lines = dto.Items.Select(i => new SchemeClaimItem
		{
			FinancialYearId = financialYearId,
			SourceSalesInvoiceItemId = i.SourceSalesInvoiceItemId,
			SourceSalesInvoiceId = i.SourceSalesInvoiceId,
			PartyId = i.PartyId,
			PartyName = i.PartyName ?? string.Empty,
			InvoiceNo = i.InvoiceNo ?? string.Empty,
			InvoiceDate = i.InvoiceDate,
			ProductId = i.ProductId,
			ProductName = i.ProductName ?? string.Empty,
			Pack = i.Pack ?? string.Empty,
			BatchNo = i.BatchNo,
			Qty = i.Qty,
			FreeQty = i.FreeQty,
			ClaimFreeQty = i.ClaimFreeQty,
			Mrp = i.Mrp,
			Pts = i.Pts,
			Ptr = i.Ptr,
			ClaimAmount = Math.Round(i.ClaimAmount, 2)
		}).ToList();

		var totalClaim = Math.Round(lines.Sum(i => i.ClaimAmount), 2);
		return new SchemeClaim
		{
			ClaimDate = dto.ClaimDate.Date,
			CompanyDivisionId = dto.CompanyDivisionId,
			FromDate = dto.FromDate.Date,
			ToDate = dto.ToDate.Date,
			RateBasis = dto.RateBasis,
			DocumentSeriesId = dto.DocumentSeriesId,
			FinancialYearId = financialYearId,
			Remarks = string.IsNullOrWhiteSpace(dto.Remarks) ? null : dto.Remarks.Trim(),
			ClaimAmount = totalClaim,
			SettledAmount = 0,
			ClaimStatus = PurchaseReturnChallanClaimStatus.Open,
			ItemCount = lines.Count,
			Items = lines
		};
	}

	/// <summary>
	/// Permission, DTO rules, the year check and the stock check for every line all run before a
	/// number is allocated or anything is written.
	/// </summary>
	public async Task<SelfExpiryEntry> SaveSelfExpiryEntry(SelfExpiryEntryDto dto)
	{
		EnsureCanCreate("self expiry entries");
		ValidateSelfExpiryDto(dto);

		var fy = GetCurrentFinancialYear();
		EnsureChallanDateInYear(dto.EntryDate, fy, "Entry Date");

		foreach (var line in dto.Items)
		{
			if (!_stockEngine.ValidateStockAvailability(
				    line.ProductId,
				    line.BatchNo,
				    line.Qty,
				    0m))
			{
				throw new InvalidOperationException(
					$"Insufficient stock for product {line.ProductId}, batch {line.BatchNo}.");
			}
		}

		var entry = BuildSelfExpiryEntity(dto, fy.Id);
		entry.EntryNo = _documentNumberService.AllocateNumber(
			DocumentType.SelfExpiryWriteOff,
			dto.DocumentSeriesId,
			dto.EntryNo,
			isNewDocument: true);
		entry.CreatedDate = DateTime.Now;

		// The entry is saved before stock is applied so that entry.Id and the item ids exist for
		// the pool rows.
		using var context = _databaseManager.GetActiveYearContext();
		context.SelfExpiryEntries.Add(entry);
		await context.SaveChangesAsync();
		await ApplySelfExpiryStockAndPoolAsync(context, entry, dto);
		return entry;
	}

	/// <summary>
	/// The old entry's stock and pool effects are undone first, so the availability check counts
	/// the stock its old lines held.
	/// </summary>
	public async Task<SelfExpiryEntry> UpdateSelfExpiryEntry(SelfExpiryEntryDto dto)
	{
		EnsureCanEdit("self expiry entries");

		if (!dto.Id.HasValue || dto.Id.Value <= 0)
			throw new InvalidOperationException("Self expiry entry Id is required for update.");

		ValidateSelfExpiryDto(dto);

		using var context = _databaseManager.GetActiveYearContext();
		var existing = await context.SelfExpiryEntries
			.Include(e => e.Items)
			.FirstOrDefaultAsync(e => e.Id == dto.Id.Value);

		if (existing == null)
			throw new InvalidOperationException($"Self expiry entry {dto.Id} not found.");

		// Puts the old quantities back into stock and deletes the pool rows. It throws if any pool
		// row has already been issued, which ends the update.
		await ReverseSelfExpiryStockAndPoolAsync(context, existing);

		foreach (var line in dto.Items)
		{
			if (!_stockEngine.ValidateStockAvailability(
				    line.ProductId,
				    line.BatchNo,
				    line.Qty,
				    0m))
			{
				// The edit is rejected, so the old lines take their stock and pool rows again.
				await ApplySelfExpiryStockAndPoolAsync(context, existing, dto);
				throw new InvalidOperationException(
					$"Insufficient stock for product {line.ProductId}, batch {line.BatchNo}.");
			}
		}

		// Built only to get the normalised lines and summary values. The Id, number and creation
		// date come from the stored entry, and its financial year is kept.
		var replacement = BuildSelfExpiryEntity(dto, existing.FinancialYearId);
		replacement.Id = existing.Id;
		replacement.EntryNo = existing.EntryNo;
		replacement.CreatedDate = existing.CreatedDate;

		// The old lines are deleted and the new ones attached to the tracked entry, so
		// SaveChangesAsync inserts them and gives them ids before the pool rows are added.
		context.SelfExpiryEntryItems.RemoveRange(existing.Items);
		existing.Items.Clear();
		foreach (var item in replacement.Items)
			existing.Items.Add(item);

		existing.EntryDate = replacement.EntryDate;
		existing.DocumentSeriesId = replacement.DocumentSeriesId;
		existing.CompanyDivisionId = replacement.CompanyDivisionId;
		existing.ExpiryUpToMonth = replacement.ExpiryUpToMonth;
		existing.ExpiryUpToYear = replacement.ExpiryUpToYear;
		existing.Remarks = replacement.Remarks;
		existing.ItemCount = replacement.ItemCount;
		existing.TotalQty = replacement.TotalQty;
		existing.ModifiedDate = DateTime.Now;

		await context.SaveChangesAsync();
		await ApplySelfExpiryStockAndPoolAsync(context, existing, dto);
		return existing;
	}

	/// <summary>
	/// ApplySingleBatchMode runs before the per-line checks, so those checks see the lines as it
	/// adjusted them. AvailableQty comes from the DTO, so callers check real stock separately.
	/// </summary>
	private void ValidateSelfExpiryDto(SelfExpiryEntryDto dto)
	{
		if (dto == null)
			throw new ArgumentNullException(nameof(dto));

		if (dto.Items == null || dto.Items.Count == 0)
			throw new InvalidOperationException("Self expiry entry must have at least one item.");

		// Only the month is range-checked here. The year is not.
		if (dto.ExpiryUpToMonth is < 1 or > 12)
			throw new InvalidOperationException("Expiry up-to month must be between 1 and 12.");

		ApplySingleBatchMode(dto.Items);

		foreach (var item in dto.Items)
		{
			if (item.ProductId <= 0)
				throw new InvalidOperationException("Product is required on all lines.");
			if (string.IsNullOrWhiteSpace(item.BatchNo))
				throw new InvalidOperationException("Batch is required on all lines.");
			if (item.Qty <= 0)
				throw new InvalidOperationException("Quantity must be greater than zero.");
			if (item.Qty > item.AvailableQty)
				throw new InvalidOperationException(
					$"Qty {item.Qty} exceeds available {item.AvailableQty} for batch {item.BatchNo}.");
		}
	}

	/// <summary>
	/// Trim is safe because validation has already rejected blank batches. ItemCount and TotalQty,
	/// which the update copies, are not set in the initializer and come from the summary helper.
	/// </summary>
	private static SelfExpiryEntry BuildSelfExpiryEntity(SelfExpiryEntryDto dto, int financialYearId)
	{
		var entry = new SelfExpiryEntry
		{
			EntryDate = dto.EntryDate,
			FinancialYearId = financialYearId,
			DocumentSeriesId = dto.DocumentSeriesId,
			CompanyDivisionId = dto.CompanyDivisionId,
			ExpiryUpToMonth = dto.ExpiryUpToMonth,
			ExpiryUpToYear = dto.ExpiryUpToYear,
			Remarks = dto.Remarks
		};

		entry.Items = dto.Items.Select(i => new SelfExpiryEntryItem
		{
			ProductId = i.ProductId,
			BatchNo = i.BatchNo.Trim(),
			ExpiryDate = i.ExpiryDate,
			AvailableQty = i.AvailableQty,
			Qty = i.Qty,
			Rate = i.Rate,
			Disposition = i.Disposition
		}).ToList();

		TransactionLineItemCountHelper.ApplySelfExpirySummary(entry);
		return entry;
	}

	/// <summary>
	/// Every line reduces stock, and lines marked StockLessAndRtsPool also get a pool row. Product
	/// divisions are read from the master context only when such lines exist.
	/// </summary>
	private async Task ApplySelfExpiryStockAndPoolAsync(
		YearDbContext context,
		SelfExpiryEntry entry,
		SelfExpiryEntryDto dto)
	{
		var rtsProductIds = entry.Items
			.Where(i => i.Disposition == SelfExpiryDisposition.StockLessAndRtsPool)
			.Select(i => i.ProductId).Distinct().ToList();

		var productDivisions = new Dictionary<int, int?>();
		if (rtsProductIds.Count > 0)
		{
			using var master = _databaseManager.GetMasterContext();
			productDivisions = await master.Products.AsNoTracking()
				.Where(p => rtsProductIds.Contains(p.Id))
				.ToDictionaryAsync(p => p.Id, p => p.CompanyDivisionId);
		}
		for (var i = 0; i < entry.Items.Count; i++)
		{
			var item = entry.Items[i];
			await _stockEngine.ReduceStockAsync(
				item.ProductId,
				item.BatchNo,
				item.Qty,
				0m);

			if (item.Disposition == SelfExpiryDisposition.StockLessAndRtsPool)
			{
				// The entry's division wins. Otherwise the product's master division is used, so
				// with no entry division and product 7 in division 3 the row gets 3. A product not
				// found in the master gives null.
				var division = entry.CompanyDivisionId ?? productDivisions.GetValueOrDefault(item.ProductId);
				// Item.Id is set here because the entry and its items were saved before this
				// method ran. Pool rows start with nothing issued and Status 0.
				context.SelfExpiryPoolEntries.Add(new SelfExpiryPoolEntry
				{
					SelfExpiryEntryId = entry.Id,
					SelfExpiryEntryItemId = item.Id,
					CompanyDivisionId = division,
					ProductId = item.ProductId,
					BatchNo = item.BatchNo,
					ExpiryDate = item.ExpiryDate,
					Qty = item.Qty,
					IssuedQty = 0,
					Rate = item.Rate,
					Status = 0,
					CreatedDate = DateTime.Now
				});
			}
		}

		// Stock changes go through the stock engine. This save writes only the pool rows added
		// above.
		await context.SaveChangesAsync();
	}

	private async Task ReverseSelfExpiryStockAndPoolAsync(YearDbContext context, SelfExpiryEntry entry)
	{
		// Stock is given back before the issued check below, using the same quantities that were
		// reduced.
		foreach (var item in entry.Items)
		{
			await _stockEngine.RestoreStockFromSaleAsync(
				item.ProductId,
				item.BatchNo,
				item.Qty,
				0m);
		}

		var poolEntries = await context.SelfExpiryPoolEntries
			.Where(p => p.SelfExpiryEntryId == entry.Id)
			.ToListAsync();

		// Any quantity already issued from the pool blocks the reversal, so pool rows that are in
		// use are never deleted.
		if (poolEntries.Any(p => p.IssuedQty > 0))
			throw new InvalidOperationException(
				"Cannot modify — pool quantities were already issued on purchase return.");

		context.SelfExpiryPoolEntries.RemoveRange(poolEntries);
		await context.SaveChangesAsync();
	}

	/// <summary>
	/// Follows the same order as the self expiry save: checks and a stock availability check first,
	/// then the number, the stored entry, and finally the stock changes for the saved entry.
	/// </summary>
	public async Task<StockAdjustmentEntry> SaveStockAdjustmentEntry(StockAdjustmentEntryDto dto)
	{
		EnsureCanCreate("stock adjustments");
		ValidateStockAdjustmentDto(dto);

		var fy = GetCurrentFinancialYear();
		EnsureChallanDateInYear(dto.EntryDate, fy, "Entry Date");
		await ValidateAdjustmentStockAvailabilityAsync(dto);

		var entry = BuildStockAdjustmentEntity(dto, fy.Id);
		entry.EntryNo = _documentNumberService.AllocateNumber(
			DocumentType.StockEntry,
			dto.DocumentSeriesId,
			dto.EntryNo,
			isNewDocument: true);
		entry.CreatedDate = DateTime.Now;

		using var context = _databaseManager.GetActiveYearContext();
		context.StockAdjustmentEntries.Add(entry);
		await context.SaveChangesAsync();

		await ApplyStockAdjustmentAsync(entry);
		return entry;
	}
}
