/*
 * Opens a new child edit window for a sales invoice, purchase invoice, sales return or purchase
 * return, pre-filled from a converted DTO. Each method resolves its services from the global
 * service provider and builds the matching edit control. It copies the DTO into the control with
 * ApplyFromConversionDto and only then hands the control to MainWindow.CreateChildEditWindow with
 * a fixed title. The same onClose callback is passed to the control twice, positionally and as
 * onCloseCallback.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

/// <summary>Opens a new invoice/return window populated from a challan conversion (not linked to the source challan).</summary>
public static class ChallanBillConversionLauncher
{
    public static void OpenSalesInvoiceFromConversion(SalesInvoiceDto dto, Action? onClose = null)
    {
        // GetRequiredService throws if the service is not registered, so no window is opened
        // without its dependencies.
        var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();
        var child = new SalesInvoiceEditControl(null, dbManager, engine, false, onClose, onCloseCallback: onClose, isRetailMode: false);
        child.ApplyFromConversionDto(dto);
        MainWindow.CreateChildEditWindow("New Sales Invoice (from Challan)", child);
    }

    public static void OpenPurchaseInvoiceFromConversion(PurchaseInvoiceDto dto, Action? onClose = null)
    {
        var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        // Unlike the other three controls, this one is built without an ITransactionEngine.
        var child = new PurchaseInvoiceEditControl(null, dbManager, false, onClose, onCloseCallback: onClose);
        child.ApplyFromConversionDto(dto);
        // A null SourceDocumentType becomes the enum's default value, so the order title is used
        // only when the value is, or defaults to, PurchaseOrder.
        var title = dto.SourceDocumentType.GetValueOrDefault() == Models.DocumentType.PurchaseOrder
            ? "New Purchase Invoice (from Order)"
            : "New Purchase Invoice (from Challan)";
        MainWindow.CreateChildEditWindow(title, child);
    }

    public static void OpenSalesReturnFromConversion(SalesReturnDto dto, Action? onClose = null)
    {
        var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();
        var child = new SalesReturnEditControl(null, dbManager, engine, false, onClose, onCloseCallback: onClose, isRetailMode: false);
        child.ApplyFromConversionDto(dto);
        MainWindow.CreateChildEditWindow("New Sales Return (from Return Challan)", child);
    }

    public static void OpenPurchaseReturnFromConversion(PurchaseReturnDto dto, Action? onClose = null)
    {
        var dbManager = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        var engine = AppServiceProvider.Current.GetRequiredService<ITransactionEngine>();
        var child = new PurchaseReturnEditControl(null, dbManager, engine, false, onClose, onCloseCallback: onClose);
        child.ApplyFromConversionDto(dto);
        MainWindow.CreateChildEditWindow("New Purchase Return (from Return Challan)", child);
    }
}
