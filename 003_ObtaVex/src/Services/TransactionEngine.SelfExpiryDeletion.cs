/*
 * Deletes one self expiry entry in the active year's database. It refuses when the entry is
 * missing or when any of its pool rows has a positive IssuedQty. Otherwise it reverses the entry's
 * stock and pool effects, removes the items and the entry in one save, and then resyncs the
 * document number counter for the entry's series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        public async Task DeleteSelfExpiryEntry(int entryId)
        {
            EnsureCanDelete("self expiry entries");
            using var context = _databaseManager.GetActiveYearContext();

            var entry = await context.SelfExpiryEntries
                .Include(e => e.Items)
                .FirstOrDefaultAsync(e => e.Id == entryId);
            if (entry == null)
                throw new InvalidOperationException($"Self expiry entry {entryId} not found.");

            // A pool row with IssuedQty above zero has had quantity taken out on a purchase
            // return, so reversing the entry would no longer match that return.
            var linkedPurchaseReturn = await context.SelfExpiryPoolEntries
                .AnyAsync(p => p.SelfExpiryEntryId == entryId && p.IssuedQty > 0);
            if (linkedPurchaseReturn)
                throw new InvalidOperationException(
                    "Cannot delete — pool quantities were already used on purchase return.");

            await ReverseSelfExpiryStockAndPoolAsync(context, entry);

            // The series id is read before removal so the counter can be resynced after the entry
            // is gone.
            int? documentSeriesId = entry.DocumentSeriesId;
            context.SelfExpiryEntryItems.RemoveRange(entry.Items);
            context.SelfExpiryEntries.Remove(entry);
            await context.SaveChangesAsync();
            await _documentNumberService.SyncCounterFromDocumentsAsync(
                DocumentType.SelfExpiryWriteOff,
                documentSeriesId);
        }
    }
}
