/*
 * Lets a user review, correct and advance one imported purchase bill before it becomes a purchase
 * invoice. The constructor loads the import by id, copies its rows into an observable collection
 * bound to the grid, and writes each header control from the import. Before each service call
 * (save, auto-map, mark ready), header fields and rows are copied back into the import.
 * Re-extraction, whether by the format prompt or by AI, replaces the whole import and rebinds it.
 * A shared dirty flag decides whether closing asks to save, and a binding flag stops handlers from
 * reacting while controls are being filled.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseBillImportEditControl : UserControl
    {
        /// <summary>
        /// Supplies loading, saving, auto-mapping, re-extraction, source reading and totals
        /// recalculation for the import being edited.
        /// </summary>
        private readonly PurchaseBillImportService _importService;
        private readonly PurchaseBillDocumentExtractor _extractor;
        private readonly PurchaseBillFormatService _formats;
        private readonly SupplierProductMappingService _mappingService;
        /// <summary>
        /// Its CanEdit, CanReview, CanTransfer and CanManageMappings flags decide which actions are
        /// enabled or refused.
        /// </summary>
        private readonly PurchaseImportAuthorizationService _authorization;
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Called after each save, mark-ready and successful re-extraction so the host can refresh.
        /// </summary>
        private readonly Action? _onSaved;
        /// <summary>
        /// Receives the import id when the user opens a Ready import in Purchase Invoice.
        /// </summary>
        private readonly Action<int>? _onOpenPurchase;
        /// <summary>
        /// Replaced wholesale after each re-extraction; its Items list is a snapshot of _items that
        /// is re-taken before each service call.
        /// </summary>
        private PurchaseBillImport _import;
        /// <summary>
        /// The grid's live row collection; edits, additions and removals land here first, not in
        /// _import.Items.
        /// </summary>
        private ObservableCollection<PurchaseBillImportItem> _items;
        /// <summary>
        /// Dirty flag: false means there are changes that CloseHost should offer to save.
        /// </summary>
        private bool _saved;
        /// <summary>
        /// True only while BindImport writes controls, so PartyCombo_SelectionChanged ignores the
        /// selection it sets.
        /// </summary>
        private bool _isBinding;

        /// <summary>
        /// Order matters: BindImport runs before WireDirtyTracking, so filling the text boxes does
        /// not mark the control dirty, and _saved is set to true only after both.
        /// </summary>
        public PurchaseBillImportEditControl(int importId, Action? onSaved, Action<int>? onOpenPurchase)
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _importService = App.Services.GetRequiredService<PurchaseBillImportService>();
            _extractor = App.Services.GetRequiredService<PurchaseBillDocumentExtractor>();
            _formats = App.Services.GetRequiredService<PurchaseBillFormatService>();
            _mappingService = App.Services.GetRequiredService<SupplierProductMappingService>();
            _authorization = App.Services.GetRequiredService<PurchaseImportAuthorizationService>();
            _onSaved = onSaved;
            _onOpenPurchase = onOpenPurchase;
            _import = _importService.Get(importId);
            // The grid edits this collection; the import's own list is then replaced by a copy
            // holding the same row objects.
            _items = new ObservableCollection<PurchaseBillImportItem>(_import.Items);
            _import.Items = _items.ToList();
            ConfigureToolbar();
            LoadSuppliers();
            BindImport();
            WireDirtyTracking();
            _saved = true;
            // Determine whether the AI-assisted extraction action is available:
            // the OpenRouter key is configured OR the tenant license enables AI.
            Loaded += async (_, _) => await ShowAiButtonAsync();
        }

        /// <summary>
        /// Shows the AI button only for the listed document and image extensions, and only when a
        /// free model client is configured or the license gate allows AI. For any other extension
        /// it returns without changing the button's visibility. Any exception hides the button.
        /// </summary>
        private async System.Threading.Tasks.Task ShowAiButtonAsync()
        {
            try
            {
                var ext = Path.GetExtension(_import.SourceFileName);
                if (!ext.Equals(".pdf",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".csv",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".jpg",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".png",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".tif",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".bmp",  StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".webp", StringComparison.OrdinalIgnoreCase))
                    return;
                var freeConfigured = App.Services.GetRequiredService<PurchaseBillFreeModelClient>().IsConfigured;
                var license = App.Services.GetRequiredService<ILicenseManagementService>();
                AiExtractButton.Visibility = freeConfigured || await PurchaseBillAiGate.IsEnabledAsync(license)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Re-applies the lock rules, because the visibility step does not touch IsEnabled
                // and a locked import must keep the button disabled.
                ApplyReadOnlyState();
            }
            catch { AiExtractButton.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Asks for confirmation, with wording that depends on whether the free model client is
        /// configured. It then builds an AI reader from the stored source bytes and the raw
        /// extracted text, runs it, and replaces the import with the re-extracted result. A null
        /// reader means AI is not enabled, and nothing is changed.
        /// </summary>
        private async void ExtractWithAi_Click(object sender, RoutedEventArgs e)
        {
            var freeConfigured = App.Services.GetRequiredService<PurchaseBillFreeModelClient>().IsConfigured;
            var question = freeConfigured
                ? "Send this bill's extracted text to the free OpenRouter model and replace the current rows?\n\n"
                  + "You still review every line. Nothing is posted until the purchase bill is saved."
                : "Send this bill's text or image to the licensed AI service and replace the current rows?\n\n"
                  + "You still review every line. Nothing is posted until the purchase bill is saved.";
            if (MessageBox.Show(question, "Extract with AI",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                AiExtractButton.IsEnabled = false;
                var source = _importService.ReadSource(_import.Id);
                var provider = await PurchaseBillFormatPrompt.CreateAiReaderAsync(
                    source.Bytes, source.FileName, _import.RawExtractedText);
                if (provider == null)
                {
                    MessageBox.Show("AI is not enabled on this license.",
                        "Extract with AI", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var extraction = await provider();
                // The returned import replaces the current one, so any unsaved grid or header
                // edits are discarded.
                _import = await _importService.ReExtractAsync(_import.Id, extraction);
                _items = new ObservableCollection<PurchaseBillImportItem>(_import.Items);
                _import.Items = _items.ToList();
                BindImport();
                // The freshly re-extracted import becomes the clean baseline, so closing right
                // after does not prompt to save.
                _saved = true;
                _onSaved?.Invoke();
                // Uses a warning icon when the extraction produced no items, and an information
                // icon otherwise.
                MessageBox.Show(extraction.Message, "Extract with AI", MessageBoxButton.OK,
                    extraction.Items.Count > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LogExtractFailure(ex);
                MessageBox.Show(ex.Message, "Extract with AI", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Re-enabled unconditionally, then ApplyReadOnlyState disables it again if the
                // import is locked.
                AiExtractButton.IsEnabled = true;
                ApplyReadOnlyState();
            }
        }

        /// <summary>
        /// Appends a timestamped entry with the full exception text to error.log in the project
        /// root directory. Any failure while writing is swallowed, so logging cannot replace the
        /// message the user sees.
        /// </summary>
        private static void LogExtractFailure(Exception ex)
        {
            try
            {
                var log = Path.Combine(DatabaseService.GetProjectRootDirectory(), "error.log");
                File.AppendAllText(log,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] EXTRACT WITH AI:{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Hides the listed toolbar actions. Save visibility is left to ApplyReadOnlyState, and
        /// Save and Close are routed to SaveDraft and CloseHost.
        /// </summary>
        private void ConfigureToolbar()
        {
            EntryToolbar.ShowNew = false;
            EntryToolbar.ShowEdit = false;
            EntryToolbar.ShowDelete = false;
            EntryToolbar.ShowPrint = false;
            EntryToolbar.ShowPreview = false;
            EntryToolbar.ShowEmail = false;
            EntryToolbar.ShowView = false;
            EntryToolbar.ShowExport = false;
            EntryToolbar.ShowRefresh = false;
            EntryToolbar.ShowHelp = false;
            EntryToolbar.SaveClicked += (_, _) =>
            {
                SaveDraft();
            };
            EntryToolbar.CloseClicked += (_, _) => CloseHost();
        }

        /// <summary>
        /// Fills the supplier combo with active parties whose ledger account group has code "1000",
        /// sorted by name and shown as "Code - Name". AsNoTracking is used because the list is only
        /// displayed.
        /// </summary>
        private void LoadSuppliers()
        {
            using var db = _databaseManager.GetMasterContext();
            var suppliers = db.Parties.AsNoTracking()
                .Include(party => party.LedgerAccountGroup)
                .Where(party => party.IsActive && party.LedgerAccountGroup != null && party.LedgerAccountGroup.Code == "1000")
                .OrderBy(party => party.Name)
                .Select(party => new PartyChoice { Id = party.Id, DisplayName = string.Format("{0} - {1}", party.Code, party.Name) })
                .ToList();
            PartyCombo.ItemsSource = suppliers;
        }

        /// <summary>
        /// Writes every header field, summary amount and the row collection into the controls, then
        /// renumbers, recalculates and applies the lock state. The try/finally clears _isBinding
        /// even if a step throws.
        /// </summary>
        private void BindImport()
        {
            _isBinding = true;
            try
            {
                ImportNoText.Text = _import.ImportNo;
                StatusText.Text = _import.Status.ToString();
                var stateMessage = PurchaseBillImportService.GetExtractionMessage(_import);
                // Shows only the provider when there is no extraction message; otherwise shows
                // "provider: message".
                ExtractionStatusText.Text = string.IsNullOrWhiteSpace(stateMessage)
                    ? (_import.ExtractionProvider ?? string.Empty)
                    : _import.ExtractionProvider + ": " + stateMessage;
                PrintedSupplierText.Text = _import.PrintedSupplierName ?? string.Empty;
                PrintedGstinText.Text = _import.PrintedSupplierGstin ?? string.Empty;
                PartyBillNoText.Text = _import.PartyBillNo ?? string.Empty;
                PartyBillDatePicker.SelectedDate = _import.PartyBillDate;
                DueDatePicker.SelectedDate = _import.DueDate;
                BillTypeCombo.ItemsSource = Enum.GetValues<BillType>();
                BillTypeCombo.SelectedItem = _import.BillType;
                TransportText.Text = _import.Transport ?? string.Empty;
                RemarksText.Text = _import.Remarks ?? string.Empty;
                ExtractedTaxableText.Text = _import.ExtractedTaxableAmount.ToString("0.00");
                ExtractedGstText.Text = _import.ExtractedGstAmount.ToString("0.00");
                ExtractedCreditNoteText.Text = _import.ExtractedCreditNoteAmount.ToString("0.00");
                ExtractedDebitNoteText.Text = _import.ExtractedDebitNoteAmount.ToString("0.00");
                ExtractedTdsText.Text = _import.ExtractedTdsAmount.ToString("0.00");
                ExtractedRoundText.Text = _import.ExtractedRoundOff.ToString("0.00");
                ExtractedNetText.Text = _import.ExtractedNetAmount.ToString("0.00");
                // Setting this can raise SelectionChanged, which is ignored because _isBinding is
                // true.
                PartyCombo.SelectedValue = _import.PartyId;
                ItemsGrid.ItemsSource = _items;
                RenumberLines();
                RecalculateDisplay();
                ApplyReadOnlyState();
            }
            finally
            {
                _isBinding = false;
            }
        }

        /// <summary>
        /// The import is locked when it has been transferred or the user cannot edit. A locked
        /// import makes the grid read-only and disables Ready, both extract buttons and Save. Open
        /// Purchase ignores the lock and depends only on the Ready status and transfer permission.
        /// </summary>
        private void ApplyReadOnlyState()
        {
            var locked = _import.Status == PurchaseBillImportStatus.Transferred || !_authorization.CanEdit;
            ItemsGrid.IsReadOnly = locked;
            ReadyButton.IsEnabled = !locked && _authorization.CanReview;
            ReExtractButton.IsEnabled = !locked;
            AiExtractButton.IsEnabled = !locked;
            OpenPurchaseButton.IsEnabled = _import.Status == PurchaseBillImportStatus.ReadyForPurchase
                && _authorization.CanTransfer;
            EntryToolbar.ShowSave = !locked;
        }

        /// <summary>
        /// Copies every header control back into the import and re-snapshots the grid rows. Amount
        /// boxes go through ParseDecimal, so blank or invalid text becomes 0. PartyId is null when
        /// nothing is selected or the selected value is not an int.
        /// </summary>
        private void CaptureHeader()
        {
            _import.PartyId = PartyCombo.SelectedValue as int?;
            _import.PrintedSupplierName = PrintedSupplierText.Text;
            _import.PrintedSupplierGstin = PrintedGstinText.Text;
            _import.PartyBillNo = PartyBillNoText.Text;
            _import.PartyBillDate = PartyBillDatePicker.SelectedDate;
            _import.DueDate = DueDatePicker.SelectedDate;
            // With no valid selection the bill type falls back to Credit.
            _import.BillType = BillTypeCombo.SelectedItem is BillType billType ? billType : BillType.Credit;
            _import.Transport = TransportText.Text;
            _import.Remarks = RemarksText.Text;
            _import.ExtractedTaxableAmount = ParseDecimal(ExtractedTaxableText.Text);
            _import.ExtractedGstAmount = ParseDecimal(ExtractedGstText.Text);
            _import.ExtractedCreditNoteAmount = ParseDecimal(ExtractedCreditNoteText.Text);
            _import.ExtractedDebitNoteAmount = ParseDecimal(ExtractedDebitNoteText.Text);
            _import.ExtractedTdsAmount = ParseDecimal(ExtractedTdsText.Text);
            _import.ExtractedRoundOff = ParseDecimal(ExtractedRoundText.Text);
            _import.ExtractedNetAmount = ParseDecimal(ExtractedNetText.Text);
            _import.Items = _items.ToList();
        }

        /// <summary>
        /// Captures the header, asks the service to save the draft, then refreshes the status and
        /// totals and notifies the host. It returns false after showing the error when saving
        /// throws, and CloseHost uses that to stay open.
        /// </summary>
        private bool SaveDraft(bool showMessage = true)
        {
            try
            {
                CaptureHeader();
                _importService.SaveDraft(_import);
                _saved = true;
                StatusText.Text = _import.Status.ToString();
                RecalculateDisplay();
                _onSaved?.Invoke();
                if (showMessage)
                    MessageBox.Show("Purchase import draft saved. No stock or account posting was made.",
                        "Purchase Bill Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save Purchase Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Re-runs automatic product mapping against the current header and rows, then copies the
        /// match results into the grid rows. The result is unsaved.
        /// </summary>
        private void AutoMap_Click(object sender, RoutedEventArgs e)
        {
            CaptureHeader();
            _importService.AutoMap(_import);
            RefreshRowsFromImport();
            _saved = false;
            RecalculateDisplay();
        }

        /// <summary>
        /// Re-reads the stored source file and lets the format prompt parse it. The prompt is owned
        /// by the host window only when that window is visible. A null parse result leaves
        /// everything unchanged. Otherwise the import is replaced and rebound just as in the AI
        /// path.
        /// </summary>
        private async void ReExtract_Click(object sender, RoutedEventArgs e)
        {
            var answer = MessageBox.Show(
                "Re-extract the original source file?\n\nThis replaces the current extracted header, totals and item rows. Product mappings will be applied again automatically.",
                "Extract Purchase Bill", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                ReExtractButton.IsEnabled = false;
                ReExtractButton.Content = "Extracting...";
                var source = _importService.ReadSource(_import.Id);
                var owner = Window.GetWindow(this);
                var parsed = await PurchaseBillFormatPrompt.PrepareAsync(
                    owner is { IsVisible: true } ? owner : null,
                    _extractor,
                    _formats,
                    source.Bytes,
                    source.FileName);
                if (parsed == null) return;
                _import = await _importService.ReExtractAsync(_import.Id, parsed);
                _items = new ObservableCollection<PurchaseBillImportItem>(_import.Items);
                _import.Items = _items.ToList();
                BindImport();
                _saved = true;
                _onSaved?.Invoke();
                // The icon is a warning when no resulting row has a printed product name, which
                // indicates nothing usable was extracted.
                MessageBox.Show(_import.ExtractionProvider + "\n\n" + PurchaseBillImportService.GetExtractionMessage(_import),
                    "Purchase Bill Extraction", MessageBoxButton.OK,
                    _import.Items.Any(item => !string.IsNullOrWhiteSpace(item.PrintedProductName))
                        ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Purchase Bill Extraction", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Restores the label in every outcome; ApplyReadOnlyState decides whether the
                // button is enabled again.
                ReExtractButton.Content = "Extract / Re-extract Source";
                ApplyReadOnlyState();
            }
        }

        /// <summary>
        /// A supplier change re-runs auto-mapping, because mappings depend on the party. It is
        /// ignored before load and during BindImport.
        /// </summary>
        private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _isBinding) return;
            CaptureHeader();
            _importService.AutoMap(_import);
            RefreshRowsFromImport();
            _saved = false;
        }

        /// <summary>
        /// Exits when TryDeny returns true for the review permission. Otherwise it captures the
        /// header and lets the service move the import to Ready. An exception from MarkReady, such
        /// as failed validation, is shown and leaves the flags unchanged.
        /// </summary>
        private void MarkReady_Click(object sender, RoutedEventArgs e)
        {
            if (UserAuthorization.TryDeny("review purchase imports", _authorization.CanReview)) return;
            try
            {
                CaptureHeader();
                _importService.MarkReady(_import);
                _saved = true;
                StatusText.Text = _import.Status.ToString();
                OpenPurchaseButton.IsEnabled = _authorization.CanTransfer;
                _onSaved?.Invoke();
                MessageBox.Show("Import is ready for an authorised user to open in Purchase Invoice.",
                    "Purchase Bill Import", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cannot Mark Ready", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Re-checks the Ready status here even though the button is disabled otherwise, and hands
        /// only the id to the host.
        /// </summary>
        private void OpenPurchase_Click(object sender, RoutedEventArgs e)
        {
            if (_import.Status != PurchaseBillImportStatus.ReadyForPurchase)
            {
                MessageBox.Show("Mark the import Ready before opening it in Purchase Invoice.",
                    "Open in Purchase", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _onOpenPurchase?.Invoke(_import.Id);
        }

        /// <summary>
        /// Adds a blank row carrying the import's financial year, numbered one past the current
        /// count. Example: with 3 rows, the new row gets LineNumber 4. The row is then selected and
        /// scrolled into view.
        /// </summary>
        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            _items.Add(new PurchaseBillImportItem
            {
                FinancialYearId = _import.FinancialYearId,
                LineNumber = _items.Count + 1
            });
            ItemsGrid.SelectedItem = _items[^1];
            ItemsGrid.ScrollIntoView(_items[^1]);
            _saved = false;
        }

        /// <summary>
        /// Removes every selected row. If the grid becomes empty, one blank row is added back, so
        /// at least one row always remains. Example: removing row 2 of 3 renumbers the remaining
        /// rows to 1 and 2.
        /// </summary>
        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in ItemsGrid.SelectedItems.Cast<PurchaseBillImportItem>().ToList())
                _items.Remove(item);
            if (_items.Count == 0) AddLine_Click(sender, e);
            RenumberLines();
            RecalculateDisplay();
            _saved = false;
        }

        /// <summary>
        /// F1 is marked handled so the grid does not process it further, and opens product
        /// selection for the selected row.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                SelectProductForCurrentLine();
            }
        }

        private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectProductForCurrentLine();
        }

        /// <summary>
        /// Opens the product picker for the selected row among active products. The picker is
        /// pre-filled with a smart suggestion built from the printed name and pack, and preselects
        /// the row's current product or else the suggested one. A chosen product is recorded as a
        /// manual match with confidence 1.
        /// </summary>
        private void SelectProductForCurrentLine()
        {
            if (ItemsGrid.SelectedItem is not PurchaseBillImportItem item) return;
            var suggestion = _mappingService.FindSmartProductSuggestion(item.PrintedProductName, item.PrintedPack);
            using var db = _databaseManager.GetMasterContext();
            var selection = new MasterSelectionService(db, new ThemeService());
            var selected = selection.ShowEntityHelp<Product>(
                "Select Product for Purchase Import",
                query => query.Where(product => product.IsActive),
                suggestion?.SearchText,
                item.ProductId ?? suggestion?.ProductId,
                settingsKey: "PurchaseImportProduct");
            if (selected == null) return;
            item.ProductId = selected.Id;
            item.ProductDisplay = $"{selected.Code} - {selected.ItemName} ({selected.Pack})";
            item.MatchMethod = "Manual";
            item.MatchConfidence = 1;
            // Offers to remember the mapping only when a positive party id is set and the row has
            // a printed product name, since the saved mapping is keyed on them.
            if (_import.PartyId is int partyId && partyId > 0 && !string.IsNullOrWhiteSpace(item.PrintedProductName))
            {
                var remember = MessageBox.Show(
                    $"Remember this supplier mapping for future bills?\n\n{item.PrintedProductName} → {selected.Code} - {selected.ItemName}\n\nYes = remember mapping\nNo = this bill only",
                    "Remember Product Mapping", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel returns before the grid refresh and before the control is marked dirty.
                if (remember == MessageBoxResult.Cancel)
                    return;
                if (remember == MessageBoxResult.Yes)
                {
                    var mapping = _mappingService.SaveMapping(partyId, selected.Id,
                        item.SupplierProductCode, item.PrintedProductName, item.PrintedPack);
                    item.SupplierProductMappingId = mapping.Id;
                    item.MatchMethod = "Saved mapping";
                }
            }
            ItemsGrid.Items.Refresh();
            _saved = false;
        }

        /// <summary>
        /// Marks the control dirty at once, but defers re-mapping and totals through the dispatcher
        /// until WPF has committed the edited value to the row.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            _saved = false;
            // Column-specific calculations are recalculated after WPF commits the edit.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CaptureHeader();
                _importService.AutoMap(_import);
                RefreshRowsFromImport();
                RecalculateDisplay();
            }));
        }

        /// <summary>
        /// Exits when TryDeny returns true for mapping permission. After the modal mapping window
        /// closes, it re-runs auto-mapping so rows pick up any mappings changed there.
        /// </summary>
        private void Mapping_Click(object sender, RoutedEventArgs e)
        {
            if (UserAuthorization.TryDeny("manage purchase product mappings", _authorization.CanManageMappings)) return;
            var window = new PurchaseProductMappingWindow { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            CaptureHeader();
            _importService.AutoMap(_import);
            RefreshRowsFromImport();
            _saved = false;
        }

        /// <summary>
        /// Asks the service for a file path to the stored source document and opens it with the
        /// shell's default application. Errors are shown, not thrown.
        /// </summary>
        private void ViewSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = _importService.MaterializeSourceDocument(_import.Id);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "View Source", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies only the mapping-related fields from the import's rows onto the grid rows. A grid
        /// row is matched by the same object reference or, failing that, by equal LineNumber. Rows
        /// with no match are skipped.
        /// </summary>
        private void RefreshRowsFromImport()
        {
            foreach (var updated in _import.Items)
            {
                var row = _items.FirstOrDefault(item => ReferenceEquals(item, updated) || item.LineNumber == updated.LineNumber);
                if (row == null) continue;
                row.ProductId = updated.ProductId;
                row.SupplierProductMappingId = updated.SupplierProductMappingId;
                row.ProductDisplay = updated.ProductDisplay;
                row.MatchMethod = updated.MatchMethod;
                row.MatchConfidence = updated.MatchConfidence;
            }
            ItemsGrid.Items.Refresh();
        }

        /// <summary>
        /// Re-snapshots the rows and applies the editable summary amounts, then lets the service
        /// recompute the calculated totals and difference. The difference is green when its
        /// absolute value is at most 1, so 0.75 is green and -1.20 is red.
        /// </summary>
        private void RecalculateDisplay()
        {
            _import.Items = _items.ToList();
            // Apply the user's current extracted-summary edits before refreshing the review totals.
            _import.ExtractedCreditNoteAmount = ParseDecimal(ExtractedCreditNoteText.Text);
            _import.ExtractedDebitNoteAmount = ParseDecimal(ExtractedDebitNoteText.Text);
            _import.ExtractedTdsAmount = ParseDecimal(ExtractedTdsText.Text);
            _import.ExtractedRoundOff = ParseDecimal(ExtractedRoundText.Text);
            _import.ExtractedNetAmount = ParseDecimal(ExtractedNetText.Text);
            PurchaseBillImportService.Recalculate(_import);
            CalculatedTaxableText.Text = $"Taxable: {_import.CalculatedTaxableAmount:N2}";
            CalculatedGstText.Text = $"GST: {_import.CalculatedGstAmount:N2}";
            CalculatedNetText.Text = $"Net: {_import.CalculatedNetAmount:N2}";
            DifferenceText.Text = $"Difference: {_import.DifferenceAmount:N2}";
            DifferenceText.Foreground = Math.Abs(_import.DifferenceAmount) <= 1m ? Brushes.DarkGreen : Brushes.DarkRed;
            ItemsGrid.Items.Refresh();
        }

        /// <summary>
        /// Numbers rows 1..n in grid order. The grid refresh is needed because the row objects are
        /// changed in place.
        /// </summary>
        private void RenumberLines()
        {
            for (var index = 0; index < _items.Count; index++)
                _items[index].LineNumber = index + 1;
            ItemsGrid.Items.Refresh();
        }

        /// <summary>
        /// When there are unsaved changes and the import is not transferred, asks whether to save.
        /// Cancel keeps the control open, and Yes with a failed save also keeps it open. Otherwise
        /// it closes the nearest MDI child ancestor, or the containing window if there is none.
        /// </summary>
        private void CloseHost()
        {
            if (!_saved && _import.Status != PurchaseBillImportStatus.Transferred)
            {
                var answer = MessageBox.Show("Save changes to this purchase import before closing?",
                    "Purchase Bill Import", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.Yes && !SaveDraft(showMessage: false)) return;
            }
            var mdi = FindAncestor<MDIChildWindow>(this);
            if (mdi != null) mdi.Close();
            else Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Walks up the visual tree from the given element, which itself counts, and returns the
        /// first element of type T, or null at the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Parses with any number style in the current culture and falls back to 0 for empty or
        /// invalid text. In a culture using "," as a group separator, "1,234.50" gives 1234.50.
        /// </summary>
        private static decimal ParseDecimal(string value)
            => decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var result)
                ? result : 0m;

        /// <summary>
        /// Any text, date or bill-type change marks the control dirty. It is wired after the first
        /// BindImport, so the initial fill does not count, although later rebinds do until the
        /// caller resets _saved.
        /// </summary>
        private void WireDirtyTracking()
        {
            foreach (var box in new[] { PrintedSupplierText, PrintedGstinText, PartyBillNoText, TransportText,
                RemarksText, ExtractedTaxableText, ExtractedGstText, ExtractedCreditNoteText, ExtractedDebitNoteText,
                ExtractedTdsText, ExtractedRoundText, ExtractedNetText })
                box.TextChanged += (_, _) => _saved = false;
            PartyBillDatePicker.SelectedDateChanged += (_, _) => _saved = false;
            DueDatePicker.SelectedDateChanged += (_, _) => _saved = false;
            BillTypeCombo.SelectionChanged += (_, _) => _saved = false;
        }

        /// <summary>
        /// One supplier combo entry, holding the party id used as the selected value and a "Code -
        /// Name" display string.
        /// </summary>
        private sealed class PartyChoice
        {
            public int Id { get; init; }
            public string DisplayName { get; init; } = string.Empty;
        }
    }
}
