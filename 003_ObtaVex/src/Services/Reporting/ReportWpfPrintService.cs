using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObtaVex.Models.DTOs;
using ObtaVex.Windows;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Prints WPF report documents on the configured printer and opens them in the print preview window.
/// </summary>
public sealed class ReportWpfPrintService
{
    private readonly IReportPrinterSettingsService _printerSettings;

    public ReportWpfPrintService(IReportPrinterSettingsService printerSettings)
    {
        _printerSettings = printerSettings;
    }

    /// <summary>
    /// Prints the paginator with the saved printer and copies; the dialog is shown only when the
    /// settings ask for the printer each time, and cancelling it gives a cancelled result.
    /// </summary>
    public ReportPrintResult Print(DocumentPaginator paginator, string title, Size? pageSize = null)
    {
        try
        {
            var settings = _printerSettings.GetSettings();
            var dialog = new PrintDialog();
            _printerSettings.ConfigurePrintDialog(dialog);
            try
            {
                dialog.PrintTicket ??= new PrintTicket();
                dialog.PrintTicket.CopyCount = Math.Clamp(settings.Copies, 1, 99);
            }
            catch { /* printer may not support ticket */ }

            if (settings.AskPrinterEachTime && dialog.ShowDialog() != true)
                return ReportPrintResult.CancelledResult();

            if (dialog.PrintQueue == null)
                dialog.PrintQueue = new LocalPrintServer().DefaultPrintQueue;

            if (pageSize is { } size)
                paginator.PageSize = size;

            dialog.PrintDocument(paginator, title);
            return new ReportPrintResult { Success = true };
        }
        catch (Exception ex)
        {
            return ReportPrintResult.Fail(ex.Message);
        }
    }

    /// <summary>Opens the page-by-page preview of the paginator; the preview's own Print button prints it.</summary>
    public ReportPrintResult ShowPreview(FlowDocument document, DocumentPaginator paginator, string title, DependencyObject? owner = null)
        => Show(new ReportPrintPreviewWindow(document, paginator, title), owner);

    /// <summary>Opens the document in a scrolling viewer instead of page by page.</summary>
    public ReportPrintResult ShowFlowDocumentPreview(FlowDocument document, string title, DependencyObject? owner = null)
        => Show(new ReportPrintPreviewWindow(document, title, useFlowDocumentViewer: true), owner);

    private static ReportPrintResult Show(Window window, DependencyObject? owner)
    {
        try
        {
            window.Owner = (owner != null ? Window.GetWindow(owner) : null) ?? Application.Current?.MainWindow;
            window.ShowDialog();
            return new ReportPrintResult { Success = true };
        }
        catch (Exception ex)
        {
            return ReportPrintResult.Fail(ex.Message);
        }
    }
}
