/*
 * Hosts a grid screen that enters several receipt or payment vouchers at once, or edits one loaded
 * voucher, with each grid row being one party line that carries its cash/bank mode, amounts and
 * bill allocations. Control moves from the header combos (series, salesman) into the line grid.
 * There Enter/Tab, F1 and F2 drive the party and cash/bank pickers and a modal bill-allocation
 * picker, and each change refreshes the footer pending/adjusted bill grids and the totals. Shared
 * state lives in instance fields: _lines backs the grid, _pendingBills/_adjustedBills back the
 * footer grids, and flags such as _headerReady, _gridHelpOpen and _billPickerOpen stop dialogs and
 * focus moves from re-entering. UserControl_Loaded must run before the grid is used, because it
 * opens the master context, the number service and the settings that most handlers depend on. On
 * save, lines with a party and an amount become DTOs and are either saved as a batch or, for one
 * edited voucher, sent as an update.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using AppServices = ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class MultiVoucherEditControl : UserControl, ITransactionPostingSource
{
    /// <summary>
    /// Created once by EnsureLiveSettings and handed ApplyEntrySettings as its callback, so the
    /// same method that applies settings at load is the one it is given to re-run.
    /// </summary>
    private TransactionEntryLiveSettings? _liveSettings;
    /// <summary>
    /// Maps the header setting keys "Series" and "Salesman" to their combos. Together with
    /// _voucherHeaderFieldSettings it feeds GetVisibleVoucherHeaderFields, which returns an empty
    /// array while either field is still null.
    /// </summary>
    private Dictionary<string, FrameworkElement>? _voucherHeaderFieldMap;
    private IReadOnlyList<EntryFieldSetting>? _voucherHeaderFieldSettings;
    private List<EntryFieldSetting> _lineColumnSettings = new();
    private List<EntryFieldSetting> _footerSettings = new();
    /// <summary>
    /// True while a party or cash/bank picker dialog is open. RequestGridAutoHelp and both
    /// Show...HelpForLine methods return early while it is set, so a second picker cannot open over
    /// the first.
    /// </summary>
    private bool _gridHelpOpen;
    /// <summary>
    /// Combined mode shows the Side column and lets each line be credit or debit. Navigation,
    /// amount mirroring, edit blocking and voucher-number peeking all branch on this flag.
    /// </summary>
    private readonly bool _isCombinedMode;
    /// <summary>
    /// Footer grid sources: bills of the current line's party still pending after this line's
    /// allocations, and bills this line adjusts. ApplyFooterBillRowsAsync replaces their contents
    /// as a whole.
    /// </summary>
    private readonly ObservableCollection<FooterBillRow> _pendingBills = new();
    private readonly ObservableCollection<FooterBillRow> _adjustedBills = new();
    /// <summary>
    /// Becomes true once the header step is finished, or at once in edit mode. OnHeaderCompleted
    /// uses it to move focus into the grid only once, and the salesman auto-help stops opening
    /// after it.
    /// </summary>
    private bool _headerReady;
    /// <summary>
    /// Short/excess account sent with every line's DTO. SetupHeaderFields starts it from the system
    /// default. When editing, the loaded voucher's account replaces it, because loading runs after
    /// header setup in UserControl_Loaded.
    /// </summary>
    private int? _headerShortExcessPartyId;
    private List<DocumentSeries> _seriesList = new();

    /// <summary>
    /// Rows of the line grid. Each row added here gets Line_PropertyChanged attached, so amount and
    /// mode edits update bank-field visibility and footer totals.
    /// </summary>
    private readonly ObservableCollection<MultiVoucherLineItem> _lines = new();
    private readonly DocumentType _documentType;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly MultiVoucherSaveService _saveService;
    private readonly OutstandingBillService _outstandingBillService;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    private bool _isEditMode;
    /// <summary>
    /// Id of the last document saved in this session; for a batch it is the last voucher of the
    /// batch. ResolveCurrentVoucherId falls back to it for print, preview, export and postings when
    /// not editing. Zero means nothing has been saved yet.
    /// </summary>
    private int _lastSavedDocumentId;
    /// <summary>
    /// Master database context kept for the life of the screen after Loaded. Pickers, bank-field
    /// checks and grid key handling return early while it is null.
    /// </summary>
    private ObtaVex.Data.MasterDbContext? _masterContext;
    /// <summary>
    /// Selected document series. It drives voucher-number previews, the stock-only bill scope, the
    /// manual-number seed and the saved DTOs. SaveAsync refuses to save while it is not positive.
    /// </summary>
    private int? _seriesId;
    private int? _salesmanId;
    private AppServices.DocumentNumberService? _documentNumberService;
    /// <summary>
    /// Stops TryOpenBillPickerAsync from opening a second modal picker. That method releases it in
    /// its finally block.
    /// </summary>
    private bool _billPickerOpen;
    /// <summary>
    /// True only while NavigateToRemarkAsync calls BeginEdit on the remark cell. This lets
    /// LinesGrid_BeginningEdit pass that edit through instead of redirecting it back to the bill
    /// picker.
    /// </summary>
    private bool _remarkEditAfterPicker;

    /// <summary>
    /// Raised after a successful save with the last saved document id and the earliest and latest
    /// line dates, so a listing can refresh to that date range.
    /// </summary>
    public event Action<int, DateTime, DateTime>? VouchersSaved;

    /// <summary>Line under focus—prefer <see cref="LinesGrid.CurrentCell"/> while in edit mode.</summary>
    private MultiVoucherLineItem? GetCurrentLine() =>
        LinesGrid.CurrentCell.Item as MultiVoucherLineItem
        ?? LinesGrid.SelectedItem as MultiVoucherLineItem
        ?? LinesGrid.CurrentItem as MultiVoucherLineItem
        ?? _lines.FirstOrDefault();

    /// <summary>
    /// Undoes every bill-adjustment decision on a line: allocations, chosen bill, advance and the
    /// offered/skipped/resolved flags. After this, the next Enter on the amount or remark can offer
    /// the picker again.
    /// </summary>
    private async System.Threading.Tasks.Task ClearAdjustmentForLineAsync(MultiVoucherLineItem line)
    {
        line.BillAllocations.Clear();
        line.BillNo = null;
        line.BillAdjustmentOffered = false;
        line.BillAdjustmentSkipped = false;
        line.BillAdjustmentResolved = false;
        line.AdvanceAmount = 0;

        // Drop the "Ag:" / "No Adjustment" marker so the line returns to its pristine remark.
        if ((line.Remark?.StartsWith("Ag:", StringComparison.OrdinalIgnoreCase) ?? false)
            || (line.Remark?.StartsWith("No Adjustment", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            line.Remark = null;
        }

        // The footer grids are rebuilt first so the freed bills show as pending again. Totals and
        // the row tint then follow the cleared remark and allocations.
        await RefreshFooterBillsAsync(line);
        RecalculateFooter();
        RefreshLineHighlight(line);
    }

    /// <summary>
    /// Entry point for the toolbar button and for F2 outside the grid. It checks the line, its
    /// party and its party amount, showing a message for the first one missing. It then clears the
    /// skipped/offered flags and opens the picker forced, so it opens even when the settings would
    /// not offer it.
    /// </summary>
    private async System.Threading.Tasks.Task OpenBillAdjustmentForCurrentLineAsync(bool force = true)
    {
        var line = GetCurrentLine();
        if (line == null)
        {
            MessageBox.Show("Select a voucher line first.", "Bill Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (line.PartyId is not > 0)
        {
            MessageBox.Show("Select a party before adjusting bills.", "Bill Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var partyAmount = GetPartyAmount(line);
        if (partyAmount <= 0)
        {
            MessageBox.Show("Enter the party amount before adjusting bills.", "Bill Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        line.BillAdjustmentSkipped = false;
        line.BillAdjustmentOffered = false;
        // Resets the open-picker guard before the call, because TryOpenBillPickerAsync returns
        // without showing anything while the guard is set.
        _billPickerOpen = false;
        await TryOpenBillPickerAsync(line, partyAmount, force: true);
    }

    private async void AdjustBills_Click(object sender, RoutedEventArgs e)
    {
        await OpenBillAdjustmentForCurrentLineAsync();
    }

    /// <summary>
    /// Does nothing when the line has no allocations. Otherwise it asks for confirmation first,
    /// since the allocation work on the line is lost.
    /// </summary>
    private async void ClearAdjustment_Click(object sender, RoutedEventArgs e)
    {
        var line = GetCurrentLine();
        if (line == null || line.BillAllocations.Count == 0)
        {
            return;
        }

        if (MessageBox.Show("Clear all bill adjustments on this line?", "Clear Adjustment",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await ClearAdjustmentForLineAsync(line);
    }

    /// <summary>
    /// Builds the picker list: outstanding receivable bills (receipt) or payable bills (payment) of
    /// the party as of the line date. The edited voucher's id is passed for exclusion, and the bill
    /// scope comes from the selected series.
    /// </summary>
    private async Task<List<OutstandingBillPickerSource>> BuildBillPickerSourcesAsync(
        MultiVoucherLineItem line,
        int partyId,
        int? excludeReceiptId,
        int? excludePaymentId)
    {
        var stockOnlyScope = TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, _seriesId);
        var entries = _documentType == DocumentType.Receipt
            ? await _outstandingBillService.GetReceivableBillsAsync(
                partyId,
                line.EntryDate,
                excludeReceiptId,
                excludePaymentId,
                stockOnlyScope)
            : await _outstandingBillService.GetPayableBillsAsync(
                partyId,
                line.EntryDate,
                excludeReceiptId,
                excludePaymentId,
                stockOnlyScope);

        List<OutstandingBillPickerSource> bills = entries
            .Select(b => new OutstandingBillPickerSource
            {
                BillNo = b.BillNo,
                BillDate = b.BillDate,
                BillAmount = b.BillAmount,
                ReceivedAmount = b.ReceivedAmount,
                PendingAmount = b.PendingAmount,
                Days = b.Days,
                Age = b.Age
            })
            .ToList();

        // Allocations already on the line whose bill is missing from the outstanding list are
        // added as extra rows. Their bill and pending amounts equal the allocated amount, so the
        // picker can still show them when ApplyExistingAllocations is used. Bill numbers are
        // compared case-insensitively.
        var knownBillNos = new HashSet<string>(bills.Select(s => s.BillNo), StringComparer.OrdinalIgnoreCase);
        foreach (var existing in line.BillAllocations)
        {
            if (!knownBillNos.Contains(existing.BillNumber))
            {
                bills.Add(new OutstandingBillPickerSource
                {
                    BillNo = existing.BillNumber,
                    BillDate = existing.BillDate,
                    BillAmount = existing.AllocatedAmount,
                    PendingAmount = existing.AllocatedAmount
                });
            }
        }

        return bills.OrderBy(b => b.BillDate).ThenBy(b => b.BillNo).ToList();
    }

    /// <summary>
    /// Swaps the footer collections' contents on the dispatcher thread, because those collections
    /// are bound to PendingBillsGrid and AdjustedBillsGrid. The returned task completes once the
    /// swap has run.
    /// </summary>
    private Task ApplyFooterBillRowsAsync(
        IReadOnlyList<FooterBillRow> pending,
        IReadOnlyList<FooterBillRow> adjusted) =>
        Dispatcher.InvokeAsync(() =>
        {
            _pendingBills.Clear();
            _adjustedBills.Clear();
            foreach (var row in pending)
            {
                _pendingBills.Add(row);
            }

            foreach (var row in adjusted)
            {
                _adjustedBills.Add(row);
            }
        }).Task;

    /// <summary>
    /// Deferred to Loaded priority so the row for the loaded line exists before the current cell is
    /// set, the grid scrolls to the party column, and the footer and tint are refreshed.
    /// </summary>
    private void ScheduleEditLinePresentation(MultiVoucherLineItem line)
    {
        Dispatcher.BeginInvoke(async () =>
        {
            // The lines may have been cleared, for example by a reset, before this deferred work
            // runs.
            if (_lines.Count == 0)
            {
                return;
            }

            LinesGrid.CurrentCell = new DataGridCellInfo(line, PartyColumn);
            LinesGrid.ScrollIntoView(line, PartyColumn);
            await RefreshFooterBillsAsync(line);
            RecalculateFooter();
            RefreshLineHighlight(line);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Narration saved with the voucher—party-wise bill allocation summary.</summary>
    private string BuildPartyNarration(MultiVoucherLineItem line)
    {
        // Always derive Ag:/Against from current allocations + AdvanceAmount so partial
        // allocation, Advance (Ag:...), and No Adjustment (Remark) stay in sync on save.
        ApplyBillAdjustmentRemark(line);

        // A non-blank remark is saved trimmed, whether it was just written from allocations or
        // typed by the user.
        if (!string.IsNullOrWhiteSpace(line.Remark))
        {
            return line.Remark.Trim();
        }

        if (line.IsBillToBill)
        {
            // A Bill-to-Bill line with an amount but no allocations and no advance is turned
            // wholly into advance, so the saved narration still states how the amount was treated.
            // For example, a party amount of 5,000 with no bills sets AdvanceAmount to 5,000
            // before the remark is rebuilt.
            var partyAmount = GetPartyAmount(line);
            if (partyAmount > 0 && line.AdvanceAmount <= 0 && line.BillAllocations.Count == 0)
            {
                line.AdvanceAmount = partyAmount;
            }

            ApplyBillAdjustmentRemark(line);
        }

        return line.Remark?.Trim() ?? string.Empty;
    }

    private void LinesGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // The grid prepares rows repeatedly as it recycles containers, so the handler is detached
        // before it is attached, leaving one subscription per row.
        e.Row.Loaded -= LinesGridRow_Loaded;
        e.Row.Loaded += LinesGridRow_Loaded;
        // A row that is already loaded will not raise Loaded again, so it is tinted at once.
        if (e.Row.IsLoaded && e.Row.Item is MultiVoucherLineItem line)
        {
            ApplyLineCellHighlights(e.Row, line);
        }
    }

    private void LinesGridRow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGridRow row && row.Item is MultiVoucherLineItem line)
        {
            ApplyLineCellHighlights(row, line);
        }
    }

    /// <summary>Re-apply row tints after party/remark/cash changes (WPF row loaded alone is not enough).</summary>
    private void RefreshLineHighlight(MultiVoucherLineItem line)
    {
        // ApplicationIdle runs this after pending bindings and layout, when the row container
        // reflects the new values. A row scrolled out of view has no container and is skipped;
        // LoadingRow tints it when it is realised.
        Dispatcher.BeginInvoke(() =>
        {
            if (LinesGrid.ItemContainerGenerator.ContainerFromItem(line) is DataGridRow row)
            {
                ApplyLineCellHighlights(row, line);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void ApplyLineCellHighlights(DataGridRow row, MultiVoucherLineItem line)
    {
        try
        {
            // Remark tint: the unadjusted-remark check receives the balance type and the amount
            // left unallocated. For example, a party amount of 1,000 with allocations of 600
            // passes 400.
            var lineAmount = GetPartyAmount(line);
            var unadjusted = VoucherListHighlightHelper.HasUnadjustedRemark(
                line.IsBillToBill ? BalanceType.BillToBill : BalanceType.OnAccount,
                line.Remark,
                lineAmount - line.BillAllocations.Sum(a => a.AllocatedAmount));
            TintCell(row, RemarkColumn,
                unadjusted ? VoucherListHighlightHelper.UnadjustedRemarkBrush : Brushes.Transparent);

            // The cash/bank cell is tinted only when a mode account is chosen, with separate
            // brushes for cash and bank; otherwise the cell's tint is cleared.
            Brush cashBankBrush = Brushes.Transparent;
            if (line.ModeAccountId is > 0)
            {
                cashBankBrush = line.IsCashMode
                    ? VoucherListHighlightHelper.CashModeBrush
                    : VoucherListHighlightHelper.BankModeBrush;
            }

            TintCell(row, CashBankColumn, cashBankBrush);
        }
        catch
        {
            // Row container not ready yet; will refresh later.
        }
    }

    /// <summary>
    /// A null column leaves the row untouched.
    /// </summary>
    private static void TintCell(DataGridRow row, DataGridColumn? column, Brush brush)
    {
        if (column == null)
        {
            return;
        }

        var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
        if (presenter == null)
        {
            return;
        }

        // Cell containers are indexed in column-collection order, while DisplayIndex follows the
        // on-screen order. So when the cell found at the display position belongs to another
        // column, every generated cell is searched for the right one.
        var cell = presenter.ItemContainerGenerator.ContainerFromIndex(column.DisplayIndex) as DataGridCell;
        if (cell == null || !ReferenceEquals(cell.Column, column))
        {
            for (var i = 0; i < presenter.ItemContainerGenerator.Items.Count; i++)
            {
                if (presenter.ItemContainerGenerator.ContainerFromIndex(i) is DataGridCell candidate
                    && ReferenceEquals(candidate.Column, column))
                {
                    cell = candidate;
                    break;
                }
            }
        }

        if (cell == null)
        {
            return;
        }

        // A transparent brush, or a selected cell, clears the local background instead of setting
        // it. This lets the selection colour show and leaves no stale tint.
        if (brush == Brushes.Transparent || cell.IsSelected)
        {
            cell.ClearValue(Control.BackgroundProperty);
        }
        else
        {
            cell.Background = brush;
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree. It checks each child, then that child's subtree,
    /// before moving to the next sibling, and returns the first match of type T or null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    public MultiVoucherEditControl(
        DocumentType documentType,
        IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine,
        Action? onSaveCallback,
        Action? onCloseCallback,
        bool isCombinedMode = false,
        ReceiptVoucher? editReceipt = null,
        PaymentVoucher? editPayment = null,
        int? seriesId = null,
        int? salesmanId = null)
    {
        InitializeComponent();
        _documentType = documentType;
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
            PrintAfterSaveCheck,
            documentType == DocumentType.Payment ? "Payment" : "Receipt");
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        _saveService = new MultiVoucherSaveService(transactionEngine);
        _outstandingBillService = new OutstandingBillService(databaseManager);
        // Series and salesman come from the explicit arguments first, otherwise from the voucher
        // being edited. The vouchers themselves are loaded later in UserControl_Loaded from Tag,
        // not from these parameters.
        _seriesId = seriesId ?? editReceipt?.DocumentSeriesId ?? editPayment?.DocumentSeriesId;
        _salesmanId = salesmanId ?? editReceipt?.SalesmanId ?? editPayment?.SalesmanId;
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        _isEditMode = editReceipt != null || editPayment != null;
        _isCombinedMode = isCombinedMode;

        InitializeHeaderAndFooterGrids();
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(PendingBillsGrid, ScreenKey + "PendingBills");
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(AdjustedBillsGrid, ScreenKey + "AdjustedBills");
        LinesGrid.ItemsSource = _lines;

        // In edit mode the toolbar shows Save. For a new entry the toolbar keeps its own setting.
        if (_isEditMode)
        {
            EditToolbar.ShowSave = true;
        }

        // Cheque printing applies only to payments, so only the payment screen gets the extra
        // toolbar button.
        if (_documentType == DocumentType.Payment)
        {
            EditToolbar.AddCustomButton(
                "Cheq Print",
                (_, _) => PrintSelectedCheque(),
                "Print the selected payment line on a bank leaf (same layout as Banking → Print Cheques)");
        }
    }

    /// <summary>
    /// Runs the first-time setup inside an active-year context: schema upgrade, master context and
    /// number service, settings, header combos and width fitting. In edit mode it also loads the
    /// voucher held in Tag.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        using (var yearContext = _databaseManager.GetActiveYearContext())
        {
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
            _masterContext = _databaseManager.GetMasterContext();
            _documentNumberService = new DocumentNumberService(_databaseManager);
            EnsureLiveSettings();
            SetupHeaderFields();
            // Loaded can fire again when the control is re-hosted, so the size handler is detached
            // before it is attached.
            SizeChanged -= MultiVoucher_SizeChanged;
            SizeChanged += MultiVoucher_SizeChanged;
            ApplyReceiptPaymentWidthFit();

            // Loads from Tag only while the grid is empty, so a repeated Loaded does not overwrite
            // lines the user has already changed.
            if (_lines.Count == 0)
            {
                if (Tag is ReceiptVoucher receiptForEdit)
                {
                    LoadReceiptForEdit(receiptForEdit);
                }
                else if (Tag is PaymentVoucher paymentForEdit)
                {
                    LoadPaymentForEdit(paymentForEdit);
                }
            }

            // Edit mode skips the header step: the header is marked ready, footer bills load for
            // the first line, and focus enters the grid once the dispatcher is idle.
            if (_isEditMode && _lines.Count > 0)
            {
                _headerReady = true;
                var first = _lines[0];
                _ = RefreshFooterBillsAsync(first);
                Dispatcher.BeginInvoke(BeginFirstGridCell, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            RecalculateFooter();
        }
    }

    /// <summary>
    /// Settings key shared by entry settings, grid layout persistence and the footer grids. Any
    /// document type other than Receipt counts as Payment.
    /// </summary>
    private string ScreenKey => _documentType == DocumentType.Receipt ? "Receipt" : "Payment";

    private void EnsureLiveSettings()
    {
        _liveSettings ??= new TransactionEntryLiveSettings(ScreenKey, ApplyEntrySettings);
        ApplyEntrySettings();
    }

    /// <summary>
    /// Reads the screen's entry settings and applies them to header visibility and tab order, grid
    /// columns and footer panels. A header field with no setting entry stays visible.
    /// </summary>
    private void ApplyEntrySettings()
    {
        var settings = TransactionEntrySettingsService.GetSettings(ScreenKey);
        _lineColumnSettings = settings.LineColumns;
        _footerSettings = settings.FooterFields;

        bool HeaderVisible(string key) =>
            settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

        TransactionEntryLiveSettings.SetHeaderFieldVisible(SeriesLabel, SeriesCombo, HeaderVisible("Series"));
        TransactionEntryLiveSettings.SetHeaderFieldVisible(SalesmanLabel, SalesmanCombo, HeaderVisible("Salesman"));
        _voucherHeaderFieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Series"] = SeriesCombo,
            ["Salesman"] = SalesmanCombo
        };
        TransactionEntryUiHelper.ApplyTabIndex(_voucherHeaderFieldMap, settings.HeaderFields);
        _voucherHeaderFieldSettings = settings.HeaderFields;

        // The layout helper is given ApplyLineColumnSettingsFromCatalog as its callback for
        // widths, labels and order. ApplyOppositeAmountColumnVisibility then builds the
        // Credit/Debit headers from the setting labels plus a role suffix.
        TransactionEntryUiHelper.ConfigureEntryGridLayout(
            LinesGrid,
            ScreenKey,
            ScreenKey + "Entry",
            () => ApplyLineColumnSettingsFromCatalog(settings.LineColumns));
        ApplyOppositeAmountColumnVisibility(_documentType);

        // Each footer panel follows its footer setting; a panel with no setting entry is shown.
        NarrationFooterPanel.Visibility = FooterOptionEnabled("NarrationFooter") ? Visibility.Visible : Visibility.Collapsed;
        PendingBillsPanel.Visibility = FooterOptionEnabled("PendingBillsPanel") ? Visibility.Visible : Visibility.Collapsed;
        AdjustedBillsPanel.Visibility = FooterOptionEnabled("AdjustedBillsPanel") ? Visibility.Visible : Visibility.Collapsed;
        VoucherTotalsPanel.Visibility = FooterOptionEnabled("VoucherTotalsPanel") ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Maps catalogue keys to grid columns and ignores unknown keys. A width of 0 or less keeps the
    /// XAML width, and a blank label keeps the current header.
    /// </summary>
    private void ApplyLineColumnSettingsFromCatalog(IReadOnlyList<EntryFieldSetting> columnSettings)
    {
        var map = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase)
        {
            ["Sr"] = SrColumn,
            ["CrDr"] = SideColumn,
            ["BillNo"] = BillNoColumn,
            ["VoucherParty"] = PartyColumn,
            ["City"] = CityColumn,
            ["OurNo"] = OurNoColumn,
            ["ManualNo"] = ManualNoColumn,
            ["LineDate"] = LineDateColumn,
            ["Credit"] = CreditColumn,
            ["Debit"] = DebitColumn,
            ["CashBank"] = CashBankColumn,
            ["ChequeNo"] = ChequeNoColumn,
            ["PartyBank"] = PartyBankColumn,
            ["LineRemark"] = RemarkColumn
        };

        foreach (var setting in columnSettings)
        {
            if (!map.TryGetValue(setting.Key, out var column))
            {
                continue;
            }

            TransactionEntryLineGridColumns.SetColumnKey(column, setting.Key);
            column.Visibility = setting.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (setting.Width > 0)
            {
                column.Width = new DataGridLength(setting.Width);
            }

            if (!string.IsNullOrWhiteSpace(setting.Label))
            {
                column.Header = setting.Label;
            }
        }

        // Combined mode shows the Side column whatever its setting says, because navigation and
        // mirroring in that mode read each line's side.
        if (_isCombinedMode)
        {
            SideColumn.Visibility = Visibility.Visible;
        }

        // Visible columns get consecutive display positions in tab order. For example, Sr (tab 1),
        // Party (tab 3) and Credit (tab 2) give Sr 0, Credit 1, Party 2. Hidden columns keep their
        // previous DisplayIndex.
        var displayOrder = columnSettings
            .Where(s => s.IsVisible)
            .OrderBy(s => s.TabOrder)
            .Select(s => map.TryGetValue(s.Key, out var col) ? col : null)
            .Where(c => c != null)
            .Cast<DataGridColumn>()
            .ToList();
        for (var i = 0; i < displayOrder.Count; i++)
        {
            displayOrder[i].DisplayIndex = i;
        }
    }

    /// <summary>
    /// Looks the key up in the line-column settings; a key missing from the settings counts as
    /// visible.
    /// </summary>
    private bool LineColumnVisible(string key)
    {
        return _lineColumnSettings.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;
    }

    /// <summary>
    /// Footer options follow the same rule: a key missing from the settings counts as enabled.
    /// </summary>
    private bool FooterOptionEnabled(string key)
    {
        return _footerSettings.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;
    }

    /// <summary>
    /// True when the footer option is on or absent, or when the global multi-voucher setting is on.
    /// </summary>
    private bool AutoIncrementManualNo =>
        FooterOptionEnabled("AutoIncrementManualNo")
        || MultiVoucherSettings.AutoIncrementManualNo;

    private bool OpenBillPickerWhenOutstanding =>
        FooterOptionEnabled("OpenBillPickerOnOutstanding");

    /// <summary>
    /// Opens a picker by itself only for an empty field. The party picker opens when the line has
    /// neither a party id nor a typed name, and the cash/bank picker likewise; other columns do
    /// nothing.
    /// </summary>
    private void RequestGridAutoHelp(MultiVoucherLineItem line, string columnKey)
    {
        if (_gridHelpOpen || _masterContext == null)
        {
            return;
        }

        if (columnKey.Equals("VoucherParty", StringComparison.OrdinalIgnoreCase)
            && line.PartyId is null or <= 0
            && string.IsNullOrWhiteSpace(line.PartyName))
        {
            ShowPartyHelpForLine(line, fromAutoHelp: true);
            return;
        }

        if (columnKey.Equals("CashBank", StringComparison.OrdinalIgnoreCase)
            && line.ModeAccountId is null or <= 0
            && string.IsNullOrWhiteSpace(line.ModeAccountName))
        {
            ShowCashBankHelpForLine(line, fromAutoHelp: true);
        }
    }

    /// <summary>
    /// Party picker for a line. Cancelling an auto-opened picker on any line after the first ends
    /// line entry: the line is removed if it lacks party and amount, and focus moves to the common
    /// narration. The first line is never removed by this path, so the grid keeps a row.
    /// </summary>
    private void ShowPartyHelpForLine(MultiVoucherLineItem line, bool fromAutoHelp = false)
    {
        if (_masterContext == null || _gridHelpOpen)
        {
            return;
        }

        _gridHelpOpen = true;
        try
        {
            var selected = PartyMasterHelp.PickAccount(_masterContext, line.PartyName, line.PartyId, "AccountPicker");
            if (selected?.Party == null)
            {
                var lineIndex = _lines.IndexOf(line);
                if (fromAutoHelp && lineIndex > 0 && !line.HasPartyAndAmount)
                {
                    _lines.Remove(line);
                }

                if (fromAutoHelp && lineIndex > 0)
                {
                    FocusCommonNarration();
                }

                return;
            }

            ApplyAccountPickerSelection(line, selected);

            // A picker opened by Enter or F1 moves on to the next column afterwards; an
            // auto-opened one leaves focus on the cell where the edit began.
            if (!fromAutoHelp)
            {
                Dispatcher.BeginInvoke(() => TryMoveGridFocus(forward: true));
            }
        }
        finally
        {
            _gridHelpOpen = false;
        }
    }

    /// <summary>
    /// Applies the picked party. It re-reads the party with its city and ledger group without
    /// tracking, and drops any earlier bill choice because that belonged to the previous party. The
    /// master context is assumed set, since ShowPartyHelpForLine checks it first.
    /// </summary>
    private void ApplyAccountPickerSelection(
        MultiVoucherLineItem line,
        AccountPickerResult selected)
    {
        if (selected.Party == null)
        {
            return;
        }

        var withRelations = _masterContext!.Parties.AsNoTracking()
            .Include(p => p.City)
            .Include(p => p.LedgerAccountGroup)
            .FirstOrDefault(p => p.Id == selected.Party.Id);

        line.PartyId = selected.Party.Id;
        line.PartyName = selected.Party.Name;
        // Balance type comes from the fresh row when found, else from the picker's copy. A missing
        // city gives an empty name.
        line.PartyBalanceType = withRelations?.BalanceType ?? selected.Party.BalanceType;
        line.CityName = withRelations?.City?.Name ?? string.Empty;
        line.BillAllocations.Clear();
        line.BillNo = null;
        line.BillAdjustmentOffered = false;
        line.BillAdjustmentSkipped = false;

        // Footer bills are fetched only for trading parties, Bill-to-Bill lines, or when the
        // outstanding-picker option is enabled; otherwise the footer grids are emptied.
        if (withRelations != null
            && (PartyAccountHelper.IsTradingParty(withRelations) || line.IsBillToBill || OpenBillPickerWhenOutstandingEnabled))
        {
            _ = RefreshFooterBillsAsync(line);
        }
        else
        {
            _ = ApplyFooterBillRowsAsync(Array.Empty<FooterBillRow>(), Array.Empty<FooterBillRow>());
        }
    }

    /// <summary>
    /// After a pick, cheque-field visibility, totals and tint update at once. Then, at idle
    /// priority, the bill picker is offered (forced) and focus moves to Cheque No or Remark.
    /// </summary>
    private void ShowCashBankHelpForLine(MultiVoucherLineItem line, bool fromAutoHelp = false)
    {
        if (_masterContext == null || _gridHelpOpen)
        {
            return;
        }

        _gridHelpOpen = true;
        try
        {
            var selected = PartyMasterHelp.PickCashBank(_masterContext, line.ModeAccountName, line.ModeAccountId);
            if (selected != null)
            {
                line.ModeAccountId = selected.Id;
                line.ModeAccountName = selected.Name;
                UpdateBankFieldVisibility(line);
                RecalculateFooter();
                RefreshLineHighlight(line);
                line.BillAdjustmentSkipped = false;
                line.BillAdjustmentOffered = false;
                Dispatcher.BeginInvoke(async () =>
                {
                    await TryOfferBillAdjustmentAsync(line, force: true);
                    AdvanceAfterCashBank(line);
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
        finally
        {
            _gridHelpOpen = false;
        }
    }

    /// <summary>
    /// Party-side amount: a receipt uses Credit when it is positive and Debit otherwise; a payment
    /// does the reverse. For example, a receipt line with Credit 0 and Debit 750 yields 750.
    /// </summary>
    private decimal GetPartyAmount(MultiVoucherLineItem line)
    {
        return _documentType == DocumentType.Receipt
            ? (line.CreditAmount > 0 ? line.CreditAmount : line.DebitAmount)
            : (line.DebitAmount > 0 ? line.DebitAmount : line.CreditAmount);
    }

    /// <summary>
    /// Gate for offering the picker without force. It returns false for a missing party, a
    /// non-positive amount, or a line that already has both a bill number and allocations.
    /// </summary>
    private bool ShouldOfferBillPicker(MultiVoucherLineItem line, decimal partyAmount)
    {
        if (line.PartyId is not > 0 || partyAmount <= 0)
        {
            return false;
        }

        // Bill already chosen and allocated — no need to re-open.
        if (!string.IsNullOrWhiteSpace(line.BillNo) && line.BillAllocations.Count > 0)
        {
            return false;
        }

        // Bill-to-Bill always forces allocation; OnAccount on a trade party opens automatically only
        // when the "Open Bill Picker When Outstanding" setting is ON — otherwise it stays a plain
        // ledger line and the user can still open the picker manually (F2).
        if (line.IsBillToBill)
        {
            return true;
        }

        return OpenBillPickerWhenOutstandingEnabled;
    }

    private bool RequiresBillAdjustment(MultiVoucherLineItem line)
    {
        return ShouldOfferBillPicker(line, GetPartyAmount(line));
    }

    /// <summary>
    /// Accepts a column key or header text. For receipts it matches "Credit" or any header
    /// containing Credit but not Debit, such as "Credit (Party)"; for payments it does the same
    /// with Debit. A blank header is not an amount column.
    /// </summary>
    private bool IsPartyAmountColumn(string columnHeader)
    {
        if (string.IsNullOrWhiteSpace(columnHeader))
        {
            return false;
        }

        if (_documentType == DocumentType.Receipt)
        {
            return columnHeader.Equals("Credit", StringComparison.OrdinalIgnoreCase)
                   || (columnHeader.Contains("Credit", StringComparison.OrdinalIgnoreCase)
                       && !columnHeader.Contains("Debit", StringComparison.OrdinalIgnoreCase));
        }

        return columnHeader.Equals("Debit", StringComparison.OrdinalIgnoreCase)
               || (columnHeader.Contains("Debit", StringComparison.OrdinalIgnoreCase)
                   && !columnHeader.Contains("Credit", StringComparison.OrdinalIgnoreCase));
    }

    private bool IsAmountColumnKey(string columnKey)
    {
        return IsPartyAmountColumn(columnKey);
    }

    /// <summary>
    /// Binds the footer grids to their collections. The Side column starts hidden unless the screen
    /// is in combined mode.
    /// </summary>
    private void InitializeHeaderAndFooterGrids()
    {
        PendingBillsGrid.ItemsSource = _pendingBills;
        AdjustedBillsGrid.ItemsSource = _adjustedBills;
        SideColumn.Visibility = _isCombinedMode ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the header combos and sets their selection. It needs _masterContext, so it runs from
    /// Loaded after that context is opened.
    /// </summary>
    private void SetupHeaderFields()
    {
        if (_masterContext == null)
        {
            return;
        }

        _headerShortExcessPartyId = ShortExcessAccountHelper.ResolveSystemDefaultAccountId();

        using var yearContext = _databaseManager.GetActiveYearContext();
        // Active series of this document type, ordered by prefix.
        _seriesList = yearContext.DocumentSeries
            .AsNoTracking()
            .Where(s => s.IsActive && s.DocumentType == _documentType)
            .OrderBy(s => s.Prefix)
            .ToList();

        // When editing a voucher whose series is no longer active, that series is fetched and
        // placed first so the combo can still show it. Salesmen below follow the same rule.
        if (_isEditMode && _seriesId is { } editSeriesId
            && _seriesList.All(s => s.Id != editSeriesId))
        {
            var missingSeries = yearContext.DocumentSeries
                .AsNoTracking()
                .FirstOrDefault(s => s.Id == editSeriesId);
            if (missingSeries != null)
            {
                _seriesList.Insert(0, missingSeries);
            }
        }

        SeriesCombo.ItemsSource = _seriesList;
        SeriesCombo.DisplayMemberPath = "Prefix";
        SeriesCombo.SelectedValuePath = "Id";

        var salesmen = _masterContext.Salesmen
            .AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Name)
            .ToList();
        if (_isEditMode && _salesmanId is { } editSalesmanId
            && salesmen.All(s => s.Id != editSalesmanId))
        {
            var missingSalesman = _masterContext.Salesmen
                .AsNoTracking()
                .FirstOrDefault(s => s.Id == editSalesmanId);
            if (missingSalesman != null)
            {
                salesmen.Insert(0, missingSalesman);
            }
        }

        SalesmanCombo.ItemsSource = salesmen;
        SalesmanCombo.DisplayMemberPath = "Name";
        SalesmanCombo.SelectedValuePath = "Id";

        AttachHeaderAutoHelp();

        // Edit mode keeps the voucher's series when it is in the list. Otherwise the first series
        // is selected and also stored in _seriesId.
        if (_seriesList.Count > 0)
        {
            if (_isEditMode && _seriesId is int preservedSeries &&
                _seriesList.Any(s => s.Id == preservedSeries))
            {
                SeriesCombo.SelectedValue = preservedSeries;
            }
            else
            {
                SeriesCombo.SelectedItem = _seriesList[0];
                _seriesId = _seriesList[0].Id;
            }
        }

        // The series combo is disabled for a new entry that has only one series to choose from.
        SeriesCombo.IsEnabled = _isEditMode || _seriesList.Count > 1;

        // Edit mode selects the saved series and salesman, marks the header ready and skips header
        // focus; Loaded then moves focus to the grid.
        if (_isEditMode)
        {
            if (_seriesId is int sid)
            {
                SeriesCombo.SelectedValue = sid;
            }

            if (_salesmanId is int sm)
            {
                SalesmanCombo.SelectedValue = sm;
            }

            _headerReady = true;
            return;
        }

        // New entry: at Loaded priority, focus goes to the first visible header field in tab
        // order, and the salesman help opens at once when that field comes first. With no visible
        // header field, the header step completes immediately.
        Dispatcher.BeginInvoke(() =>
        {
            var firstField = GetVisibleVoucherHeaderFields().FirstOrDefault();
            if (firstField == null)
            {
                OnHeaderCompleted();
                return;
            }

            TransactionEntryFocusShortcuts.FocusTarget(firstField);
            if (ReferenceEquals(firstField, SalesmanCombo))
            {
                AutoHelpService.RequestOpenHelp(SalesmanCombo);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Attaches auto-help to the salesman combo. The callback opens a selection window of active
    /// salesmen seeded from the typed text and current value, and a pick completes the header step.
    /// Once _headerReady is true the callback does nothing.
    /// </summary>
    private void AttachHeaderAutoHelp()
    {
        if (_masterContext == null)
        {
            return;
        }

        var selectionService = new MasterSelectionService(_masterContext, new ThemeService());

        AutoHelpService.AttachAutoHelp(
            SalesmanCombo,
            () =>
            {
                if (_headerReady)
                {
                    return;
                }

                var s = selectionService.ShowSelectionWindow<Salesman>(
                    "Select Salesman",
                    MasterSelectionService.GetSalesmanColumns(),
                    q => q.Where(x => x.IsActive).OrderBy(x => x.Name),
                    SalesmanCombo.Text,
                    SalesmanCombo.SelectedValue as int?);
                if (s != null)
                {
                    SalesmanCombo.SelectedValue = s.Id;
                    _salesmanId = s.Id;
                    OnHeaderCompleted();
                }
            },
            () => SalesmanCombo.SelectedValue as int?);
    }

    private void SalesmanCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SalesmanCombo.SelectedValue is int id)
        {
            _salesmanId = id;
        }
    }

    /// <summary>
    /// Changing the series renumbers all lines, because the peeked voucher numbers depend on it. It
    /// also refreshes the current line's footer bills, since the stock-only bill scope is resolved
    /// from the series.
    /// </summary>
    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SeriesCombo.SelectedValue is int id)
        {
            _seriesId = id;
            RenumberLines();
        }

        TransactionEntryUiHelper.ApplySeriesEffectHint(StatusTextBlock, SeriesCombo, string.Empty);

        if (LinesGrid.CurrentItem is MultiVoucherLineItem line)
        {
            _ = RefreshFooterBillsAsync(line);
        }
    }

    /// <summary>
    /// Enter on a header combo without a valid selection stays put and opens help (salesman) or the
    /// dropdown (series, when there is more than one). With a valid selection it advances to the
    /// next visible header field or completes the header. Up moves to the previous visible field
    /// when the helper allows leaving the combo.
    /// </summary>
    private void HeaderField_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (!MasterComboNavigationHelper.HasValidSelection(combo))
            {
                e.Handled = true;
                if (ReferenceEquals(combo, SalesmanCombo))
                {
                    AutoHelpService.RequestOpenHelp(SalesmanCombo);
                }
                else if (_seriesList.Count > 1)
                {
                    SeriesCombo.IsDropDownOpen = true;
                }

                return;
            }

            e.Handled = true;
            TransactionEntryFocusShortcuts.AdvanceFromField(
                combo,
                GetVisibleVoucherHeaderFields,
                OnHeaderCompleted);
            return;
        }

        if (e.Key == Key.Up
            && TransactionEntryHeaderNavigationHelper.CanMoveBackward(combo))
        {
            var headerFields = GetVisibleVoucherHeaderFields();
            var currentIndex = Array.IndexOf(headerFields, combo);
            if (currentIndex > 0)
            {
                e.Handled = true;
                TransactionEntryFocusShortcuts.FocusTarget(headerFields[currentIndex - 1]);
            }
        }
    }

    private UIElement[] GetVisibleVoucherHeaderFields()
    {
        if (_voucherHeaderFieldMap is null || _voucherHeaderFieldSettings is null)
        {
            return Array.Empty<UIElement>();
        }

        return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
            _voucherHeaderFieldMap,
            _voucherHeaderFieldSettings,
            TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
    }

    /// <summary>
    /// Records the salesman, then moves focus into the grid once. Calls made after _headerReady is
    /// set only refresh the salesman id.
    /// </summary>
    private void OnHeaderCompleted()
    {
        if (SalesmanCombo.SelectedValue is int salesmanId)
        {
            _salesmanId = salesmanId;
        }

        if (_headerReady)
        {
            return;
        }

        _headerReady = true;
        Dispatcher.BeginInvoke(BeginFirstGridCell, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Ensures the grid has a line, adding a blank one when it is empty, and starts editing that
    /// line's preferred column.
    /// </summary>
    private void BeginFirstGridCell()
    {
        if (_lines.Count == 0)
        {
            AddNewLineFromPrevious(null);
        }

        if (_lines.Count == 0)
        {
            return;
        }

        BeginFirstGridCellForLine(_lines[0]);
    }

    /// <summary>
    /// Starting column for a line: Party when it is visible and navigable, otherwise the first
    /// navigable column, or null when there is none.
    /// </summary>
    private DataGridColumn? GetPreferredStartColumn(MultiVoucherLineItem line)
    {
        var columns = GetNavigationColumns(line);
        if (columns.Count == 0)
        {
            return null;
        }

        if (PartyColumn.Visibility == Visibility.Visible && columns.Any(c => ReferenceEquals(c, PartyColumn)))
        {
            return PartyColumn;
        }

        return columns.FirstOrDefault();
    }

    private void LinesGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        if (LinesGrid.CurrentItem is MultiVoucherLineItem line)
        {
            _ = RefreshFooterBillsAsync(line);
        }
    }

    /// <summary>
    /// Rebuilds the footer grids for a line. Each outstanding bill, with this voucher excluded, is
    /// split by the line's allocation to it. For example, pending 1,000 with 400 allocated gives an
    /// adjusted row of 400 and a pending row of 600 whose received amount is raised by 400. A line
    /// without a party empties both grids.
    /// </summary>
    private async Task RefreshFooterBillsAsync(MultiVoucherLineItem line)
    {
        var pendingRows = new List<FooterBillRow>();
        var adjustedRows = new List<FooterBillRow>();

        if (line.PartyId is int partyId)
        {
            var (excludeReceiptId, excludePaymentId) = GetEditingVoucherExcludeIds(line);
            var stockOnlyScope = TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, _seriesId);
            var bills = _documentType == DocumentType.Receipt
                ? await _outstandingBillService.GetReceivableBillsAsync(
                    partyId,
                    line.EntryDate,
                    excludeReceiptId,
                    excludePaymentId,
                    stockOnlyScope)
                : await _outstandingBillService.GetPayableBillsAsync(
                    partyId,
                    line.EntryDate,
                    excludeReceiptId,
                    excludePaymentId,
                    stockOnlyScope);

            foreach (var bill in bills)
            {
                var adjusted = line.BillAllocations
                    .FirstOrDefault(a => string.Equals(a.BillNumber, bill.BillNo, StringComparison.OrdinalIgnoreCase))
                    ?.AllocatedAmount ?? 0;
                var remaining = bill.PendingAmount - adjusted;

                if (adjusted > 0)
                {
                    adjustedRows.Add(new FooterBillRow
                    {
                        BillNo = bill.BillNo,
                        BillDate = bill.BillDate,
                        BillAmount = bill.BillAmount,
                        ReceivedAmount = bill.ReceivedAmount,
                        PendingAmount = bill.PendingAmount,
                        AdjustedAmount = adjusted,
                        Days = bill.Days,
                        Age = bill.Age
                    });
                }

                if (remaining > 0)
                {
                    pendingRows.Add(new FooterBillRow
                    {
                        BillNo = bill.BillNo,
                        BillDate = bill.BillDate,
                        BillAmount = bill.BillAmount,
                        ReceivedAmount = bill.ReceivedAmount + adjusted,
                        PendingAmount = remaining,
                        Days = bill.Days,
                        Age = bill.Age
                    });
                }
            }

            // Allocations to bills missing from the outstanding list still appear as adjusted
            // rows, with bill, pending and adjusted amounts all equal to the allocation.
            foreach (var allocation in line.BillAllocations.Where(a =>
                         !bills.Any(b => string.Equals(b.BillNo, a.BillNumber, StringComparison.OrdinalIgnoreCase))))
            {
                adjustedRows.Add(new FooterBillRow
                {
                    BillNo = allocation.BillNumber,
                    BillDate = allocation.BillDate,
                    BillAmount = allocation.AllocatedAmount,
                    PendingAmount = allocation.AllocatedAmount,
                    AdjustedAmount = allocation.AllocatedAmount
                });
            }
        }

        var pendingWithCumulative = ApplyCumulativeToFooterRows(pendingRows);
        await ApplyFooterBillRowsAsync(pendingWithCumulative, adjustedRows);
    }

    /// <summary>
    /// Sorts by bill date, then by number (case-insensitive), and copies each row with a running
    /// total of pending amounts. For example, pending 200, 300 and 150 give cumulative 200, 500 and
    /// 650.
    /// </summary>
    private static List<FooterBillRow> ApplyCumulativeToFooterRows(List<FooterBillRow> rows)
    {
        var ordered = rows
            .OrderBy(r => r.BillDate)
            .ThenBy(r => r.BillNo, StringComparer.OrdinalIgnoreCase)
            .ToList();
        decimal running = 0;
        var result = new List<FooterBillRow>(ordered.Count);
        foreach (var row in ordered)
        {
            running += row.PendingAmount;
            result.Add(new FooterBillRow
            {
                BillNo = row.BillNo,
                BillDate = row.BillDate,
                BillAmount = row.BillAmount,
                ReceivedAmount = row.ReceivedAmount,
                PendingAmount = row.PendingAmount,
                AdjustedAmount = row.AdjustedAmount,
                Days = row.Days,
                Age = row.Age,
                CumulativeAmount = running
            });
        }

        return result;
    }

    /// <summary>
    /// Puts the caret at the end of the common narration so typing appends to it.
    /// </summary>
    private void FocusCommonNarration()
    {
        CommonNarrationText.Focus();
        Keyboard.Focus(CommonNarrationText);
        CommonNarrationText.CaretIndex = CommonNarrationText.Text?.Length ?? 0;
    }

    /// <summary>
    /// Escape from the footer returns to the series combo when it is visible and enabled, otherwise
    /// to the salesman combo.
    /// </summary>
    private void FocusHeaderAfterFooterEscape()
    {
        if (SeriesCombo.Visibility == Visibility.Visible && SeriesCombo.IsEnabled)
        {
            SeriesCombo.Focus();
            Keyboard.Focus(SeriesCombo);
            return;
        }

        SalesmanCombo.Focus();
        Keyboard.Focus(SalesmanCombo);
    }

    /// <summary>
    /// Ordered columns that Enter/Tab visit on a line, independent of display order: Side (combined
    /// mode), BillNo, Party, ManualNo, LineDate, the line's one amount column, Cash/Bank, the
    /// cheque fields when the mode requires them, then Remark.
    /// </summary>
    private IReadOnlyList<DataGridColumn> GetNavigationColumns(MultiVoucherLineItem line)
    {
        var columns = new List<DataGridColumn>();

        // Skips hidden columns, columns whose setting says hidden, and read-only columns, except
        // Side, which is kept even when read-only.
        void AddIfVisible(DataGridColumn column, Func<bool>? include = null)
        {
            if (column == null || column.Visibility != Visibility.Visible)
            {
                return;
            }

            if (include != null && !include())
            {
                return;
            }

            if (column.IsReadOnly && !ReferenceEquals(column, SideColumn))
            {
                return;
            }

            columns.Add(column);
        }

        if (_isCombinedMode)
        {
            AddIfVisible(SideColumn);
        }

        AddIfVisible(BillNoColumn, () => LineColumnVisible("BillNo"));
        AddIfVisible(PartyColumn);
        AddIfVisible(ManualNoColumn, () => LineColumnVisible("ManualNo"));
        AddIfVisible(LineDateColumn, () => LineColumnVisible("LineDate"));

        // Only the party-side amount column is navigable: by the line's side in combined mode,
        // Credit for receipts and Debit for payments. The other amount is mirrored.
        if (_isCombinedMode)
        {
            if (line.Side.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                AddIfVisible(CreditColumn);
            }
            else
            {
                AddIfVisible(DebitColumn);
            }
        }
        else if (_documentType == DocumentType.Receipt)
        {
            AddIfVisible(CreditColumn);
        }
        else
        {
            AddIfVisible(DebitColumn);
        }

        AddIfVisible(CashBankColumn);
        if (line.RequiresChequeDetails)
        {
            AddIfVisible(ChequeNoColumn, () => LineColumnVisible("ChequeNo"));
            AddIfVisible(PartyBankColumn, () => LineColumnVisible("PartyBank"));
        }

        AddIfVisible(RemarkColumn);
        return columns;
    }

    private DataGridColumn? FindColumn(string headerPart)
    {
        return LinesGrid.Columns.FirstOrDefault(c =>
            c.Header?.ToString()?.Contains(headerPart, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Moves to the next or previous navigable column of the current line. A current column outside
    /// the list counts as index -1, so moving forward lands on the first column. Moving forward
    /// past Remark appends a new line and starts it. Moving forward into Remark goes through
    /// NavigateToRemarkAsync so the bill picker can run first.
    /// </summary>
    private bool TryMoveGridFocus(bool forward)
    {
        if (LinesGrid.CurrentItem is not MultiVoucherLineItem line)
        {
            return false;
        }

        var columns = GetNavigationColumns(line).ToList();
        if (columns.Count == 0)
        {
            return false;
        }

        var current = LinesGrid.CurrentColumn;
        var index = current == null ? -1 : columns.FindIndex(c => ReferenceEquals(c, current));
        var nextIndex = forward ? index + 1 : index - 1;

        if (nextIndex < 0 || nextIndex >= columns.Count)
        {
            if (forward && current != null && IsRemarkColumn(current))
            {
                AddNewLineFromPrevious(line);
                var lastRow = _lines[^1];
                BeginFirstGridCellForLine(lastRow);
                return true;
            }

            return false;
        }

        if (forward && IsRemarkColumn(columns[nextIndex]))
        {
            var captured = line;
            Dispatcher.BeginInvoke(async () => await NavigateToRemarkAsync(captured));
            return true;
        }

        // The edit is committed before moving so the value typed in the old cell is kept.
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        LinesGrid.CurrentCell = new DataGridCellInfo(line, columns[nextIndex]);
        LinesGrid.BeginEdit();
        return true;
    }

    private static bool IsRemarkColumn(DataGridColumn column)
    {
        return TransactionEntryLineGridColumns.GetColumnKeyOrHeader(column)
            .Equals("LineRemark", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Remark column: party-wise bill allocation popup first (Bill-to-Bill always;
    /// On A/c only when setting is ON — same gate as <see cref="ShouldOfferBillPicker"/>).
    /// </summary>
    private async Task NavigateToRemarkAsync(MultiVoucherLineItem line)
    {
        // The order matters: offer the picker, write the allocation remark, refresh footer and
        // totals, then open the remark cell with the flag set so LinesGrid_BeginningEdit does not
        // redirect again.
        await EnsureBillAdjustmentBeforeRemarkAsync(line);
        UpdateLineRemarkFromBills(line);
        await RefreshFooterBillsAsync(line);
        RecalculateFooter();
        _remarkEditAfterPicker = true;
        try
        {
            FocusGridColumn("LineRemark");
            LinesGrid.BeginEdit();
        }
        finally
        {
            _remarkEditAfterPicker = false;
        }
    }

    /// <summary>
    /// Enter/Tab handler that returns whether the key was consumed. The column key is read before
    /// the cell is committed.
    /// </summary>
    private bool HandleGridEnterKey()
    {
        if (LinesGrid.CurrentItem is not MultiVoucherLineItem line)
        {
            return false;
        }

        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(LinesGrid.CurrentColumn);
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // On the party column, Enter opens the party picker while no party is chosen; otherwise it
        // moves on.
        if (columnKey.Equals("VoucherParty", StringComparison.OrdinalIgnoreCase))
        {
            if (line.PartyId is not > 0)
            {
                ShowPartyHelpForLine(line);
                return true;
            }

            return TryMoveGridFocus(forward: true);
        }

        if (IsPartyAmountColumn(columnKey))
        {
            // The editor's text is parsed in the current culture and written to Debit (payment) or
            // Credit (receipt). Unparsable text leaves whatever the binding committed.
            if (Keyboard.FocusedElement is TextBox amountTextBox
                && decimal.TryParse(
                    amountTextBox.Text,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out var typedAmount))
            {
                if (_documentType == DocumentType.Payment)
                {
                    line.DebitAmount = typedAmount;
                }
                else
                {
                    line.CreditAmount = typedAmount;
                }
            }

            // Next, the cash/bank side is mirrored, a shortfall is recorded as short/excess, and a
            // single bill allocation follows the new amount. All bill-adjustment flags are then
            // cleared so the picker can be offered again for the new amount.
            MirrorOppositeAmount(line, columnKey);
            ApplyShortExcess(line);
            SyncSingleBillAllocation(line);
            line.BillAdjustmentSkipped = false;
            line.BillAdjustmentOffered = false;
            line.BillAdjustmentResolved = false;

            var capturedLine = line;
            // Deferred to idle: footer and totals refresh, and the picker is offered (forced) only
            // when a cash/bank mode is already set. Focus then goes to Cash/Bank if no mode is
            // set, otherwise to the cheque fields or Remark.
            Dispatcher.BeginInvoke(async () =>
            {
                await RefreshFooterBillsAsync(capturedLine);
                RecalculateFooter();

                if (capturedLine.ModeAccountId is > 0)
                {
                    await TryOfferBillAdjustmentAsync(capturedLine, force: true);
                }

                if (capturedLine.ModeAccountId is not > 0)
                {
                    FocusGridColumn("CashBank");
                }
                else
                {
                    AdvanceAfterCashBank(capturedLine);
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return true;
        }

        // Enter on Remark finishes the line: a new line is appended, copying date, mode and side,
        // and editing starts on it.
        if (IsRemarkColumn(LinesGrid.CurrentColumn))
        {
            AddNewLineFromPrevious(line);
            var lastRow = _lines[^1];
            BeginFirstGridCellForLine(lastRow);
            return true;
        }

        return TryMoveGridFocus(forward: true);
    }

    private void MultiVoucher_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyReceiptPaymentWidthFit();
    }

    /// <summary>Keeps Payment / Bill column / Cheque visible on 1366×768 by allowing horizontal scroll.</summary>
    private void ApplyReceiptPaymentWidthFit()
    {
        if (PendingBillsPanel.Parent is not Grid panelGrid || panelGrid.ColumnDefinitions.Count < 3)
        {
            return;
        }

        // ActualWidth can still be 0 before layout, so RenderSize is tried next. With no usable
        // width nothing changes.
        var width = ActualWidth > 1 ? ActualWidth : RenderSize.Width;
        if (width <= 1)
        {
            return;
        }

        // Below 1760 px the footer columns get smaller minimum widths; a 1366 px window gives
        // 140/200/200 instead of 180/260/260. The lines grid also gets a horizontal scrollbar when
        // needed.
        var narrow = width < 1760;
        panelGrid.ColumnDefinitions[0].MinWidth = narrow ? 140 : 180;
        panelGrid.ColumnDefinitions[1].MinWidth = narrow ? 200 : 260;
        panelGrid.ColumnDefinitions[2].MinWidth = narrow ? 200 : 260;

        ScrollViewer.SetHorizontalScrollBarVisibility(LinesGrid, ScrollBarVisibility.Auto);
    }

    /// <summary>
    /// After a cash/bank choice, lines that need cheque details and have a navigable cheque column
    /// go to Cheque No. All others go to Remark through NavigateToRemarkAsync.
    /// </summary>
    private void AdvanceAfterCashBank(MultiVoucherLineItem line)
    {
        if (line.RequiresChequeDetails && GetNavigationColumns(line).Any(column => ReferenceEquals(column, ChequeNoColumn)))
        {
            FocusGridColumn("ChequeNo");
        }
        else
        {
            var captured = line;
            Dispatcher.BeginInvoke(async () => await NavigateToRemarkAsync(captured));
        }
    }

    /// <summary>
    /// Sets the current cell, focuses the grid, and starts editing at Input priority, after the
    /// focus change has been processed.
    /// </summary>
    private void BeginFirstGridCellForLine(MultiVoucherLineItem line)
    {
        var column = GetPreferredStartColumn(line);
        if (column == null)
        {
            return;
        }

        LinesGrid.CurrentCell = new DataGridCellInfo(line, column);
        LinesGrid.Focus();
        Keyboard.Focus(LinesGrid);
        Dispatcher.BeginInvoke(() => LinesGrid.BeginEdit(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A line counts as complete when it has a party, a positive credit or debit amount, and a
    /// cash/bank mode. Escape uses this to drop unfinished lines.
    /// </summary>
    private static bool IsLineContentComplete(MultiVoucherLineItem line)
    {
        if (line.PartyId is > 0 && (line.CreditAmount > 0 || line.DebitAmount > 0) && line.ModeAccountId is > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Escape in the grid commits the cell and row edit, cancelling them if the commit throws. It
    /// then removes the current, selected or last line if that line is incomplete, keeps at least
    /// one line, and moves focus to the common narration.
    /// </summary>
    private void HandleEscapeFromGrid()
    {
        try
        {
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }
        catch
        {
            try
            {
                LinesGrid.CancelEdit(DataGridEditingUnit.Cell);
                LinesGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch
            {
                // ignore partial edit state
            }
        }

        var lastLine = LinesGrid.CurrentItem as MultiVoucherLineItem
                       ?? LinesGrid.SelectedItem as MultiVoucherLineItem
                       ?? _lines.LastOrDefault();
        if (lastLine != null && !IsLineContentComplete(lastLine))
        {
            var currentIndex = _lines.IndexOf(lastLine);
            if (currentIndex >= 0)
            {
                // The change handler is detached before removal so the dropped line no longer
                // updates the totals.
                lastLine.PropertyChanged -= Line_PropertyChanged;
                _lines.RemoveAt(currentIndex);
                RenumberLines();
                RecalculateFooter();
            }
        }

        if (_lines.Count == 0)
        {
            AddNewLineFromPrevious(null);
        }

        FocusCommonNarration();
    }

    /// <summary>
    /// Keeps both amounts equal, so a line's cash/bank amount starts as its party amount; for
    /// example, a receipt credit of 1,000 sets debit to 1,000. Combined mode copies by the line's
    /// side. Outside combined mode, only an edit of the party-side column is mirrored.
    /// </summary>
    private void MirrorOppositeAmount(MultiVoucherLineItem line, string editedColumn)
    {
        if (_isCombinedMode)
        {
            if (line.Side.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                line.DebitAmount = line.CreditAmount;
                return;
            }

            if (line.Side.StartsWith("D", StringComparison.OrdinalIgnoreCase))
            {
                line.CreditAmount = line.DebitAmount;
            }

            return;
        }

        if (_documentType == DocumentType.Receipt && editedColumn.Contains("Credit", StringComparison.OrdinalIgnoreCase))
        {
            line.DebitAmount = line.CreditAmount;
            return;
        }

        if (_documentType == DocumentType.Payment && editedColumn.Contains("Debit", StringComparison.OrdinalIgnoreCase))
        {
            line.CreditAmount = line.DebitAmount;
        }
    }

    /// <summary>
    /// Cancels editing of the cash/bank-side amount: Debit on receipts and credit-side lines,
    /// Credit on payments and debit-side lines. That amount follows the party amount through
    /// MirrorOppositeAmount.
    /// </summary>
    private bool ShouldBlockAmountEdit(MultiVoucherLineItem line, string columnHeader)
    {
        if (_isCombinedMode)
        {
            if (line.Side.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                return columnHeader.Contains("Debit", StringComparison.OrdinalIgnoreCase);
            }

            return columnHeader.Contains("Credit", StringComparison.OrdinalIgnoreCase);
        }

        if (_documentType == DocumentType.Receipt)
        {
            return columnHeader.Contains("Debit", StringComparison.OrdinalIgnoreCase);
        }

        return columnHeader.Contains("Credit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Preview of the next voucher number for a line at a zero-based position; for example, the
    /// third line peeks with offset 2. Combined-mode lines peek the credit-note or debit-note type
    /// according to their side.
    /// </summary>
    private string PeekVoucherNoForLine(MultiVoucherLineItem line, int zeroBasedOffset)
    {
        if (_isCombinedMode)
        {
            var docType = line.Side.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                ? DocumentType.CreditNote
                : DocumentType.DebitNote;
            return PeekVoucherNo(docType, zeroBasedOffset);
        }

        return PeekVoucherNo(_documentType, zeroBasedOffset);
    }

    /// <summary>
    /// Any failure, or a number service not yet created, shows "(Auto)" instead of a number.
    /// </summary>
    private string PeekVoucherNo(DocumentType documentType, int zeroBasedOffset)
    {
        try
        {
            return _documentNumberService?.PeekNumberWithOffset(documentType, _seriesId, zeroBasedOffset)
                   ?? "(Auto)";
        }
        catch
        {
            return "(Auto)";
        }
    }

    /// <summary>
    /// Replaces the grid with the one voucher being edited and copies its narration into the common
    /// narration box. A stored short/excess account replaces the header default. Presentation is
    /// deferred until the row exists.
    /// </summary>
    public void LoadReceiptForEdit(ReceiptVoucher voucher)
    {
        _lines.Clear();
        var line = MapReceiptToLine(voucher);
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);
        CommonNarrationText.Text = voucher.Narration ?? string.Empty;
        if (voucher.ShortExcessPartyId is int shortExcessPartyId)
        {
            _headerShortExcessPartyId = shortExcessPartyId;
        }

        LinesGrid.IsReadOnly = false;
        ScheduleEditLinePresentation(line);
    }

    /// <summary>
    /// Payment counterpart of LoadReceiptForEdit: the same steps, with the payment mapped to a
    /// debit-side line.
    /// </summary>
    public void LoadPaymentForEdit(PaymentVoucher voucher)
    {
        _lines.Clear();
        var line = MapPaymentToLine(voucher);
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);
        CommonNarrationText.Text = voucher.Narration ?? string.Empty;
        if (voucher.ShortExcessPartyId is int shortExcessPartyId)
        {
            _headerShortExcessPartyId = shortExcessPartyId;
        }

        LinesGrid.IsReadOnly = false;
        ScheduleEditLinePresentation(line);
    }

    /// <summary>
    /// Maps a stored receipt to a credit-side line, using a short-lived master context to read the
    /// party (with city) and the bank account.
    /// </summary>
    private MultiVoucherLineItem MapReceiptToLine(ReceiptVoucher voucher)
    {
        using var master = _databaseManager.GetMasterContext();
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == voucher.PartyId);
        var bank = voucher.BankPartyId.HasValue
            ? master.Parties.AsNoTracking().FirstOrDefault(a => a.Id == voucher.BankPartyId.Value)
            : null;

        // Credit holds the party amount. Debit holds the cash/bank amount, or the net amount when
        // no cash/bank amount was stored. A voucher without a bank party shows "Cash".
        var line = new MultiVoucherLineItem
        {
            SrNo = 1,
            Side = "Cr",
            EditingVoucherId = voucher.Id,
            OurVoucherNo = voucher.VoucherNo,
            ManualVoucherNo = voucher.ManualVoucherNo,
            EntryDate = voucher.VoucherDate,
            PartyId = voucher.PartyId,
            PartyName = party?.Name ?? string.Empty,
            CityName = party?.City?.Name ?? string.Empty,
            PartyBalanceType = party?.BalanceType ?? BalanceType.OnAccount,
            CreditAmount = voucher.Amount,
            DebitAmount = voucher.CashBankAmount > 0 ? voucher.CashBankAmount : voucher.NetAmount,
            ShortExcessAmount = voucher.ShortExcessAmount,
            ShortExcessPartyId = voucher.ShortExcessPartyId,
            ModeAccountId = voucher.BankPartyId,
            ModeAccountName = bank?.Name ?? "Cash",
            ChequeNo = voucher.ChequeNo,
            PartyBankName = voucher.PartyBankName,
            Remark = voucher.Narration
        };
        // The first allocated bill becomes the line's bill number. A line with allocations is
        // marked as offered, so the picker does not pop up on its own again.
        foreach (var allocation in voucher.BillAllocations)
        {
            line.BillAllocations.Add(new BillAllocationDto
            {
                BillNumber = allocation.BillNumber,
                BillDate = allocation.BillDate,
                AllocatedAmount = allocation.AllocatedAmount
            });

            if (string.IsNullOrWhiteSpace(line.BillNo))
            {
                line.BillNo = allocation.BillNumber;
            }
        }

        UpdateLineRemarkFromBills(line);
        UpdateBankFieldVisibility(line);
        if (line.BillAllocations.Count > 0)
        {
            line.BillAdjustmentOffered = true;
        }

        return line;
    }

    /// <summary>
    /// Mirror of MapReceiptToLine for payments: Debit holds the party amount and Credit holds the
    /// cash/bank or net amount.
    /// </summary>
    private MultiVoucherLineItem MapPaymentToLine(PaymentVoucher voucher)
    {
        using var master = _databaseManager.GetMasterContext();
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == voucher.PartyId);
        var bank = voucher.BankPartyId.HasValue
            ? master.Parties.AsNoTracking().FirstOrDefault(a => a.Id == voucher.BankPartyId.Value)
            : null;

        var line = new MultiVoucherLineItem
        {
            SrNo = 1,
            Side = "Dr",
            EditingVoucherId = voucher.Id,
            OurVoucherNo = voucher.VoucherNo,
            ManualVoucherNo = voucher.ManualVoucherNo,
            EntryDate = voucher.VoucherDate,
            PartyId = voucher.PartyId,
            PartyName = party?.Name ?? string.Empty,
            CityName = party?.City?.Name ?? string.Empty,
            PartyBalanceType = party?.BalanceType ?? BalanceType.OnAccount,
            DebitAmount = voucher.Amount,
            CreditAmount = voucher.CashBankAmount > 0 ? voucher.CashBankAmount : voucher.NetAmount,
            ShortExcessAmount = voucher.ShortExcessAmount,
            ShortExcessPartyId = voucher.ShortExcessPartyId,
            ModeAccountId = voucher.BankPartyId,
            ModeAccountName = bank?.Name ?? "Cash",
            ChequeNo = voucher.ChequeNo,
            PartyBankName = voucher.PartyBankName,
            Remark = voucher.Narration
        };
        foreach (var allocation in voucher.BillAllocations)
        {
            line.BillAllocations.Add(new BillAllocationDto
            {
                BillNumber = allocation.BillNumber,
                BillDate = allocation.BillDate,
                AllocatedAmount = allocation.AllocatedAmount
            });

            if (string.IsNullOrWhiteSpace(line.BillNo))
            {
                line.BillNo = allocation.BillNumber;
            }
        }

        UpdateLineRemarkFromBills(line);
        UpdateBankFieldVisibility(line);
        if (line.BillAllocations.Count > 0)
        {
            line.BillAdjustmentOffered = true;
        }

        return line;
    }

    /// <summary>
    /// Appends a line prepared from the previous line (or blank) and points the current cell at its
    /// start column without starting an edit.
    /// </summary>
    private void AddNewLineFromPrevious(MultiVoucherLineItem? previous)
    {
        var line = new MultiVoucherLineItem();
        PrepareNewLine(line, previous);
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);

        var column = GetPreferredStartColumn(line);
        if (column != null)
        {
            LinesGrid.CurrentCell = new DataGridCellInfo(line, column);
        }
    }

    /// <summary>
    /// SrNo and the number preview use the line count before the line is added, so the new line's
    /// zero-based index equals _lines.Count.
    /// </summary>
    private void PrepareNewLine(MultiVoucherLineItem line, MultiVoucherLineItem? previous)
    {
        line.SrNo = _lines.Count + 1;
        line.Side = _documentType == DocumentType.Receipt ? "Cr" : "Dr";
        line.EntryDate = previous?.EntryDate ?? DateTime.Today;
        // The new line inherits the date and cash/bank mode of the previous line. The first line
        // starts today with no mode.
        if (previous != null)
        {
            line.ModeAccountName = previous.ModeAccountName;
            line.ModeAccountId = previous.ModeAccountId;
        }
        else
        {
            line.ModeAccountName = string.Empty;
            line.ModeAccountId = null;
        }

        line.OurVoucherNo = PeekVoucherNoForLine(line, _lines.Count);

        // A following line also inherits Side. With auto-increment on, its manual number is the
        // previous one incremented, or the same value when it cannot be incremented.
        if (previous != null)
        {
            line.Side = previous.Side;
            if (AutoIncrementManualNo && !string.IsNullOrWhiteSpace(previous.ManualVoucherNo))
            {
                line.ManualVoucherNo = ManualNumberIncrementHelper.TryIncrement(previous.ManualVoucherNo)
                                       ?? previous.ManualVoucherNo;
            }
        }
        else if (AutoIncrementManualNo && string.IsNullOrWhiteSpace(line.ManualVoucherNo))
        {
            // The first line seeds its manual number from the saved vouchers.
            line.ManualVoucherNo = GetNextManualVoucherNoSeed();
        }
    }

    /// <summary>
    /// Seed for the first manual number: among saved receipts or payments that have a manual number
    /// (limited to the selected series when one is set), the largest whole-number value is chosen
    /// and incremented. Non-numeric values are ignored; for example, "17", "A5" and "9" pick "17".
    /// Returns null when nothing parses or the query fails.
    /// </summary>
    private string? GetNextManualVoucherNoSeed()
    {
        try
        {
            using var year = _databaseManager.GetActiveYearContext();
            List<string> existing;
            if (_documentType == DocumentType.Receipt)
            {
                var query = year.ReceiptVouchers.AsNoTracking()
                    .Where(v => v.ManualVoucherNo != null && v.ManualVoucherNo != "");
                if (_seriesId is int receiptSeries)
                {
                    query = query.Where(v => v.DocumentSeriesId == receiptSeries);
                }

                existing = query.Select(v => v.ManualVoucherNo!).ToList();
            }
            else
            {
                var query = year.PaymentVouchers.AsNoTracking()
                    .Where(v => v.ManualVoucherNo != null && v.ManualVoucherNo != "");
                if (_seriesId is int paymentSeries)
                {
                    query = query.Where(v => v.DocumentSeriesId == paymentSeries);
                }

                existing = query.Select(v => v.ManualVoucherNo!).ToList();
            }

            string? best = null;
            var bestValue = long.MinValue;
            foreach (var candidate in existing)
            {
                // Because the comparison is >=, the later of equal values wins; for example, with
                // "07" and "7" the one listed later is kept.
                if (long.TryParse(candidate.Trim(), out var value) && value >= bestValue)
                {
                    bestValue = value;
                    best = candidate;
                }
            }

            return best == null ? null : ManualNumberIncrementHelper.TryIncrement(best);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the voucher being edited is excluded from outstanding-bill queries, placed in the slot
    /// matching the document type. New lines exclude nothing.
    /// </summary>
    private (int? ReceiptId, int? PaymentId) GetEditingVoucherExcludeIds(MultiVoucherLineItem line)
    {
        if (line.EditingVoucherId is not int id)
        {
            return (null, null);
        }

        return _documentType == DocumentType.Receipt ? (id, null) : (null, id);
    }

    private string? PeekVoucherNo(int zeroBasedOffset)
    {
        try
        {
            return _documentNumberService?.PeekNumberWithOffset(_documentType, _seriesId, zeroBasedOffset)
                   ?? "(Auto)";
        }
        catch
        {
            return "(Auto)";
        }
    }

    /// <summary>
    /// The cheque fields follow the mode account, and changes to amount, mode name or short/excess
    /// update the totals.
    /// </summary>
    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is MultiVoucherLineItem line && e.PropertyName is nameof(MultiVoucherLineItem.ModeAccountName) or nameof(MultiVoucherLineItem.ModeAccountId))
        {
            UpdateBankFieldVisibility(line);
        }

        if (e.PropertyName is nameof(MultiVoucherLineItem.CreditAmount)
            or nameof(MultiVoucherLineItem.DebitAmount)
            or nameof(MultiVoucherLineItem.ModeAccountName)
            or nameof(MultiVoucherLineItem.ShortExcessAmount))
        {
            RecalculateFooter();
        }
    }

    /// <summary>
    /// Runs when a cell edit ends. A date is parsed at once while the editor still exists, storing
    /// the date and showing it in normalised form. The rest is deferred until after the commit so
    /// the handlers see committed values.
    /// </summary>
    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        if (columnKey.Equals("LineDate", StringComparison.OrdinalIgnoreCase)
            && e.EditingElement is TextBox dateEditor
            && e.Row.Item is MultiVoucherLineItem dateLine
            && DateEntryService.TryParse(dateEditor.Text, out var parsedDate, out var formatted))
        {
            dateLine.EntryDate = parsedDate;
            dateEditor.Text = formatted;
        }

        // The deferred work acts on the grid's current item at the time it runs, not on e.Row.
        Dispatcher.BeginInvoke(async () =>
        {
            if (LinesGrid.CurrentItem is not MultiVoucherLineItem line)
            {
                return;
            }

            // BillNo fills party and amounts from the bill. A Side change re-peeks the number for
            // the new document type. A chosen party drops its allocations. A date change refreshes
            // bills as of that date. A manual number is passed on to the next line.
            if (columnKey.Equals("BillNo", StringComparison.OrdinalIgnoreCase))
            {
                await HandleBillNoEnteredAsync(line);
            }
            else if (columnKey.Equals("CrDr", StringComparison.OrdinalIgnoreCase))
            {
                var index = _lines.IndexOf(line);
                if (index >= 0)
                {
                    line.OurVoucherNo = PeekVoucherNoForLine(line, index);
                }
            }
            else if (columnKey.Equals("VoucherParty", StringComparison.OrdinalIgnoreCase) && line.PartyId is > 0)
            {
                line.BillAllocations.Clear();
            }
            else if (columnKey.Equals("LineDate", StringComparison.OrdinalIgnoreCase))
            {
                await RefreshFooterBillsAsync(line);
            }
            else if (columnKey.Equals("ManualNo", StringComparison.OrdinalIgnoreCase))
            {
                PropagateManualIncrement(line);
            }
            else if (IsPartyAmountColumn(columnKey))
            {
                // The same sequence as Enter on the amount column, which here also clears any
                // advance and offers the picker when a mode is already set.
                if (e.EditingElement is TextBox amountTextBox
                    && decimal.TryParse(
                        amountTextBox.Text,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out var typedAmount))
                {
                    if (_documentType == DocumentType.Payment)
                    {
                        line.DebitAmount = typedAmount;
                    }
                    else
                    {
                        line.CreditAmount = typedAmount;
                    }
                }

                MirrorOppositeAmount(line, columnKey);
                ApplyShortExcess(line);
                SyncSingleBillAllocation(line);
                line.BillAdjustmentSkipped = false;
                line.BillAdjustmentOffered = false;
                line.BillAdjustmentResolved = false;
                line.AdvanceAmount = 0;
                await RefreshFooterBillsAsync(line);
                RefreshLineHighlight(line);

                if (line.ModeAccountId is > 0)
                {
                    await TryOfferBillAdjustmentAsync(line, force: true);
                }
            }

            // Every ended edit renumbers the lines (this does nothing in edit mode) and recomputes
            // the totals.
            RenumberLines();
            RecalculateFooter();
        });
    }

    /// <summary>
    /// Looks a bill up by its number alone. When found with something pending, it fills party, city
    /// and balance type, allocates the whole pending amount to that bill, and sets both amounts to
    /// it; for example, pending 2,350 gives credit and debit of 2,350 and no short/excess. Focus
    /// then goes to Cash/Bank.
    /// </summary>
    private async Task HandleBillNoEnteredAsync(MultiVoucherLineItem line)
    {
        if (string.IsNullOrWhiteSpace(line.BillNo))
        {
            return;
        }

        var lookup = _documentType == DocumentType.Receipt
            ? await _outstandingBillService.LookupReceivableBillByNoAsync(line.BillNo)
            : await _outstandingBillService.LookupPayableBillByNoAsync(line.BillNo);

        if (lookup == null)
        {
            MessageBox.Show(
                $"Bill '{line.BillNo}' not found or has no pending amount.",
                "Bill Lookup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        line.PartyId = lookup.PartyId;
        line.PartyName = lookup.PartyName;
        line.CityName = lookup.CityName;
        line.PartyBalanceType = lookup.BalanceType;
        line.BillAllocations.Clear();
        line.BillAllocations.Add(new BillAllocationDto
        {
            BillNumber = lookup.BillNo,
            BillDate = lookup.BillDate,
            AllocatedAmount = lookup.PendingAmount
        });

        if (_documentType == DocumentType.Receipt)
        {
            line.CreditAmount = lookup.PendingAmount;
            line.DebitAmount = lookup.PendingAmount;
            FocusGridColumn("CashBank");
        }
        else
        {
            line.DebitAmount = lookup.PendingAmount;
            line.CreditAmount = lookup.PendingAmount;
            FocusGridColumn("CashBank");
        }

        await RefreshFooterBillsAsync(line);
        UpdateLineRemarkFromBills(line);
    }

    /// <summary>
    /// Records a shortfall when the two amounts differ and none is recorded yet; for example,
    /// credit 1,000 and debit 950 give 50. An existing positive short/excess is kept, and a line
    /// with no positive amount is left alone.
    /// </summary>
    private static void ApplyShortExcess(MultiVoucherLineItem line)
    {
        if (line.CreditAmount <= 0 && line.DebitAmount <= 0)
        {
            return;
        }

        var partyAmount = Math.Max(line.CreditAmount, line.DebitAmount);
        var cashBankAmount = Math.Min(line.CreditAmount, line.DebitAmount);
        if (partyAmount > cashBankAmount && line.ShortExcessAmount <= 0)
        {
            line.ShortExcessAmount = partyAmount - cashBankAmount;
        }
    }

    /// <summary>
    /// Keeps the single allocated bill in sync with the amount the user just typed.
    /// </summary>
    private static void SyncSingleBillAllocation(MultiVoucherLineItem line)
    {
        // Only a line with a bill number and exactly one allocation for that same bill (compared
        // case-insensitively) is synced. Its allocation becomes the larger of the two amounts; for
        // example, editing 1,000 to 800 allocates 800 and rewrites the remark.
        if (string.IsNullOrWhiteSpace(line.BillNo) || line.BillAllocations.Count != 1)
        {
            return;
        }

        var amount = Math.Max(line.CreditAmount, line.DebitAmount);
        if (amount <= 0)
        {
            return;
        }

        var allocation = line.BillAllocations[0];
        if (!string.Equals(allocation.BillNumber, line.BillNo, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        allocation.AllocatedAmount = amount;
        UpdateLineRemarkFromBills(line);
    }

    /// <summary>
    /// Shows the modal bill-allocation picker and applies its result, returning true only when the
    /// user accepted. Without force, it opens only when ShouldOfferBillPicker agrees.
    /// </summary>
    private async Task<bool> TryOpenBillPickerAsync(
        MultiVoucherLineItem line,
        decimal? partyAmountOverride = null,
        bool force = false)
    {
        if (line.PartyId is not > 0)
        {
            return false;
        }

        var partyAmount = partyAmountOverride ?? GetPartyAmount(line);
        if (partyAmount <= 0)
        {
            return false;
        }

        if (_billPickerOpen)
        {
            return false;
        }

        if (!force && !ShouldOfferBillPicker(line, partyAmount))
        {
            return false;
        }

        // Remembered before the dialog so focus can return there afterwards. Party is used when no
        // column is current.
        var returnColumn = LinesGrid.CurrentColumn ?? PartyColumn;
        _billPickerOpen = true;
        try
        {
            // Pending cell and row edits are committed first so the amount cell is not left in
            // edit mode under the dialog. Commit failures are ignored.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                    LinesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                }
                catch
                {
                    // Do not leave the amount cell in edit mode before modal dialog.
                }
            });

            var (excludeReceiptId, excludePaymentId) = GetEditingVoucherExcludeIds(line);
            var sources = await BuildBillPickerSourcesAsync(line, line.PartyId.Value, excludeReceiptId, excludePaymentId);
            // An On Account line with no outstanding bills gets no dialog. A Bill-to-Bill line
            // still gets one, with settlement required.
            if (sources.Count == 0 && !line.IsBillToBill)
            {
                return false;
            }

            IReadOnlyList<BillAllocationDto>? selected = null;
            decimal advanceAmount = 0;
            var skipped = false;
            var requireSettlement = line.IsBillToBill;
            // The dialog is created and shown on the dispatcher at idle priority, owned by this
            // control's window and kept topmost while it is open.
            await Dispatcher.InvokeAsync(() =>
            {
                line.BillAdjustmentOffered = true;
                var window = new BillAllocationPickerWindow(
                    line.PartyName,
                    partyAmount,
                    sources,
                    requireSettlement: requireSettlement);

                if (line.BillAllocations.Count > 0)
                {
                    window.ApplyExistingAllocations(line.BillAllocations);
                }

                DialogOwnerHelper.TrySetOwner(window, this);
                window.ShowActivated = true;
                window.Topmost = true;
                try
                {
                    if (window.ShowDialog() == true && window.Accepted)
                    {
                        selected = window.SelectedAllocations.ToList();
                        advanceAmount = window.AdvanceAmount;
                    }
                    else
                    {
                        skipped = true;
                    }
                }
                finally
                {
                    window.Topmost = false;
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // A cancelled picker marks an On Account line as skipped, so it is not offered again
            // on its own. A Bill-to-Bill line stays unskipped and will be offered again.
            if (skipped)
            {
                line.BillAdjustmentSkipped = !requireSettlement;
                return false;
            }

            // On accept, the allocations are replaced, the advance is stored, the remark is
            // rewritten, and the line is marked resolved when allocations plus advance cover the
            // amount.
            line.BillAdjustmentSkipped = false;
            line.BillAdjustmentOffered = true;
            line.AdvanceAmount = advanceAmount;
            line.BillAllocations.Clear();
            if (selected != null)
            {
                foreach (var allocation in selected)
                {
                    line.BillAllocations.Add(allocation);
                }
            }

            ApplyBillAdjustmentRemark(line);
            line.BillAdjustmentResolved = IsBillAdjustmentComplete(line, partyAmount);
            await RefreshFooterBillsAsync(line);
            RecalculateFooter();
            RefreshLineHighlight(line);
            return true;
        }
        catch (Exception)
        {
            // On failure the flags are reset so the picker can be offered again.
            line.BillAdjustmentOffered = false;
            line.BillAdjustmentSkipped = false;
            return false;
        }
        finally
        {
            // The guard is always released. Focus returns to the remembered column only if the
            // line is still in the grid.
            _billPickerOpen = false;
            // Modal dialog steals focus; return to the column the user was on.
            if (returnColumn != null && _lines.Contains(line))
            {
                LinesGrid.CurrentCell = new DataGridCellInfo(line, returnColumn);
                LinesGrid.Focus();
            }
        }
    }

    /// <summary>
    /// Bill-adjustment offer for a line with a selected party and an amount. Without
    /// <paramref name="force"/> the picker opens only when it should be offered for the line and the
    /// "Open Bill Picker When Outstanding" setting is ON; with it the picker always opens.
    /// </summary>
    private async Task TryOfferBillAdjustmentAsync(MultiVoucherLineItem line, bool force = false)
    {
        // A line that already has allocations is not re-offered here; F2 or the toolbar reopen the
        // picker for it.
        if (_billPickerOpen || line.BillAllocations.Count > 0)
        {
            return;
        }

        if (!force && line.BillAdjustmentSkipped)
        {
            return;
        }

        // Forcing clears any earlier skipped/offered state before the checks below.
        if (force)
        {
            line.BillAdjustmentSkipped = false;
            line.BillAdjustmentOffered = false;
        }

        var partyAmount = GetPartyAmount(line);
        if (partyAmount <= 0 || line.PartyId is null or <= 0)
        {
            return;
        }

        if (!force && !ShouldOfferBillPicker(line, partyAmount))
        {
            return;
        }

        // Setting OFF + not forced → leave it a plain ledger line; the user can
        // still open the bill picker manually.
        if (!OpenBillPickerWhenOutstandingEnabled && !force)
        {
            return;
        }

        await TryOpenBillPickerAsync(line, partyAmount, force: true);
    }

    private async Task EnsureBillAdjustmentBeforeRemarkAsync(MultiVoucherLineItem line)
    {
        await TryOfferBillAdjustmentAsync(line, force: false);
    }

    /// <summary>
    /// On when the footer option is on or absent, or when the global multi-voucher setting is on.
    /// </summary>
    private bool OpenBillPickerWhenOutstandingEnabled =>
        OpenBillPickerWhenOutstanding || MultiVoucherSettings.OpenBillPickerWhenOutstanding;

    private async Task PromptBillAdjustmentThenRemarkAsync(MultiVoucherLineItem line)
    {
        await NavigateToRemarkAsync(line);
    }

    private static void UpdateLineRemarkFromBills(MultiVoucherLineItem line)
    {
        // Shared entry point used by mapping, bill lookup, sync and remark navigation; the rules
        // live in ApplyBillAdjustmentRemark.
        ApplyBillAdjustmentRemark(line);
    }

    /// <summary>
    /// Writes the bill-adjustment summary (allocated bills plus any advance) into the party line Remark,
    /// capped at 500 characters.
    /// </summary>
    private static void ApplyBillAdjustmentRemark(MultiVoucherLineItem line)
    {
        // When the helper returns blank text, the current remark is left unchanged, including one
        // typed by the user. Otherwise the summary replaces it, cut to its first 500 characters.
        var remark = BillAdjustmentNarrationHelper.Format(line.BillAllocations, line.AdvanceAmount);
        if (string.IsNullOrWhiteSpace(remark))
        {
            return;
        }

        line.Remark = remark.Length <= 500 ? remark : remark[..500];
    }

    internal static string FormatBillAllocationRemark(IEnumerable<BillAllocationDto> allocations)
    {
        return BillAdjustmentNarrationHelper.Format(allocations, 0);
    }

    /// <summary>
    /// On Account lines always count as complete. A Bill-to-Bill line is complete when allocations
    /// plus advance are within 0.01 of the party amount: 700 + 300 against 1,000 passes, while 700
    /// + 299.98 does not.
    /// </summary>
    private static bool IsBillAdjustmentComplete(MultiVoucherLineItem line, decimal partyAmount)
    {
        if (!line.IsBillToBill)
        {
            return true;
        }

        const decimal tolerance = 0.01m;
        var allocated = line.BillAllocations.Sum(a => a.AllocatedAmount);
        return Math.Abs((allocated + line.AdvanceAmount) - partyAmount) < tolerance;
    }

    /// <summary>
    /// New-entry lines are numbered 1 to n and re-peek their voucher numbers by position. In edit
    /// mode the loaded voucher's number is kept.
    /// </summary>
    private void RenumberLines()
    {
        if (_isEditMode)
        {
            return;
        }

        for (var i = 0; i < _lines.Count; i++)
        {
            _lines[i].SrNo = i + 1;
            _lines[i].OurVoucherNo = PeekVoucherNoForLine(_lines[i], i);
        }
    }

    /// <summary>
    /// Totals over all lines, plus one row per cash/bank account for lines with a positive
    /// cash-side amount. Rows are grouped by account id, name and kind and sorted by kind then
    /// name, so "Bank" rows come before "Cash". A blank name falls back to the kind, and a row
    /// reads like "Cash: Cash  1,500.00".
    /// </summary>
    private void RecalculateFooter()
    {
        var totalCr = _lines.Sum(l => l.CreditAmount);
        var totalDr = _lines.Sum(l => l.DebitAmount);
        TotalDebitCreditText.Text = $"Debit  {totalDr:N2}    Credit  {totalCr:N2}";

        var modeRows = _lines
            .Where(l => l.ModeAccountId is > 0 && CashSideAmount(l) > 0)
            .GroupBy(
                l => new
                {
                    Id = l.ModeAccountId!.Value,
                    Name = string.IsNullOrWhiteSpace(l.ModeAccountName)
                        ? (l.IsCashMode ? "Cash" : "Bank")
                        : l.ModeAccountName.Trim(),
                    Kind = l.IsCashMode ? "Cash" : "Bank"
                })
            .OrderBy(g => g.Key.Kind)
            .ThenBy(g => g.Key.Name)
            .Select(g => $"{g.Key.Kind}: {g.Key.Name}  {g.Sum(CashSideAmount):N2}")
            .ToList();
        ModeAccountTotalsList.ItemsSource = modeRows;
    }

    /// <summary>
    /// The cash side is the debit of a receipt and the credit of a payment.
    /// </summary>
    private decimal CashSideAmount(MultiVoucherLineItem line)
    {
        return _documentType == DocumentType.Receipt ? line.DebitAmount : line.CreditAmount;
    }

    /// <summary>
    /// Cheque fields are required only for a non-cash mode account, and choosing a cash account
    /// clears any cheque number and party bank. No mode, or no master context, means no cheque
    /// fields.
    /// </summary>
    private void UpdateBankFieldVisibility(MultiVoucherLineItem line)
    {
        if (_masterContext is null || line.ModeAccountId is not int modeId)
        {
            line.RequiresChequeDetails = false;
            return;
        }

        var isCash = CashBankAccountHelper.IsCashAccount(_masterContext, modeId);
        line.RequiresChequeDetails = !isCash;
        if (isCash)
        {
            line.ChequeNo = null;
            line.PartyBankName = null;
        }
    }

    private string? GetLineColumnLabel(string key)
    {
        return _lineColumnSettings.FirstOrDefault(f =>
            string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase))?.Label;
    }

    /// <summary>
    /// The amount headers get a role suffix built on any configured label, for example "Credit
    /// (Party)" and "Debit (Cash/Bank)" on receipts. Visibility is taken from settings only when
    /// there are line-column settings.
    /// </summary>
    private void ApplyOppositeAmountColumnVisibility(DocumentType documentType)
    {
        var creditBase = GetLineColumnLabel("Credit") ?? "Credit";
        var debitBase = GetLineColumnLabel("Debit") ?? "Debit";

        if (documentType == DocumentType.Receipt)
        {
            CreditColumn.Header = creditBase + " (Party)";
            DebitColumn.Header = debitBase + " (Cash/Bank)";
            if (_lineColumnSettings.Count > 0)
            {
                CreditColumn.Visibility = LineColumnVisible("Credit") ? Visibility.Visible : Visibility.Collapsed;
                DebitColumn.Visibility = LineColumnVisible("Debit") ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        else
        {
            CreditColumn.Header = creditBase + " (Cash/Bank)";
            DebitColumn.Header = debitBase + " (Party)";
            if (_lineColumnSettings.Count > 0)
            {
                CreditColumn.Visibility = LineColumnVisible("Credit") ? Visibility.Visible : Visibility.Collapsed;
                DebitColumn.Visibility = LineColumnVisible("Debit") ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Runs before a cell enters edit mode. It cancels edits of the cash/bank-side amount and of
    /// cheque fields on lines that do not need them. A remark edit on a Bill-to-Bill line with
    /// incomplete adjustment, or on a line due for a picker offer, is cancelled and rerouted
    /// through NavigateToRemarkAsync. Any other edit may open auto-help once input is processed.
    /// </summary>
    private void LinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is not MultiVoucherLineItem line)
        {
            return;
        }

        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);

        if (ShouldBlockAmountEdit(line, columnKey))
        {
            e.Cancel = true;
            return;
        }

        if ((columnKey.Equals("ChequeNo", StringComparison.OrdinalIgnoreCase)
             || columnKey.Equals("PartyBank", StringComparison.OrdinalIgnoreCase))
            && !line.RequiresChequeDetails)
        {
            e.Cancel = true;
            return;
        }

        if (IsRemarkColumn(e.Column) && !_remarkEditAfterPicker)
        {
            var partyAmount = GetPartyAmount(line);
            if (line.IsBillToBill && partyAmount > 0 && !IsBillAdjustmentComplete(line, partyAmount))
            {
                e.Cancel = true;
                var captured = line;
                Dispatcher.BeginInvoke(async () => await NavigateToRemarkAsync(captured), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return;
            }

            if (line.BillAllocations.Count == 0 && !line.BillAdjustmentSkipped && ShouldOfferBillPicker(line, partyAmount))
            {
                e.Cancel = true;
                var captured = line;
                Dispatcher.BeginInvoke(async () => await NavigateToRemarkAsync(captured), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return;
            }
        }

        Dispatcher.BeginInvoke(() => RequestGridAutoHelp(line, columnKey), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Date and amount editors get their dedicated text-box setup; every other text editor gets the
    /// plain setup.
    /// </summary>
    private void LinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox textBox)
        {
            return;
        }

        if (ReferenceEquals(e.Column, LineDateColumn))
        {
            TransactionFieldInputHelper.PrepareGridEditorTextBox(textBox, isDateColumn: true);
        }
        else if (ReferenceEquals(e.Column, CreditColumn) || ReferenceEquals(e.Column, DebitColumn))
        {
            TransactionFieldInputHelper.PrepareGridEditorTextBox(textBox, isDateColumn: false);
        }
        else
        {
            TransactionFieldInputHelper.PrepareGridEditorPlainTextBox(textBox);
        }
    }

    private static bool IsLineDateColumn(string columnHeader)
    {
        return columnHeader?.Contains("Date", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Passes an incremented manual number to the next line only when auto-increment is on, this
    /// line has a manual number, and the next line's is blank. The last line has no next line.
    /// </summary>
    private void PropagateManualIncrement(MultiVoucherLineItem line)
    {
        if (!AutoIncrementManualNo || string.IsNullOrWhiteSpace(line.ManualVoucherNo))
        {
            return;
        }

        var index = _lines.IndexOf(line);
        if (index < 0 || index >= _lines.Count - 1)
        {
            return;
        }

        var next = _lines[index + 1];
        if (!string.IsNullOrWhiteSpace(next.ManualVoucherNo))
        {
            return;
        }

        next.ManualVoucherNo = ManualNumberIncrementHelper.TryIncrement(line.ManualVoucherNo);
    }

    /// <summary>
    /// Finds a column on the current row by settings key first, then by header text containing the
    /// string, and starts editing it. No match does nothing.
    /// </summary>
    private void FocusGridColumn(string columnKeyOrHeader)
    {
        var column = TransactionEntryLineGridColumns.FindColumn(LinesGrid, columnKeyOrHeader)
                     ?? LinesGrid.Columns.FirstOrDefault(c =>
                         c.Header?.ToString()?.Contains(columnKeyOrHeader, StringComparison.OrdinalIgnoreCase) == true);
        if (column == null)
        {
            return;
        }

        LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.CurrentItem, column);
        LinesGrid.BeginEdit();
    }

    /// <summary>
    /// Up/Down moves to the same column on the adjacent line when it is navigable there, otherwise
    /// to that line's first navigable column. It returns false at the first or last line, so the
    /// key is not consumed.
    /// </summary>
    private bool TryMoveGridRow(bool forward)
    {
        if (LinesGrid.CurrentItem is not MultiVoucherLineItem line)
        {
            return false;
        }

        var rowIndex = _lines.IndexOf(line);
        if (rowIndex < 0)
        {
            return false;
        }

        var targetIndex = forward ? rowIndex + 1 : rowIndex - 1;
        if (targetIndex < 0 || targetIndex >= _lines.Count)
        {
            return false;
        }

        var targetLine = _lines[targetIndex];
        var currentColumn = LinesGrid.CurrentColumn;
        var targetColumn = currentColumn != null
            && GetNavigationColumns(targetLine).Contains(currentColumn)
            ? currentColumn
            : GetNavigationColumns(targetLine).FirstOrDefault();
        if (targetColumn == null)
        {
            return false;
        }

        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        LinesGrid.CurrentCell = new DataGridCellInfo(targetLine, targetColumn);
        LinesGrid.ScrollIntoView(targetLine, targetColumn);
        LinesGrid.BeginEdit();
        return true;
    }

    /// <summary>
    /// Grid keys: Enter and Tab share HandleGridEnterKey, Up/Down move between rows, Ctrl+D deletes
    /// the line, F1 opens the remark, party or cash/bank picker by column, and F2 opens the bill
    /// picker (forced) when the line has a party and an amount. Nothing is handled before the
    /// master context exists.
    /// </summary>
    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_masterContext is null || LinesGrid.CurrentItem is not MultiVoucherLineItem line)
        {
            return;
        }

        var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(LinesGrid.CurrentColumn);
        if (e.Key is Key.Enter or Key.Tab)
        {
            e.Handled = HandleGridEnterKey();
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = TryMoveGridRow(forward: false);
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = TryMoveGridRow(forward: true);
            return;
        }

        if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            DeleteCurrentLine();
            return;
        }

        if (e.Key == Key.F1)
        {
            // F1 on Remark consumes the key only when a remark was picked; otherwise the checks
            // below run.
            if (columnKey.Equals("LineRemark", StringComparison.OrdinalIgnoreCase)
                && VoucherRemarkHelper.TryPickRemark(Window.GetWindow(this), out var picked))
            {
                line.Remark = picked;
                e.Handled = true;
                return;
            }

            if (columnKey.Equals("VoucherParty", StringComparison.OrdinalIgnoreCase))
            {
                ShowPartyHelpForLine(line);
                e.Handled = true;
                return;
            }

            if (columnKey.Equals("CashBank", StringComparison.OrdinalIgnoreCase))
            {
                ShowCashBankHelpForLine(line);
                e.Handled = true;
            }

            return;
        }

        if (e.Key == Key.F2
            && line.PartyId is > 0
            && GetPartyAmount(line) > 0)
        {
            line.BillAdjustmentSkipped = false;
            line.BillAdjustmentOffered = false;
            e.Handled = true;
            _ = TryOpenBillPickerAsync(line, force: true);
        }
    }

    public void OpenAccountPostings()
    {
        TransactionAccountPostingLauncher.TryOpenForDocument(_documentType, ResolveCurrentVoucherId(), null, 0, false, this);
    }

    /// <summary>
    /// Screen-level keys, checked in order: the posting shortcut, F1 on the common narration, F2
    /// outside the grid, Escape, save/close shortcuts, print/preview, Alt+digit row focus, and
    /// Ctrl+D with focus in the grid.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
        {
            return;
        }

        if (e.Key == Key.F1 && ReferenceEquals(Keyboard.FocusedElement, CommonNarrationText))
        {
            if (VoucherRemarkHelper.TryPickRemark(Window.GetWindow(this), out var picked))
            {
                CommonNarrationText.Text = picked;
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.F2
            && Keyboard.Modifiers == ModifierKeys.None
            && !LinesGrid.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            _ = OpenBillAdjustmentForCurrentLineAsync();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            var focus = Keyboard.FocusedElement as DependencyObject;
            // Escape is handled according to where focus is (inside the grid, inside the footer
            // panels, or elsewhere), and the helper receives a handler for each case.
            var inGrid = TransactionEntryUiHelper.IsKeyboardFocusInGrid(LinesGrid)
                || TransactionEntryFocusShortcuts.IsFocusWithin(focus, LinesGrid);
            var inFooter = TransactionEntryFocusShortcuts.IsFocusWithin(focus, NarrationFooterPanel)
                || TransactionEntryFocusShortcuts.IsFocusWithin(focus, CommonNarrationText)
                || TransactionEntryFocusShortcuts.IsFocusWithin(focus, PendingBillsPanel)
                || TransactionEntryFocusShortcuts.IsFocusWithin(focus, AdjustedBillsPanel)
                || TransactionEntryFocusShortcuts.IsFocusWithin(focus, VoucherTotalsPanel);

            TransactionEntryExitHelper.HandleStagedEscape(
                inGrid,
                inFooter,
                HandleEscapeFromGrid,
                FocusHeaderAfterFooterEscape,
                CloseEntry);
            return;
        }

        AccountingVoucherEntrySupport.HandleCommonShortcuts(e, () => _ = SaveAsync(), CloseEntry);

        if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs())))
        {
            return;
        }

        if (TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(e, _lines.Count, FocusLineRow))
        {
            return;
        }

        if (e.Key == Key.D
            && Keyboard.Modifiers == ModifierKeys.Control
            && TransactionEntryFocusShortcuts.IsFocusWithin(Keyboard.FocusedElement as DependencyObject, LinesGrid))
        {
            e.Handled = true;
            DeleteCurrentLine();
        }
    }

    /// <summary>
    /// Alt+digit target: starts editing the first navigable column of that row. Out-of-range
    /// indexes are ignored.
    /// </summary>
    private void FocusLineRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _lines.Count)
        {
            return;
        }

        var line = _lines[rowIndex];
        var column = GetNavigationColumns(line).FirstOrDefault();
        if (column == null)
        {
            return;
        }

        LinesGrid.CurrentCell = new DataGridCellInfo(line, column);
        LinesGrid.Focus();
        LinesGrid.BeginEdit();
    }

    /// <summary>
    /// Deletes the line at the grid's resolved row. When it is the only line, it is emptied field
    /// by field instead, so the grid keeps one editable row. Otherwise focus goes to the same
    /// position, or to the new last line.
    /// </summary>
    private void DeleteCurrentLine()
    {
        if (_lines.Count == 0)
        {
            return;
        }

        var rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(LinesGrid);
        if (rowIndex < 0 || rowIndex >= _lines.Count)
        {
            return;
        }

        if (_lines.Count == 1)
        {
            var line = _lines[0];
            line.PartyId = null;
            line.PartyName = string.Empty;
            line.CityName = string.Empty;
            line.BillNo = null;
            line.CreditAmount = 0;
            line.DebitAmount = 0;
            line.ModeAccountId = null;
            line.ModeAccountName = string.Empty;
            line.ChequeNo = null;
            line.PartyBankName = null;
            line.Remark = null;
            line.BillAllocations.Clear();
            line.ShortExcessAmount = 0;
            line.AdvanceAmount = 0;
            line.ManualVoucherNo = null;
            _pendingBills.Clear();
            _adjustedBills.Clear();
            RecalculateFooter();
            BeginFirstGridCellForLine(line);
            return;
        }

        _lines.RemoveAt(rowIndex);
        RenumberLines();
        RecalculateFooter();
        var focusIndex = Math.Min(rowIndex, _lines.Count - 1);
        if (focusIndex >= 0)
        {
            BeginFirstGridCellForLine(_lines[focusIndex]);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveAsync();

    /// <summary>
    /// Validates series, salesman, at least one line with party and amount, and a cash/bank mode on
    /// each such line, showing the first failure and stopping. Lines without a party and amount are
    /// left out without a message.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_seriesId is not > 0)
        {
            MessageBox.Show("Select a document series in the header.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            SeriesCombo.Focus();
            return;
        }

        if (_salesmanId is not > 0)
        {
            MessageBox.Show("Select a salesman in the header.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            SalesmanCombo.Focus();
            return;
        }

        var validLines = _lines.Where(l => l.HasPartyAndAmount).ToList();
        if (validLines.Count == 0)
        {
            MessageBox.Show("Add at least one party or account line with amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var missingMode = validLines.FirstOrDefault(l => l.ModeAccountId is not > 0);
        if (missingMode != null)
        {
            MessageBox.Show(
                $"Select Cash/Bank Mode (F1) for party '{missingMode.PartyName}'. Mode account posts to the bank/cash ledger.",
                "Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Bill-to-Bill lines must be fully adjusted. A line with nothing allocated and no advance
        // is saved with its whole amount as advance. A partly adjusted line blocks the save with a
        // message.
        foreach (var line in validLines.Where(l => l.PartyId is > 0 && l.IsBillToBill))
        {
            var partyAmount = GetPartyAmount(line);
            if (!IsBillAdjustmentComplete(line, partyAmount))
            {
                if (line.BillAllocations.Count == 0 && line.AdvanceAmount <= 0)
                {
                    line.AdvanceAmount = partyAmount;
                    ApplyBillAdjustmentRemark(line);
                    line.BillAdjustmentResolved = true;
                    continue;
                }

                MessageBox.Show(
                    $"Party '{line.PartyName}' is Bill-to-Bill.\n\nAllocate bills (F2) or keep the remainder as Advance / No Adjustment.",
                    "Bill Adjustment Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            ApplyBillAdjustmentRemark(line);
        }

        try
        {
            int documentId;
            string successMessage;
            if (_documentType == DocumentType.Receipt)
            {
                // A single edited voucher is updated in place. Every other case, including a new
                // entry, is saved as a batch carrying the header series, salesman and common
                // narration.
                if (_isEditMode && validLines.Count == 1 && validLines[0].EditingVoucherId is int receiptId)
                {
                    var dto = ToReceiptDto(validLines[0]);
                    dto.Id = receiptId;
                    var updated = await _transactionEngine.UpdateReceipt(dto);
                    documentId = updated.Id;
                    successMessage = "Receipt updated.\n\nVoucher No: " + updated.VoucherNo;
                }
                else
                {
                    var batch = new MultiReceiptBatchDto
                    {
                        DocumentSeriesId = _seriesId,
                        SalesmanId = _salesmanId,
                        CommonNarration = CommonNarrationText.Text.Trim(),
                        Lines = validLines.Select(ToReceiptDto).ToList()
                    };
                    var saved = await _saveService.SaveReceiptBatchAsync(batch);
                    // The last voucher in the batch result becomes the document id and the number
                    // shown; for example, three saved receipts report the third one's number.
                    documentId = saved[saved.Count - 1].Id;
                    successMessage = $"Saved {saved.Count} receipt(s).\nLast No: {saved[saved.Count - 1].VoucherNo}";
                }
            }
            else
            {
                if (_isEditMode && validLines.Count == 1 && validLines[0].EditingVoucherId is int paymentId)
                {
                    var dto = ToPaymentDto(validLines[0]);
                    dto.Id = paymentId;
                    var updated = await _transactionEngine.UpdatePayment(dto);
                    documentId = updated.Id;
                    successMessage = "Payment updated.\n\nVoucher No: " + updated.VoucherNo;
                }
                else
                {
                    var batch = new MultiPaymentBatchDto
                    {
                        DocumentSeriesId = _seriesId,
                        SalesmanId = _salesmanId,
                        CommonNarration = CommonNarrationText.Text.Trim(),
                        Lines = validLines.Select(ToPaymentDto).ToList()
                    };
                    var saved = await _saveService.SavePaymentBatchAsync(batch);
                    documentId = saved[saved.Count - 1].Id;
                    successMessage = $"Saved {saved.Count} payment(s).\nLast No: {saved[saved.Count - 1].VoucherNo}";
                }
            }

            _lastSavedDocumentId = documentId;
            // The post-save helper receives callbacks to refresh listings with the saved date
            // range, to close, or to reset for a new entry, along with the print and messaging
            // checkbox choices.
            var actions = new TransactionEntryPostSaveActions
            {
                ScreenKey = _documentType == DocumentType.Payment ? "Payment" : "Receipt",
                DocumentId = documentId,
                SuccessMessage = successMessage,
                OnListRefresh = () =>
                {
                    VouchersSaved?.Invoke(
                        documentId,
                        validLines.Min(l => l.EntryDate),
                        validLines.Max(l => l.EntryDate));
                    _onSaveCallback?.Invoke();
                },
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry,
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                WhatsAppRequested = WhatsAppAfterSaveCheck?.IsChecked == true,
                TelegramRequested = TelegramAfterSaveCheck?.IsChecked == true
            };
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(actions);
        }
        catch (Exception ex)
        {
            // Save errors are shown together with their inner causes, and the lines stay as
            // entered.
            MessageBox.Show("Failed to save:\n" + BuildSaveErrorMessage(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Walks the inner exception chain so the real cause isn't hidden behind the
    /// generic "An error occurred while saving the entity changes" wrapper.</summary>
    private static string BuildSaveErrorMessage(Exception ex)
    {
        var parts = new System.Text.StringBuilder(ex.Message);
        var inner = ex.InnerException;
        var depth = 0;
        // Follows at most five inner exceptions and skips messages already contained in the text;
        // for example, a wrapper plus one database error gives two lines.
        while (inner != null && depth < 5)
        {
            if (!string.IsNullOrWhiteSpace(inner.Message) && !parts.ToString().Contains(inner.Message, StringComparison.Ordinal))
            {
                parts.AppendLine();
                parts.Append(inner.Message);
            }

            inner = inner.InnerException;
            depth++;
        }

        return parts.ToString();
    }

    private string VoucherLabel => _documentType == DocumentType.Receipt ? "Receipt Voucher" : "Payment Voucher";

    /// <summary>
    /// Clears the screen for a new entry after a save: checkbox defaults, edit state, lines,
    /// footer, narration and the short/excess account. One blank line is added, and focus re-enters
    /// the grid at idle.
    /// </summary>
    private void ResetForNewEntry()
    {
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
            PrintAfterSaveCheck,
            _documentType == DocumentType.Payment ? "Payment" : "Receipt");
        if (WhatsAppAfterSaveCheck is not null)
        {
            WhatsAppAfterSaveCheck.IsChecked = false;
        }

        if (TelegramAfterSaveCheck is not null)
        {
            TelegramAfterSaveCheck.IsChecked = false;
        }

        _isEditMode = false;
        _lastSavedDocumentId = 0;
        _billPickerOpen = false;
        _gridHelpOpen = false;

        _lines.Clear();
        _pendingBills.Clear();
        _adjustedBills.Clear();
        CommonNarrationText.Text = string.Empty;
        _headerShortExcessPartyId = null;

        AddNewLineFromPrevious(null);
        RecalculateFooter();
        Dispatcher.BeginInvoke(BeginFirstGridCell, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Print uses the edited voucher id, else the last saved id, which is 0 before any save.
        var voucherType = _documentType == DocumentType.Payment ? "Payment" : "Receipt";
        var id = ResolveCurrentVoucherId();
        TransactionEntryPostSaveHelper.TryPrintDocument(voucherType, id, null, true);
    }

    private void PrintSelectedCheque()
    {
        if (_documentType != DocumentType.Payment)
        {
            return;
        }

        // Cheque print uses the selected line, else the current line, else the first bank-mode
        // line.
        var line = (LinesGrid.SelectedItem as MultiVoucherLineItem)
                   ?? LinesGrid.CurrentItem as MultiVoucherLineItem
                   ?? _lines.FirstOrDefault(l => l.IsBankMode);
        if (line == null)
        {
            System.Windows.MessageBox.Show(
                "Select a payment line with a bank Cash/Bank A/c (not Cash).",
                "Cheq Print",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            using var year = _databaseManager.GetActiveYearContext();
            using var master = _databaseManager.GetMasterContext();
            var args = AppServices.PaymentChequePrintHelper.ResolveForLine(year, master, line, line.OurVoucherNo);
            ChequePrintWindow.ShowPrint(args);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Cheq Print", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        var voucherType = _documentType == DocumentType.Payment ? "Payment" : "Receipt";
        var id = ResolveCurrentVoucherId();
        TransactionEntryPostSaveHelper.TryPreviewDocument(voucherType, id, null, true, this);
    }

    private int ResolveCurrentVoucherId()
    {
        var id = _lastSavedDocumentId;
        // The voucher being edited takes precedence over the last saved id.
        if (_isEditMode && _lines.Count > 0
            && _lines[0].EditingVoucherId is int editId and > 0)
        {
            id = editId;
        }

        return id;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var voucherType = _documentType == DocumentType.Payment ? "Payment" : "Receipt";
        var id = ResolveCurrentVoucherId();
        if (id <= 0)
        {
            MasterEditToolbarHelper.ShowVoucherExportNotAvailable(VoucherLabel);
            return;
        }

        try
        {
            var exporter = App.Services.GetRequiredService<AppServices.TransactionBillExportService>();
            var result = exporter.ExportWithDialog(voucherType, id);
            // A cancelled export dialog is not reported; other failures are.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Export",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Works only for an existing edited voucher. It reloads the voucher and its bill
        // allocations from the database, replacing any unsaved changes on the line, then refreshes
        // footer and totals.
        if (!_isEditMode || _lines.Count == 0 || _lines[0].EditingVoucherId is not int editId || editId <= 0)
        {
            System.Windows.MessageBox.Show(
                "Nothing to refresh for a new unsaved " + VoucherLabel.ToLowerInvariant() + ".",
                "Refresh",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            using var ctx = _databaseManager.GetActiveYearContext();
            if (_documentType == DocumentType.Receipt)
            {
                var voucher = ctx.ReceiptVouchers
                    .Include(v => v.BillAllocations)
                    .AsNoTracking()
                    .FirstOrDefault(v => v.Id == editId);
                if (voucher == null)
                {
                    System.Windows.MessageBox.Show("Receipt voucher not found.", "Refresh",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                LoadReceiptForEdit(voucher);
            }
            else
            {
                var voucher = ctx.PaymentVouchers
                    .Include(v => v.BillAllocations)
                    .AsNoTracking()
                    .FirstOrDefault(v => v.Id == editId);
                if (voucher == null)
                {
                    System.Windows.MessageBox.Show("Payment voucher not found.", "Refresh",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                LoadPaymentForEdit(voucher);
            }

            if (_lines.Count > 0)
            {
                _ = RefreshFooterBillsAsync(_lines[0]);
            }

            RecalculateFooter();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private ReceiptDto ToReceiptDto(MultiVoucherLineItem line)
    {
        // Receipt DTO from a line. The party amount prefers Credit. The cash/bank amount is Debit
        // when both amounts are positive, otherwise the party amount minus short/excess; for
        // example, credit 1,000, debit 0 and short/excess 50 give 950.
        var partyAmount = line.CreditAmount > 0 ? line.CreditAmount : line.DebitAmount;
        var cashBankAmount = line.DebitAmount > 0 && line.CreditAmount > 0
            ? line.DebitAmount
            : partyAmount - line.ShortExcessAmount;
        // BuildPartyNarration can change the line's remark and advance, so it runs before the DTO
        // is built. The narration is the party remark, or the common narration when the remark is
        // blank.
        var partyNarration = BuildPartyNarration(line);
        var cashBankNarration = CommonNarrationText.Text.Trim();
        return new ReceiptDto
        {
            Id = line.EditingVoucherId,
            DocumentSeriesId = _seriesId,
            SalesmanId = _salesmanId,
            VoucherDate = line.EntryDate,
            PartyId = line.PartyId.GetValueOrDefault(),
            Amount = partyAmount,
            CashBankAmount = cashBankAmount,
            ShortExcessAmount = line.ShortExcessAmount,
            ShortExcessPartyId = _headerShortExcessPartyId,
            ManualVoucherNo = line.ManualVoucherNo,
            ChequeNo = line.ChequeNo,
            BankPartyId = line.ModeAccountId,
            PartyBankName = line.PartyBankName,
            Mode = line.ParsedMode,
            Narration = !string.IsNullOrWhiteSpace(partyNarration) ? partyNarration : cashBankNarration,
            PartyNarration = partyNarration,
            CashBankNarration = cashBankNarration,
            BillAllocations = line.BillAllocations.ToList()
        };
    }

    private PaymentDto ToPaymentDto(MultiVoucherLineItem line)
    {
        // Payment counterpart of ToReceiptDto: the party amount prefers Debit, and the cash/bank
        // amount is Credit when both amounts are positive.
        var partyAmount = line.DebitAmount > 0 ? line.DebitAmount : line.CreditAmount;
        var cashBankAmount = line.CreditAmount > 0 && line.DebitAmount > 0
            ? line.CreditAmount
            : partyAmount - line.ShortExcessAmount;
        var partyNarration = BuildPartyNarration(line);
        var cashBankNarration = CommonNarrationText.Text.Trim();
        return new PaymentDto
        {
            Id = line.EditingVoucherId,
            DocumentSeriesId = _seriesId,
            SalesmanId = _salesmanId,
            VoucherDate = line.EntryDate,
            PartyId = line.PartyId.GetValueOrDefault(),
            Amount = partyAmount,
            CashBankAmount = cashBankAmount,
            ShortExcessAmount = line.ShortExcessAmount,
            ShortExcessPartyId = _headerShortExcessPartyId,
            ManualVoucherNo = line.ManualVoucherNo,
            ChequeNo = line.ChequeNo,
            BankPartyId = line.ModeAccountId,
            PartyBankName = line.PartyBankName,
            Mode = line.ParsedMode,
            Narration = !string.IsNullOrWhiteSpace(partyNarration) ? partyNarration : cashBankNarration,
            PartyNarration = partyNarration,
            CashBankNarration = cashBankNarration,
            BillAllocations = line.BillAllocations.ToList()
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseEntry();

    private void CloseEntry()
    {
        // Closes the hosting content and passes the close callback along.
        MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
    }
}
