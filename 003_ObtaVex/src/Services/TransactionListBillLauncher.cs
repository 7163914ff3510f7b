/*
 * Runs print, preview, WhatsApp and Telegram for the row selected in a transaction list grid by
 * translating its list storage key into the document screen key. Each action first goes through
 * TryResolve, which shows a message box and stops on a missing row, an unmapped key or an
 * unresolved document id. Print and preview then hand off to TransactionEntryPostSaveHelper.
 * WhatsApp and Telegram resolve their sender services from AppServiceProvider, show the outcome,
 * and turn any exception into an error dialog. Message boxes are parented to the window found by
 * WindowOwnerHelper for the calling element.
 */
using System.Collections.Generic;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

/// <summary>
/// Toolbar / context menu: same Print, WhatsApp and Telegram as the transaction entry window.
/// ListStorageKey → screen document key.
/// </summary>
public static class TransactionListBillLauncher
{
    /// <summary>
    /// Most keys map to themselves; SelfExpiry, ReceiptVoucher, PaymentVoucher and JournalVoucher
    /// map to different screen keys. Keys missing here are unsupported by every action.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ListToScreen =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SalesInvoice"] = "SalesInvoice",
            ["RetailSalesInvoice"] = "RetailSalesInvoice",
            ["RetailSalesReturn"] = "RetailSalesReturn",
            ["PurchaseInvoice"] = "PurchaseInvoice",
            ["SalesReturn"] = "SalesReturn",
            ["PurchaseReturn"] = "PurchaseReturn",
            ["SalesChallan"] = "SalesChallan",
            ["SalesOrder"] = "SalesOrder",
            ["PurchaseOrder"] = "PurchaseOrder",
            ["SalesQuotation"] = "SalesQuotation",
            ["PurchaseChallan"] = "PurchaseChallan",
            ["SalesReturnChallan"] = "SalesReturnChallan",
            ["PurchaseReturnChallan"] = "PurchaseReturnChallan",
            ["StockAdjustment"] = "StockAdjustment",
            ["SelfExpiry"] = "SelfExpiryEntry",
            ["ReceiptVoucher"] = "Receipt",
            ["PaymentVoucher"] = "Payment",
            ["JournalVoucher"] = "Journal"
        };

    /// <summary>
    /// SupportsTelegram checks the JournalVoucher literal separately, so adding a key here does not
    /// affect Telegram.
    /// </summary>
    private static readonly HashSet<string> PrintOnlyNoWhatsApp =
        new(StringComparer.OrdinalIgnoreCase) { "JournalVoucher" };

    /// <summary>
    /// Matching is case-insensitive; on a miss, screenKey is null despite the non-null type.
    /// </summary>
    public static bool TryResolveScreen(string listStorageKey, out string screenKey)
        => ListToScreen.TryGetValue(listStorageKey, out screenKey!);

    /// <summary>Print applies to every mapped list. WhatsApp is excluded for print-only vouchers.</summary>
    public static bool SupportsBillPrint(string listStorageKey) =>
        ListToScreen.ContainsKey(listStorageKey);

    public static bool SupportsWhatsApp(string listStorageKey) =>
        SupportsBillPrint(listStorageKey) && !PrintOnlyNoWhatsApp.Contains(listStorageKey);

    public static bool SupportsTelegram(string listStorageKey) =>
        ListToScreen.ContainsKey(listStorageKey) && !string.Equals(listStorageKey, "JournalVoucher", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Printing runs with showMessages false, so only resolution problems produce a dialog.
    /// </summary>
    public static void TryPrint(string listStorageKey, object? selectedRow, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        if (!TryResolve(listStorageKey, selectedRow, owner, out var screenKey, out var documentId))
            return;

        // The owner is used only for messages; printing itself shows none.
        TransactionEntryPostSaveHelper.TryPrintDocument(screenKey, documentId, showMessages: false);
    }

    public static void TryPreview(string listStorageKey, object? selectedRow, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        if (!TryResolve(listStorageKey, selectedRow, owner, out var screenKey, out var documentId))
            return;

        TransactionEntryPostSaveHelper.TryPreviewDocument(screenKey, documentId, showMessages: false, context: context);
    }

    public static void TryWhatsApp(string listStorageKey, object? selectedRow, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        // The WhatsApp check runs before row resolution, so an unsupported list reports this
        // message even when no row is selected.
        if (!SupportsWhatsApp(listStorageKey))
        {
            MessageBox.Show(owner, "WhatsApp is not available for this list.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryResolve(listStorageKey, selectedRow, owner, out var screenKey, out var documentId))
            return;

        try
        {
            var whatsApp = AppServiceProvider.Current.GetRequiredService<Reporting.IWhatsAppOutboundService>();
            // Without automatic delivery the user must confirm manual sending; any answer other
            // than Yes cancels.
            if (!whatsApp.IsAutomaticConfigured
                && MessageBox.Show(
                    owner,
                    "Manual delivery is selected or automatic API credentials are not configured.\n\n" +
                    "Open WhatsApp Desktop/Web, attach the staged PDF and press Send?\n\n" +
                    "Automatic options are available in ServiceHost → WhatsApp: Meta (default) or Baileys (experimental).",
                    "WhatsApp — manual delivery",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var sender = AppServiceProvider.Current.GetRequiredService<TransactionBillWhatsAppService>();
            var result = sender.WhatsAppDocument(screenKey, documentId);
            // Falls back to fixed text when the service returns no message.
            MessageBox.Show(owner, result.Success ? result.InfoMessage ?? "WhatsApp sent." : result.ErrorMessage ?? "WhatsApp failed.",
                "WhatsApp", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public static void TryTelegram(string listStorageKey, object? selectedRow, DependencyObject? context = null)
    {
        var owner = WindowOwnerHelper.GetDialogOwner(context);
        // Telegram skips the print-support check; an unmapped key still stops at the mapping
        // lookup.
        if (!TryResolve(listStorageKey, selectedRow, owner, out var screenKey, out var documentId, requirePrintSupport: false))
            return;

        try
        {
            var sender = AppServiceProvider.Current.GetRequiredService<TransactionBillTelegramService>();
            var result = sender.TelegramDocument(screenKey, documentId);
            MessageBox.Show(owner, result.Success ? result.InfoMessage ?? "Telegram sent." : result.ErrorMessage ?? "Telegram failed.",
                "Telegram", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Telegram", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks run in order: selected row, key mapping, optional print support, then document id.
    /// Each failure shows its own dialog and leaves screenKey and documentId at their failure
    /// values.
    /// </summary>
    private static bool TryResolve(string listStorageKey, object? selectedRow, Window owner,
        out string screenKey, out int documentId, bool requirePrintSupport = true)
    {
        screenKey = string.Empty;
        documentId = 0;
        if (selectedRow is null)
        {
            MessageBox.Show(owner, "Select a row first.", "Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (!ListToScreen.TryGetValue(listStorageKey, out screenKey!))
        {
            MessageBox.Show(owner, "Send is not available for this list.", "Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (requirePrintSupport && !SupportsBillPrint(listStorageKey))
        {
            MessageBox.Show(owner, "Print is not available for this list.", "Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The id comes from MasterSelectionService; null or a non-positive value counts as
        // unresolved.
        documentId = MasterSelectionService.GetEntityId(selectedRow) ?? 0;
        if (documentId <= 0)
        {
            MessageBox.Show(owner, "Could not resolve the selected document.", "Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }
}
