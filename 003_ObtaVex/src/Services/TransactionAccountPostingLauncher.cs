/*
 * Opens the account postings dialog for a transaction, either from the selected row of a list or
 * from an entry form through F8. List rows become a TransactionAccountPostingRequest by matching
 * the list key and reading the bill number and amount through reflection, while forms supply the
 * request themselves. Every path ends in Open. Open moves to the UI thread, builds the window with
 * the IDatabaseManager from the application's service provider, and hands it to LoadAndShowAsync
 * to load and show modally. Errors are reported in message boxes rather than thrown.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>F8 on sales / purchase / voucher lists and New entry forms.</summary>
public static class TransactionAccountPostingLauncher
{
    public const string ShortcutHint = "F8 — Account postings & adjustments";

    /// <summary>
    /// Accepts the same sixteen keys that TryResolveListRow handles. A key added to one list and
    /// not the other either hides the shortcut or leads to the not-available message.
    /// </summary>
    public static bool CanOpenList(string listStorageKey)
    {
        return listStorageKey is
            "SalesInvoice" or "SalesChallan" or "RetailSalesInvoice" or "SalesReturnChallan"
            or "PurchaseInvoice" or "PurchaseChallan"
            or "SalesReturn" or "RetailSalesReturn" or "AccountCreditNote"
            or "PurchaseReturn" or "ReceiptVoucher" or "PaymentVoucher" or "JournalVoucher"
            or "PurchaseReturnChallan" or "AccountDebitNote" or "PurchaseExpenseVoucher";
    }

    public static bool TryHandlePostingKey(KeyEventArgs e, Action open)
    {
        // Ignores auto-repeat and any modifier, so holding F8 opens one dialog and Ctrl+F8 is left
        // to other handlers.
        if (e.Key != Key.F8 || e.IsRepeat || Keyboard.Modifiers != ModifierKeys.None)
        {
            return false;
        }

        // Setting Handled means no later handler acts on the same F8.
        e.Handled = true;
        open();
        return true;
    }

    public static void TryOpenFromListRow(string listStorageKey, object? selectedRow, DependencyObject? context = null, Action? onClosed = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        if (selectedRow == null)
        {
            MessageBox.Show(owner, "Select a row first.", "Account postings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Both an unknown list key and a row without a positive id end up here.
        if (!TryResolveListRow(listStorageKey, selectedRow, out var request))
        {
            MessageBox.Show(owner, "Account postings are not available for this list.", "Account postings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Open(request!, context, onClosed);
    }

    /// <summary>
    /// Only a saved document (positive id) opens. The title uses the enum name, for example
    /// SalesInvoice — postings, and no onClosed callback is passed on.
    /// </summary>
    public static void TryOpenForDocument(DocumentType documentType, int documentId, string? billNo = null, decimal billAmount = 0,
        bool isPurchaseBill = false, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        if (documentId <= 0)
        {
            MessageBox.Show(owner, "Save the document first to view account postings.", "Account postings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Open(new TransactionAccountPostingRequest
        {
            DocumentType = documentType,
            DocumentId = documentId,
            BillNo = billNo,
            BillAmount = billAmount,
            IsPurchaseBill = isPurchaseBill,
            Title = $"{documentType} — postings"
        }, context);
    }

    public static bool TryHandleF8(KeyEventArgs e, Func<TransactionAccountPostingRequest?> buildRequest, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        // Unlike TryHandlePostingKey, this does not check modifiers, so Shift+F8 or Ctrl+F8 also
        // opens postings.
        if (e.Key != Key.F8 || e.IsRepeat)
        {
            return false;
        }

        e.Handled = true;
        var request = buildRequest();
        // The key counts as handled even when nothing opens: a null request or an unsaved id shows
        // the message and still returns true.
        if (request == null || request.DocumentId <= 0)
        {
            MessageBox.Show(owner, "Save the document first to view account postings.", "Account postings", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        Open(request, context);
        return true;
    }

    private static void Open(TransactionAccountPostingRequest request, DependencyObject? context, Action? onClosed = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                throw new InvalidOperationException("Application is not running.");
            }

            // When called from a background thread, the method re-enters itself through
            // Dispatcher.Invoke so that the window is created on the UI thread.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => Open(request, context, onClosed));
                return;
            }

            var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var window = new TransactionAccountPostingWindow(dbManager, request);
            WindowOwnerHelper.ApplyOwner(window, context);
            // Not awaited: Open returns at once, and loading errors are handled inside
            // LoadAndShowAsync. This catch therefore sees only errors from resolving the service
            // or building the window.
            _ = LoadAndShowAsync(window, owner, onClosed);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Account postings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static async Task LoadAndShowAsync(TransactionAccountPostingWindow window, Window owner, Action? onClosed = null)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI context so that ShowDialog runs on the
            // dispatcher thread. ShowDialog then blocks until the window is closed.
            await window.LoadAsync().ConfigureAwait(true);
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Account postings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The callback fires whether the load succeeded, failed, or the dialog was closed.
            onClosed?.Invoke();
        }
    }

    private static bool TryResolveListRow(string listStorageKey, object row, out TransactionAccountPostingRequest? request)
    {
        request = null;
        // The id comes from MasterSelectionService, and a null or non-positive id means the row
        // cannot be opened.
        var id = MasterSelectionService.GetEntityId(row);
        if (id == null || id.Value <= 0)
        {
            return false;
        }

        switch (listStorageKey)
        {
            case "SalesInvoice":
            case "RetailSalesInvoice":
                // If InvoiceNo is missing, the interpolated title has an empty number, giving
                // Sales  — postings.
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.SalesInvoice,
                    DocumentId = id.Value,
                    BillNo = GetStringProperty(row, "InvoiceNo"),
                    BillAmount = GetDecimalProperty(row, "NetTotal"),
                    IsPurchaseBill = false,
                    Title = $"Sales {GetStringProperty(row, "InvoiceNo")} — postings"
                };
                return true;
            case "PurchaseInvoice":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.PurchaseInvoice,
                    DocumentId = id.Value,
                    BillNo = GetStringProperty(row, "InvoiceNo"),
                    BillAmount = GetDecimalProperty(row, "NetTotal"),
                    IsPurchaseBill = true,
                    Title = $"Purchase {GetStringProperty(row, "InvoiceNo")} — postings"
                };
                return true;
            // Sales and retail sales returns open as credit notes, and purchase returns below open
            // as debit notes. The number is read from NoteNo, or from CreditNoteNo when NoteNo is
            // missing or not a string.
            case "SalesReturn":
            case "RetailSalesReturn":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.CreditNote,
                    DocumentId = id.Value,
                    BillNo = GetStringProperty(row, "NoteNo") ?? GetStringProperty(row, "CreditNoteNo"),
                    BillAmount = GetDecimalProperty(row, "NetAmount"),
                    IsPurchaseBill = false,
                    Title = "Credit note — postings"
                };
                return true;
            case "PurchaseReturn":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.DebitNote,
                    DocumentId = id.Value,
                    BillNo = GetStringProperty(row, "NoteNo") ?? GetStringProperty(row, "DebitNoteNo"),
                    BillAmount = GetDecimalProperty(row, "NetAmount"),
                    IsPurchaseBill = true,
                    Title = "Debit note — postings"
                };
                return true;
            // Voucher requests set no BillNo or BillAmount, so these stay null and 0, and
            // IsPurchaseBill stays false.
            case "ReceiptVoucher":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.Receipt,
                    DocumentId = id.Value,
                    Title = $"Receipt {GetStringProperty(row, "VoucherNo")} — postings"
                };
                return true;
            case "PaymentVoucher":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.Payment,
                    DocumentId = id.Value,
                    Title = $"Payment {GetStringProperty(row, "VoucherNo")} — postings"
                };
                return true;
            case "JournalVoucher":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.Journal,
                    DocumentId = id.Value,
                    Title = $"Journal {GetStringProperty(row, "VoucherNo")} — postings"
                };
                return true;
            case "AccountCreditNote":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.AccountCreditNote,
                    DocumentId = id.Value,
                    Title = "Account credit note — postings"
                };
                return true;
            case "AccountDebitNote":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.AccountDebitNote,
                    DocumentId = id.Value,
                    Title = "Account debit note — postings"
                };
                return true;
            case "PurchaseExpenseVoucher":
                request = new TransactionAccountPostingRequest
                {
                    DocumentType = DocumentType.PurchaseExpense,
                    DocumentId = id.Value,
                    Title = "Purchase expense — postings"
                };
                return true;
            case "SalesChallan":
                return TryChallan(row, id.Value, DocumentType.SalesChallan, "Sales challan", out request);
            case "PurchaseChallan":
                return TryChallan(row, id.Value, DocumentType.PurchaseChallan, "Purchase challan", out request);
            case "SalesReturnChallan":
                return TryChallan(row, id.Value, DocumentType.SalesReturnChallan, "Sales return challan", out request);
            case "PurchaseReturnChallan":
                return TryChallan(row, id.Value, DocumentType.PurchaseReturnChallan, "Purchase return challan", out request);
            default:
                return false;
        }
    }

    /// <summary>
    /// Always returns true. Only the purchase and purchase return challans are marked as purchase
    /// bills.
    /// </summary>
    private static bool TryChallan(object row, int id, DocumentType documentType, string title, out TransactionAccountPostingRequest? request)
    {
        request = new TransactionAccountPostingRequest
        {
            DocumentType = documentType,
            DocumentId = id,
            BillNo = GetStringProperty(row, "ChallanNo"),
            BillAmount = GetDecimalProperty(row, "NetTotal"),
            IsPurchaseBill = documentType == DocumentType.PurchaseChallan || documentType == DocumentType.PurchaseReturnChallan,
            Title = $"{title} {GetStringProperty(row, "ChallanNo")} — postings"
        };
        return true;
    }

    /// <summary>
    /// Looks up a public instance property, ignoring case. A missing property or a non-string
    /// value, such as an int ChallanNo, gives null.
    /// </summary>
    private static string? GetStringProperty(object row, string name)
    {
        var prop = row.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return prop?.GetValue(row) as string;
    }

    /// <summary>
    /// Only a boxed decimal is returned. A missing property, a null value, or another numeric type
    /// such as double or int gives 0, so a NetTotal held as double would show as 0.
    /// </summary>
    private static decimal GetDecimalProperty(object row, string name)
    {
        var prop = row.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        var value = prop?.GetValue(row);
        return value is decimal d ? d : 0m;
    }
}
