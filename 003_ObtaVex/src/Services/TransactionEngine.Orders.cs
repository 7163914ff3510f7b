/*
 * Records sales and purchase orders and normalises batch numbers on return, expiry and adjustment
 * lines. A save validates the DTO, derives the inter-state flag from the party, checks the order
 * date against the current financial year, builds the entity with line and header totals,
 * allocates a document number and inserts it into the active year context. An update rebuilds a
 * fresh entity from the DTO with the same builder, then moves its items and header fields onto the
 * tracked order. Purchase orders run the save and indent allocation inside one database
 * transaction, and an update also locks the order row first. Sales orders also pass through a
 * review step that checks the order has not changed since the reviewer loaded it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// The six ApplySingleBatchMode overloads share one rule. When the single-batch setting is
        /// on, each line with a positive ProductId gets the BatchNo the helper returns for that
        /// product. The items are changed in place, so the caller's DTOs carry the new batch. A
        /// null collection, or the setting being off, leaves every line untouched.
        /// </summary>
        private void ApplySingleBatchMode(IEnumerable<SalesReturnChallanItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        private void ApplySingleBatchMode(IEnumerable<PurchaseReturnChallanItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        private void ApplySingleBatchMode(IEnumerable<SalesReturnItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        private void ApplySingleBatchMode(IEnumerable<PurchaseReturnItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        private void ApplySingleBatchMode(IEnumerable<SelfExpiryEntryItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        private void ApplySingleBatchMode(IEnumerable<StockAdjustmentEntryItemDto>? items)
        {
            if (items == null || !InventoryLabelSettings.UseSingleBatchMode)
            {
                return;
            }

            foreach (var item in items.Where(i => i.ProductId > 0))
            {
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            }
        }

        #region Sales Order
        /// <summary>
        /// The permission check, validation and the date check all run before the number service is
        /// called, so a rejected DTO never reaches number allocation.
        /// </summary>
        public async Task<SalesOrder> SaveSalesOrder(SalesOrderDto dto)
        {
            EnsureCanCreate("sales orders");
            ValidateSalesOrderDto(dto);

            bool isInterState = DetermineInterState(dto.PartyId);
            var fy = GetCurrentFinancialYear();
            EnsureChallanDateInYear(dto.OrderDate, fy, "Order Date");
            var order = BuildSalesOrderEntity(dto, isInterState, fy.Id);
            order.OrderNo = _documentNumberService.AllocateNumber(DocumentType.SalesOrder, dto.DocumentSeriesId,
                dto.OrderNo, isNewDocument: true);
            order.CreatedDate = DateTime.Now;

            // The context is opened only after the entity is built. The order and its items go in
            // with one SaveChangesAsync through the Items collection.
            using var year = _databaseManager.GetActiveYearContext();
            year.SalesOrders.Add(order);
            await year.SaveChangesAsync();
            return order;
        }

        /// <summary>
        /// The date is checked against the current financial year, but the rebuilt order keeps the
        /// FinancialYearId it was first saved with.
        /// </summary>
        public async Task<SalesOrder> UpdateSalesOrder(SalesOrderDto dto)
        {
            EnsureCanEdit("sales orders");
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
            {
                throw new InvalidOperationException("Order Id is required for update.");
            }

            ValidateSalesOrderDto(dto);
            EnsureChallanDateInYear(dto.OrderDate, GetCurrentFinancialYear(), "Order Date");
            using var year = _databaseManager.GetActiveYearContext();
            var existing = await year.SalesOrders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == dto.Id.Value)
                ?? throw new InvalidOperationException($"Sales order {dto.Id} not found.");

            // All item rows are deleted and re-created with PendingQty reset to Qty and
            // FulfilledQty at 0. Editing a fulfilled, cancelled or partly fulfilled order would
            // therefore wipe its fulfilment counts, so those orders are rejected here and on the
            // next check.
            if (existing.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                throw new InvalidOperationException($"Order with status {existing.Status} cannot be edited.");
            }

            if (existing.Items.Any(i => i.FulfilledQty > 0))
            {
                throw new InvalidOperationException("Order with fulfilled quantities cannot be edited. Only fully pending orders can be changed.");
            }

            var isInterState = DetermineInterState(dto.PartyId);
            // Line discounts, GST and header totals are recomputed from the DTO by the same
            // builder used on save, so an edited order is priced exactly like a new one.
            var rebuilt = BuildSalesOrderEntity(dto, isInterState, existing.FinancialYearId);
            rebuilt.Id = existing.Id;
            rebuilt.OrderNo = existing.OrderNo;
            rebuilt.CreatedDate = existing.CreatedDate;
            rebuilt.Status = existing.Status;

            // The old item rows are marked for deletion and the rebuilt items are attached under
            // the existing key. The next SaveChangesAsync then deletes and inserts in one call,
            // and line numbers restart at 1.
            year.SalesOrderItems.RemoveRange(existing.Items);
            existing.Items.Clear();
            foreach (var item in rebuilt.Items)
            {
                item.SalesOrderId = existing.Id;
                existing.Items.Add(item);
            }

            MapSalesOrderHeader(existing, rebuilt);
            if (SalesOrderReviewPolicy.RequiresNewReviewAfterEdit(existing.OrderSource, existing.ReviewedAtUtc))
            {
                // an edit puts a reviewed order back under review
                existing.NeedsReview = true;
                existing.ReviewedByUserId = null;
                existing.ReviewedAtUtc = null;
            }

            // Every edit stamps ModifiedDate. MarkSalesOrderReviewedAsync compares this stamp to
            // detect an edit made while the order was being reviewed.
            existing.ModifiedDate = DateTime.Now;

            await year.SaveChangesAsync();
            return existing;
        }

        /// <summary>
        /// This is an optimistic check. The caller passes the ModifiedDate it loaded, and any edit
        /// in between changes the stored value, so the approval fails. A null expected value
        /// matches only an order whose ModifiedDate is still null.
        /// </summary>
        public async Task MarkSalesOrderReviewedAsync(int orderId, DateTime? expectedModifiedDate)
        {
            EnsureCanEdit("sales orders");

            using var year = _databaseManager.GetActiveYearContext();
            var order = await year.SalesOrders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId)
                ?? throw new InvalidOperationException("Sales order not found.");
            // Approval needs all of these at once: the order is flagged for review, is Open, and
            // has at least one item. An order with NeedsReview already false cannot be approved
            // twice.
            if (!order.NeedsReview || order.Status != OrderStatus.Open || order.Items.Count == 0)
            {
                throw new InvalidOperationException("Only an open, unreviewed order with items can be approved.");
            }
            if (order.ModifiedDate != expectedModifiedDate)
            {
                throw new InvalidOperationException("This order changed while under review. Reload and review it again.");
            }

            using var master = _databaseManager.GetMasterContext();
            // Parties and products live in the master context, so their active state is checked
            // there rather than in the year context.
            if (!await master.Parties.AsNoTracking().AnyAsync(x => x.Id == order.PartyId && x.IsActive))
            {
                throw new InvalidOperationException("The party is no longer active. Correct the order first.");
            }
            // Product ids are de-duplicated before counting. For lines with products 5, 5 and 9,
            // the ids are [5, 9]. If product 9 is inactive or missing, the count is 1 instead of 2
            // and approval is refused.
            var productIds = order.Items.Select(x => x.ProductId).Distinct().ToArray();
            if (await master.Products.AsNoTracking().CountAsync(x => productIds.Contains(x.Id) && x.IsActive) != productIds.Length)
            {
                throw new InvalidOperationException("An order product is no longer active. Correct the order first.");
            }
            // This check refuses negatives even when the billing setting allowed them on save. An
            // order saved with minus lines under that setting must be corrected before it can be
            // approved.
            if (order.Items.Any(x => (x.Qty == 0 && x.FreeQty == 0) || x.Qty < 0 || x.FreeQty < 0 || x.PendingQty < 0))
            {
                throw new InvalidOperationException("Correct negative or empty order quantities first.");
            }

            // The signed-in user is only required once all order checks have passed. Its id is
            // recorded as the reviewer.
            var userId = UserAuthorization.Session?.CurrentUser?.Id
                ?? throw new UnauthorizedAccessException("Sign in before approving an order.");
            order.NeedsReview = false;
            order.ReviewedByUserId = userId;
            order.ReviewedAtUtc = DateTime.UtcNow;
            // Approval also bumps ModifiedDate, so a second approval attempt holding the old stamp
            // fails the concurrency check.
            order.ModifiedDate = DateTime.Now;
            await year.SaveChangesAsync();
        }

        public async Task DeleteSalesOrder(int orderId)
        {
            UserAuthorization.EnsureCanDeleteTransactions("sales orders");

            using var year = _databaseManager.GetActiveYearContext();
            var order = await year.SalesOrders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId)
                ?? throw new InvalidOperationException($"Sales order {orderId} not found.");

            // Only Open orders with no fulfilled quantity on any line may be deleted.
            if (order.Status != OrderStatus.Open)
            {
                throw new InvalidOperationException("Only open sales orders can be deleted.");
            }

            if (order.Items.Any(i => i.FulfilledQty > 0))
            {
                throw new InvalidOperationException("Order with fulfilled quantities cannot be deleted.");
            }

            // The series id is read before removal so the counter of that series can be resynced
            // after the rows are gone.
            var seriesId = order.DocumentSeriesId;
            year.SalesOrderItems.RemoveRange(order.Items);
            year.SalesOrders.Remove(order);
            await year.SaveChangesAsync();
            // The counter is resynced only after the delete has been saved, so it is recomputed
            // from the documents that remain.
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesOrder, seriesId);
        }

    #region Sales Order Helpers
        /// <summary>
        /// These checks are shared by save and update. Each line needs a positive ProductId and
        /// must pass StockBillingSettings.HasLineQtyOrFree. Negative Qty or FreeQty is rejected
        /// unless AllowMinusQtyOnSales is on.
        /// </summary>
        private static void ValidateSalesOrderDto(SalesOrderDto dto)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            if (dto.PartyId <= 0) throw new InvalidOperationException("Party is required.");
            if (dto.Items == null || dto.Items.Count == 0) throw new InvalidOperationException("Sales order must have at least one item.");
            if (dto.Items.Any(i => i.ProductId <= 0 || !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty)))
                throw new InvalidOperationException("Each line needs a product and Qty or Free non-zero.");
            if (!StockBillingSettings.AllowMinusQtyOnSales && dto.Items.Any(i => i.Qty < 0 || i.FreeQty < 0))
                throw new InvalidOperationException(
                    "Minus Qty/Free is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).");
        }

        /// <summary>
        /// Per line: gross = Qty × Rate, and taxable = gross − discount. GST is computed on
        /// taxable, and Amount = taxable + tax. For example, lines with gross 500 and 200,
        /// discounts 50 and 0, and taxes 81 and 36 give SubTotal 700, Discount 50, GSTAmount 117
        /// and NetTotal 767.
        /// </summary>
        private SalesOrder BuildSalesOrderEntity(SalesOrderDto dto, bool isInterState, int financialYearId)
        {

            var order = new SalesOrder
            {
                OrderDate = dto.OrderDate,
                PartyId = dto.PartyId,
                SalesmanId = dto.SalesmanId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Transport = dto.Transport,
                DispatchThrough = dto.DispatchThrough,
                DueDate = dto.DueDate,
                Remarks = dto.Remarks,
                OrderSource = dto.OrderSource,
                NeedsReview = dto.NeedsReview,
                ShipToPartyId = dto.ShipToPartyId,
                ShipToName = NormalizeOptional(dto.ShipToName),
                ShipToAddress = NormalizeOptional(dto.ShipToAddress),
                ShipToGstin = NormalizeOptional(dto.ShipToGstin)?.ToUpperInvariant(),
                ShipToPlace = NormalizeOptional(dto.ShipToPlace),
                FinancialYearId = financialYearId,
                IsInterState = isInterState,
                Status = OrderStatus.Open,
                BillType = dto.BillType,
                Items = new List<SalesOrderItem>()
            };

            decimal subTotal = 0, discount = 0, gstAmount = 0;
            int lineNo = 1;
            foreach (var item in dto.Items)
            {
                decimal gross = item.Qty * item.Rate;
                // The DTO carries the scheme mode as an integer, which is cast to the enum here;
                // the item keeps the raw integer.
                var schemeMode = (SchemeApplicationMode)item.SchemeApplicationMode;
                // The third discount slot is replaced by the lump amount the scheme service
                // resolves for this mode. The raw Discount3 is still stored unchanged on the item.
                decimal effectiveLumpDiscount = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                    item.Discount3,
                    schemeMode,
                    item.SchemeDiscountAmount);
                decimal discountAmt = ComputeLineDiscount(item.Qty, item.Rate,
                    item.Discount1, item.Discount2, effectiveLumpDiscount, item.Discount4);
                decimal taxable = gross - discountAmt;
                var gst = _gstEngine.ComputeGST(taxable, item.GSTRate, isInterState);

                order.Items.Add(new SalesOrderItem
                {
                    LineNo = lineNo++,
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    Discount = discountAmt,
                    GSTRate = item.GSTRate,
                    GSTAmount = gst.TotalTax,
                    Amount = taxable + gst.TotalTax,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    EffectivePurchaseRate = item.EffectivePurchaseRate,
                    NetPurchaseRate = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4,
                    Ptr = item.Ptr,
                    PendingQty = item.Qty,
                    FulfilledQty = 0,
                    SchemeQty = item.SchemeQty,
                    SchemeFreeQty = item.SchemeFreeQty,
                    SchemeApplicationMode = item.SchemeApplicationMode,
                    IsSchemeClaim = item.IsSchemeClaim,
                    SchemeDiscountAmount = item.SchemeDiscountAmount,
                    ClaimFreeQty = item.ClaimFreeQty,
                    SchemeDespatchFreeQty = item.SchemeDespatchFreeQty
                });

                subTotal += gross;
                discount += discountAmt;
                gstAmount += gst.TotalTax;
            }

            order.SubTotal = subTotal;
            order.Discount = discount;
            order.GSTAmount = gstAmount;
            // NetTotal is derived from the three running totals rather than from summing the line
            // Amounts. Both give the same result because each Amount is gross − discount + tax.
            order.NetTotal = subTotal - discount + gstAmount;

            // ItemCount comes from the helper's count of product lines. MapSalesOrderHeader copies
            // it across on update.
            TransactionLineItemCountHelper.StampHeader(
                order,
                TransactionLineItemCountHelper.CountProductLines(order.Items, i => i.ProductId));

            return order;
        }

        /// <summary>
        /// Only header data and totals are copied. Id, OrderNo, CreatedDate, Status,
        /// FinancialYearId, ModifiedDate and the reviewer fields on the target are left as they
        /// are.
        /// </summary>
        private static void MapSalesOrderHeader(SalesOrder target, SalesOrder source)
        {
            target.OrderDate = source.OrderDate;
            target.PartyId = source.PartyId;
            target.SalesmanId = source.SalesmanId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Transport = source.Transport;
            target.DispatchThrough = source.DispatchThrough;
            target.DueDate = source.DueDate;
            target.Remarks = source.Remarks;
            // A blank source on the edit keeps the order's original source instead of erasing it.
            if (!string.IsNullOrWhiteSpace(source.OrderSource))
            {
                target.OrderSource = source.OrderSource;
            }
            // The OR lets an edit raise NeedsReview but never clear it. In this code it is cleared
            // only in MarkSalesOrderReviewedAsync.
            target.NeedsReview |= source.NeedsReview;
            target.ShipToPartyId = source.ShipToPartyId;
            target.ShipToName = source.ShipToName;
            target.ShipToAddress = source.ShipToAddress;
            target.ShipToGstin = source.ShipToGstin;
            target.ShipToPlace = source.ShipToPlace;
            target.SubTotal = source.SubTotal;
            target.Discount = source.Discount;
            target.GSTAmount = source.GSTAmount;
            target.NetTotal = source.NetTotal;
            target.IsInterState = source.IsInterState;
            target.ItemCount = source.ItemCount;
            target.BillType = source.BillType;
        }

    #endregion
    #endregion  // Sales Order
    #region Purchase Order
        /// <summary>
        /// The order and its items are written by the first SaveChangesAsync before indent claims
        /// are allocated against them. The transaction then commits both or neither.
        /// </summary>
        public async Task<PurchaseOrder> SavePurchaseOrder(PurchaseOrderDto dto)
        {
            EnsureCanCreate("purchase orders");
            ValidatePurchaseOrderDto(dto);

            bool isInterState = DetermineInterState(dto.PartyId);
            var fy = GetCurrentFinancialYear();
            EnsureChallanDateInYear(dto.OrderDate, fy, "Order Date");
            var order = BuildPurchaseOrderEntity(dto, isInterState, fy.Id);
            // The number is allocated before the transaction begins, once the DTO has been
            // validated and the entity built.
            order.OrderNo = _documentNumberService.AllocateNumber(DocumentType.PurchaseOrder, dto.DocumentSeriesId,
                dto.OrderNo, isNewDocument: true);
            order.CreatedDate = DateTime.Now;

            using var year = _databaseManager.GetActiveYearContext();
            // The order and its indent claims must commit together, otherwise a failed claim could
            // leave an orphan order or claim rows.
            await using var transaction = await year.Database.BeginTransactionAsync();
            year.PurchaseOrders.Add(order);
            await year.SaveChangesAsync();
            await AllocatePurchaseIndents(year, dto, order);
            await transaction.CommitAsync();
            return order;
        }

        public async Task<PurchaseOrder> UpdatePurchaseOrder(PurchaseOrderDto dto)
        {
            EnsureCanEdit("purchase orders");
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
            {
                throw new InvalidOperationException("Order Id is required for update.");
            }

            // Unlike the sales update, this path does not check the order date against the
            // financial year.
            ValidatePurchaseOrderDto(dto);
            using var year = _databaseManager.GetActiveYearContext();
            // Serialise edits of this order and keep its indent-claim rebuild atomic with the save.
            await using var transaction = await year.Database.BeginTransactionAsync();
            // FOR UPDATE locks the order row until the transaction ends, so a concurrent update of
            // the same order waits here. The interpolated id is sent as a parameter. If no row
            // matches, nothing is locked and the load below throws.
            await year.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT 1 FROM transactions.\"PurchaseOrders\" WHERE \"Id\" = {dto.Id.Value} FOR UPDATE");
            var existing = await year.PurchaseOrders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == dto.Id.Value)
                ?? throw new InvalidOperationException($"Purchase order {dto.Id} not found.");

            // Editing is refused for the same reasons as on sales orders, because item rows are
            // replaced with fresh pending quantities.
            if (existing.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                throw new InvalidOperationException($"Order with status {existing.Status} cannot be edited.");
            }

            if (existing.Items.Any(i => i.FulfilledQty > 0))
            {
                throw new InvalidOperationException("Order with fulfilled quantities cannot be edited. Only fully pending orders can be changed.");
            }

            var isInterState = DetermineInterState(dto.PartyId);
            // The rebuilt order keeps the original FinancialYearId. Its lines and totals are
            // recomputed from the DTO.
            var rebuilt = BuildPurchaseOrderEntity(dto, isInterState, existing.FinancialYearId);
            rebuilt.Id = existing.Id;
            rebuilt.OrderNo = existing.OrderNo;
            rebuilt.CreatedDate = existing.CreatedDate;
            rebuilt.Status = existing.Status;

            // Old item rows are deleted and the rebuilt ones attached under the existing key, all
            // within the same save.
            year.PurchaseOrderItems.RemoveRange(existing.Items);
            existing.Items.Clear();
            foreach (var item in rebuilt.Items)
            {
                item.PurchaseOrderId = existing.Id;
                existing.Items.Add(item);
            }

            // The order-number and creation fields stay as they were on the tracked order, and
            // only ModifiedDate is set after the header copy.
            MapPurchaseOrderHeader(existing, rebuilt);
            existing.ModifiedDate = DateTime.Now;

            await year.SaveChangesAsync();
            // SaveChanges deleted the order's old item rows, so rebuild the indent claims
            // to match the edited lines — still inside the transaction and the row lock.
            await AllocatePurchaseIndents(year, dto, existing);
            await transaction.CommitAsync();

            return existing;
        }
    #endregion
    }
}
