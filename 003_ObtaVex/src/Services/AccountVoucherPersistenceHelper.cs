/*
 * Saves credit notes, debit notes and purchase expense vouchers into the year database, then
 * reposts their accounting entries. Each Save method treats a null or zero existing id as a new
 * record: it draws a voucher number from the chosen series, stamps the series and creation time,
 * inserts the record and saves. For any other id it loads the stored record with its items,
 * overwrites the header fields, swaps every item for a fresh copy and saves once. The Repost
 * methods need the party ids read before the save, because the header copy overwrites them on the
 * tracked record; they call UpdatePartyBalance for any party the voucher moved away from.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Shared save helpers for CN / DN / PV child-entry screens.
/// New records acquire a printable voucher number before insert.
/// Existing records replace header fields and item collections.
/// </summary>
public static class AccountVoucherPersistenceHelper
{
    /// <summary>
    /// Returns the inserted object for new notes but the tracked stored one for edits, so callers
    /// should use the return value rather than built after an update.
    /// </summary>
    public static async Task<AccountCreditNote> SaveCreditNoteAsync(
        YearDbContext year,
        AccountCreditNote built,
        int? existingId,
        int? seriesId)
    {
        // Both null and 0 take the insert path; any other id must exist, or FirstAsync throws.
        if (existingId is null or 0)
        {
            // The number is taken before Add so the row is inserted with it; on edits it is never
            // regenerated, and seriesId is ignored.
            built.NoteNo = await AccountingVoucherEntrySupport.GenerateVoucherNumberAsync(
                year, DocumentType.AccountCreditNote, seriesId);
            built.DocumentSeriesId = seriesId;
            built.CreatedDate = DateTime.Now;
            year.AccountCreditNotes.Add(built);
            // One SaveChangesAsync inserts the header together with the items attached to built.
            await year.SaveChangesAsync();
            return built;
        }

        // Include loads the current items so the replace step can delete them; FirstAsync throws
        // InvalidOperationException when no note has this id.
        var tracked = await year.AccountCreditNotes.Include(n => n.Items)
            .FirstAsync(n => n.Id == existingId.Value);
        // Only header fields are copied, so NoteNo, DocumentSeriesId and CreatedDate keep their
        // stored values.
        ApplyCreditNoteHeader(built, tracked);
        tracked.ModifiedDate = DateTime.Now;
        // Header changes, item deletions and item inserts all go out in the single
        // SaveChangesAsync call that follows.
        ReplaceCreditNoteItems(year, tracked, built.Items);
        await year.SaveChangesAsync();
        return tracked;
    }

    /// <summary>
    /// Same flow as SaveCreditNoteAsync, using the debit note set and document type.
    /// </summary>
    public static async Task<AccountDebitNote> SaveDebitNoteAsync(
        YearDbContext year,
        AccountDebitNote built,
        int? existingId,
        int? seriesId)
    {
        if (existingId is null or 0)
        {
            built.NoteNo = await AccountingVoucherEntrySupport.GenerateVoucherNumberAsync(
                year, DocumentType.AccountDebitNote, seriesId);
            built.DocumentSeriesId = seriesId;
            built.CreatedDate = DateTime.Now;
            year.AccountDebitNotes.Add(built);
            await year.SaveChangesAsync();
            return built;
        }

        var tracked = await year.AccountDebitNotes.Include(n => n.Items)
            .FirstAsync(n => n.Id == existingId.Value);
        ApplyDebitNoteHeader(built, tracked);
        tracked.ModifiedDate = DateTime.Now;
        ReplaceDebitNoteItems(year, tracked, built.Items);
        await year.SaveChangesAsync();
        return tracked;
    }

    /// <summary>
    /// Same flow for purchase expense vouchers, whose number goes into VoucherNo instead of NoteNo.
    /// </summary>
    public static async Task<PurchaseExpenseVoucher> SaveExpenseVoucherAsync(
        YearDbContext year,
        PurchaseExpenseVoucher built,
        int? existingId,
        int? seriesId)
    {
        if (existingId is null or 0)
        {
            built.VoucherNo = await AccountingVoucherEntrySupport.GenerateVoucherNumberAsync(
                year, DocumentType.PurchaseExpense, seriesId);
            built.DocumentSeriesId = seriesId;
            built.CreatedDate = DateTime.Now;
            year.PurchaseExpenseVouchers.Add(built);
            await year.SaveChangesAsync();
            return built;
        }

        var tracked = await year.PurchaseExpenseVouchers.Include(v => v.Items)
            .FirstAsync(v => v.Id == existingId.Value);
        ApplyExpenseVoucherHeader(built, tracked);
        tracked.ModifiedDate = DateTime.Now;
        ReplaceExpenseVoucherItems(year, tracked, built.Items);
        await year.SaveChangesAsync();
        return tracked;
    }

    /// <summary>
    /// Posts the note's entries, then calls UpdatePartyBalance for the old party if the party
    /// changed; for example, previous 5 and current 8 updates party 5 after posting, while previous
    /// null or 5 makes no extra call.
    /// </summary>
    public static async Task RepostCreditNoteAsync(
        IAccountingEngine accountingEngine,
        AccountCreditNote note,
        int? previousPartyId)
    {
        await accountingEngine.PostAccountCreditNoteEntriesAsync(note);
        if (previousPartyId is { } old && old != note.PartyId)
            await accountingEngine.UpdatePartyBalance(old);
    }

    public static async Task RepostDebitNoteAsync(
        IAccountingEngine accountingEngine,
        AccountDebitNote note,
        int? previousPartyId)
    {
        // Debit notes post through their own engine method, with the same old-party check
        // afterwards.
        await accountingEngine.PostAccountDebitNoteEntriesAsync(note);
        if (previousPartyId is { } old && old != note.PartyId)
            await accountingEngine.UpdatePartyBalance(old);
    }

    /// <summary>
    /// Checks PartyId and CashBankPartyId separately, so changing only the cash/bank party still
    /// updates the old one.
    /// </summary>
    public static async Task RepostExpenseVoucherAsync(
        IAccountingEngine accountingEngine,
        PurchaseExpenseVoucher voucher,
        int? previousPartyId,
        int? previousCashBankPartyId)
    {
        await accountingEngine.PostPurchaseExpenseVoucherEntriesAsync(voucher);
        if (previousPartyId is { } old && old != voucher.PartyId)
            await accountingEngine.UpdatePartyBalance(old);
        if (previousCashBankPartyId is { } oldCb && oldCb != voucher.CashBankPartyId)
            await accountingEngine.UpdatePartyBalance(oldCb);
    }

    /// <summary>
    /// Copies every editable header field from the built note onto the tracked one, totals
    /// included; the totals are taken as given and not recomputed here.
    /// </summary>
    private static void ApplyCreditNoteHeader(AccountCreditNote source, AccountCreditNote target)
    {
        target.NoteDate = source.NoteDate;
        target.PartyId = source.PartyId;
        target.IsForCustomer = source.IsForCustomer;
        target.Reason = source.Reason;
        target.Narration = source.Narration;
        target.IsGSTApplicable = source.IsGSTApplicable;
        target.IsInterState = source.IsInterState;
        target.PartyGSTIN = source.PartyGSTIN;
        target.SubTotal = source.SubTotal;
        target.CGSTAmount = source.CGSTAmount;
        target.SGSTAmount = source.SGSTAmount;
        target.IGSTAmount = source.IGSTAmount;
        target.TotalGSTAmount = source.TotalGSTAmount;
        target.NetAmount = source.NetAmount;
        target.RoundingAmount = source.RoundingAmount;
        target.Reference = source.Reference;
        target.LinkedInvoiceType = source.LinkedInvoiceType;
        target.LinkedInvoiceId = source.LinkedInvoiceId;
    }

    /// <summary>
    /// Field for field the same as the credit note header copy.
    /// </summary>
    private static void ApplyDebitNoteHeader(AccountDebitNote source, AccountDebitNote target)
    {
        target.NoteDate = source.NoteDate;
        target.PartyId = source.PartyId;
        target.IsForCustomer = source.IsForCustomer;
        target.Reason = source.Reason;
        target.Narration = source.Narration;
        target.IsGSTApplicable = source.IsGSTApplicable;
        target.IsInterState = source.IsInterState;
        target.PartyGSTIN = source.PartyGSTIN;
        target.SubTotal = source.SubTotal;
        target.CGSTAmount = source.CGSTAmount;
        target.SGSTAmount = source.SGSTAmount;
        target.IGSTAmount = source.IGSTAmount;
        target.TotalGSTAmount = source.TotalGSTAmount;
        target.NetAmount = source.NetAmount;
        target.RoundingAmount = source.RoundingAmount;
        target.Reference = source.Reference;
        target.LinkedInvoiceType = source.LinkedInvoiceType;
        target.LinkedInvoiceId = source.LinkedInvoiceId;
    }

    /// <summary>
    /// Besides the fields a note has, the voucher also copies the RCM flag and payment details:
    /// mode, cash/bank party and cheque number.
    /// </summary>
    private static void ApplyExpenseVoucherHeader(PurchaseExpenseVoucher source, PurchaseExpenseVoucher target)
    {
        target.VoucherDate = source.VoucherDate;
        target.PartyId = source.PartyId;
        target.Narration = source.Narration;
        target.IsGSTApplicable = source.IsGSTApplicable;
        target.IsRCM = source.IsRCM;
        target.IsInterState = source.IsInterState;
        target.PartyGSTIN = source.PartyGSTIN;
        target.SubTotal = source.SubTotal;
        target.CGSTAmount = source.CGSTAmount;
        target.SGSTAmount = source.SGSTAmount;
        target.IGSTAmount = source.IGSTAmount;
        target.TotalGSTAmount = source.TotalGSTAmount;
        target.NetAmount = source.NetAmount;
        target.RoundingAmount = source.RoundingAmount;
        target.Reference = source.Reference;
        target.LinkedInvoiceId = source.LinkedInvoiceId;
        target.PaymentMode = source.PaymentMode;
        target.CashBankPartyId = source.CashBankPartyId;
        target.ChequeNo = source.ChequeNo;
    }

    /// <summary>
    /// Deletes all stored items and adds new ones built from the submitted list; an empty list
    /// leaves the note with no items.
    /// </summary>
    private static void ReplaceCreditNoteItems(
        YearDbContext year,
        AccountCreditNote tracked,
        IEnumerable<AccountCreditNoteItem> items)
    {
        // ToList takes a snapshot of the loaded items, so RemoveRange marks a fixed list for
        // deletion.
        year.AccountCreditNoteItems.RemoveRange(tracked.Items.ToList());
        // Clearing the navigation keeps the deleted rows out of the collection that the new items
        // are added to.
        tracked.Items.Clear();
        foreach (var item in items)
        {
            // New instances copy only line values, so no Id or parent link from the submitted item
            // is reused; the tracked note becomes the parent through its collection.
            tracked.Items.Add(new AccountCreditNoteItem
            {
                HSNCode = item.HSNCode,
                Description = item.Description,
                Qty = item.Qty,
                Rate = item.Rate,
                DiscountPercent = item.DiscountPercent,
                DiscountAmount = item.DiscountAmount,
                TaxableAmount = item.TaxableAmount,
                GSTRate = item.GSTRate,
                IGSTRate = item.IGSTRate,
                CGSTAmount = item.CGSTAmount,
                SGSTAmount = item.SGSTAmount,
                IGSTAmount = item.IGSTAmount,
                GSTAmount = item.GSTAmount,
                NetAmount = item.NetAmount
            });
        }
    }

    /// <summary>
    /// Same replacement as for credit note items.
    /// </summary>
    private static void ReplaceDebitNoteItems(
        YearDbContext year,
        AccountDebitNote tracked,
        IEnumerable<AccountDebitNoteItem> items)
    {
        year.AccountDebitNoteItems.RemoveRange(tracked.Items.ToList());
        tracked.Items.Clear();
        foreach (var item in items)
        {
            tracked.Items.Add(new AccountDebitNoteItem
            {
                HSNCode = item.HSNCode,
                Description = item.Description,
                Qty = item.Qty,
                Rate = item.Rate,
                DiscountPercent = item.DiscountPercent,
                DiscountAmount = item.DiscountAmount,
                TaxableAmount = item.TaxableAmount,
                GSTRate = item.GSTRate,
                IGSTRate = item.IGSTRate,
                CGSTAmount = item.CGSTAmount,
                SGSTAmount = item.SGSTAmount,
                IGSTAmount = item.IGSTAmount,
                GSTAmount = item.GSTAmount,
                NetAmount = item.NetAmount
            });
        }
    }

    /// <summary>
    /// Same replacement, also carrying ExpenseAccountId on each line.
    /// </summary>
    private static void ReplaceExpenseVoucherItems(
        YearDbContext year,
        PurchaseExpenseVoucher tracked,
        IEnumerable<PurchaseExpenseVoucherItem> items)
    {
        year.PurchaseExpenseVoucherItems.RemoveRange(tracked.Items.ToList());
        tracked.Items.Clear();
        foreach (var item in items)
        {
            tracked.Items.Add(new PurchaseExpenseVoucherItem
            {
                HSNCode = item.HSNCode,
                Description = item.Description,
                Qty = item.Qty,
                Rate = item.Rate,
                DiscountPercent = item.DiscountPercent,
                DiscountAmount = item.DiscountAmount,
                TaxableAmount = item.TaxableAmount,
                GSTRate = item.GSTRate,
                IGSTRate = item.IGSTRate,
                CGSTAmount = item.CGSTAmount,
                SGSTAmount = item.SGSTAmount,
                IGSTAmount = item.IGSTAmount,
                GSTAmount = item.GSTAmount,
                NetAmount = item.NetAmount,
                ExpenseAccountId = item.ExpenseAccountId
            });
        }
    }
}
