/*
 * Lists purchase-bill imports held as staging records, with no stock or account effect. Authorised
 * users can create one from a PDF, Excel, CSV or image file, review it, delete it, or hand it to a
 * purchase invoice entry. The services are resolved once from App.Services, and the list reloads
 * on an active-year change and after each create, delete, mapping or invoice action. To hand an
 * import over, the user needs permission, the import must be ReadyForPurchase, and
 * ClaimForPurchase must succeed. The first save that yields a document id marks the import
 * transferred, and closing the invoice, or a setup failure, releases the claim.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Window = System.Windows.Window;

namespace ObtaVex.Windows;

/// <summary>Purchase-bill import staging list and review launcher.</summary>
public partial class PurchaseBillImportWindow : MasterListWindowBase
{
    /// <summary>
    /// GetRequiredService throws when a service is not registered, so the window cannot be built
    /// without all five of these.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    private readonly PurchaseBillImportService _importService;
    private readonly PurchaseBillDocumentExtractor _extractor;
    private readonly PurchaseBillFormatService _formats;
    private readonly PurchaseImportAuthorizationService _authorization;

    protected override string ListStorageKey => "PurchaseBillImport";
    protected override string DataGridControlName => nameof(PurchaseBillImportsDataGridControl);
    protected override string EntityDisplayName => "Purchase Bill Import";
    protected override Type ListItemType => typeof(ObtaVex.Models.DTOs.PurchaseBillImportListRow);
    protected override bool SupportsPrint => false;
    protected override bool SupportsExport => true;
    protected override bool SupportsListDateFilter => false;
    protected override bool UseTransactionToolbarDefaults => false;
    protected override UserListAccessKind ListAccessKind => UserListAccessKind.Transaction;
    /// <summary>
    /// Replaced with a new collection on every load rather than updated in place.
    /// </summary>
    private ObservableCollection<ObtaVex.Models.DTOs.PurchaseBillImportListRow> _rows = new();
    public PurchaseBillImportWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _importService = App.Services.GetRequiredService<PurchaseBillImportService>();
        _extractor = App.Services.GetRequiredService<PurchaseBillDocumentExtractor>();
        _formats = App.Services.GetRequiredService<PurchaseBillFormatService>();
        _authorization = App.Services.GetRequiredService<PurchaseImportAuthorizationService>();
        // Removed again in OnClosed so the database manager stops reloading a closed window.
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the reload on the window's own thread and blocks the raiser until it
    /// ends, so the grid is rebound on the thread that owns it.
    /// </summary>
    private void OnActiveYearChanged(object? sender, ObtaVex.Models.DTOs.FinancialYearInfo e) =>
        Dispatcher.Invoke(LoadListData);

    protected override void OnListInitialized()
    {
        base.OnListInitialized();
        // Added after base initialisation so the toolbar exists. Each handler ignores its sender
        // and event arguments.
        MainToolbar.AddCustomButton(
            "Bill Formats",
            (_, _) => ShowFormats(),
            "Registered purchase-bill layouts, including formats you have named");
        MainToolbar.AddCustomButton(
            "View Source",
            (_, _) => ViewSelectedSource(),
            "Open the original PDF, image or CSV file");
        MainToolbar.AddCustomButton(
            "Product Mapping",
            (_, _) => OpenMappingWindow(),
            "Manage supplier-specific product mappings");
        MainToolbar.AddCustomButton(
            "Open in Purchase",
            (_, _) => OpenSelectedInPurchase(),
            "Authorised transfer to the normal Purchase Invoice entry");
    }

    /// <summary>
    /// GetList runs synchronously, so the task is already complete when returned.
    /// </summary>
    protected override Task LoadListDataAsync()
    {
        var items = _importService.GetList();
        _rows = new ObservableCollection<ObtaVex.Models.DTOs.PurchaseBillImportListRow>(items);
        BindGrid(_rows);
        UpdateListStatus($"{_rows.Count} purchase import(s) | staging only; no stock/account effect");
        return Task.CompletedTask;
    }

    protected override void ExecuteRefresh() => LoadListData();

    /// <summary>
    /// This is async void, so nothing awaits it; the try block is what catches read, extraction and
    /// save failures after the awaits.
    /// </summary>
    protected override async void ExecuteNew()
    {
        if (UserAuthorization.TryDeny("import purchase bills", _authorization.CanCreate))
            return;
        var dialog = new OpenFileDialog
        {
            Title = "Import Purchase Bill",
            Filter = "Purchase bill files|*.pdf;*.xlsx;*.csv;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|PDF files|*.pdf|Excel files|*.xlsx|CSV files|*.csv|Image files|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and both false and null count as a cancel.
        if (dialog.ShowDialog(DialogContext as Window) != true)
            return;

        try
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            // A null result means the format prompt was abandoned, so no import record is created.
            var extraction = await PurchaseBillFormatPrompt.PrepareAsync(ShownDialogOwner(), _extractor, _formats, bytes, dialog.FileName);
            if (extraction is null)
                return;
            var import = await _importService.CreateFromFileAsync(dialog.FileName, extraction);
            // The new import opens straight in the editor, and the list is then reloaded to
            // include its row.
            OpenImportEditor(import.Id);
            LoadListData();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Purchase Bill Import", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void ExecuteEdit()
    {
        if (UserAuthorization.TryDeny("review purchase imports", _authorization.CanEdit))
            return;
        var selected = GetSelectedItem<ObtaVex.Models.DTOs.PurchaseBillImportListRow>();
        if (selected is null)
        {
            MessageBox.Show("Select an import to review.", "Purchase Bill Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenImportEditor(selected.Id);
    }

    /// <summary>
    /// Denial, no selection and a declined confirmation all end quietly. Only a failed Delete shows
    /// a message, and the list is left unreloaded.
    /// </summary>
    protected override Task ExecuteDeleteAsync()
    {
        if (UserAuthorization.TryDeny("delete purchase imports", _authorization.CanDelete))
            return Task.CompletedTask;
        var selected = GetSelectedItem<ObtaVex.Models.DTOs.PurchaseBillImportListRow>();
        if (selected is null)
            return Task.CompletedTask;
        if (MessageBox.Show(
                $"Delete staging import {selected.ImportNo}? The original document and review data will be removed.",
                "Delete Purchase Import",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        try
        {
            _importService.Delete(selected.Id);
            LoadListData();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete Purchase Import", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return Task.CompletedTask;
    }

    /// <summary>Owner for dialogs opened from the import list: this view's window when visible, otherwise the visible main window.</summary>
    private Window? ShownDialogOwner()
    {
        // Falls back to the main window when this view's window is hidden. It returns null if
        // neither is visible, leaving the dialog without an owner.
        var own = Window.GetWindow(DialogContext);
        if (own != null && own.IsVisible)
            return own;

        var main = Application.Current?.MainWindow;
        return main != null && main.IsVisible ? main : null;
    }

    private void ShowFormats()
    {
        try
        {
            var window = new PurchaseBillFormatWindow(_formats, null, null);
            PurchaseBillFormatPrompt.AttachShownOwner(window, ShownDialogOwner());
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Purchase bill formats", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenImportEditor(int importId)
    {
        // The first callback only refreshes the list. The second refreshes it and then runs
        // OpenInPurchase, so a transfer started from the editor passes the same permission, status
        // and claim checks.
        var edit = new PurchaseBillImportEditControl(
            importId,
            () => LoadListData(),
            (id) => { LoadListData(); OpenInPurchase(id); });
        // The title needs the import number, so the import is fetched by id once more here.
        OpenEntryWindow($"Purchase Import - {_importService.Get(importId).ImportNo}", edit);
    }

    private void OpenSelectedInPurchase()
    {
        var selected = GetSelectedItem<ObtaVex.Models.DTOs.PurchaseBillImportListRow>();
        if (selected is null)
        {
            MessageBox.Show("Select a ready import.", "Open in Purchase", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenInPurchase(selected.Id);
    }

    private void OpenInPurchase(int importId)
    {
        if (UserAuthorization.TryDeny(
                "transfer purchase imports",
                _authorization.CanTransfer,
                "Only an authorised user can open an import in Purchase Invoice."))
            return;
        // Status is read fresh from GetList rather than from the grid row, so a change since the
        // last load is seen. An id missing from the list gives a null status and takes the warning
        // path.
        var row = _importService.GetList().FirstOrDefault(item => item.Id == importId);
        if (row?.Status != ObtaVex.Models.Enums.PurchaseBillImportStatus.ReadyForPurchase)
        {
            MessageBox.Show("Review, map and mark the import Ready before opening it in Purchase Invoice.", "Open in Purchase", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A false claim means the import is held or already done elsewhere, so the list reloads to
        // show its current state.
        if (!_importService.ClaimForPurchase(importId))
        {
            MessageBox.Show("This import is already being transferred or was transferred by another user.", "Open in Purchase", MessageBoxButton.OK, MessageBoxImage.Warning);
            LoadListData();
            return;
        }

        try
        {
            var draft = _importService.BuildPurchaseDraft(importId);
            // Declared before construction so the save callback can capture it and read
            // CurrentDocumentId once the control exists.
            PurchaseInvoiceEditControl? purchaseControl = null;
            // Guards MarkTransferred so it runs at most once per opened invoice, however many
            // times it is saved.
            var importLinked = false;
            purchaseControl = new PurchaseInvoiceEditControl(
                null,
                _databaseManager,
                false,
                onSaveCallback: () =>
                {
                    // An id of 0 means the invoice has no saved document yet, so nothing is
                    // linked.
                    var saveId = purchaseControl?.CurrentDocumentId ?? 0;
                    if (saveId > 0 && !importLinked)
                    {
                        _importService.MarkTransferred(importId, saveId);
                        importLinked = true;
                    }
                    LoadListData();
                },
                onCloseCallback: () =>
                {
                    // Runs on every close, saved or not, so the claim taken above is always given
                    // back.
                    _importService.ReleasePurchaseClaim(importId);
                    LoadListData();
                    FocusListSearch();
                });
            purchaseControl.ApplyFromPurchaseImport(draft);
            OpenEntryWindow($"Purchase Invoice from Import {row.ImportNo}", purchaseControl);
        }
        catch (Exception ex)
        {
            // If building the draft or opening the entry throws, the claim is released so the
            // import is not left held.
            _importService.ReleasePurchaseClaim(importId);
            MessageBox.Show(ex.Message, "Open in Purchase", MessageBoxButton.OK, MessageBoxImage.Error);
            LoadListData();
        }
    }

    private void ViewSelectedSource()
    {
        var selected = GetSelectedItem<ObtaVex.Models.DTOs.PurchaseBillImportListRow>();
        if (selected is null) return;
        // MaterializeSourceDocument yields a path, and UseShellExecute opens it with whatever
        // program the system associates with that file type.
        try { Process.Start(new ProcessStartInfo(_importService.MaterializeSourceDocument(selected.Id)) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "View Source", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenMappingWindow()
    {
        if (UserAuthorization.TryDeny("manage purchase product mappings", _authorization.CanManageMappings))
            return;
        // Uses DialogContext when it is itself a Window, otherwise the window that contains it.
        var window = new PurchaseProductMappingWindow { Owner = DialogContext as Window ?? Window.GetWindow(DialogContext) };
        window.ShowDialog();
        // Reloads after the mapping dialog closes, since the rows may reflect the mappings.
        LoadListData();
    }

    /// <summary>
    /// Rows are described by their import number; other objects go to the base description.
    /// </summary>
    protected override string DescribeSelectedRow(object row) => row is ObtaVex.Models.DTOs.PurchaseBillImportListRow item ? item.ImportNo : base.DescribeSelectedRow(row);
    /// <summary>
    /// Unsubscribes before base close so the year-change handler cannot fire on a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e) { _databaseManager.ActiveYearChanged -= OnActiveYearChanged; base.OnClosed(e); }
}
