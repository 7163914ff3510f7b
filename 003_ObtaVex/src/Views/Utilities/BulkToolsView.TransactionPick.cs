/*
 * Picks documents of one bulk transaction kind by building a per-kind query over the active year's
 * context and awaiting ShowMasterPick with a title, a pick key and that same context. The method
 * returns whatever id list that call yields. Because the context is declared with await using and
 * each branch awaits the pick before returning, the context stays open until the pick finishes and
 * is disposed only afterwards.
 */
#nullable enable annotations

#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Npgsql;

namespace ObtaVex.Views.Utilities
{
    public partial class BulkToolsView : UserControl
    {
        /// <summary>Shows a picker over the latest 2000 documents of the given kind (newest first) and returns the chosen ids.</summary>
        private async Task<List<int>> PickTransactionIdsAsync(BulkTransactionKind kind)
        {
            await using var ctx = _db.GetActiveYearContext();
            // The key embeds the enum name, so each kind gets its own key, e.g. CreditNote gives
            // "BulkPick.CreditNote".
            var pickKey = $"BulkPick.{kind}";
            switch (kind)
            {
                case BulkTransactionKind.SalesInvoice:
                    // Each query has the same shape: untracked rows, newest date first, with Id
                    // descending to fix the order among rows sharing a date, then capped at 2000
                    // rows.
                    return await ShowMasterPick<SalesInvoice>("Select sales invoices",
                        ctx.SalesInvoices.AsNoTracking()
                            .OrderByDescending(x => x.InvoiceDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                case BulkTransactionKind.PurchaseInvoice:
                    return await ShowMasterPick<PurchaseInvoice>("Select purchase invoices",
                        ctx.PurchaseInvoices.AsNoTracking()
                            .OrderByDescending(x => x.InvoiceDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                case BulkTransactionKind.CreditNote:
                    return await ShowMasterPick<CreditNote>("Select credit notes",
                        ctx.CreditNotes.AsNoTracking()
                            .OrderByDescending(x => x.NoteDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                case BulkTransactionKind.DebitNote:
                    return await ShowMasterPick<DebitNote>("Select debit notes",
                        ctx.DebitNotes.AsNoTracking()
                            .OrderByDescending(x => x.NoteDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                case BulkTransactionKind.ReceiptVoucher:
                    return await ShowMasterPick<ReceiptVoucher>("Select receipts",
                        ctx.ReceiptVouchers.AsNoTracking()
                            .OrderByDescending(x => x.VoucherDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                case BulkTransactionKind.PaymentVoucher:
                    return await ShowMasterPick<PaymentVoucher>("Select payments",
                        ctx.PaymentVouchers.AsNoTracking()
                            .OrderByDescending(x => x.VoucherDate)
                            .ThenByDescending(x => x.Id)
                            .Take(2000),
                        pickKey, ctx);
                default:
                    // A kind without a branch yields an empty list rather than an exception, so
                    // the caller simply receives no ids.
                    return new List<int>();
            }
        }
    }
}
