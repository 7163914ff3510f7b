/*
 * Saves, updates and deletes cash and bank vouchers, journals, stock adjustments and stock
 * transfers for the active financial year. Most writes follow one pattern: a permission check,
 * input validation, a lookup of the document series' account and stock flags, then a save through
 * a fresh active-year context. After the save, stock actions, ledger posting and party balance
 * refresh go to the posting coordinator through ApplyInventorySideEffectsAsync. The deletes shown
 * remove ledger postings before the rows, refresh party balances only after SaveChangesAsync, and
 * finally resync the series number counter from the documents that remain. Stock transfers skip
 * the series lookup and always apply stock.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Checks the delete permission and asks the audit trail service whether deletion is
        /// allowed. It then removes ledger postings, bill allocations and the voucher, in that
        /// order. Party balances are refreshed after the save so they are calculated without this
        /// voucher.
        /// </summary>
        public async Task DeleteReceiptVoucher(int voucherId)
        {
            // The permission check runs before any database access, so a caller without delete
            // rights never loads the voucher.
            EnsureCanDelete("receipts");
            using ObtaVex.Data.YearDbContext context = _databaseManager.GetActiveYearContext();
            var voucher = await context.ReceiptVouchers
                .Include(r => r.BillAllocations)
                .FirstOrDefaultAsync(r => r.Id == voucherId)
                ?? throw new InvalidOperationException($"Receipt voucher {voucherId} not found.");

            // A new AuditTrailService is built on the same database manager for each call. Its
            // refusal becomes the exception message, or a default message when it gives no reason.
            var auditService = new AuditTrailService(_databaseManager);
            var (canDelete, reason) = await auditService.CanDeleteReceiptVoucher(voucherId);
            if (!canDelete)
                throw new InvalidOperationException(reason ?? "Cannot delete this receipt voucher.");

            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(voucher.DocumentSeriesId, DocumentType.Receipt);
            // The party ids and series id are read into locals before Remove, so the balance
            // refresh and counter sync after the save use the values the voucher held.
            var partyIds = BuildCashBankVoucherPartyIds(voucher.PartyId, voucher.BankPartyId, voucher.ShortExcessPartyId);
            var seriesId = voucher.DocumentSeriesId;

            // Postings are removed only under the same series flag that gates posting and balance
            // refresh.
            if (seriesEffects.applyAccounts)
                await RemoveLedgerPostingsAsync(context, "Receipt", voucher.Id);

            // The allocations are removed explicitly along with the voucher, and both go in the
            // one SaveChangesAsync below.
            context.BillAllocations.RemoveRange(voucher.BillAllocations);
            context.ReceiptVouchers.Remove(voucher);
            await context.SaveChangesAsync();

            // Runs only after the save, so the recalculation reads the ledger without this
            // voucher's postings.
            if (seriesEffects.applyAccounts)
                await _accountingEngine.UpdatePartyBalances(partyIds);

            // Runs whatever the accounts flag, so the next number in the series follows the
            // documents still stored.
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.Receipt, seriesId);
        }

        /// <summary>
        /// Creates a payment voucher from the DTO and saves it. Ledger posting and balance refresh
        /// are then handed to the coordinator, and finally the voucher is linked to its cheque.
        /// </summary>
        public async Task<PaymentVoucher> SavePayment(PaymentDto dto)
        {
            EnsureCanCreate("payments");
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            // Only the amount is checked here, not the discount. NetAmount is Amount minus
            // DiscountReceived, so an amount of 1000 with a discount of 50 gives 950.
            if (dto.Amount <= 0) throw new InvalidOperationException("Payment amount must be greater than zero.");
            // Both calls change the DTO in place before any of its values are copied into the
            // voucher.
            NormalizeBankTransferPaymentMode(dto);
            TruncateVoucherNarrations(dto);
            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.Payment);
            // The party narration wins over the general narration when it is not blank.
            // CashBankAmount falls back to the net amount when the DTO gives zero or less, so an
            // amount of 1000 with a discount of 50 and no cash/bank amount stores 950.
            var voucher = new PaymentVoucher
            {
                VoucherNo = _documentNumberService.AllocateNumber(DocumentType.Payment, dto.DocumentSeriesId, null, true),
                VoucherDate = dto.VoucherDate,
                PartyId = dto.PartyId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Amount = dto.Amount,
                DiscountReceived = dto.DiscountReceived,
                NetAmount = dto.Amount - dto.DiscountReceived,
                Narration = !string.IsNullOrWhiteSpace(dto.PartyNarration) ? dto.PartyNarration : dto.Narration,
                PartyLedgerNarration = dto.PartyNarration,
                CashBankLedgerNarration = dto.CashBankNarration,
                Mode = dto.Mode,
                ManualVoucherNo = dto.ManualVoucherNo,
                ChequeNo = dto.ChequeNo,
                BankPartyId = dto.BankPartyId,
                PartyBankName = dto.PartyBankName,
                CashBankAmount = dto.CashBankAmount > 0m ? dto.CashBankAmount : dto.Amount - dto.DiscountReceived,
                ShortExcessAmount = dto.ShortExcessAmount,
                ShortExcessPartyId = dto.ShortExcessPartyId,
                SalesmanId = dto.SalesmanId,
                ChequeInstrumentId = dto.ChequeInstrumentId,
                CreatedDate = DateTime.Now,
                BillAllocations = new List<BillAllocation>(),
            };

            // Every allocation takes the voucher's PartyId as its bill party, not a party carried
            // on the allocation row.
            foreach (var a in dto.BillAllocations)
            {
                voucher.BillAllocations.Add(new BillAllocation
                {
                    BillPartyId = dto.PartyId,
                    BillNumber = a.BillNumber,
                    BillDate = a.BillDate,
                    AllocatedAmount = a.AllocatedAmount
                });
            }

            using var context = _databaseManager.GetActiveYearContext();
            // For cheque payments under an accounting series, the cheque check and the insert
            // share one serializable transaction. If validation throws, the transaction is
            // disposed without a commit and nothing is inserted.
            if (seriesEffects.applyAccounts && dto.Mode == PaymentMode.Cheque)
            {
                await using var chequeTx = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
                await ValidateIssuedChequeForPaymentAsync(dto, context);
                context.PaymentVouchers.Add(voucher);
                await context.SaveChangesAsync();
                await chequeTx.CommitAsync();
            }
            else
            {
                // Other payments need no cheque check, so the insert is a plain save.
                context.PaymentVouchers.Add(voucher);
                await context.SaveChangesAsync();
            }

            // Payments never change stock. The ledger delegate and the party list (party, bank,
            // short/excess) are passed only when the series applies accounts; otherwise an empty
            // list is passed, which turns off the balance refresh.
            await ApplyInventorySideEffectsAsync(
                applyStock: false,
                stockActions: null,
                applyAccounts: seriesEffects.applyAccounts,
                postLedger: seriesEffects.applyAccounts ? () => _accountingEngine.PostPaymentEntries(voucher) : null,
                partyIds: seriesEffects.applyAccounts ? BuildCashBankVoucherPartyIds(dto.PartyId, dto.BankPartyId, dto.ShortExcessPartyId) : Array.Empty<int>());

            // The cheque is linked only after the voucher is saved and posted, and only for
            // accounting series.
            if (seriesEffects.applyAccounts)
                await TryLinkChequeFromPaymentAsync(voucher);

            return voucher;
        }

        /// <summary>
        /// Loads the stored payment and removes its old postings. It then overwrites the voucher
        /// from the DTO, replaces its allocations, saves, and posts again through the coordinator.
        /// </summary>
        public async Task<PaymentVoucher> UpdatePayment(PaymentDto dto)
        {
            EnsureCanEdit("payments");
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            // A null, zero or negative id is rejected before any database access.
            if (dto.Id == null || dto.Id <= 0) throw new InvalidOperationException("Payment id is required for update.");
            if (dto.Amount <= 0) throw new InvalidOperationException("Payment amount must be greater than zero.");
            NormalizeBankTransferPaymentMode(dto);
            TruncateVoucherNarrations(dto);

            using ObtaVex.Data.YearDbContext context = _databaseManager.GetActiveYearContext();
            var voucher = await context.PaymentVouchers
                .Include(p => p.BillAllocations)
                .FirstOrDefaultAsync(p => p.Id == dto.Id.Value)
                ?? throw new InvalidOperationException($"Payment voucher {dto.Id.Value} not found.");
            // The previous parties are refreshed as well, so a party taken off the voucher loses its share.
            var previousPartyIds = BuildCashBankVoucherPartyIds(voucher.PartyId, voucher.BankPartyId, voucher.ShortExcessPartyId);

            // A DTO without a series keeps the voucher's stored series. The flags are looked up
            // for whichever series applies.
            var seriesId = dto.DocumentSeriesId ?? voucher.DocumentSeriesId;
            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(seriesId, DocumentType.Payment);

            // The transaction is kept in a nullable variable so the finally block disposes it on
            // both paths. Disposing it without a commit rolls back the cheque check and the
            // update.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? chequeTx = null;
            try
            {
                if (seriesEffects.applyAccounts && dto.Mode == PaymentMode.Cheque)
                {
                    chequeTx = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
                    await ValidateIssuedChequeForPaymentAsync(dto, context);
                }

                // The old postings are removed before the update so that posting again after the
                // save does not double the entries.
                if (seriesEffects.applyAccounts)
                    await RemoveLedgerPostingsAsync(context, "Payment", voucher.Id);

                ApplyPaymentDto(voucher, dto);
                // The old allocation rows are deleted and a new list is built from the DTO,
                // instead of editing the rows in place.
                context.BillAllocations.RemoveRange(voucher.BillAllocations);
                voucher.BillAllocations = BuildBillAllocations(dto);
                voucher.ModifiedDate = DateTime.Now;

                await context.SaveChangesAsync();
                if (chequeTx != null) await chequeTx.CommitAsync();
            }
            finally
            {
                if (chequeTx != null) await chequeTx.DisposeAsync();
            }

            // The refresh covers the new parties plus the previous ones. For example, a party
            // changed from 5 to 8 with bank 3 refreshes 8, 3 and 5.
            await ApplyInventorySideEffectsAsync(
                applyStock: false,
                stockActions: null,
                applyAccounts: seriesEffects.applyAccounts,
                postLedger: seriesEffects.applyAccounts ? () => _accountingEngine.PostPaymentEntries(voucher) : null,
                partyIds: seriesEffects.applyAccounts ? BuildCashBankVoucherPartyIds(dto.PartyId, dto.BankPartyId, dto.ShortExcessPartyId).Union(previousPartyIds).ToArray() : Array.Empty<int>());

            // As on save, the cheque is linked only for accounting series and after posting.
            if (seriesEffects.applyAccounts)
                await TryLinkChequeFromPaymentAsync(voucher);

            return voucher;
        }

        /// <summary>
        /// Deletes a payment voucher: it removes postings, restores any linked cheques, deletes the
        /// allocations and the voucher, then refreshes balances and the number counter.
        /// </summary>
        public async Task DeletePaymentVoucher(int voucherId)
        {
            EnsureCanDelete("payments");
            using ObtaVex.Data.YearDbContext context = _databaseManager.GetActiveYearContext();
            var voucher = await context.PaymentVouchers
                .Include(p => p.BillAllocations)
                .FirstOrDefaultAsync(p => p.Id == voucherId)
                ?? throw new InvalidOperationException($"Payment voucher {voucherId} not found.");

            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(voucher.DocumentSeriesId, DocumentType.Payment);
            var partyIds = BuildCashBankVoucherPartyIds(voucher.PartyId, voucher.BankPartyId, voucher.ShortExcessPartyId);
            var seriesId = voucher.DocumentSeriesId;

            if (seriesEffects.applyAccounts)
                await RemoveLedgerPostingsAsync(context, "Payment", voucher.Id);

            // The cheque goes back to the state the payment's save took it from: a leaf the payment
            // made is removed, a blank security leaf is blank again, any other goes back Open and unlinked.
            foreach (var cheque in await context.ChequeInstruments
                         .Where(c => c.LinkedVoucherType == DocumentType.Payment && c.LinkedVoucherId == voucher.Id).ToListAsync())
            {
                // A matching CreatedDate is the test for a leaf that the payment's own save
                // created.
                if (cheque.CreatedDate == voucher.CreatedDate)
                {
                    context.ChequeInstruments.Remove(cheque);
                    continue;
                }
                // The tuple assignment restores the blank security purpose, sets the amount to
                // zero and clears the flag, so a later delete will not restore it twice.
                if (cheque.WasBlankSecurity)
                    (cheque.Purpose, cheque.Amount, cheque.WasBlankSecurity) = (ChequePurpose.BlankSecurity, 0m, false);
                cheque.Status = ChequeStatus.Open;
                // The chained assignment clears both the deposit date and the clearing date.
                cheque.DepositedDate = cheque.ClearedDate = null;
                cheque.LinkedVoucherType = null;
                cheque.LinkedVoucherId = null;
                cheque.LinkedVoucherNo = null;
                cheque.ModifiedDate = DateTime.Now;
            }

            // The cheque changes, allocation removals and the voucher removal all go in this one
            // SaveChangesAsync.
            context.BillAllocations.RemoveRange(voucher.BillAllocations);
            context.PaymentVouchers.Remove(voucher);
            await context.SaveChangesAsync();

            // Uses the party ids captured before removal.
            if (seriesEffects.applyAccounts)
                await _accountingEngine.UpdatePartyBalances(partyIds);

            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.Payment, seriesId);
        }

        /// <summary>
        /// Checks that a journal has items and balances, saves it, and posts it through the
        /// coordinator.
        /// </summary>
        public async Task<JournalVoucher> SaveJournal(JournalDto dto)
        {
            EnsureCanCreate("journals");
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("Journal voucher must have at least one item.");

            // Debits 500 with credits 500 pass. Debits 500 with credits 400 throw with both totals
            // shown to two decimals.
            decimal totalDebits = dto.Items.Sum(i => i.DebitAmount);
            decimal totalCredits = dto.Items.Sum(i => i.CreditAmount);

            if (totalDebits != totalCredits)
                throw new InvalidOperationException($"Journal entry is unbalanced. Total Debits ({totalDebits:F2}) must equal Total Credits ({totalCredits:F2}).");

            // Because the totals are already equal, a zero debit total means both sides are zero.
            if (totalDebits == 0)
                throw new InvalidOperationException("Journal voucher total amount cannot be zero.");

            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.Journal);
            var voucher = new JournalVoucher
            {
                VoucherNo = _documentNumberService.AllocateNumber(DocumentType.Journal, dto.DocumentSeriesId, null, true),
                VoucherDate = dto.VoucherDate,
                DocumentSeriesId = dto.DocumentSeriesId,
                Narration = dto.Narration,
                TotalAmount = totalDebits, // Debit total
                CreatedDate = DateTime.Now,
                Items = new List<JournalVoucherItem>()
            };

            // Items are copied field by field. One item may carry both a debit and a credit, since
            // only the totals are checked.
            foreach (var i in dto.Items)
            {
                voucher.Items.Add(new JournalVoucherItem
                {
                    PartyId = i.PartyId,
                    DebitAmount = i.DebitAmount,
                    CreditAmount = i.CreditAmount,
                    Narration = i.Narration
                });
            }

            using var context = _databaseManager.GetActiveYearContext();
            context.JournalVouchers.Add(voucher);
            await context.SaveChangesAsync();

            // The refresh list holds each distinct positive PartyId. Items with no party, or a
            // party id of zero or less, add nothing.
            await ApplyInventorySideEffectsAsync(
                applyStock: false,
                stockActions: null,
                applyAccounts: seriesEffects.applyAccounts,
                postLedger: seriesEffects.applyAccounts ? () => _accountingEngine.PostJournalEntries(voucher) : null,
                partyIds: seriesEffects.applyAccounts ? voucher.Items.Where(i => i.PartyId != null && i.PartyId > 0).Select(i => i.PartyId!.Value).Distinct().ToArray() : Array.Empty<int>());

            return voucher;
        }

        /// <summary>
        /// Deletes a journal: it removes postings, items and the voucher, then refreshes the
        /// parties that were on its items.
        /// </summary>
        public async Task DeleteJournalVoucher(int voucherId)
        {
            EnsureCanDelete("journals");
            using ObtaVex.Data.YearDbContext context = _databaseManager.GetActiveYearContext();
            var voucher = await context.JournalVouchers
                .Include(j => j.Items)
                .FirstOrDefaultAsync(j => j.Id == voucherId)
                ?? throw new InvalidOperationException($"Journal voucher {voucherId} not found.");

            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(voucher.DocumentSeriesId, DocumentType.Journal);
            // Built before removal from the loaded items, using the same filter as on save.
            var partyIds = voucher.Items.Where(i => i.PartyId != null && i.PartyId > 0).Select(i => i.PartyId!.Value).Distinct().ToList();
            var seriesId = voucher.DocumentSeriesId;

            if (seriesEffects.applyAccounts)
                await RemoveLedgerPostingsAsync(context, "Journal", voucher.Id);

            // The items are removed explicitly along with the voucher, in the same save.
            context.JournalVoucherItems.RemoveRange(voucher.Items);
            context.JournalVouchers.Remove(voucher);
            await context.SaveChangesAsync();

            if (seriesEffects.applyAccounts)
                await _accountingEngine.UpdatePartyBalances(partyIds);

            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.Journal, seriesId);
        }

        /// <summary>
        /// Records a one-line stock adjustment with a signed quantity, for example a reduction of 5
        /// stored as -5. Stock is moved only when the series for the DTO's document type applies
        /// stock.
        /// </summary>
        public async Task<StockEntry> SaveStockAdjustment(StockAdjustmentDto dto)
        {
            EnsureCanCreate("stock adjustments");
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            // The DTO gives a positive quantity; IsAddition sets the sign.
            if (dto.Qty <= 0) throw new InvalidOperationException("Stock adjustment quantity must be greater than zero.");

            var documentType = dto.DocumentType;
            (bool applyAccounts, bool applyStock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, documentType);

            // A null batch becomes an empty string for stock engine calls, while the entry stores
            // dto.BatchNo unchanged.
            var batchNo = dto.BatchNo ?? string.Empty;
            // Availability is checked only for reductions that touch stock. Additions make sure
            // the batch exists first, with the DTO's expiry date.
            if (!dto.IsAddition && seriesEffects.applyStock && !_stockEngine.ValidateStockAvailability(dto.ProductId, batchNo, dto.Qty, 0m))
                throw new InvalidOperationException($"Insufficient stock to reduce for product {dto.ProductId}, batch {batchNo}.");
            if (dto.IsAddition && seriesEffects.applyStock)
                await _stockEngine.GetOrCreateBatchAsync(dto.ProductId, batchNo, dto.ExpiryDate);

            var entry = new StockEntry
            {
                EntryNo = _documentNumberService.AllocateNumber(documentType, dto.DocumentSeriesId, null, true),
                ProductId = dto.ProductId,
                DocumentType = documentType,
                DocumentSeriesId = dto.DocumentSeriesId,
                BatchNo = dto.BatchNo,
                ExpiryDate = dto.ExpiryDate,
                Qty = dto.IsAddition ? dto.Qty : -dto.Qty,
                Remarks = dto.Remarks,
                EntryDate = dto.EntryDate,
            };

            using var context = _databaseManager.GetActiveYearContext();
            context.StockEntries.Add(entry);
            await context.SaveChangesAsync();

            // The lambda chooses increase or reduce from IsAddition when it runs. postLedger is
            // null and the party list is empty, so no ledger posting or balance refresh happens.
            await ApplyInventorySideEffectsAsync(
                applyStock: seriesEffects.applyStock,
                stockActions: seriesEffects.applyStock
                    ? new List<Func<Task>>
                    {
                        () => dto.IsAddition
                            ? _stockEngine.IncreaseStockAsync(dto.ProductId, batchNo, dto.Qty, 0m)
                            : _stockEngine.ReduceStockAsync(dto.ProductId, batchNo, dto.Qty, 0m)
                    }
                    : null,
                applyAccounts: seriesEffects.applyAccounts,
                postLedger: null,
                partyIds: Array.Empty<int>());

            return entry;
        }

        /// <summary>
        /// Moves stock between two batches of one product. Stock is always applied and the series
        /// lookup is skipped; the number is allocated with a null series.
        /// </summary>
        public async Task<StockTransfer> SaveStockTransfer(StockTransferDto dto)
        {
            EnsureCanCreate("stock transfers");
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            if (dto.Qty <= 0) throw new InvalidOperationException("Stock transfer quantity must be greater than zero.");
            if (string.IsNullOrWhiteSpace(dto.FromBatch)) throw new InvalidOperationException("Source batch is required for stock transfer.");
            if (string.IsNullOrWhiteSpace(dto.ToBatch)) throw new InvalidOperationException("Destination batch is required for stock transfer.");
            // This is a case-sensitive string comparison, so "B1" and "b1" count as different
            // batches.
            if (dto.FromBatch == dto.ToBatch) throw new InvalidOperationException("Source and destination batches must be different.");

            // The source batch is checked before anything is saved.
            if (!_stockEngine.ValidateStockAvailability(dto.ProductId, dto.FromBatch, dto.Qty, 0m))
                throw new InvalidOperationException($"Insufficient stock in source batch {dto.FromBatch} for product {dto.ProductId}.");

            // The destination batch is created, with no expiry date, before the transfer row is
            // saved.
            await _stockEngine.GetOrCreateBatchAsync(dto.ProductId, dto.ToBatch, null);

            // The batch names are stored in FromLocation and ToLocation. The financial year comes
            // from the current year, not from the DTO.
            var transfer = new StockTransfer
            {
                TransferNo = _documentNumberService.AllocateNumber(DocumentType.StockTransfer, null, null, true),
                ProductId = dto.ProductId,
                Qty = dto.Qty,
                FromLocation = dto.FromBatch,
                ToLocation = dto.ToBatch,
                Remarks = dto.Remarks,
                TransferDate = dto.TransferDate,
                FinancialYearId = GetCurrentFinancialYear().Id,
            };

            using var context = _databaseManager.GetActiveYearContext();
            context.StockTransfers.Add(transfer);
            await context.SaveChangesAsync();

            // The reduction of the source batch is listed before the increase of the destination
            // batch. Accounts are off, so nothing is posted.
            await ApplyInventorySideEffectsAsync(
                applyStock: true,
                stockActions: new List<Func<Task>>
                {
                    () => _stockEngine.ReduceStockAsync(dto.ProductId, dto.FromBatch, dto.Qty, 0m),
                    () => _stockEngine.IncreaseStockAsync(dto.ProductId, dto.ToBatch, dto.Qty, 0m)
                },
                applyAccounts: false,
                postLedger: null,
                partyIds: Array.Empty<int>());

            return transfer;
        }

        /// <summary>
        /// Builds one request for the posting coordinator and gates each part by its flag. Stock
        /// actions and rollback actions pass only when applyStock is set, and the ledger delegate
        /// only when applyAccounts is set. Balance refresh needs both applyAccounts and a non-empty
        /// party list.
        /// </summary>
        private async Task ApplyInventorySideEffectsAsync(
            bool applyStock,
            IReadOnlyList<Func<Task>>? stockActions,
            bool applyAccounts,
            Func<Task>? postLedger,
            IReadOnlyList<int> partyIds,
            IReadOnlyList<Func<Task>>? stockRollbackActions = null)
        {
            // PartyIdsToRefresh is always filled in; RefreshPartyBalance decides whether it is
            // used.
            await _postingCoordinator.ApplyAfterSaveAsync(new InventoryPostingRequest
            {
                StockActions = applyStock ? stockActions : null,
                StockRollbackActions = applyStock ? stockRollbackActions : null,
                PostLedgerAsync = applyAccounts ? postLedger : null,
                RefreshPartyBalance = applyAccounts && partyIds.Count > 0,
                PartyIdsToRefresh = partyIds,
            });
        }

        /// <summary>
        /// Collects the positive ids in party, bank, short/excess order, skipping nulls and values
        /// of zero or less, and removes duplicates. For example (5, 5, null) gives [5] and (5, 3,
        /// 0) gives [5, 3].
        /// </summary>
        private static int[] BuildCashBankVoucherPartyIds(int partyId, int? bankPartyId, int? shortExcessPartyId)
        {
            var ids = new List<int>();
            if (partyId > 0) ids.Add(partyId);
            if (bankPartyId is > 0) ids.Add(bankPartyId.Value);
            if (shortExcessPartyId is > 0) ids.Add(shortExcessPartyId.Value);
            return ids.Distinct().ToArray();
        }

        /// <summary>
        /// Shorthand that always asks for stock effects.
        /// </summary>
        private List<Func<Task>> BuildSalesStockActions(IEnumerable<SalesInvoiceItemDto> items)
            => BuildSalesInvoiceStockActions(items, applyStockEffect: true);

        /// <summary>
        /// Builds the action pairs but returns only their Apply list.
        /// </summary>
        private List<Func<Task>> BuildSalesInvoiceStockActions(IEnumerable<SalesInvoiceItemDto> items, bool applyStockEffect)
        {
            var pair = BuildSalesInvoiceStockActionPairs(items, applyStockEffect);
            return pair.Apply;
        }
    }
}
