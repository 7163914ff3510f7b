/*
 * Runs the entry screen for creating or editing one account debit note: header fields, an editable
 * grid of line items, and GST-aware totals. Loaded opens the year and master contexts, fills the
 * series and party lists, and wires keyboard navigation. It then either seeds a blank note or
 * binds the stored one, and only after that marks the UI ready. Line edits and header changes
 * funnel into RecalculateTotals, which recomputes every line and the footer under a re-entrancy
 * flag. Save validates, copies screen state into the entity, persists it, reposts the accounting
 * entries, syncs the number counter, and hands off to the shared post-save actions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows
{
    public partial class AccountDebitNoteEditControl : UserControl, ITransactionPostingSource
    {
        /// <summary>
        /// The note being edited, or null for a new entry. It is replaced by the saved entity after
        /// Save and by a freshly reloaded copy on Refresh, and BuildNote writes into it in place
        /// when it is non-null.
        /// </summary>
        private AccountDebitNote? _existing;
        /// <summary>
        /// Grid rows; every line added through AddBlankLine or BindExisting is subscribed to
        /// Line_PropertyChanged so edits to its inputs trigger recalculation.
        /// </summary>
        private readonly ObservableCollection<AccountDebitNoteLineItem> _lines = new();
        private readonly IDatabaseManager _databaseManager;
        private bool _isEditMode;
        /// <summary>
        /// Id of the persisted note, 0 while unsaved; Save passes null instead of 0 so the
        /// persistence helper treats the note as new.
        /// </summary>
        private int _currentDocumentId;
        /// <summary>
        /// Passed to the post-save helper as the list-refresh action.
        /// </summary>
        private readonly Action? _onSaveCallback;
        /// <summary>
        /// Passed to MdiNavigationHelper when the entry is closed.
        /// </summary>
        private readonly Action? _onCloseCallback;

        /// <summary>
        /// Key shared by the print-after-save default and the post-save actions so both read and
        /// write the same per-screen setting.
        /// </summary>
        private const string ScreenKey = "AccountDebitNote";

        /// <summary>
        /// Assigned in Loaded and kept open for party lookups; code that runs earlier checks it for
        /// null before use.
        /// </summary>
        private MasterDbContext _masterContext = null!;
        /// <summary>
        /// False until Loaded has filled the controls, so selection and text events raised while
        /// populating them do not trigger recalculation.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Set only for the duration of RecalculateTotals; both that method and
        /// Line_PropertyChanged check it.
        /// </summary>
        private bool _isRecalculating; // Flag to prevent recursion
        /// <summary>
        /// Makes WireNavigation run once even when Loaded is raised more than once.
        /// </summary>
        private bool _navigationWired;

        public AccountDebitNoteEditControl(IDatabaseManager databaseManager, AccountDebitNote? existing = null, Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
            // Grid layout settings are stored under a key separate from ScreenKey.
            TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(
                ItemsGrid,
                "AccountDebitNoteEntry");

            ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck, ScreenKey);
            _existing = existing;
            _databaseManager = databaseManager;
            // Edit mode and the document id both derive from whether a note was passed in; a new
            // entry starts with id 0.
            _isEditMode = existing != null;
            _currentDocumentId = existing?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            // The grid is bound once; later Clear and Add calls on the observable collection
            // update it directly.
            ItemsGrid.ItemsSource = _lines;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The year context is disposed when Loaded returns; it is needed here only for the
            // schema check and for loading the series list.
            using var yearDb = _databaseManager.GetActiveYearContext();
            // The schema is brought up to date before any series rows are read from this context.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearDb);
            _masterContext = _databaseManager.GetMasterContext();
            // PreviewNoteNumber is handed over as the callback to run after series are loaded.
            AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, yearDb, DocumentType.AccountDebitNote, PreviewNoteNumber);
            AccountingVoucherEntrySupport.LoadParties(PartyCombo, _masterContext);

            // Must come after the master context is assigned, because WireNavigation returns early
            // while it is null.
            WireNavigation();

            if (_existing == null)
            {
                DateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                PreviewNoteNumber();
                NoteNoText.IsReadOnly = true;
                // A new note starts with two empty rows.
                AddBlankLine();
                AddBlankLine();
                // The ready flag is set only after every field is filled, so the following call is
                // the first recalculation that actually runs.
                _uiReady = true;
                RecalculateTotals();
            }
            else
            {
                BindExisting(_existing);
                _uiReady = true;
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Connects header fields and the grid to the shared keyboard navigation, with callbacks
        /// that let pickers write HSN codes and GST rates into the current line.
        /// </summary>
        private void WireNavigation()
        {
            if (_navigationWired || _masterContext == null) return;
            _navigationWired = true;

            AccountVoucherEntryNavigationHelper.Wire(new AccountVoucherEntryNavigationHelper.WireOptions
            {
                Root = this,
                MasterContext = _masterContext,
                DateText = DateText,
                PartyDocNoText = PartyDocNoText,
                SeriesCombo = SeriesCombo,
                PartyCombo = PartyCombo,
                TypeCombo = TypeCombo,
                GstApplicableCheck = GSTApplicableCheck,
                ItemsGrid = ItemsGrid,
                EditableColumns = AccountVoucherEntryNavigationHelper.CreditDebitNoteEditableColumns,
                GetCurrentLine = () => ItemsGrid.CurrentItem ?? ItemsGrid.SelectedItem,
                OnHsnPicked = (line, code) => { if (line is AccountDebitNoteLineItem i) i.HSNCode = code; },
                OnGstPicked = (line, rate) =>
                {
                    // Recalculates after a picked rate so the tax columns and footer reflect it
                    // immediately.
                    if (line is AccountDebitNoteLineItem i) { i.GSTRate = rate; RecalculateTotals(); }
                },
                EnsureBlankLine = () =>
                {
                    // Adds a row only when the grid is empty or every row already has a positive
                    // taxable amount. For example, rows with 100 and 0 add nothing, so at most one
                    // blank trailing row is kept.
                    if (_lines.Count == 0 || _lines.All(l => l.TaxableAmount > 0m))
                        AddBlankLine();
                }
            });
        }

        /// <summary>
        /// Copies a stored note into the header controls and rebuilds the grid from its items. The
        /// copied lines are new objects, so grid edits do not touch the entity's items until
        /// BuildNote replaces them.
        /// </summary>
        private void BindExisting(AccountDebitNote note)
        {
            NoteNoText.Text = note.NoteNo;
            DateText.Text = DateEntryService.ToDisplayString(note.NoteDate);
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, note.DocumentSeriesId, isEditMode: true);
            PartyCombo.SelectedValue = note.PartyId;
            // Index 0 means customer; BuildNote reads the same mapping back.
            TypeCombo.SelectedIndex = note.IsForCustomer ? 0 : 1;
            GSTApplicableCheck.IsChecked = note.IsGSTApplicable;
            ReasonText.Text = note.Reason;
            PartyDocNoText.Text = note.Reference ?? string.Empty;
            RoundingText.Text = note.RoundingAmount.ToString();

            // Clearing first lets Refresh rebind without duplicating rows.
            _lines.Clear();
            foreach (var item in note.Items)
            {
                var line = new AccountDebitNoteLineItem
                {
                    HSNCode = item.HSNCode,
                    Description = item.Description,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    DiscountPercent = item.DiscountPercent,
                    DiscountAmount = item.DiscountAmount,
                    TaxableAmount = item.TaxableAmount,
                    GSTRate = item.GSTRate,
                    IGSTRate = item.IGSTRate,
                    CGSTAmount = item.CGSTAmount,
                    SGSTAmount = item.SGSTAmount,
                    IGSTAmount = item.IGSTAmount,
                    GSTAmount = item.GSTAmount,
                    NetAmount = item.NetAmount
                };
                line.PropertyChanged += Line_PropertyChanged;
                _lines.Add(line);
            }

            // Once a note exists, its number and series are fixed; ResetForNewEntry re-enables
            // them.
            NoteNoText.IsReadOnly = true;
            SeriesCombo.IsEnabled = false;
        }

        private void PreviewNoteNumber()
        {
            // A selected value that is not an int is passed as null.
            AccountingVoucherEntrySupport.PreviewVoucherNumber(
                NoteNoText, _databaseManager, DocumentType.AccountDebitNote, SeriesCombo.SelectedValue as int?);
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saved notes keep their stored number, so only a new entry previews a number when the
            // series changes.
            if (_existing != null) return;
            PreviewNoteNumber();
        }

        private void AddBlankLine()
        {
            var line = new AccountDebitNoteLineItem();
            line.PropertyChanged += Line_PropertyChanged;
            _lines.Add(line);
        }

        private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only user inputs trigger recalculation. TaxableAmount, the tax amounts and NetAmount
            // are set by RecalculateLine and are not in this list, so writing them raises no
            // further recalculation.
            if (!_isRecalculating && (e.PropertyName == nameof(AccountDebitNoteLineItem.Qty) ||
                e.PropertyName == nameof(AccountDebitNoteLineItem.Rate) ||
                e.PropertyName == nameof(AccountDebitNoteLineItem.GSTRate) ||
                e.PropertyName == nameof(AccountDebitNoteLineItem.DiscountPercent) ||
                e.PropertyName == nameof(AccountDebitNoteLineItem.DiscountAmount)))
            {
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Computes a line's taxable, tax and net amounts. Both discounts apply together: Qty 10 at
        /// Rate 50 gives 500, and 10% plus 20 gives a discount of 70, so taxable is 430.
        /// </summary>
        private void RecalculateLine(AccountDebitNoteLineItem line)
        {
            if (line == null) return;

            decimal rawAmount = line.Qty * line.Rate;
            decimal discountAmount = (rawAmount * line.DiscountPercent / 100) + line.DiscountAmount;
            line.TaxableAmount = rawAmount - discountAmount;

            // Only an explicit true counts as GST-applicable here; unchecked or indeterminate
            // zeroes all tax and sets net equal to taxable.
            if (GSTApplicableCheck.IsChecked != true)
            {
                line.CGSTAmount = 0m; line.SGSTAmount = 0m; line.IGSTAmount = 0m;
                line.GSTAmount = 0m;
                line.NetAmount = line.TaxableAmount;
                return;
            }

            // The GST engine is resolved from the application services on each call and splits tax
            // according to the inter-state flag; net is taxable plus the engine's total tax.
            var gst = App.Services.GetRequiredService<IGSTEngine>();
            var interState = IsInterState();
            GSTResult result = gst.ComputeGST(line.TaxableAmount, line.GSTRate, interState);

            line.CGSTAmount = result.CGSTAmount;
            line.SGSTAmount = result.SGSTAmount;
            line.IGSTAmount = result.IGSTAmount;
            line.GSTAmount = result.TotalTax;
            line.NetAmount = line.TaxableAmount + line.GSTAmount;
        }

        private bool IsInterState()
        {
            // Without an int party id or a master context the note is treated as intra-state.
            // Otherwise the party is compared against the active firm's GSTIN.
            if (PartyCombo.SelectedValue is not int partyId || _masterContext == null) return false;
            var firmCtx = App.Services.GetRequiredService<IFirmContextService>();
            return TransactionLevyFooterHelper.DetermineInterState(
                _masterContext, partyId, firmCtx.GetActiveFirmGstin());
        }

        private void RecalculateTotals()
        {
            // Skips when the UI is not ready, when the footer controls do not exist yet, or when a
            // recalculation is already in progress.
            if (!_uiReady || SubTotalText == null || GSTAmountText == null || NetAmountText == null || _isRecalculating) return;

            _isRecalculating = true;
            try
            {
                // Every line is recomputed before summing, so the footer never mixes stale and
                // fresh line values.
                foreach (var line in _lines)
                    RecalculateLine(line);

                decimal subTotal = _lines.Sum(l => l.TaxableAmount);
                decimal gstAmount = _lines.Sum(l => l.GSTAmount);

                SubTotalText.Text = subTotal.ToString("N2");
                GSTAmountText.Text = gstAmount.ToString("N2");

                // An unparsable rounding text counts as 0. Example: subtotal 430, GST 77.40 and
                // rounding -0.40 give a net of 507.00.
                decimal.TryParse(RoundingText.Text, out decimal rounding);
                decimal netAmount = subTotal + gstAmount + rounding;
                NetAmountText.Text = netAmount.ToString("N2");
            }
            finally
            {
                // Cleared in finally so an exception from the GST engine does not leave
                // recalculation permanently blocked.
                _isRecalculating = false;
            }
        }

        private void DateText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves on to the party only when the date parses; otherwise focus stays on the
            // date.
            if (e.Key == Key.Enter && DateTime.TryParse(DateText.Text, out _))
                PartyCombo.Focus();
        }

        private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;

            if (PartyCombo.SelectedValue is int partyId)
            {
                // Recalculates only when the selected id matches a party in the master context;
                // the read is untracked.
                var party = _masterContext?.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
                if (party != null)
                {
                    // Refresh line totals so intra-/inter-state GST is re-evaluated against the new party.
                    RecalculateTotals();
                }
            }
        }

        private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            RecalculateTotals();
        }

        private void GSTApplicable_Changed(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            RecalculateTotals();
        }

        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred through the dispatcher because the edited cell value is not yet committed
            // to the bound line when this event fires.
            Dispatcher.BeginInvoke(new Action(RecalculateTotals));
        }

        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e) { }

        private void CalculateButton_Click(object sender, RoutedEventArgs e) => RecalculateTotals();

        private void RoundingText_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            // A rounding change affects only the footer net, but the full recalculation is reused.
            RecalculateTotals();
        }

        public void OpenAccountPostings()
        {
            // Prefers the id set by the last save, then the loaded note's id, then 0 for an
            // unsaved note.
            var id = _currentDocumentId > 0 ? _currentDocumentId : (_existing?.Id ?? 0);
            // The stored note number wins over the text box; the amount comes from the stored note
            // and is 0 when nothing is loaded.
            var docNo = _existing?.NoteNo ?? NoteNoText.Text?.Trim();
            TransactionAccountPostingLauncher.TryOpenForDocument(
                DocumentType.AccountDebitNote,
                id,
                docNo,
                _existing?.NetAmount ?? 0m,
                false,
                this);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The save shortcut routes through Save_Click, so shortcut saves get the same
            // validation and error handling as the button.
            AccountingVoucherEntrySupport.HandleCommonShortcuts(e, () => Save_Click(this, new RoutedEventArgs()), CloseEntry);
        }

        /// <summary>
        /// Async event handler; every failure in save, repost or counter sync is caught below and
        /// shown in a message box.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate()) return;
            try
            {
                // Captured before BuildNote, which writes the new party into this same object, so
                // the repost can clear entries under the previous party.
                var oldSubLedger = _existing?.PartyId;
                var note = BuildNote();
                var seriesId = SeriesCombo.SelectedValue as int?;
                using var db = _databaseManager.GetActiveYearContext();
                // A zero id is passed as null so a new note is inserted rather than updated.
                var saved = await AccountVoucherPersistenceHelper.SaveDebitNoteAsync(
                    db,
                    note,
                    _currentDocumentId > 0 ? _currentDocumentId : null,
                    seriesId);

                // From here on the control edits the saved note, so a second save updates it
                // instead of creating another.
                _existing = saved;
                _currentDocumentId = saved.Id;
                _isEditMode = true;

                // Runs only after the note is stored. If it throws, the saved state above remains
                // and only the error is shown.
                await AccountVoucherPersistenceHelper.RepostDebitNoteAsync(App.Services.GetRequiredService<IAccountingEngine>(), saved, oldSubLedger);

                // Re-syncs the series counter from the stored documents for the series the saved
                // note actually uses.
                await new DocumentNumberService(_databaseManager).SyncCounterFromDocumentsAsync(
                    DocumentType.AccountDebitNote, saved.DocumentSeriesId);

                // Shows the number finally assigned at save, which can differ from the preview.
                NoteNoText.Text = saved.NoteNo;

                // Print and export delegates here always return failures, so a requested
                // print-after-save reports that it is not available.
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                {
                    ScreenKey = ScreenKey,
                    DocumentId = _currentDocumentId,
                    SuccessMessage = $"Debit Note saved: {saved.NoteNo}",
                    OnListRefresh = _onSaveCallback,
                    OnClose = CloseEntry,
                    OnResetForNew = ResetForNewEntry,
                    Print = _ => BillPrintResult.Fail("Bill print format is not available for Account Debit Note yet."),
                    Export = _ => BillExportResult.Fail("Bill export format is not available for Account Debit Note yet."),
                    PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the screen to a blank new note. Unlike Loaded, it adds no blank rows, and it
        /// leaves the note number editable.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, ScreenKey);
            _existing = null;
            _currentDocumentId = 0;
            _isEditMode = false;
            PartyCombo.SelectedValue = null;
            TypeCombo.SelectedIndex = 0;
            GSTApplicableCheck.IsChecked = true;
            ReasonText.Text = string.Empty;
            PartyDocNoText.Text = string.Empty;
            RoundingText.Text = "0";
            DateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            NoteNoText.IsReadOnly = false;
            SeriesCombo.IsEnabled = true;
            _lines.Clear();
            // Runs after the series combo is re-enabled so the preview uses its current selection.
            PreviewNoteNumber();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            MasterEditToolbarHelper.ShowVoucherPrintNotAvailable("Account Debit Note");
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Account Debit Note");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh applies only to a note that has been saved.
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved note.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = _databaseManager.GetActiveYearContext();
                // Reloads the note and its items untracked from a short-lived context that is
                // disposed at the end of the try block.
                var note = db.AccountDebitNotes.AsNoTracking().Include(n => n.Items).FirstOrDefault(n => n.Id == _currentDocumentId);
                if (note == null)
                {
                    MessageBox.Show("Debit note not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reloaded untracked and bound in place; totals are recalculated from the reloaded
                // lines.
                _existing = note;
                // Rebinding replaces the grid lines and locks the series again before totals are
                // recomputed.
                BindExisting(note);
                RecalculateTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks, in order, that a party is selected, that a row has a positive taxable amount,
        /// and that the summed line net is non-zero. These use the values from the last
        /// recalculation.
        /// </summary>
        private bool Validate()
        {
            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Please select a Party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }

            if (!_lines.Any(l => l.TaxableAmount > 0))
            {
                MessageBox.Show("Please add at least one line item with amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Rounding is not included. Rows of +100 and -100 net sum to 0 and are rejected even
            // though one row is positive.
            decimal total = _lines.Sum(l => l.NetAmount);
            if (total == 0)
            {
                MessageBox.Show("Total amount cannot be zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private AccountDebitNote BuildNote()
        {
            // Writes into the loaded note when there is one, so the persistence helper receives
            // the same object for updates.
            var note = _existing ?? new AccountDebitNote();
            // An unparsable date falls back to today.
            note.NoteDate = DateTime.TryParse(DateText.Text, out var d) ? d : DateTime.Today;
            note.PartyId = (int)(PartyCombo.SelectedValue ?? 0);
            note.IsForCustomer = TypeCombo.SelectedIndex == 0;
            // Here an indeterminate checkbox counts as GST-applicable.
            note.IsGSTApplicable = GSTApplicableCheck.IsChecked ?? true;
            note.Reason = ReasonText.Text ?? string.Empty;
            note.Reference = PartyDocNoText.Text.Trim();

            note.DocumentSeriesId = SeriesCombo.SelectedValue as int?;

            // The party GSTIN and inter-state flag are set only when the party is found; otherwise
            // an existing note keeps its previous values.
            if (PartyCombo.SelectedValue is int partyId && _masterContext != null)
            {
                var party = _masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
                if (party != null)
                {
                    note.PartyGSTIN = party.GSTIN;
                    note.IsInterState = IsInterState();
                }
            }

            // Header totals sum every grid row as last recalculated; nothing is recomputed here.
            note.SubTotal = _lines.Sum(l => l.TaxableAmount);
            note.CGSTAmount = _lines.Sum(l => l.CGSTAmount);
            note.SGSTAmount = _lines.Sum(l => l.SGSTAmount);
            note.IGSTAmount = _lines.Sum(l => l.IGSTAmount);
            // Total GST is the sum of the three components rather than the lines' GSTAmount.
            note.TotalGSTAmount = note.CGSTAmount + note.SGSTAmount + note.IGSTAmount;
            decimal.TryParse(RoundingText.Text, out decimal rounding);
            note.RoundingAmount = rounding;
            // Net matches the footer formula: subtotal plus GST plus rounding.
            note.NetAmount = note.SubTotal + note.TotalGSTAmount + note.RoundingAmount;

            // Replaces the item collection wholesale and keeps only rows with a positive taxable
            // amount.
            note.Items = _lines
                .Where(l => l.TaxableAmount > 0)
                .Select(l => new AccountDebitNoteItem
                {
                    HSNCode = l.HSNCode,
                    Description = l.Description,
                    Qty = l.Qty,
                    Rate = l.Rate,
                    DiscountPercent = l.DiscountPercent,
                    DiscountAmount = l.DiscountAmount,
                    TaxableAmount = l.TaxableAmount,
                    GSTRate = l.GSTRate,
                    IGSTRate = l.IGSTRate,
                    CGSTAmount = l.CGSTAmount,
                    SGSTAmount = l.SGSTAmount,
                    IGSTAmount = l.IGSTAmount,
                    GSTAmount = l.GSTAmount,
                    NetAmount = l.NetAmount
                })
                .ToList();

            return note;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => CloseEntry();

        private void CloseEntry()
        {
            // Passes the close callback to the hosting helper along with this control.
            ObtaVex.Services.MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
        }
    }
}
