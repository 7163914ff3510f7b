/*
 * Updates and deletes stock adjustment entries while keeping batch stock in step with the stored
 * lines. An update validates the DTO, then reverses the stored entry's stock effect and checks the
 * new lines against the stock that reversal frees. If that check fails, the old effect is applied
 * again; otherwise the lines are replaced, the entry is saved and the new effect is applied. A
 * delete reverses the effect, removes the entry and its lines, then syncs the series counter.
 * Apply and reverse must stay mirror images, so a reversal followed by an apply returns stock to
 * where it started.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services
{
    public partial class TransactionEngine
    {
        public async Task<StockAdjustmentEntry> UpdateStockAdjustmentEntry(StockAdjustmentEntryDto dto)
        {
            EnsureCanEdit("stock adjustments");

            // A null, zero or negative Id is rejected here, before any lookup or stock change.
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
            {
                throw new InvalidOperationException("Stock adjustment entry Id is required for update.");
            }

            // Validation runs before the entry is loaded and reversed, so a malformed DTO fails
            // with stock untouched.
            ValidateStockAdjustmentDto(dto);

            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.StockAdjustmentEntries
                .Include(e => e.Items)
                .FirstOrDefaultAsync(e => e.Id == dto.Id.Value)
                ?? throw new InvalidOperationException($"Stock adjustment entry {dto.Id} not found.");

            // Reversing first lets the availability check see stock as if the old entry had never
            // posted. For example, an old line that reduced a batch by 5 leaves 10 on hand; after
            // reversal there are 15, so a new line reducing 12 passes.
            await ReverseStockAdjustmentAsync(existing);
            try
            {
                await ValidateAdjustmentStockAvailabilityAsync(dto);
            }
            catch
            {
                // Re-applying the old lines puts stock back in line with the still-saved entry
                // before the validation error propagates.
                await ApplyStockAdjustmentAsync(existing);
                throw;
            }

            // The entity keeps the stored financial year, and the copied Id, EntryNo and
            // CreatedDate keep the entry's identity and number.
            var updated = BuildStockAdjustmentEntity(dto, existing.FinancialYearId);
            updated.Id = existing.Id;
            updated.EntryNo = existing.EntryNo;
            updated.CreatedDate = existing.CreatedDate;

            // The new lines are moved onto the tracked existing entry instead of saving the built
            // one, so the same row is updated and the old item rows are deleted.
            context.StockAdjustmentEntryItems.RemoveRange(existing.Items);
            existing.Items.Clear();
            foreach (var detail in updated.Items)
            {
                existing.Items.Add(detail);
            }

            existing.EntryDate = updated.EntryDate;
            existing.DocumentSeriesId = updated.DocumentSeriesId;
            existing.EntryMode = updated.EntryMode;
            existing.MainCompanyId = updated.MainCompanyId;
            existing.CompanyDivisionId = updated.CompanyDivisionId;
            existing.ItemGroupId = updated.ItemGroupId;
            existing.ItemCategoryId = updated.ItemCategoryId;
            existing.MainCompanyIds = updated.MainCompanyIds;
            existing.CompanyDivisionIds = updated.CompanyDivisionIds;
            existing.ItemGroupIds = updated.ItemGroupIds;
            existing.ItemCategoryIds = updated.ItemCategoryIds;
            existing.StockQtyFilter = updated.StockQtyFilter;
            existing.BatchFilter = updated.BatchFilter;
            existing.Remarks = updated.Remarks;
            // These totals come from the summary helper run in BuildStockAdjustmentEntity, so they
            // cover only lines with a non-zero adjustment.
            existing.ItemCount = updated.ItemCount;
            existing.TotalSystemQty = updated.TotalSystemQty;
            existing.TotalRackQty = updated.TotalRackQty;
            existing.TotalAdjustmentQty = updated.TotalAdjustmentQty;
            existing.ModifiedDate = DateTime.Now;

            await context.SaveChangesAsync();

            // The new effect is applied after the save and is based on the saved lines, which
            // exclude zero-adjustment lines.
            await ApplyStockAdjustmentAsync(existing);
            return existing;
        }

        public async Task DeleteStockAdjustmentEntry(int entryId)
        {
            EnsureCanDelete("stock adjustments");

            using var context = _databaseManager.GetActiveYearContext();
            var entry = await context.StockAdjustmentEntries
                .Include(e => e.Items)
                .FirstOrDefaultAsync(e => e.Id == entryId)
                ?? throw new InvalidOperationException($"Stock adjustment entry {entryId} not found.");

            // Reversal happens while the items are still loaded, before they are removed.
            await ReverseStockAdjustmentAsync(entry);

            // The series id is read before removal so the counter sync can run after the save,
            // against data without this entry.
            var seriesId = entry.DocumentSeriesId;
            context.StockAdjustmentEntryItems.RemoveRange(entry.Items);
            context.StockAdjustmentEntries.Remove(entry);
            await context.SaveChangesAsync();
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.StockEntry, seriesId);
        }

        private void ValidateStockAdjustmentDto(StockAdjustmentEntryDto dto)
        {
            if (dto == null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            if (dto.Items == null || dto.Items.Count == 0)
            {
                throw new InvalidOperationException("Stock adjustment must have at least one item.");
            }

            // ApplySingleBatchMode runs before the checks below, so they see the lines as it
            // leaves them.
            ApplySingleBatchMode(dto.Items);

            // At least one line must have a non-zero AdjustmentQty, because the builder drops zero
            // lines and an all-zero entry would have no items.
            var hasChangedLines = dto.Items
                .Where(i => i.AdjustmentQty != 0)
                .ToList();

            if (hasChangedLines.Count == 0)
            {
                throw new InvalidOperationException(
                    "No stock change — enter at least one line where Rack Qty differs from System Qty.");
            }

            foreach (var item in dto.Items)
            {
                if (item.ProductId <= 0)
                {
                    throw new InvalidOperationException("Product is required on all lines.");
                }

                if (string.IsNullOrWhiteSpace(item.BatchNo))
                {
                    throw new InvalidOperationException("Batch is required on all lines.");
                }

                // A Rack Qty of zero passes, and only negatives are rejected; AdjustmentQty itself
                // is taken from the DTO as given.
                if (item.RackQty < 0)
                {
                    throw new InvalidOperationException("Rack Qty cannot be negative.");
                }
            }
        }

        private async Task ValidateAdjustmentStockAvailabilityAsync(StockAdjustmentEntryDto dto)
        {
            // Only reducing lines are checked, using the absolute amount. An AdjustmentQty of -3
            // requires 3 available in that product and batch.
            foreach (var item in dto.Items.Where(i => i.AdjustmentQty < 0))
            {
                var reduceQty = Math.Abs(item.AdjustmentQty);
                if (!_stockEngine.ValidateStockAvailability(item.ProductId, item.BatchNo, reduceQty, 0))
                {
                    throw new InvalidOperationException(
                        $"Insufficient stock to reduce for product {item.ProductId}, batch {item.BatchNo}.");
                }
            }

            // Increasing lines are handled only after every reduction passes. Each ensures its
            // batch exists, using the trimmed batch number and the line's expiry, before the apply
            // step increases it.
            foreach (var item in dto.Items.Where(i => i.AdjustmentQty > 0))
            {
                await _stockEngine.GetOrCreateBatchAsync(item.ProductId, item.BatchNo.Trim(), item.ExpiryDate);
            }
        }

        private static StockAdjustmentEntry BuildStockAdjustmentEntity(StockAdjustmentEntryDto dto, int financialYearId)
        {
            // Null filter lists are treated as empty.
            var mainIds = dto.MainCompanyIds ?? new List<int>();
            var divisionIds = dto.CompanyDivisionIds ?? new List<int>();
            var groupIds = dto.ItemGroupIds ?? new List<int>();
            var categoryIds = dto.ItemCategoryIds ?? new List<int>();

            // A filter with exactly one id also fills the single-id column, otherwise that column
            // is null; the full list is always kept as CSV. For example, [4] gives MainCompanyId
            // 4, while [4, 7] gives null plus both ids in the CSV.
            var entry = new StockAdjustmentEntry
            {
                EntryDate = dto.EntryDate,
                FinancialYearId = financialYearId,
                DocumentSeriesId = dto.DocumentSeriesId,
                EntryMode = (int)dto.EntryMode,
                MainCompanyId = mainIds.Count == 1 ? mainIds[0] : null,
                CompanyDivisionId = divisionIds.Count == 1 ? divisionIds[0] : null,
                ItemGroupId = groupIds.Count == 1 ? groupIds[0] : null,
                ItemCategoryId = categoryIds.Count == 1 ? categoryIds[0] : null,
                MainCompanyIds = StockAdjustmentFilterIds.ToCsv(mainIds),
                CompanyDivisionIds = StockAdjustmentFilterIds.ToCsv(divisionIds),
                ItemGroupIds = StockAdjustmentFilterIds.ToCsv(groupIds),
                ItemCategoryIds = StockAdjustmentFilterIds.ToCsv(categoryIds),
                StockQtyFilter = (int)dto.StockQtyFilter,
                BatchFilter = (int)dto.BatchFilter,
                Remarks = dto.Remarks,
                Items = dto.Items
                    .Where(i => i.AdjustmentQty != 0)
                    .Select(i => new StockAdjustmentEntryItem
                    {
                        ProductId = i.ProductId,
                        BatchNo = i.BatchNo.Trim(),
                        ExpiryDate = i.ExpiryDate,
                        SystemQty = i.SystemQty,
                        RackQty = i.RackQty,
                        AdjustmentQty = i.AdjustmentQty,
                        Rate = i.Rate,
                        Ptr = i.Ptr,
                        Pts = i.Pts
                    })
                    .ToList()
            };

            // Summary values are computed after the items are filtered, so dropped zero lines do
            // not count.
            TransactionLineItemCountHelper.ApplyStockAdjustmentSummary(entry);
            return entry;
        }

        /// <summary>
        /// Positive adjustments increase stock and negative ones reduce it by the absolute amount.
        /// Zero lines are skipped.
        /// </summary>
        private async Task ApplyStockAdjustmentAsync(StockAdjustmentEntry entry)
        {
            foreach (var item in entry.Items)
            {
                if (item.AdjustmentQty > 0)
                {
                    await _stockEngine.IncreaseStockAsync(item.ProductId, item.BatchNo, item.AdjustmentQty, 0);
                }
                else if (item.AdjustmentQty < 0)
                {
                    await _stockEngine.ReduceStockAsync(item.ProductId, item.BatchNo, Math.Abs(item.AdjustmentQty), 0);
                }
            }
        }

        /// <summary>
        /// This undoes ApplyStockAdjustmentAsync line by line: positive adjustments are reduced,
        /// and negative ones are restored by their absolute amount through
        /// RestoreStockFromSaleAsync.
        /// </summary>
        private async Task ReverseStockAdjustmentAsync(StockAdjustmentEntry entry)
        {
            foreach (var item in entry.Items)
            {
                if (item.AdjustmentQty > 0)
                {
                    await _stockEngine.ReduceStockAsync(item.ProductId, item.BatchNo, item.AdjustmentQty, 0);
                }
                else if (item.AdjustmentQty < 0)
                {
                    await _stockEngine.RestoreStockFromSaleAsync(item.ProductId, item.BatchNo, Math.Abs(item.AdjustmentQty), 0);
                }
            }
        }
    }
}
