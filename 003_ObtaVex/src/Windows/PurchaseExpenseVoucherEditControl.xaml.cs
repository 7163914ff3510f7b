/*
 * A WPF user control for entering or editing a purchase expense voucher. On load it fills the
 * series and party lists. It then either binds an existing voucher or starts a new one with
 * today's date and two blank lines. Any change to quantity, rate, discount, GST rate, the GST
 * checkbox, the party or the rounding recomputes every line and the footer totals. Saving builds
 * the entity from the form, persists it, reposts its accounting and syncs the number counter.
 * _uiReady holds recalculation off until loading finishes, and _isRecalculating stops the line
 * updates from re-entering it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows;

public partial class PurchaseExpenseVoucherEditControl : UserControl, ITransactionPostingSource
{
    /// <summary>
    /// The voucher shown in the form, or null for a new entry. It is replaced by the saved or
    /// refreshed entity, and BuildVoucher writes the form values into this same instance when it is
    /// set.
    /// </summary>
    private PurchaseExpenseVoucher? _existing;
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Grid rows. Every row added by AddBlankLine or BindExisting is subscribed to
    /// Line_PropertyChanged so that input edits drive the totals.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PurchaseExpenseVoucherLineItem> _lines = new();
    private bool _isEditMode;
    /// <summary>
    /// Zero until the voucher is first saved. While it is zero, the save helper receives null as
    /// the id.
    /// </summary>
    private int _currentDocumentId;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Opened in UserControl_Loaded and kept for the control's lifetime for party, account-name and
    /// inter-state lookups. It stays null until then.
    /// </summary>
    private MasterDbContext? _masterContext;
    /// <summary>
    /// Stays false while the form is being populated, so selection, checkbox and text events raised
    /// during loading skip recalculation.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Re-entrancy guard, because RecalculateLine writes computed amounts back into the lines,
    /// which raise PropertyChanged.
    /// </summary>
    private bool _isRecalculating;
    /// <summary>
    /// Loaded can fire more than once for a WPF control. This flag keeps the navigation helper from
    /// being wired twice.
    /// </summary>
    private bool _navigationWired;

    /// <summary>
    /// Key shared by the print-checkbox default and the post-save actions for this screen.
    /// </summary>
    private const string ScreenKey = "PurchaseExpense";

    public PurchaseExpenseVoucherEditControl(
        IDatabaseManager databaseManager,
        PurchaseExpenseVoucher? existing = null,
        Action? onSaveCallback = null,
        Action? onCloseCallback = null)
    {
        // The grid and checkbox setup must come after InitializeComponent, because the named
        // controls exist only from then on.
        InitializeComponent();
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(ItemsGrid, "PurchaseExpenseVoucherEntry");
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
        // The year context is disposed when this handler ends, while the master context is kept in
        // a field for later lookups.
        using var context = _databaseManager.GetActiveYearContext();
        // The schema check runs before any series are read from this context.
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
        _masterContext = _databaseManager.GetMasterContext();

        // PreviewVoucherNumber is passed as a callback so the series helper can refresh the
        // displayed number.
        AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, context, DocumentType.PurchaseExpense, PreviewVoucherNumber);
        AccountingVoucherEntrySupport.LoadParties(PartyCombo, _masterContext);
        WireNavigation();

        // A new entry gets today's date, a previewed number and two empty lines. _uiReady is set
        // before RecalculateTotals, which would otherwise return without doing anything.
        if (_existing == null)
        {
            DateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewVoucherNumber();
            VoucherNoText.IsReadOnly = true;
            AddBlankLine();
            AddBlankLine();
            _uiReady = true;
            RecalculateTotals();
            return;
        }

        BindExisting(_existing);
        _uiReady = true;
        RecalculateTotals();
    }

    private void WireNavigation()
    {
        // Skipped when wiring has already happened or when the master context is missing.
        if (_navigationWired || _masterContext == null)
        {
            return;
        }

        _navigationWired = true;
        AccountVoucherEntryNavigationHelper.Wire(new AccountVoucherEntryNavigationHelper.WireOptions
        {
            Root = this,
            MasterContext = _masterContext,
            DateText = DateText,
            PartyDocNoText = PartyDocNoText,
            SeriesCombo = SeriesCombo,
            PartyCombo = PartyCombo,
            GstApplicableCheck = GSTApplicableCheck,
            RcmCheck = RCMCheck,
            PaymentModeCombo = PaymentModeCombo,
            ItemsGrid = ItemsGrid,
            EditableColumns = AccountVoucherEntryNavigationHelper.PurchaseExpenseEditableColumns,
            GetCurrentLine = () => ItemsGrid.CurrentItem ?? ItemsGrid.SelectedItem,
            OnHsnPicked = (line, code) =>
            {
                // GetCurrentLine returns an object (the current or selected grid item), so each
                // callback checks the row type before writing to it.
                if (line is PurchaseExpenseVoucherLineItem value)
                {
                    value.HSNCode = code;
                }
            },
            OnGstPicked = (line, rate) =>
            {
                if (line is PurchaseExpenseVoucherLineItem value)
                {
                    value.GSTRate = rate;
                    // Only a GST rate pick changes amounts, so only this callback recalculates;
                    // HSN and account picks do not.
                    RecalculateTotals();
                }
            },
            OnExpenseAccountPicked = (line, accountId, accountName) =>
            {
                if (line is PurchaseExpenseVoucherLineItem value)
                {
                    value.ExpenseAccountId = accountId;
                    value.ExpenseAccountName = accountName;
                }
            },
            EnsureBlankLine = () =>
            {
                // A line is added only when the grid is empty or every line already has a positive
                // taxable amount. With amounts 100 and 250 a line is added; with 100 and 0 nothing
                // is added, because an unfilled row already exists.
                if (_lines.Count == 0 || _lines.All(l => l.TaxableAmount > 0))
                {
                    AddBlankLine();
                }
            }
        });
    }

    private void BindExisting(PurchaseExpenseVoucher voucher)
    {
        VoucherNoText.Text = voucher.VoucherNo;
        DateText.Text = DateEntryService.ToDisplayString(voucher.VoucherDate);
        // Passing isEditMode as true marks the series selection as belonging to a saved voucher.
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, voucher.DocumentSeriesId, isEditMode: true);
        PartyCombo.SelectedValue = voucher.PartyId;
        GSTApplicableCheck.IsChecked = voucher.IsGSTApplicable;
        RCMCheck.IsChecked = voucher.IsRCM;
        // The payment mode is stored as the combo box index, so the order of the combo items must
        // match the stored values.
        PaymentModeCombo.SelectedIndex = voucher.PaymentMode;
        NarrationText.Text = voucher.Narration;
        PartyDocNoText.Text = voucher.Reference ?? string.Empty;
        RoundingText.Text = voucher.RoundingAmount.ToString();

        // Expense account names are looked up in the Parties table by id. An id of zero or less,
        // or an id with no match, gets an empty name.
        var accountNames = _masterContext!.Parties.AsNoTracking().ToDictionary(p => p.Id, p => p.Name);
        // Old rows are dropped and new ones subscribed, which matters when Refresh rebinds. The
        // stored amounts are copied, but the caller's RecalculateTotals recomputes them from the
        // line inputs.
        _lines.Clear();
        foreach (var item in voucher.Items)
        {
            var line = new PurchaseExpenseVoucherLineItem
            {
                ExpenseAccountId = item.ExpenseAccountId,
                ExpenseAccountName = item.ExpenseAccountId > 0 && accountNames.TryGetValue(item.ExpenseAccountId, out var name)
                    ? name
                    : string.Empty,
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

        // A saved voucher keeps its number and series, so both controls are locked.
        VoucherNoText.IsReadOnly = true;
        SeriesCombo.IsEnabled = false;
    }

    private void PreviewVoucherNumber()
    {
        // The selected series id is passed as null when nothing, or a non-int value, is selected.
        AccountingVoucherEntrySupport.PreviewVoucherNumber(
            VoucherNoText,
            _databaseManager,
            DocumentType.PurchaseExpense,
            SeriesCombo.SelectedValue as int?);
    }

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only new vouchers preview a number; an existing voucher keeps the one it was saved with.
        if (_existing == null)
        {
            PreviewVoucherNumber();
        }
    }

    private void AddBlankLine()
    {
        var line = new PurchaseExpenseVoucherLineItem();
        // Without this subscription, edits to this row would not update the totals.
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes raised while RecalculateTotals is writing computed amounts are ignored.
        if (_isRecalculating)
        {
            return;
        }

        // Only input properties trigger a recalculation. Computed ones such as TaxableAmount or
        // NetAmount are written by RecalculateLine and do not.
        if (e.PropertyName is nameof(PurchaseExpenseVoucherLineItem.Qty)
            or nameof(PurchaseExpenseVoucherLineItem.Rate)
            or nameof(PurchaseExpenseVoucherLineItem.GSTRate)
            or nameof(PurchaseExpenseVoucherLineItem.DiscountPercent)
            or nameof(PurchaseExpenseVoucherLineItem.DiscountAmount))
        {
            RecalculateTotals();
        }
    }

    private void RecalculateLine(PurchaseExpenseVoucherLineItem line)
    {
        if (line == null)
        {
            return;
        }

        // Both discounts apply together. For example, qty 2 at rate 500 with 10% and 50 gives
        // gross 1000, a discount of 100 + 50 = 150, and a taxable amount of 850.
        var gross = line.Qty * line.Rate;
        var discount = gross * line.DiscountPercent / 100m + line.DiscountAmount;
        line.TaxableAmount = gross - discount;

        // A null checkbox state counts as unchecked here. In that case all tax is zero and the net
        // amount equals the taxable amount.
        if (GSTApplicableCheck.IsChecked != true)
        {
            line.CGSTAmount = line.SGSTAmount = line.IGSTAmount = line.GSTAmount = 0m;
            line.NetAmount = line.TaxableAmount;
            return;
        }

        // The GST engine and the inter-state flag are resolved again for each line on every
        // recalculation.
        var gstEngine = App.Services.GetRequiredService<IGSTEngine>();
        var isInterState = IsInterState();
        var gst = gstEngine.ComputeGST(line.TaxableAmount, line.GSTRate, isInterState);
        line.CGSTAmount = gst.CGSTAmount;
        line.SGSTAmount = gst.SGSTAmount;
        line.IGSTAmount = gst.IGSTAmount;
        line.GSTAmount = gst.TotalTax;
        // The net amount is the taxable amount plus the engine's total tax.
        line.NetAmount = line.TaxableAmount + line.GSTAmount;
    }

    private bool IsInterState()
    {
        // With no party selected, or before the master context is loaded, the line is treated as
        // intra-state.
        if (PartyCombo.SelectedValue is not int partyId || _masterContext == null)
        {
            return false;
        }

        // The party id and the active firm's GSTIN are passed to the helper, which decides whether
        // the supply is inter-state.
        var firmContext = App.Services.GetRequiredService<IFirmContextService>();
        return TransactionLevyFooterHelper.DetermineInterState(
            _masterContext,
            partyId,
            firmContext.GetActiveFirmGstin());
    }

    private void RecalculateTotals()
    {
        // Skipped before loading finishes, while the footer text blocks are not yet created, or
        // when a recalculation is already running.
        if (!_uiReady || SubTotalText is null || GSTAmountText is null || NetAmountText is null || _isRecalculating)
        {
            return;
        }

        // The flag stays set while lines are rewritten and is cleared in finally, so an exception
        // cannot leave recalculation blocked.
        _isRecalculating = true;
        try
        {
            foreach (var line in _lines)
            {
                RecalculateLine(line);
            }

            // Blank lines add zero to both sums.
            var subTotal = _lines.Sum(l => l.TaxableAmount);
            var totalGst = _lines.Sum(l => l.GSTAmount);
            SubTotalText.Text = subTotal.ToString("N2");
            GSTAmountText.Text = totalGst.ToString("N2");

            decimal rounding = 0;
            // Rounding text that does not parse counts as 0. For example, a subtotal of 850, GST
            // of 153 and rounding of -3 give a net of 1000.
            decimal.TryParse(RoundingText.Text, out rounding);
            var net = subTotal + totalGst + rounding;
            NetAmountText.Text = net.ToString("N2");
        }
        finally
        {
            _isRecalculating = false;
        }
    }

    private void DateText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter moves focus to the party only when the date parses under the current culture;
        // otherwise focus stays on the date.
        if (e.Key == Key.Enter && DateTime.TryParse(DateText.Text, out _))
        {
            PartyCombo.Focus();
        }
    }

    private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }

        // Recalculation runs only when the chosen id exists in Parties, because the party decides
        // the inter-state split of GST.
        if (PartyCombo.SelectedValue is int partyId &&
            _masterContext?.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId) is not null)
        {
            RecalculateTotals();
        }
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
        // CellEditEnding fires before the edited value reaches the bound line. Queuing the
        // recalculation on the dispatcher lets that commit happen first.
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
    
    public void OpenAccountPostings()
    {
        // The id prefers the saved document id, and the voucher number falls back to the text box.
        // The amount comes only from the stored voucher, so it is 0 for an unsaved entry.
        TransactionAccountPostingLauncher.TryOpenForDocument(
            DocumentType.PurchaseExpense,
            _currentDocumentId > 0 ? _currentDocumentId : _existing?.Id ?? 0,
            _existing?.VoucherNo ?? VoucherNoText.Text?.Trim(),
            _existing?.NetAmount ?? 0m,
            isPurchaseBill: true,
            context: this);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The save shortcut calls Save_Click directly, so it gets the same validation and error
        // handling as the button.
        AccountingVoucherEntrySupport.HandleCommonShortcuts(e, () => Save_Click(this, new RoutedEventArgs()), CloseEntry);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate())
        {
            return;
        }

        try
        {
            // The previous party and cash/bank ids are captured before BuildVoucher overwrites
            // _existing in place, so the repost still receives the old values.
            var oldPartyId = _existing?.PartyId;
            var oldCashBankPartyId = _existing?.CashBankPartyId;
            var voucher = BuildVoucher();
            var seriesId = SeriesCombo.SelectedValue as int?;
            using var yearContext = _databaseManager.GetActiveYearContext();

            // A zero document id is passed as null, which marks the save as a new voucher.
            var saved = await AccountVoucherPersistenceHelper.SaveExpenseVoucherAsync(
                yearContext, voucher, _currentDocumentId > 0 ? _currentDocumentId : null, seriesId);
            // The control points at the saved record before reposting. If reposting then fails,
            // the next save updates this record instead of creating another.
            _existing = saved;
            _currentDocumentId = saved.Id;
            _isEditMode = true;
            await AccountVoucherPersistenceHelper.RepostExpenseVoucherAsync(
                App.Services.GetRequiredService<IAccountingEngine>(),
                saved,
                oldPartyId,
                oldCashBankPartyId);

            // After saving, the counter for this series is synced from the stored documents.
            await new DocumentNumberService(_databaseManager).SyncCounterFromDocumentsAsync(
                DocumentType.PurchaseExpense,
                saved.DocumentSeriesId);

            VoucherNoText.Text = saved.VoucherNo;

            // Print and export always report failure for this voucher type, and print is requested
            // only when the checkbox is ticked.
            var afterSave = new TransactionEntryPostSaveActions
            {
                ScreenKey = ScreenKey,
                DocumentId = _currentDocumentId,
                SuccessMessage = $"Expense Voucher saved: {saved.VoucherNo}",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry,
                Print = _ => BillPrintResult.Fail("Bill print format is not available for Expense Voucher yet."),
                Export = _ => BillExportResult.Fail("Bill export format is not available for Expense Voucher yet."),
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true
            };
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(afterSave);
        }
        catch (Exception ex)
        {
            // A failure at any step is shown here, and any state already updated by earlier steps
            // is kept.
            MessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetForNewEntry()
    {
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, ScreenKey);
        _existing = null;
        _currentDocumentId = 0;
        _isEditMode = false;
        PartyCombo.SelectedValue = null;
        PartyDocNoText.Text = string.Empty;
        NarrationText.Text = string.Empty;
        RoundingText.Text = "0.00";
        GSTApplicableCheck.IsChecked = true;
        RCMCheck.IsChecked = false;
        DateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
        SeriesCombo.IsEnabled = true;
        VoucherNoText.IsReadOnly = true;
        // The lines are cleared but, unlike a fresh load, no blank lines are added here.
        _lines.Clear();
        // The series combo is re-enabled above, so the previewed number follows the current series
        // selection.
        PreviewVoucherNumber();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        MasterEditToolbarHelper.ShowVoucherPrintNotAvailable("Expense Voucher");
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Expense Voucher");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // An unsaved voucher has no stored record to reload.
        if (_currentDocumentId <= 0)
        {
            MessageBox.Show("Nothing to refresh for a new unsaved voucher.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var context = _databaseManager.GetActiveYearContext();
            // The voucher and its items are read without tracking and then bound.
            // RecalculateTotals then recomputes the line amounts from their inputs.
            var fresh = context.PurchaseExpenseVouchers
                .AsNoTracking()
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == _currentDocumentId);

            if (fresh == null)
            {
                MessageBox.Show("Expense voucher not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _existing = fresh;
            BindExisting(fresh);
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
            MessageBox.Show("Please select a Supplier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            PartyCombo.Focus();
            return false;
        }

        // At least one line must have a positive taxable amount.
        if (!_lines.Any(l => l.TaxableAmount > 0))
        {
            MessageBox.Show("Please add at least one line item with amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Every line with a positive amount needs an expense account. Lines with zero or negative
        // amounts are not checked, and BuildVoucher leaves them out.
        var missing = _lines.FirstOrDefault(l => l.TaxableAmount > 0 && l.ExpenseAccountId <= 0);
        if (missing != null)
        {
            MessageBox.Show("Select expense account (F1 on Account column) for each line.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private PurchaseExpenseVoucher BuildVoucher()
    {
        // The existing entity is reused when there is one, so the form values are written into the
        // same instance the control holds.
        var voucher = _existing ?? new PurchaseExpenseVoucher();
        // A date that does not parse falls back to today.
        voucher.VoucherDate = DateTime.TryParse(DateText.Text, out var dt) ? dt : DateTime.Today;
        voucher.PartyId = (int)(PartyCombo.SelectedValue ?? 0);
        voucher.IsGSTApplicable = GSTApplicableCheck.IsChecked ?? true;
        voucher.IsRCM = RCMCheck.IsChecked ?? false;
        voucher.PaymentMode = PaymentModeCombo.SelectedIndex;
        voucher.Narration = NarrationText.Text;
        voucher.Reference = PartyDocNoText.Text.Trim();
        voucher.DocumentSeriesId = SeriesCombo.SelectedValue as int?;

        // The GSTIN and inter-state flag are set only when the selected party is found. Otherwise
        // they keep whatever values they already had.
        if (PartyCombo.SelectedValue is int partyId && _masterContext != null)
        {
            var party = _masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
            {
                voucher.PartyGSTIN = party.GSTIN;
                voucher.IsInterState = IsInterState();
            }
        }

        voucher.SubTotal = _lines.Sum(l => l.TaxableAmount);
        voucher.CGSTAmount = _lines.Sum(l => l.CGSTAmount);
        voucher.SGSTAmount = _lines.Sum(l => l.SGSTAmount);
        voucher.IGSTAmount = _lines.Sum(l => l.IGSTAmount);
        // The total GST is the sum of the three parts, not the sum of each line's GSTAmount.
        voucher.TotalGSTAmount = voucher.CGSTAmount + voucher.SGSTAmount + voucher.IGSTAmount;

        decimal rounding = 0;
        // Rounding is parsed the same way as in RecalculateTotals, so the saved net matches the
        // footer once totals are current.
        decimal.TryParse(RoundingText.Text, out rounding);
        voucher.RoundingAmount = rounding;
        voucher.NetAmount = voucher.SubTotal + voucher.TotalGSTAmount + voucher.RoundingAmount;

        // The item list is replaced as a whole and keeps only lines with a positive taxable
        // amount.
        voucher.Items = _lines.Where(l => l.TaxableAmount > 0).Select(l => new PurchaseExpenseVoucherItem
        {
            ExpenseAccountId = l.ExpenseAccountId,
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

        return voucher;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseEntry();
    }

    private void CloseEntry()
    {
        // The close callback is handed to the MDI helper together with this control.
        MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
    }
}
