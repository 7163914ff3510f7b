/*
 * Opens report windows for a record chosen in a help list. The TryXForSelection methods check the
 * selection's type. When it does not fit, they show an information box and return false. Otherwise
 * they pass its ID and name to the party ledger, outstanding, envelope or item ledger openers.
 * Party reports go through ModernReportLauncher. Item ledger and batch history views go through
 * OpenMdi. OpenMdi places them in a nested child window when a help owner is active, and otherwise
 * in an MDI child of the main window.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Views.Reports;

namespace ObtaVex.Services;

public static class HelpLedgerLauncher
{
    /// <summary>
    /// Returns true once a matching opener has been called, whether or not a window actually
    /// appeared, and false for a null or unsupported selection.
    /// </summary>
    public static bool TryOpenLedgerForSelection(object? selectedItem)
    {
        if (selectedItem == null)
        {
            System.Windows.MessageBox.Show("Select a record to open its ledger.", "Ledger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        switch (selectedItem)
        {
            // An account picker row is unwrapped to its underlying party, so it opens the same
            // party ledger as a Party selection.
            case AccountPickerRow accountRow:
                OpenPartyLedger(accountRow.Source.Id, accountRow.Source.Name);
                return true;
            case Party party:
                OpenPartyLedger(party.Id, party.Name);
                return true;
            case Product product:
                OpenItemLedger(product.Id, product.ItemName);
                return true;
            case StockBatch batch:
                // A batch opens the ledger for its product, narrowed to its batch number, and the
                // product name is resolved because the batch may not have its Product loaded.
                OpenItemLedger(batch.ProductId, ResolveProductName(batch.ProductId, batch.Product), batch.BatchNo);
                return true;
            default:
                System.Windows.MessageBox.Show("Ledger is available for Party, Product, and Batch help only.", "Ledger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
        }
    }

    public static void OpenPartyLedger(int partyId, string partyName)
    {
        ModernReportLauncher.OpenLedgerForParty(partyId, partyName, true);
    }

    public static void OpenPartyOutstanding(int partyId, string partyName)
    {
        ModernReportLauncher.OpenOutstandingForParty(partyId, partyName, null);
    }

    public static bool TryOpenOutstandingForSelection(object? selectedItem)
    {
        // Only a Party is accepted here, so an AccountPickerRow selection shows the message
        // instead.
        if (selectedItem is not Party party)
        {
            System.Windows.MessageBox.Show("Select a party/account to open outstanding.", "Outstanding", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        OpenPartyOutstanding(party.Id, party.Name);
        return true;
    }

    public static bool TryPrintEnvelopeForSelection(object? selectedItem)
    {
        if (selectedItem is not Party party)
        {
            System.Windows.MessageBox.Show("Select a party/account to print envelope.", "Envelope Print", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        // The envelope service's own result is returned unchanged.
        return PartyEnvelopePrintService.TryPrintEnvelope(party.Id);
    }

    public static void OpenBatchHistory()
    {
        OpenMdi("Batch History", new BatchHistoryView());
    }

    public static void OpenItemLedger(int productId, string productName, string? batchNo = null)
    {
        // For "Soap" and batch "B12" the title is "Item Ledger - Soap (B12)". A blank or
        // whitespace batch number omits the brackets.
        var title = string.IsNullOrWhiteSpace(batchNo)
            ? $"Item Ledger - {productName}"
            : $"Item Ledger - {productName} ({batchNo})";
        var reportView = new ItemLedgerReportView(productId, productName, batchNo);
        OpenMdi(title, reportView);
    }

    private static string ResolveProductName(int productId, Product? product)
    {
        // A name already on the loaded product avoids a database round trip.
        if (!string.IsNullOrWhiteSpace(product?.ItemName))
            return product.ItemName;
        try
        {
            using MasterDbContext masterCtx = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>().GetMasterContext();
            var entity = masterCtx.Products.Find(productId);
            // Find returns null for an unknown ID, giving a placeholder such as "Product #42".
            return entity?.ItemName ?? $"Product #{productId}";
        }
        catch
        {
            // Any failure in resolving or querying also yields the placeholder, so the ledger
            // still opens with a title.
            return $"Product #{productId}";
        }
    }

    private static void OpenMdi(string title, System.Windows.UIElement content)
    {
        // An active help owner takes precedence, so the report opens as a child edit window rather
        // than a main-window MDI child.
        if (ObtaVex.Windows.NestedMdiEditorHostWindow.FindActiveHelpOwner() != null)
        {
            MainWindow.CreateChildEditWindow(title, content);
            return;
        }

        if (System.Windows.Application.Current.MainWindow is MainWindow main)
        {
            var win = main.CreateMDIChild(title, content);
            main.ActivateMdiChild(win, focusShell: true);
            return;
        }
        // Reached only when there is no help owner and the application's main window is not a
        // MainWindow.
        System.Windows.MessageBox.Show("Could not open ledger window.", "Ledger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }
}
