/*
 * Lets the user manage installed print templates: import a .ptprint file through the template
 * repository, make a template version active for one document type or fall back to the built-in
 * format, and preview an active template against a saved bill. Every change ends in Reload, which
 * rebuilds the grid from the repository and reselects a matching row. Grid selection fills the
 * document-type combo, and Activate, Deactivate and Preview all read the type from that combo, so
 * a type must be chosen there before they act.
 */
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services;
using ObtaVex.Services.Printing;

namespace ObtaVex.Windows;

public partial class PrintTemplateManagerWindow : Window
{
    private readonly IPrintTemplateRepository _repository;
    private readonly TransactionBillPrintService _billPrintService;

    public PrintTemplateManagerWindow()
    {
        InitializeComponent();
        _repository = App.Services.GetRequiredService<IPrintTemplateRepository>();
        _billPrintService = App.Services.GetRequiredService<TransactionBillPrintService>();
        // The storage folder is shown once at construction; Reload then fills the grid and selects
        // a first row.
        StoragePathText.Text = $"Template storage: {_repository.StorageDirectory}";
        Reload();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import ObtaVex print template",
            Filter = "ObtaVex print template (*.ptprint)|*.ptprint",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var result = _repository.Import(dialog.FileName);
            if (!result.Success)
            {
                // Validation issues take precedence over the error message, one per line as
                // Severity: Message; if neither is present a generic failure text is shown.
                var message = result.Issues.Count > 0
                    ? string.Join(Environment.NewLine, result.Issues.Select(issue => $"{issue.Severity}: {issue.Message}"))
                    : result.ErrorMessage;
                MessageBox.Show(message ?? "Template import failed.", "Import template",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Importing an already installed version still counts as success, and the reload
            // selects the imported template by id and version.
            StatusText.Text = result.AlreadyInstalled
                ? "That exact template version is already installed."
                : $"Imported {result.Template?.Name} v{result.Template?.TemplateVersion}.";
            Reload(result.Template?.TemplateId, result.Template?.TemplateVersion);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Import template", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (TemplatesGrid.SelectedItem is not TemplateRow row
            || DocumentTypeCombo.SelectedItem is not PrintDocumentType documentType)
        {
            MessageBox.Show("Select a template and document type first.", "Activate template",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The version is passed along with the id so the exact selected version is activated,
            // not just the template.
            _repository.SetActive(row.Source.TemplateId, row.Source.TemplateVersion, documentType);
            StatusText.Text = $"{row.Source.Name} v{row.Source.TemplateVersion} is active for {documentType}.";
            Reload(row.Source.TemplateId, row.Source.TemplateVersion);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Activate template", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentTypeCombo.SelectedItem is not PrintDocumentType documentType)
        {
            MessageBox.Show("Select a document type first.", "Built-in fallback",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _repository.Deactivate(documentType);
        StatusText.Text = $"Built-in format restored for {documentType}.";
        Reload();
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The bill id must parse as an integer above zero; blank text, letters or 0 all stop here
        // with the same message.
        if (DocumentTypeCombo.SelectedItem is not PrintDocumentType documentType
            || !int.TryParse(DocumentIdText.Text.Trim(), out var id)
            || id <= 0)
        {
            MessageBox.Show("Select a supported document type and enter a valid saved bill ID.",
                "Preview template", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only sales invoices and sales returns, wholesale or retail, fetch a real bill; any other
        // type gets a failed bundle whose message explains the limit, and the shared failure
        // branch below shows it.
        var bundle = documentType switch
        {
            PrintDocumentType.SalesInvoice or PrintDocumentType.RetailSalesInvoice =>
                _billPrintService.GetSalesInvoiceBundle(id),
            PrintDocumentType.CreditNote or PrintDocumentType.RetailSalesReturn =>
                _billPrintService.GetSalesReturnBundle(id),
            _ => BillDocumentBundle.Fail(
                "Actual-bill imported-template preview is currently enabled for sales invoices and sales returns.")
        };
        if (!bundle.Success)
        {
            MessageBox.Show(bundle.ErrorMessage, "Preview template", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // A successful bundle with no imported paginator means the built-in format was chosen for
        // this bill, so there is nothing template-specific to preview.
        if (bundle.ImportedPaginator is null)
        {
            MessageBox.Show("The built-in format was resolved. Activate a compatible imported template, and ensure that the saved bill matches wholesale/retail mode.",
                "Preview template", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _billPrintService.PreviewBundle(bundle, this);
    }

    private void TemplatesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TemplatesGrid.SelectedItem is not TemplateRow row)
        {
            // Clearing the combo when nothing is selected means the buttons that read it find no
            // type left over from a previous row.
            DocumentTypeCombo.ItemsSource = null;
            return;
        }
        DocumentTypeCombo.ItemsSource = row.Source.DocumentTypes;
        // Preselects the template's first document type, or none if it lists none.
        DocumentTypeCombo.SelectedItem = row.Source.DocumentTypes.FirstOrDefault();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Reload(Guid? selectedTemplateId = null, int? selectedVersion = null)
    {
        // Selection is restored by matching the requested id and version, where a null argument
        // matches any row; with no match, or with no arguments, the first row is selected, and an
        // empty list leaves nothing selected.
        var rows = _repository.GetInstalledTemplates().Select(template => new TemplateRow(template)).ToList();
        TemplatesGrid.ItemsSource = rows;
        var selected = rows.FirstOrDefault(row =>
            (!selectedTemplateId.HasValue || row.Source.TemplateId == selectedTemplateId)
            && (!selectedVersion.HasValue || row.Source.TemplateVersion == selectedVersion))
            ?? rows.FirstOrDefault();
        TemplatesGrid.SelectedItem = selected;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Read-only display adapter that shapes an installed template into grid columns, keeping the
    /// original in Source for the buttons to use.
    /// </summary>
    private sealed class TemplateRow
    {
        public TemplateRow(InstalledPrintTemplate source) => Source = source;

        public InstalledPrintTemplate Source { get; }
        public string Name => Source.Name;
        public int Version => Source.TemplateVersion;
        public string TradeMode => Source.TradeMode.ToString();
        public string DocumentTypes => string.Join(", ", Source.DocumentTypes);
        public string ActiveFor => Source.ActiveFor.Count == 0
            ? "Not active"
            : string.Join(", ", Source.ActiveFor);
        /// <summary>
        /// The stored UTC import time is shown in local time as day-month-year with a 24-hour
        /// clock.
        /// </summary>
        public string ImportedAt => Source.ImportedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
        /// <summary>
        /// Hashes of 12 characters or fewer are shown whole; longer ones are cut to their first 12.
        /// </summary>
        public string ShortHash => Source.Sha256.Length <= 12 ? Source.Sha256 : Source.Sha256[..12];
    }
}
