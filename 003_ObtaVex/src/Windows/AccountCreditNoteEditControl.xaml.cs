/*
 * Provides the entry and edit screen for an account credit note: a header (series, number, date,
 * party, type, GST flag, reason, reference, rounding) plus a grid of line items held in one
 * observable collection. Loading pulls series and parties, then either binds a stored note or
 * starts a blank one. Any change to quantities, rates, discounts, GST rate, party, type, the GST
 * flag or rounding re-runs one recalculation. That recalculation recomputes every line and the
 * footer totals. Saving validates, copies the form into a note entity, persists it, reposts its
 * accounting entries and syncs the number counter. Post-save helpers then choose between
 * refreshing, closing and resetting for a new note.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class AccountCreditNoteEditControl : UserControl, ITransactionPostingSource
{
    /// <summary>
    /// Single source of grid rows; the grid is bound to it in the constructor, so grid edits land
    /// directly in these line objects.
    /// </summary>
    private readonly ObservableCollection<AccountCreditNoteLineItem> _lines = new();
    /// <summary>
    /// Stored note being edited, or null for a new one. BuildNote writes header values back into
    /// this same instance when it is set.
    /// </summary>
    private AccountCreditNote? _existing;
    private readonly IDatabaseManager _databaseManager;
    private bool _isEditMode;
    private int _currentDocumentId;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Obtained once on load and kept for the control's lifetime for party lookups. Year contexts,
    /// by contrast, are opened and disposed per operation.
    /// </summary>
    private MasterDbContext? _masterContext;
    /// <summary>
    /// Stays false until Loaded has finished populating controls, so selection and text events
    /// raised while filling the form do not recalculate a half-built screen.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Re-entrancy guard: recalculation assigns line amounts, which can raise property-change
    /// events that would otherwise start another recalculation.
    /// </summary>
    private bool _isRecalculating;
    private bool _navigationWired;

    public AccountCreditNoteEditControl(
        IDatabaseManager databaseManager,
        AccountCreditNote? existing = null,
        Action? onSaveCallback = null,
        Action? onCloseCallback = null)
    {
        InitializeComponent();
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(ItemsGrid, "AccountCreditNoteEntry");
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, ScreenKey);
        _existing = existing;
        _databaseManager = databaseManager;
        _isEditMode = existing != null;
        _currentDocumentId = existing?.Id ?? 0;
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        ItemsGrid.ItemsSource = _lines;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The year context is only needed for the schema check and series loading, so it is
        // disposed when this handler returns.
        using var yearContext = _databaseManager.GetActiveYearContext();
        Services.TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
        _masterContext = _databaseManager.GetMasterContext();
        AccountingVoucherEntrySupport.LoadDocumentSeries(
            SeriesCombo, yearContext, DocumentType.AccountCreditNote, PreviewNoteNumber);
        AccountingVoucherEntrySupport.LoadParties(PartyCombo, _masterContext);
        WireNavigation();

        // An existing note fills every field from storage. A new note gets today's date, a
        // previewed number and two empty rows.
        if (_existing != null)
        {
            BindExisting(_existing);
        }
        else
        {
            DateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewNoteNumber();
            NoteNoText.IsReadOnly = true;
            AddBlankLine();
            AddBlankLine();
        }

        // Set before the single closing recalculation, which is the first one allowed to run. It
        // overwrites any stored line amounts with freshly computed values.
        _uiReady = true;
        RecalculateTotals();
    }

    private void WireNavigation()
    {
        // Guards against wiring keyboard navigation twice if Loaded fires again, and skips wiring
        // when no master context exists.
        if (_navigationWired || _masterContext == null)
        {
            return;
        }

        _navigationWired = true;
        AccountVoucherEntryNavigationHelper.Wire(
            new AccountVoucherEntryNavigationHelper.WireOptions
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
                OnHsnPicked = (line, code) =>
                {
                    if (line is AccountCreditNoteLineItem l)
                    {
                        l.HSNCode = code;
                    }
                },
                OnGstPicked = (line, rate) =>
                {
                    if (line is AccountCreditNoteLineItem l)
                    {
                        l.GSTRate = rate;
                        // Recalculates explicitly so the footer reflects the newly picked rate at
                        // once.
                        RecalculateTotals();
                    }
                },
                EnsureBlankLine = () =>
                {
                    // Keeps a trailing editable row: a row is added when the grid is empty or when
                    // every row already has a positive taxable amount.
                    if (_lines.Count == 0 || _lines.All(l => l.TaxableAmount > 0m))
                    {
                        AddBlankLine();
                    }
                },
            });
    }

    private void BindExisting(AccountCreditNote note)
    {
        NoteNoText.Text = note.NoteNo;
        DateText.Text = DateEntryService.ToDisplayString(note.NoteDate);
        // Edit mode locks the series to the note's own value, and the combo is disabled below so
        // the series cannot change after numbering.
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, note.DocumentSeriesId, isEditMode: true);
        PartyCombo.SelectedValue = note.PartyId;
        // Index 0 means a customer note and index 1 the other party type; BuildNote reads the
        // index back the same way.
        TypeCombo.SelectedIndex = note.IsForCustomer ? 0 : 1;
        GSTApplicableCheck.IsChecked = note.IsGSTApplicable;
        ReasonText.Text = note.Reason;
        PartyDocNoText.Text = note.Reference ?? string.Empty;
        RoundingText.Text = note.RoundingAmount.ToString();
        _lines.Clear();
        // Stored items are copied into fresh line objects with their change handler attached, so
        // edits in the grid do not touch the loaded item entities.
        foreach (var item in note.Items)
        {
            var line = new AccountCreditNoteLineItem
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

        NoteNoText.IsReadOnly = true;
        SeriesCombo.IsEnabled = false;
    }

    private void PreviewNoteNumber()
    {
        var seriesId = SeriesCombo.SelectedValue as int?;
        AccountingVoucherEntrySupport.PreviewVoucherNumber(
            NoteNoText, _databaseManager, DocumentType.AccountCreditNote, seriesId);
    }

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a new note previews a number; an existing note keeps its stored number when the
        // series selection changes.
        if (_existing == null)
            PreviewNoteNumber();
    }

    private void AddBlankLine()
    {
        var line = new AccountCreditNoteLineItem();
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isRecalculating)
        {
            return;
        }

        // Only inputs to the line arithmetic trigger recalculation; changes to computed fields
        // such as TaxableAmount or NetAmount are ignored.
        if (e.PropertyName is "Qty" or "Rate" or "GSTRate" or "DiscountPercent" or "DiscountAmount")
        {
            RecalculateTotals();
        }
    }

    private void RecalculateLine(AccountCreditNoteLineItem line)
    {
        if (line == null)
            return;

        // Example: Qty 2, Rate 100, 10% discount plus 5 flat gives gross 200, discount 200*10/100
        // + 5 = 25, taxable 175.
        var gross = line.Qty * line.Rate;
        var discount = gross * line.DiscountPercent / 100m + line.DiscountAmount;
        line.TaxableAmount = gross - discount;

        // With GST off, all tax fields are zeroed and the net equals the taxable amount, e.g. 175.
        if (GSTApplicableCheck.IsChecked != true)
        {
            line.CGSTAmount = 0m;
            line.SGSTAmount = 0m;
            line.IGSTAmount = 0m;
            line.GSTAmount = 0m;
            line.NetAmount = line.TaxableAmount;
            return;
        }

        var gstEngine = App.Services.GetRequiredService<IGSTEngine>();
        var isInterState = IsInterState();
        // The tax split comes from the GST engine; inter-state status depends on the selected
        // party and the active firm's GSTIN.
        GSTResult result = gstEngine.ComputeGST(line.TaxableAmount, line.GSTRate, isInterState);

        line.CGSTAmount = result.CGSTAmount;
        line.SGSTAmount = result.SGSTAmount;
        line.IGSTAmount = result.IGSTAmount;
        line.GSTAmount = result.TotalTax;
        line.NetAmount = line.TaxableAmount + line.GSTAmount;
    }

    private bool IsInterState()
    {
        // Without a selected party or master context, lines are treated as intra-state.
        if (PartyCombo.SelectedValue is not int partyId || _masterContext == null)
        {
            return false;
        }

        var firmContext = App.Services.GetRequiredService<IFirmContextService>();
        return TransactionLevyFooterHelper.DetermineInterState(
            _masterContext,
            partyId,
            firmContext.GetActiveFirmGstin());
    }

    private void RecalculateTotals()
    {
        // The named footer text blocks can still be null while the XAML is being initialized, and
        // events raised then must not recalculate.
        if (!_uiReady || SubTotalText == null || GSTAmountText == null || NetAmountText == null)
        {
            return;
        }

        if (_isRecalculating)
        {
            return;
        }

        _isRecalculating = true;
        try
        {
            foreach (var line in _lines)
            {
                RecalculateLine(line);
            }

            // Footer totals include every row, including blank ones, which contribute zero.
            var subTotal = _lines.Sum(l => l.TaxableAmount);
            var gstTotal = _lines.Sum(l => l.GSTAmount);

            SubTotalText.Text = subTotal.ToString("N2");
            GSTAmountText.Text = gstTotal.ToString("N2");

            var rounding = 0m;
            // Unparsable rounding text counts as 0. Example: subtotal 175, GST 0, rounding -0.50
            // gives net 174.50.
            decimal.TryParse(RoundingText.Text, out rounding);

            var net = subTotal + gstTotal + rounding;
            NetAmountText.Text = net.ToString("N2");
        }
        finally
        {
            _isRecalculating = false;
        }
    }

    private void DateText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
    }

    private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }

        if (PartyCombo.SelectedValue is int partyId && _masterContext != null)
        {
            var party = _masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            // Recalculation runs only when the selected id matches a stored party, because the
            // inter-state decision depends on that party.
            if (party != null)
            {
                RecalculateTotals();
            }
        }
    }

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }

        RecalculateTotals();
    }

    private void GSTApplicable_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }

        RecalculateTotals();
    }

    private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred through the dispatcher because at CellEditEnding the edited value has not yet
        // been committed to the bound line item.
        Dispatcher.BeginInvoke(new Action(RecalculateTotals));
    }

    private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
    }

    private void CalculateButton_Click(object sender, RoutedEventArgs e)
    {
        RecalculateTotals();
    }

    private void RoundingText_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }

        RecalculateTotals();
    }

    /// <summary>Opens manual account postings for this credit note.</summary>
    public void OpenAccountPostings()
    {
        const DocumentType documentType = DocumentType.AccountCreditNote;
        // Prefers the id set by the latest save, then the loaded note's id; 0 marks an unsaved
        // note.
        var documentId = _currentDocumentId > 0 ? _currentDocumentId : _existing?.Id ?? 0;
        var invoiceNo = _existing?.NoteNo ?? NoteNoText.Text?.Trim();
        TransactionAccountPostingLauncher.TryOpenForDocument(
            documentType,
            documentId,
            invoiceNo,
            _existing?.NetAmount ?? 0m,
            false,
            this);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcut saves go through the same Save_Click path, so validation and the post-save
        // steps still apply.
        AccountingVoucherEntrySupport.HandleCommonShortcuts(e, () => Save_Click(this, new RoutedEventArgs()), CloseEntry);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate())
            return;

        try
        {
            // Captured before BuildNote, because BuildNote overwrites PartyId on the same instance
            // and reposting needs the old party.
            var previousPartyId = _existing?.PartyId;
            var note = BuildNote();
            var documentSeriesId = SeriesCombo.SelectedValue as int?;
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Null asks the persistence helper to insert; a positive id makes later saves of this
            // screen update the same record.
            var documentId = _currentDocumentId > 0 ? _currentDocumentId : (int?)null;
            var saved = await AccountVoucherPersistenceHelper.SaveCreditNoteAsync(
                yearContext,
                note,
                documentId,
                documentSeriesId);
            // Recording the saved note and id here makes a repeat save update the record rather
            // than create a duplicate.
            _existing = saved;
            _currentDocumentId = saved.Id;
            _isEditMode = true;
            // Reposting runs after the note is stored so accounting entries use the saved id and
            // values.
            await AccountVoucherPersistenceHelper.RepostCreditNoteAsync(
                App.Services.GetRequiredService<IAccountingEngine>(),
                saved,
                previousPartyId);
            // Counter sync follows the save so the next previewed number accounts for the number
            // just used.
            await new DocumentNumberService(_databaseManager).
                SyncCounterFromDocumentsAsync(DocumentType.AccountCreditNote, saved.DocumentSeriesId);

            NoteNoText.Text = saved.NoteNo;

            var postActions = new TransactionEntryPostSaveActions
            {
                ScreenKey = ScreenKey,
                DocumentId = _currentDocumentId,
                SuccessMessage = $"Credit Note saved: {saved.NoteNo}",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry,
                Print = _ => BillPrintResult.Fail("Bill print format is not available for Account Credit Note yet."),
                Export = _ => BillExportResult.Fail("Bill export format is not available for Account Credit Note yet."),
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
            };
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(postActions);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private const string ScreenKey = nameof(AccountCreditNote);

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
        PreviewNoteNumber();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        MasterEditToolbarHelper.ShowVoucherPrintNotAvailable("Account Credit Note");
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Account Credit Note");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDocumentId <= 0)
        {
            MessageBox.Show("Nothing to refresh for a new unsaved note.", "Refresh",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Reloads the note and its items untracked, then rebinds. Old rows are discarded and
            // the new rows get fresh change handlers.
            var note = yearContext.AccountCreditNotes.AsNoTracking()
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == _currentDocumentId);
            if (note == null)
            {
                MessageBox.Show("Credit note not found.", "Refresh",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _existing = note;
            BindExisting(note);
            RecalculateTotals();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool Validate()
    {
        if (PartyCombo.SelectedValue == null)
        {
            MessageBox.Show("Please select a Party.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            PartyCombo.Focus();
            return false;
        }

        // Lines with no positive taxable amount are dropped by BuildNote, so at least one such
        // line must exist.
        if (!_lines.Any(l => l.TaxableAmount > 0))
        {
            MessageBox.Show("Please add at least one line item with amount.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Sums NetAmount over every row. This can be zero even with positive lines, for example
        // when discounts exceed gross on other rows.
        if (_lines.Sum(l => l.NetAmount) == 0)
        {
            MessageBox.Show("Total amount cannot be zero.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private AccountCreditNote BuildNote()
    {
        var note = _existing ?? new AccountCreditNote();
        // An unparsable date falls back to today instead of failing the save.
        note.NoteDate = DateTime.TryParse(DateText.Text, out var nd) ? nd : DateTime.Today;
        note.PartyId = PartyCombo.SelectedValue as int? ?? 0;
        note.IsForCustomer = TypeCombo.SelectedIndex == 0;
        // An indeterminate checkbox is treated as GST-applicable.
        note.IsGSTApplicable = GSTApplicableCheck.IsChecked ?? true;
        note.Reason = ReasonText.Text ?? string.Empty;
        note.Reference = PartyDocNoText.Text.Trim();
        note.DocumentSeriesId = SeriesCombo.SelectedValue as int?;

        if (PartyCombo.SelectedValue is int partyId && _masterContext != null)
        {
            var party = _masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
            {
                note.PartyGSTIN = party.GSTIN;
                // The party GSTIN and inter-state flag are stored only when the selected party
                // still exists in the master data.
                note.IsInterState = IsInterState();
            }
        }

        note.SubTotal = _lines.Sum(l => l.TaxableAmount);
        note.CGSTAmount = _lines.Sum(l => l.CGSTAmount);
        note.SGSTAmount = _lines.Sum(l => l.SGSTAmount);
        note.IGSTAmount = _lines.Sum(l => l.IGSTAmount);
        // The total tax is rebuilt from the component sums rather than from each line's GSTAmount.
        note.TotalGSTAmount = note.CGSTAmount + note.SGSTAmount + note.IGSTAmount;

        decimal.TryParse(RoundingText.Text, out var rounding);
        note.RoundingAmount = rounding;
        // Uses the same formula as the footer: subtotal + tax + rounding.
        note.NetAmount = note.SubTotal + note.TotalGSTAmount + note.RoundingAmount;

        // Replaces the item list with new entities built from rows with a positive taxable amount,
        // so blank rows are never saved.
        note.Items = _lines.Where(l => l.TaxableAmount > 0).Select(l => new AccountCreditNoteItem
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
        }).ToList();

        return note;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseEntry();

    private void CloseEntry()
    {
        // Closing is delegated to the MDI host, which is also passed the close callback.
        MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
    }
}
