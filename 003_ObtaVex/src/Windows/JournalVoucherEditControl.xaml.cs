/*
 * Provides the entry and view screen for a journal voucher: a header with series, voucher number
 * and date, a grid of ledger lines with debit and credit amounts, a narration footer and a
 * posted-accounts panel. On load it applies the per-screen entry settings, loads the document
 * series, and then either starts a blank voucher with two lines or binds a saved one read-only.
 * Every line's PropertyChanged is routed to Line_PropertyChanged, which keeps the running totals
 * and the bill-to-bill remark flag current. Enter and F1 in the grid drive keyboard movement and
 * account picking. SaveAsync checks the lines and hands a JournalDto to the transaction engine,
 * and the toolbar actions then work from the saved document id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class JournalVoucherEditControl : UserControl, ITransactionPostingSource
    {
        /// <summary>
        /// Created once per control instance, so a second Loaded event reuses it instead of
        /// building another.
        /// </summary>
        private TransactionEntryLiveSettings? _liveSettings;
        private Dictionary<string, FrameworkElement>? _journalHeaderFieldMap;
        /// <summary>
        /// Snapshot of the header settings from the last ApplyEntrySettings run, used with the
        /// field map to work out the header tab order.
        /// </summary>
        private IReadOnlyList<EntryFieldSetting>? _journalHeaderFieldSettings;
        /// <summary>
        /// Guards WireJournalKeyboardNavigation so the header handlers are attached only once, even
        /// though EnsureLiveSettings runs on every Loaded event.
        /// </summary>
        private bool _journalKeyboardNavigationWired;

        private void EnsureLiveSettings()
        {
            // ApplyEntrySettings is passed to the settings object as a delegate. It is also called
            // directly on the next line, so the layout is applied on every load.
            _liveSettings ??= new TransactionEntryLiveSettings("Journal", ApplyEntrySettings);
            ApplyEntrySettings();
            // Must come after ApplyEntrySettings, because the wiring reads _journalHeaderFieldMap
            // and returns early while it is still null.
            WireJournalKeyboardNavigation();
        }

        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("Journal");

            // A field with no entry in the settings counts as visible. The ?? binds before ?:, so
            // if "Date" is missing the null falls back to true and the field is Visible.
            Visibility FieldVisible(IReadOnlyList<EntryFieldSetting> fields, string key) =>
                fields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            SeriesCombo.Visibility = FieldVisible(settings.HeaderFields, "Series");
            VoucherNoText.Visibility = FieldVisible(settings.HeaderFields, "VoucherNo");
            VoucherDateText.Visibility = FieldVisible(settings.HeaderFields, "Date");
            // "!= false" treats a missing NarrationFooter entry (null) the same as an explicit
            // true, so the narration box is hidden only when it is switched off explicitly.
            NarrationText.Visibility = settings.FooterFields.FirstOrDefault(f => f.Key == "NarrationFooter")?.IsVisible != false
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Rebuilt on each settings pass with case-insensitive keys, so a setting key of
            // "voucherno" still matches. The header tab order and Enter navigation both look
            // fields up in this map.
            _journalHeaderFieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["VoucherNo"] = VoucherNoText,
                ["Date"] = VoucherDateText
            };
            TransactionEntryUiHelper.ApplyTabIndex(_journalHeaderFieldMap, settings.HeaderFields);
            _journalHeaderFieldSettings = settings.HeaderFields;

            // The lambda captures this call's settings.LineColumns, so whenever the helper invokes
            // it the columns are laid out from this snapshot, not from a fresh read.
            TransactionEntryUiHelper.ConfigureEntryGridLayout(
                LinesGrid,
                "Journal",
                "JournalEntry",
                () => ApplyJournalLineColumnSettings(settings.LineColumns));
        }

        /// <summary>
        /// Applies visibility, width and header text to each known column, then sets the on-screen
        /// order of the visible columns from their TabOrder.
        /// </summary>
        private void ApplyJournalLineColumnSettings(IReadOnlyList<EntryFieldSetting> columnSettings)
        {
            var map = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase)
            {
                ["Ledger"] = LedgerColumn,
                ["Debit"] = DebitColumn,
                ["Credit"] = CreditColumn,
                ["LineRemark"] = LineRemarkColumn
            };

            foreach (var setting in columnSettings)
            {
                // Setting keys that name no column in the map are skipped.
                if (!map.TryGetValue(setting.Key, out var column))
                    continue;

                TransactionEntryLineGridColumns.SetColumnKey(column, setting.Key);
                column.Visibility = setting.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                // A width of zero or less keeps the column's current width, and a blank label
                // keeps its current header.
                if (setting.Width > 0)
                    column.Width = new DataGridLength(setting.Width);
                if (!string.IsNullOrWhiteSpace(setting.Label))
                    column.Header = setting.Label;
            }

            // Only visible, mapped columns take part in the ordering. Hidden columns are not given
            // a DisplayIndex here.
            var orderedColumns = columnSettings
                .Where(s => s.IsVisible)
                .OrderBy(s => s.TabOrder)
                .Select(s =>
                {
                    return map.TryGetValue(s.Key, out var column)
                        ? column
                        : null;
                })
                .Where(c => c is not null)
                .Cast<DataGridColumn>()
                .ToList();

            // Visible columns get DisplayIndex 0..n-1 in TabOrder. For example, Debit=1, Ledger=2,
            // Credit=3 with LineRemark hidden gives Debit 0, Ledger 1, Credit 2.
            for (var i = 0; i < orderedColumns.Count; i++)
                orderedColumns[i].DisplayIndex = i;
        }

        private UIElement[] GetVisibleJournalHeaderFields()
        {
            // Returns no fields until ApplyEntrySettings has filled the map and the settings
            // snapshot.
            if (_journalHeaderFieldMap is null || _journalHeaderFieldSettings is null)
                return [];

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _journalHeaderFieldMap,
                _journalHeaderFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        /// <summary>
        /// Opens the series drop-down only for a new entry, and only when the bound list has more
        /// than one series. It returns true when it took focus, so the caller knows whether focus
        /// was set.
        /// </summary>
        private bool TryShowJournalSeriesHelp()
        {
            if (_isEditMode)
                return false;
            // A null ItemsSource, one that is not an IList, or a list with zero or one series all
            // fail this pattern and leave focus to the caller.
            if (SeriesCombo.ItemsSource is not System.Collections.IList { Count: > 1 })
                return false;
            SeriesCombo.IsDropDownOpen = true;
            SeriesCombo.Focus();
            return true;
        }

        /// <summary>
        /// The grid's ItemsSource. Every row added to it is subscribed to Line_PropertyChanged so
        /// that the totals stay live.
        /// </summary>
        private readonly ObservableCollection<JournalLineItem> _lines = new();
        /// <summary>
        /// Ids of parties whose balance type is BillToBill, used by the remark alert. BindExisting
        /// refills it from the master data, and an F1 pick adds or removes the chosen party.
        /// </summary>
        private readonly HashSet<int> _billToBillPartyIds = new();
        /// <summary>
        /// Null while a new, unsaved voucher is being entered. It is set by the constructor, by a
        /// successful save or by Refresh.
        /// </summary>
        private JournalVoucher? _existing;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        /// <summary>
        /// True when a saved voucher is shown read-only. Save and the save/close shortcuts do
        /// nothing in this mode.
        /// </summary>
        private bool _isEditMode;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Raised after a save with the voucher id and its voucher date, passed twice as both range
        /// bounds.
        /// </summary>
        public event Action<int, DateTime, DateTime>? VouchersSaved;
        private TransactionAccountPostingHost? _accountPostingHost;
        /// <summary>
        /// Kept open for the life of the control so that the F1 account picker can query it. It
        /// stays null until the control has loaded.
        /// </summary>
        private MasterDbContext? _masterContext;
        /// <summary>
        /// Zero until a save succeeds. Print, preview, export and refresh fall back to it when
        /// _existing is null.
        /// </summary>
        private int _lastSavedDocumentId;

        public JournalVoucherEditControl(
            JournalVoucher? existing,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode,
            Action? onSaveCallback,
            Action? onCloseCallback)
        {
            // Must run first, because every named element used below is created by it.
            InitializeComponent();

            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck,
                "Journal");

            _existing = existing;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _isEditMode = isEditMode;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            LinesGrid.ItemsSource = _lines;
            // A saved voucher opened for viewing has no Save button.
            if (_isEditMode)
                EditToolbar.ShowSave = false;
        }

        private void UserControl_Loaded(object? sender, RoutedEventArgs e)
        {
            // The year context is disposed when this handler returns. The schema upgrade runs
            // before the series are read from the same context.
            using var yearContext = _databaseManager.GetActiveYearContext();
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
            _masterContext = _databaseManager.GetMasterContext();
            // Applies layout and wires navigation before the series list is loaded and the voucher
            // is bound.
            EnsureLiveSettings();

            AccountingVoucherEntrySupport.LoadDocumentSeries(
                SeriesCombo,
                yearContext,
                DocumentType.Journal,
                PreviewVoucherNumber);

            _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
            _accountPostingHost.Mount(AccountPostingBorder);

            // New entry: today's date, a previewed number and two blank lines, which is the
            // minimum SaveAsync accepts.
            if (_existing is null)
            {
                VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                PreviewVoucherNumber();
                AddBlankLine();
                AddBlankLine();
                _accountPostingHost.ShowNewEntryPlaceholder();
                TransactionEntryInitialFocusHelper.FocusHeader(
                    this,
                    GetVisibleJournalHeaderFields,
                    TryShowJournalSeriesHelp);
                return;
            }

            // The postings refresh is started without being awaited, so the rest of the load does
            // not wait for it.
            BindExisting(_existing);
            _ = RefreshAccountPostingsAsync();
        }

        /// <summary>
        /// Fills the header and rebuilds the grid rows from a saved voucher. In edit mode it then
        /// locks the editable fields.
        /// </summary>
        private void BindExisting(JournalVoucher voucher)
        {
            VoucherNoText.Text = voucher.VoucherNo;
            VoucherDateText.Text = DateEntryService.ToDisplayString(voucher.VoucherDate);
            TransactionEntryUiHelper.ApplySeriesSelection(
                SeriesCombo,
                voucher.DocumentSeriesId,
                isEditMode: true);
            NarrationText.Text = voucher.Narration ?? string.Empty;
            _lines.Clear();

            using var master = _databaseManager.GetMasterContext();
            // Reads every party once, without change tracking, so that each line's account name
            // and bill-to-bill status come from a dictionary lookup.
            var partyInfo = master.Parties.AsNoTracking()
                .Select(p => new { p.Id, p.Name, p.BalanceType })
                .ToDictionary(p => p.Id);
            _billToBillPartyIds.Clear();
            foreach (var party in partyInfo.Values.Where(p => p.BalanceType == BalanceType.BillToBill))
                _billToBillPartyIds.Add(party.Id);

            foreach (var line in voucher.Items)
            {
                var row = new JournalLineItem
                {
                    PartyId = line.PartyId,
                    DebitAmount = line.DebitAmount,
                    CreditAmount = line.CreditAmount,
                    Narration = line.Narration
                };
                // A line with no party, or a party id that is not in the master list, keeps an
                // empty account name.
                if (line.PartyId is int pid && partyInfo.TryGetValue(pid, out var p))
                    row.AccountName = p.Name;
                // Subscribed before the row is added, and the alert is computed first, so the row
                // shows its flag as soon as it appears.
                row.PropertyChanged += Line_PropertyChanged;
                UpdateJournalLineRemarkAlert(row);
                _lines.Add(row);
            }

            // Run once after all rows are added, because the rows are set up before they are added
            // to the collection.
            RecalculateTotals();

            if (_isEditMode)
            {
                // Voucher number is not locked here, so only the grid, series, narration and date
                // become read-only.
                LinesGrid.IsReadOnly = true;
                SeriesCombo.IsEnabled = false;
                NarrationText.IsReadOnly = true;
                VoucherDateText.IsReadOnly = true;
            }
        }

        private async Task RefreshAccountPostingsAsync()
        {
            // Does nothing for an unsaved voucher, because there is no document id to query.
            if (_accountPostingHost is null || _existing is null) return;
            await _accountPostingHost.RefreshAsync(DocumentType.Journal, _existing.Id);
        }

        private void PreviewVoucherNumber()
        {
            AccountingVoucherEntrySupport.PreviewVoucherNumber(
                VoucherNoText,
                _databaseManager,
                DocumentType.Journal,
                SeriesCombo.SelectedValue as int?);
        }

        private void SeriesCombo_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only a new entry previews a number. For a saved voucher, BindExisting's series
            // selection must not overwrite its real voucher number.
            if (_existing is null)
                PreviewVoucherNumber();
        }

        private void AddBlankLine()
        {
            var line = new JournalLineItem();
            line.PropertyChanged += Line_PropertyChanged;
            _lines.Add(line);
        }

        private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change to the alert flag itself does not recompute the alert, so the assignment
            // made inside UpdateJournalLineRemarkAlert does not feed back into this handler.
            // Totals are recalculated for every property change.
            if (sender is JournalLineItem line && e.PropertyName != nameof(JournalLineItem.HasUnadjustedBillToBillRemark))
                UpdateJournalLineRemarkAlert(line);
            RecalculateTotals();
        }

        private void UpdateJournalLineRemarkAlert(JournalLineItem line)
        {
            // Flags a line only when all four conditions hold: a party is set, that party is
            // bill-to-bill, the line carries an amount, and the narration helper finds a positive
            // unadjusted amount. A line with zero debit and zero credit is never flagged.
            line.HasUnadjustedBillToBillRemark =
                line.PartyId is int partyId &&
                _billToBillPartyIds.Contains(partyId) &&
                (line.DebitAmount > 0m || line.CreditAmount > 0m) &&
                BillAdjustmentNarrationHelper.HasPositiveUnadjustedAmount(line.Narration);
        }

        private void RecalculateTotals()
        {
            var debit = _lines.Sum(l => l.DebitAmount);
            var credit = _lines.Sum(l => l.CreditAmount);
            TotalDebitText.Text = $"Dr: {debit:N2}";
            TotalCreditText.Text = $"Cr: {credit:N2}";
            // Balanced needs equal and non-zero totals, so an empty grid shows "Diff: 0.00" in
            // red. With Dr 1,000.00 and Cr 750.00 it shows "Diff: 250.00".
            BalanceText.Text = debit == credit && debit > 0
                ? "Balanced"
                : $"Diff: {Math.Abs(debit - credit):N2}";
            BalanceText.Foreground = debit == credit && debit > 0
                ? System.Windows.Media.Brushes.DarkGreen
                : System.Windows.Media.Brushes.DarkRed;
        }

        private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred through the dispatcher because the edited value has not yet been written to
            // the row while CellEditEnding runs, so an immediate sum would use the old amount.
            Dispatcher.BeginInvoke(new Action(RecalculateTotals));
        }

        private void LinesGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (LinesGrid.CurrentItem is not JournalLineItem line) return;
            if (e.Key == Key.Enter)
            {
                // Enter is always consumed here and replaced by the custom column and row
                // movement.
                e.Handled = true;
                HandleJournalGridEnter(line);
                return;
            }
            // F1 only opens the picker in the Ledger column, and only once Loaded has opened the
            // master context.
            if (e.Key != Key.F1 || _masterContext is null || LinesGrid.CurrentColumn != LedgerColumn)
                return;

            var chosen = AccountMasterHelp.PickPartyOrLedger(
                _masterContext,
                line.AccountName,
                line.PartyId,
                null,
                "AccountPicker");
            // Only a party result updates the line. Any other result still marks the key as
            // handled.
            if (chosen?.Party is { } party)
            {
                // The set is updated before PartyId changes, so the alert recomputed through
                // PropertyChanged already sees this party's current balance type.
                if (party.BalanceType == BalanceType.BillToBill)
                    _billToBillPartyIds.Add(party.Id);
                else
                    _billToBillPartyIds.Remove(party.Id);
                line.PartyId = party.Id;
                line.AccountName = party.Name;
            }
            e.Handled = true;
        }

        private void WireJournalKeyboardNavigation()
        {
            if (_journalKeyboardNavigationWired || _journalHeaderFieldMap is null)
                return;
            _journalKeyboardNavigationWired = true;

            // Unlike TryShowJournalSeriesHelp, this drop handler for the series box does not check
            // edit mode. It still needs more than one series.
            var dropHandlers = new Dictionary<FrameworkElement, Action>
            {
                [SeriesCombo] = ShowJournalSeriesHelp
            };

            // MoveToJournalGrid is handed over as the step that continues from the header fields
            // into the grid.
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _journalHeaderFieldMap,
                GetVisibleJournalHeaderFields,
                dropHandlers,
                MoveToJournalGrid);

            TransactionFieldInputHelper.AttachDateField(VoucherDateText);
        }

        private void ShowJournalSeriesHelp()
        {
            if (SeriesCombo.ItemsSource is not System.Collections.IList { Count: > 1 })
                return;

            SeriesCombo.IsDropDownOpen = true;
            SeriesCombo.Focus();
        }

        /// <summary>
        /// Reads the settings again on every call and returns the columns Enter can land on. A
        /// column must be set visible with a tab stop, be one of the four mapped columns, be
        /// visible on screen and be editable, and the result is sorted by TabOrder.
        /// </summary>
        private DataGridColumn[] GetJournalNavigationColumns()
        {
            var settings = TransactionEntrySettingsService.GetSettings("Journal");
            var map = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase)
            {
                ["Ledger"] = LedgerColumn,
                ["Debit"] = DebitColumn,
                ["Credit"] = CreditColumn,
                ["LineRemark"] = LineRemarkColumn
            };

            return settings.LineColumns
                .Where(setting => setting.IsVisible && setting.TabStop)
                .OrderBy(setting => setting.TabOrder)
                .Select(setting => map.TryGetValue(setting.Key, out var column) ? column : null)
                .Where(column => column is not null
                    && column.Visibility == Visibility.Visible
                    && !column.IsReadOnly)
                .Cast<DataGridColumn>()
                .ToArray();
        }

        private void MoveToJournalGrid()
        {
            // Makes sure row 0 exists before focusing it. If no column qualifies for navigation,
            // focus is not moved.
            if (_lines.Count == 0)
                AddBlankLine();

            var firstColumn = GetJournalNavigationColumns().FirstOrDefault();
            if (firstColumn is not null)
                FocusJournalGridCell(0, firstColumn);
        }

        private void HandleJournalGridEnter(JournalLineItem line)
        {
            // The cell edit is committed first, so the typed value reaches the line before focus
            // moves and before any new row is added.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            var columns = GetJournalNavigationColumns();
            if (columns.Length == 0)
                return;

            var rowIndex = _lines.IndexOf(line);
            if (rowIndex < 0)
                return;

            var columnIndex = Array.IndexOf(columns, LinesGrid.CurrentColumn);
            // Moves right within the row. When the current column is the last one, or is not in
            // the navigation list (index -1), focus drops to the next row's first column.
            if (columnIndex >= 0 && columnIndex < columns.Length - 1)
            {
                FocusJournalGridCell(rowIndex, columns[columnIndex + 1]);
                return;
            }

            // Pressing Enter at the end of the last row adds a blank row. For example, with three
            // rows and the cursor in the last column of row index 2, a fourth row is added and
            // focus goes to row 3, first column.
            if (rowIndex == _lines.Count - 1)
                AddBlankLine();

            // Math.Min keeps the target inside the collection when the current row is not the last
            // one.
            FocusJournalGridCell(Math.Min(rowIndex + 1, _lines.Count - 1), columns[0]);
        }

        private void FocusJournalGridCell(int rowIndex, DataGridColumn column)
        {
            // The cell is located by the key that SetColumnKey stored on the column, or by its
            // header when no key is set.
            var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(column);
            TransactionEntryUiHelper.FocusDataGridCell(
                LinesGrid,
                rowIndex,
                columnKey,
                null);
        }

        public void OpenAccountPostings()
        {
            // For an unsaved entry both ids are 0 and the voucher number is taken from the text
            // box. The launcher receives 0 as the amount whenever there is no saved voucher.
            var docId = _existing?.Id ?? _lastSavedDocumentId;
            var voucherNo = _existing?.VoucherNo ?? VoucherNoText.Text?.Trim();
            TransactionAccountPostingLauncher.TryOpenForDocument(
                DocumentType.Journal,
                docId,
                voucherNo,
                _existing?.TotalAmount ?? 0m,
                false,
                this);
        }

        private void UserControl_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Save and close shortcuts work only for a new entry. Print and preview shortcuts work
            // in both modes.
            if (!_isEditMode)
            {
                AccountingVoucherEntrySupport.HandleCommonShortcuts(
                    e,
                    () => _ = SaveAsync(),
                    CloseEntry);
            }

            TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs()));
        }

        private void Save_Click(object? sender, RoutedEventArgs e) => _ = SaveAsync();

        private async Task SaveAsync()
        {
            // A voucher shown read-only cannot be saved again from here.
            if (_isEditMode) return;

            if (!AccountingVoucherEntrySupport.TryParseDate(VoucherDateText, out var date))
            {
                MessageBox.Show("Enter a valid voucher date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checks run in order: date, then at least two lines with an amount, then balance.
            // Rows with zero debit and zero credit are dropped, so untouched blank lines do not
            // count.
            var entries = _lines.Where(l => l.DebitAmount > 0 || l.CreditAmount > 0).ToList();
            if (entries.Count < 2)
            {
                MessageBox.Show("At least two journal lines are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var debit = entries.Sum(l => l.DebitAmount);
            var credit = entries.Sum(l => l.CreditAmount);
            // Only totals are compared. For example, Dr 500 against Cr 300 and Cr 200 is three
            // entries and passes.
            if (debit != credit)
            {
                MessageBox.Show("Total debits must equal total credits.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var dto = new JournalDto
                {
                    DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                    VoucherDate = date,
                    Narration = NarrationText.Text.Trim(),
                    Items = entries.Select(l => new JournalItemDto
                    {
                        PartyId = l.PartyId,
                        DebitAmount = l.DebitAmount,
                        CreditAmount = l.CreditAmount,
                        Narration = l.Narration
                    }).ToList()
                };

                var saved = await _transactionEngine.SaveJournal(dto);
                _lastSavedDocumentId = saved.Id;
                // After this assignment, print, preview, export and refresh use the saved
                // voucher's id.
                _existing = saved;
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                {
                    ScreenKey = "Journal",
                    DocumentId = saved.Id,
                    SuccessMessage = $"Journal saved successfully.\n\nVoucher No: {saved.VoucherNo}",
                    PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                    OnListRefresh = () =>
                    {
                        // The list refresh gets the saved id with the voucher date as both ends of
                        // the range, and then the host's save callback runs.
                        VouchersSaved?.Invoke(saved.Id, saved.VoucherDate, saved.VoucherDate);
                        _onSaveCallback?.Invoke();
                    },
                    OnClose = CloseEntry,
                    OnResetForNew = ResetForNewEntry
                });
            }
            catch (Exception ex)
            {
                // On failure the form is left as it was, so the user can correct the lines and
                // save again.
                MessageBox.Show($"Failed to save journal:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the screen to a blank new entry: save enabled, ids cleared, two empty lines, a
        /// fresh number preview and focus back on the header.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck,
                "Journal");

            _isEditMode = false;
            _existing = null;
            _lastSavedDocumentId = 0;
            EditToolbar.ShowSave = true;
            VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            NarrationText.Text = string.Empty;
            _lines.Clear();
            AddBlankLine();
            AddBlankLine();
            PreviewVoucherNumber();
            RecalculateTotals();
            _accountPostingHost?.ShowNewEntryPlaceholder();
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleJournalHeaderFields,
                TryShowJournalSeriesHelp);
        }

        private void Print_Click(object? sender, RoutedEventArgs e)
        {
            // The id may be 0 for an unsaved entry. The print helper receives it as-is.
            var id = _existing?.Id ?? _lastSavedDocumentId;
            TransactionEntryPostSaveHelper.TryPrintDocument(
                "Journal",
                id,
                null,
                true);
        }

        private void Preview_Click(object? sender, RoutedEventArgs e)
        {
            var id = _existing?.Id ?? _lastSavedDocumentId;
            TransactionEntryPostSaveHelper.TryPreviewDocument(
                "Journal",
                id,
                null,
                true,
                this);
        }

        private void Export_Click(object? sender, RoutedEventArgs e)
        {
            var id = _existing?.Id ?? _lastSavedDocumentId;
            // Exporting needs a saved document, so an id of 0 shows a notice instead.
            if (id <= 0)
            {
                MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Journal Voucher");
                return;
            }

            try
            {
                var export = App.Services.GetRequiredService<TransactionBillExportService>()
                    .ExportWithDialog("Journal", id);
                // A result carrying the "Export cancelled." message, compared without regard to
                // case, is not reported as an error.
                if (!export.Success &&
                    !string.Equals(export.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        export.ErrorMessage ?? "Export failed.",
                        "Export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Refresh_Click(object? sender, RoutedEventArgs e)
        {
            var id = _existing?.Id ?? _lastSavedDocumentId;
            // Refresh needs a saved document. An unsaved entry shows a notice instead.
            if (id <= 0)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("journal voucher");
                return;
            }

            try
            {
                using var yearContext = _databaseManager.GetActiveYearContext();
                // Reloads the header and its lines without change tracking.
                var refreshed = yearContext.JournalVouchers.AsNoTracking()
                    .Include(v => v.Items)
                    .FirstOrDefault(v => v.Id == id);
                if (refreshed is null)
                {
                    MessageBox.Show("Journal voucher not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _existing = refreshed;
                // A refreshed voucher is always shown read-only, even if it was just saved from a
                // new entry.
                _isEditMode = true;
                BindExisting(refreshed);
                _ = RefreshAccountPostingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object? sender, RoutedEventArgs e) => CloseEntry();

        /// <summary>
        /// Close is handed to the MDI helper along with the host's close callback.
        /// </summary>
        private void CloseEntry() => MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);

    }
}
