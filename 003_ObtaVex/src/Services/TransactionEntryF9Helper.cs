/*
 * Opens small popup menus for transaction entry windows: an F9 item-history menu and a Ctrl+F9
 * challan-load menu. Each history menu entry starts ShowHistoryAsync without awaiting it, passing
 * a lookup mode and the caller's delegates. ShowHistoryAsync reads the current product and party
 * through those delegates and gets rows from ICrossYearHistoryService, resolved through
 * AppServiceProvider. It maps the rows to ItemHistoryLookupRow and shows them in a modal
 * ItemHistoryLookupWindow, then puts keyboard focus back where it was.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>F9 line history and Ctrl+F9 challan load menu (shared by transaction entry windows).</summary>
public static class TransactionEntryF9Helper
{
    /// <summary>
    /// Clamps the saved preference into 1–10 years, with 3 as the fallback; for example 0 or -2
    /// gives 3, 15 gives 10 and 5 stays 5.
    /// </summary>
    public static int GetItemHistoryYears(string? screenKey = null)
    {
        var years = TransactionEntryHistoryPreferencesService.Get(screenKey).ItemHistoryYears;
        return years <= 0 ? 3 : years > 10 ? 10 : years;
    }

    /// <summary>
    /// Values arrive as delegates rather than plain values, so each menu action reads the product
    /// and party as they are when the entry is chosen, not when the menu opened.
    /// </summary>
    public static void ShowItemHistoryMenu(
        FrameworkElement placementTarget,
        Func<int?> getPartyId,
        Func<int?> getProductId,
        Func<string> getProductName,
        Func<string> getPartyName)
    {
        var productId = getProductId();
        if (productId is not > 0)
        {
            MessageBox.Show(
                "Select an item first (F1), then press F9 for history.",
                "Item History",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Used here only for the menu labels; ShowHistoryAsync reads the preference again for the
        // actual query.
        var years = GetItemHistoryYears();
        // Each task is discarded with `_ =`, which relies on ShowHistoryAsync catching and showing
        // its own exceptions.
        TransactionEntryPopupMenu.Show(placementTarget,
        [
            ("Sale To Party",   $"last {years} yr", () => _ = ShowHistoryAsync(ItemHistoryLookupMode.SaleToParty,
                getPartyId, getProductId, getProductName, getPartyName)),
            ("Sale To All",     $"last {years} yr", () => _ = ShowHistoryAsync(ItemHistoryLookupMode.SaleToAll,
                getPartyId, getProductId, getProductName, getPartyName)),
            ("Purchase Detail", $"last {years} yr", () => _ = ShowHistoryAsync(ItemHistoryLookupMode.PurchaseDetail,
                getPartyId, getProductId, getProductName, getPartyName))
        ], "Item History (F9)");
    }

    public static void ShowSalesChallanLoadMenu(
        FrameworkElement placementTarget,
        Action loadSaleChallan,
        Action loadSaleReturnChallan)
    {
        // Only presents the choice; the caller's actions do the loading.
        TransactionEntryPopupMenu.Show(placementTarget,
        [
            ("Sale Challan",        "pending SC", loadSaleChallan),
            ("Sale Return Challan", "pending RC", loadSaleReturnChallan)
        ], "Load Challan (Ctrl+F9)");
    }

    private static async Task ShowHistoryAsync(
        ItemHistoryLookupMode mode,
        Func<int?> getPartyId,
        Func<int?> getProductId,
        Func<string> getProductName,
        Func<string> getPartyName)
    {
        // Taken before any message box or dialog can move focus, so the finally block can return
        // focus to this element.
        var restoreFocus = System.Windows.Input.Keyboard.FocusedElement;
        try
        {
            var productId = getProductId();
            // Checked again because the selection may have changed since the menu opened; this
            // path returns without a message.
            if (productId is not > 0) return;

            var years = GetItemHistoryYears();
            var history = AppServiceProvider.Current.GetRequiredService<ICrossYearHistoryService>();
            // The fallback applies only if the delegate returns null despite its non-nullable
            // return type.
            var productName = getProductName() ?? $"Product #{productId}";

            // Uses the application's active window as the owner, else the main window; it stays
            // null when there is no current Application.
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current?.MainWindow;

            List<ItemHistoryLookupRow> rows;
            string title;
            string subtitle;

            switch (mode)
            {
                case ItemHistoryLookupMode.SaleToParty:
                {
                    var partyId = getPartyId();
                    // Only this mode needs a party, so the check is placed here rather than before
                    // the switch.
                    if (partyId is not > 0)
                    {
                        MessageBox.Show(
                            "Select a party first for Sale To Party history.",
                            "Item History",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    var partyName = getPartyName() ?? "Party";
                    var list = await history.GetPartyItemHistory(partyId.Value, productId.Value, years);
                    // Keeps only Sale rows and labels every row with the caller's party name;
                    // FreeQty is set to 0 here instead of being copied.
                    rows = list
                        .Where(r => r.Type == TransactionType.Sale)
                        .Select(r => new ItemHistoryLookupRow
                        {
                            InvoiceDate = r.InvoiceDate,
                            InvoiceNo = r.InvoiceNo,
                            PartyName = partyName,
                            BatchNo = r.BatchNo,
                            Qty = r.Qty,
                            FreeQty = 0,
                            Rate = r.Rate,
                            Amount = r.Amount,
                            TypeLabel = "Sale"
                        })
                        .ToList();
                    title = "Sale To Party";
                    subtitle = $"{productName} → {partyName} (last {years} year(s))";
                    break;
                }

                case ItemHistoryLookupMode.SaleToAll:
                {
                    var list = await history.GetItemHistory(productId.Value, years, TransactionType.Sale);
                    rows = list.Select(ToLookupRow).ToList();
                    title = "Sale To All";
                    subtitle = $"{productName} — sales to all parties (last {years} year(s))";
                    break;
                }

                case ItemHistoryLookupMode.PurchaseDetail:
                {
                    var list = await history.GetItemHistory(productId.Value, years, TransactionType.Purchase);
                    rows = list.Select(ToLookupRow).ToList();
                    title = "Purchase Detail";
                    subtitle = $"{productName} — purchase details (last {years} year(s))";
                    break;
                }

                default:
                    return;
            }

            // An empty result shows a message instead of opening an empty lookup window.
            if (rows.Count == 0)
            {
                MessageBox.Show(
                    $"No history found for the last {years} year(s).",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var window = new ItemHistoryLookupWindow(title, subtitle, rows) { Owner = owner };
            // ShowDialog blocks until the window closes, and the finally block runs after that.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Lookup and window errors are shown to the user and not rethrown.
            MessageBox.Show(ex.Message, "Item History", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Restoring focus at Input priority waits until the dialog has closed and the
            // dispatcher has done its queued work. Keyboard.Focus sets keyboard focus, and
            // UIElement.Focus also sets logical focus when the element is a UIElement.
            if (restoreFocus != null)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    System.Windows.Input.Keyboard.Focus(restoreFocus);
                    (restoreFocus as UIElement)?.Focus();
                }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Only Purchase rows get the "Purchase" label; every other type is labelled "Sale".
    /// </summary>
    private static ItemHistoryLookupRow ToLookupRow(ItemTransactionHistory r) => new()
    {
        InvoiceDate = r.InvoiceDate,
        InvoiceNo = r.InvoiceNo,
        PartyName = r.PartyName,
        BatchNo = r.BatchNo,
        Qty = r.Qty,
        FreeQty = r.FreeQty,
        Rate = r.Rate,
        Amount = r.Amount,
        TypeLabel = r.Type == TransactionType.Purchase ? "Purchase" : "Sale"
    };
}
