/*
 * Reopens the entry screen that produced a saved draft: RestoreDraft maps the envelope's screen
 * key to one of fifteen entry controls, builds that control, pushes the draft into it and shows it
 * in an edit window titled with the draft's screen title. Keys with no case get a warning box
 * instead.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Opens the matching entry modal and restores a local draft.
/// </summary>
public static class TransactionEntryDraftLauncher
{
    /// <summary>
    /// The owner is used only by the warning box for an unknown key; the edit windows never receive
    /// it.
    /// </summary>
    public static void RestoreDraft(TransactionEntryDraftEnvelope draft, Window? owner = null)
    {
        // Fetched from the app-wide provider; GetRequiredService throws if IDatabaseManager is not
        // registered, before any window opens.
        var databaseManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();

        // Matching against the const keys is exact and case-sensitive, so a key saved as
        // salesinvoice falls through to the warning.
        switch (draft.ScreenKey)
        {
            // Each case passes the whole envelope unchanged, including its summary and payload.
            case TransactionEntryDraftScreenKeys.PurchaseInvoice:
                OpenPurchaseInvoice(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.PurchaseChallan:
                OpenPurchaseChallan(databaseManager, draft);
                break;
            // Sales invoice and retail sale share one control; only the retail flag differs, and
            // each keeps its own screen key and therefore its own draft file.
            case TransactionEntryDraftScreenKeys.SalesInvoice:
                OpenSalesInvoice(databaseManager, draft, retailMode: false);
                break;
            case TransactionEntryDraftScreenKeys.RetailSalesInvoice:
                OpenSalesInvoice(databaseManager, draft, retailMode: true);
                break;
            case TransactionEntryDraftScreenKeys.SalesChallan:
                OpenSalesChallan(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.SalesOrder:
                OpenSalesOrder(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.PurchaseOrder:
                OpenPurchaseOrder(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.SalesQuotation:
                OpenSalesQuotation(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.PurchaseReturn:
                OpenPurchaseReturn(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.PurchaseReturnChallan:
                OpenPurchaseReturnChallan(databaseManager, draft);
                break;
            // Sales return and retail sale return likewise share SalesReturnEditControl, told
            // apart by isRetailMode.
            case TransactionEntryDraftScreenKeys.SalesReturn:
                OpenSalesReturn(databaseManager, draft, isRetailMode: false);
                break;
            case TransactionEntryDraftScreenKeys.RetailSalesReturn:
                OpenSalesReturn(databaseManager, draft, isRetailMode: true);
                break;
            case TransactionEntryDraftScreenKeys.SalesReturnChallan:
                OpenSalesReturnChallan(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.StockAdjustment:
                OpenStockAdjustment(databaseManager, draft);
                break;
            case TransactionEntryDraftScreenKeys.SelfExpiry:
                OpenSelfExpiry(databaseManager, draft);
                break;
            // Reached for any key without a case, including an empty one; no control is built and
            // the draft file is left as it is.
            default:
                MessageBox.Show(
                    owner,
                    $"Draft recovery is not configured for {draft.ScreenKey}.",
                    "Recover Draft",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                break;
        }
    }

    private static void OpenPurchaseInvoice(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        // Purchase invoice and purchase challan controls take no transaction engine; the other
        // controls get ITransactionEngine from the service provider.
        var editControl = new PurchaseInvoiceEditControl(null, databaseManager, false, null, null);
        // The draft is loaded into the control before it is handed to OpenEditWindow, so the
        // window receives a control that already holds the draft.
        editControl.RestoreDraft(draft);
        // The window title comes from the envelope's ScreenTitle, not from GetDisplayTitle, so it
        // shows whatever title was saved.
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenPurchaseChallan(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new PurchaseChallanEditControl(null, databaseManager, false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesInvoice(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft,
        bool retailMode)
    {
        // retailMode is the last constructor argument; the arguments before it match the other
        // sales-side controls.
        var editControl = new SalesInvoiceEditControl(
            null,
            databaseManager,
            AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(),
            false,
            null,
            null,
            retailMode);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesChallan(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        // Each control that needs an engine looks up ITransactionEngine when it is opened; whether
        // that is a new instance depends on how the service is registered.
        var editControl = new SalesChallanEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesOrder(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new SalesOrderEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenPurchaseOrder(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        // Purchase order, unlike purchase invoice and challan, does take a transaction engine.
        var editControl = new PurchaseOrderEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesQuotation(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new SalesQuotationEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenPurchaseReturn(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        // Purchase return uses the same argument order as the sales-side controls, with the engine
        // third.
        var editControl = new PurchaseReturnEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenPurchaseReturnChallan(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new PurchaseReturnChallanEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesReturn(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft,
        bool isRetailMode)
    {
        var editControl = new SalesReturnEditControl(
            null,
            databaseManager,
            AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(),
            false,
            null,
            null,
            isRetailMode);
        // The draft passed in is the same envelope whether isRetailMode is true or false.
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSalesReturnChallan(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new SalesReturnChallanEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenStockAdjustment(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        // Stock adjustment and self expiry follow the same build, restore and open sequence as
        // every other case.
        var editControl = new StockAdjustmentEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }

    private static void OpenSelfExpiry(IDatabaseManager databaseManager,
        TransactionEntryDraftEnvelope draft)
    {
        var editControl = new SelfExpiryEditControl(null, databaseManager, AppServiceProvider.Current.GetRequiredService<ITransactionEngine>(), false, null, null);
        editControl.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow(draft.ScreenTitle, editControl, null);
    }
}
