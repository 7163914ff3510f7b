/*
 * A WPF dialog turns a party's pending challans into one document: a sales invoice, a purchase
 * invoice, a sales return or a purchase-return debit note, picked by the constructor flags. Data
 * flows from the party combo, to LoadPendingChallansAsync filling PendingChallans, to the user
 * ticking challans, to LoadConversionLinesAsync reading their open items into ConversionLines, and
 * finally to Convert_Click. Convert_Click hands the ticked challan ids and an item-id-to-quantity
 * map to IDocumentConversionService. Every mode branch tests the flags in the same order: purchase
 * return, sales return, sales, else purchase. _isLoading and _isConverting stop keys and buttons
 * from starting overlapping loads or conversions.
 */
using System.Collections.ObjectModel;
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

public partial class ChallanConversionWindow : Window
{
    private readonly IDocumentConversionService _conversionService;
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// The three mode flags are not exclusive by type; if several are true, _isPurchaseReturnMode
    /// wins, then _isSalesReturnMode, then _isSalesMode, and all false means purchase mode.
    /// </summary>
    private readonly bool _isSalesMode;
    private readonly bool _isSalesReturnMode;
    private readonly bool _isPurchaseReturnMode;
    private readonly int? _initialPartyId;
    /// <summary>
    /// One flag guards both loaders, so while either load runs, any further F5, F6 or button
    /// request is dropped rather than queued.
    /// </summary>
    private bool _isLoading;
    private bool _isConverting;
    /// <summary>
    /// Only the property matching the mode is set, and only when the service call succeeds; callers
    /// should read it after ShowDialog returns true.
    /// </summary>
    public SalesInvoiceDto? ResultSalesInvoiceDto { get; private set; }
    public PurchaseInvoiceDto? ResultPurchaseInvoiceDto { get; private set; }
    public SalesReturnDto? ResultSalesReturnDto { get; private set; }
    public PurchaseReturnDto? ResultPurchaseReturnDto { get; private set; }
    public ObservableCollection<ChallanPickRow> PendingChallans { get; } = new();
    /// <summary>
    /// Each row carries a ConvertQty the user edits in LinesGrid, which Convert_Click checks
    /// against that row's PendingQty.
    /// </summary>
    public ObservableCollection<ChallanConvertLineRow> ConversionLines { get; } = new();

    public ChallanConversionWindow(bool isSalesMode = true, bool isSalesReturnMode = false, bool isPurchaseReturnMode = false, int? initialPartyId = null)
    {
        InitializeComponent();
        _conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _isSalesMode = isSalesMode;
        _isSalesReturnMode = isSalesReturnMode;
        _isPurchaseReturnMode = isPurchaseReturnMode;
        _initialPartyId = initialPartyId;
        // Grid label settings are applied before the collections are bound as item sources.
        InventoryLabelSettings.ApplyToDataGrid(LinesGrid);
        Title = _isPurchaseReturnMode ? "Convert Purchase Return Challans to Debit Note" : _isSalesReturnMode ? "Convert Return Challans to Sales Return" : _isSalesMode ? "Convert Sales Challans to Invoice" : "Convert Purchase Challans to Invoice";
        ChallansGrid.ItemsSource = PendingChallans;
        LinesGrid.ItemsSource = ConversionLines;
        // Parties must be loaded before SelectedValue is assigned, so the initial id can be
        // matched against an item whose Id path is already set.
        LoadParties();
        if (_initialPartyId.HasValue)
            PartyCombo.SelectedValue = _initialPartyId.Value;
    }

    /// <summary>
    /// Challans are preloaded only when the caller passed a party; otherwise the user starts at the
    /// party combo.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialPartyId.HasValue)
            await LoadOnceAsync(LoadPendingChallansAsync);
        if (PendingChallans.Count > 0)
            FocusChallansGrid();
        else
            PartyCombo.Focus();
    }

    /// <summary>
    /// Handled at window level in the preview phase, so these keys work whichever child control has
    /// focus and are not passed on once handled.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        if (e.Key == Key.F5)
        {
            e.Handled = true;
            // The task is discarded; the load methods catch exceptions from their queries
            // themselves and show the message in ErrorText.
            _ = LoadOnceAsync(LoadPendingChallansAsync);
            return;
        }

        if (e.Key == Key.F6)
        {
            e.Handled = true;
            _ = LoadOnceAsync(LoadConversionLinesAsync);
            return;
        }

        if (KeyboardService.IsKey(e, Key.F10))
        {
            e.Handled = true;
            // Committing the cell first writes a quantity still being typed into its row, so the
            // checks in Convert_Click see the value on screen.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            Convert_Click(sender, e);
        }
    }

    private void ChallansGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space || e.Key == Key.Enter)
        {
            e.Handled = true;
            ToggleSelectedChallan();
            return;
        }

        // Modifiers must equal Control exactly, so Ctrl+Shift+A does not select all.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var challan in PendingChallans)
                challan.IsSelected = true;
            return;
        }

        if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var challan in PendingChallans)
                challan.IsSelected = false;
        }
    }

    /// <summary>
    /// Enter commits the current cell and moves editing down one row; on the last row focus goes to
    /// the Convert button instead. With 3 rows and SelectedIndex 2, 2 &lt; 2 fails, so the button
    /// is focused. With no selection (-1), editing starts at row 0.
    /// </summary>
    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        if (LinesGrid.SelectedIndex < LinesGrid.Items.Count - 1)
        {
            LinesGrid.SelectedIndex++;
            LinesGrid.CurrentItem = LinesGrid.SelectedItem;
            LinesGrid.BeginEdit();
        }
        else
            ConvertButton.Focus();
    }

    private void ToggleSelectedChallan()
    {
        if (ChallansGrid.SelectedItem is not ChallanPickRow row)
            return;
        row.IsSelected = !row.IsSelected;
    }

    /// <summary>
    /// UpdateLayout runs before ScrollIntoView so the row containers exist; both Focus and
    /// Keyboard.Focus are called so the grid takes keyboard input as well as logical focus.
    /// </summary>
    private void FocusChallansGrid()
    {
        if (PendingChallans.Count == 0)
        {
            ChallansGrid.Focus();
            return;
        }
        ChallansGrid.SelectedIndex = 0;
        ChallansGrid.CurrentItem = ChallansGrid.Items[0];
        ChallansGrid.UpdateLayout();
        ChallansGrid.ScrollIntoView(ChallansGrid.Items[0]);
        ChallansGrid.Focus();
        Keyboard.Focus(ChallansGrid);
    }

    private void FocusLinesGrid()
    {
        if (ConversionLines.Count == 0)
            return;
        LinesGrid.SelectedIndex = 0;
        LinesGrid.CurrentItem = LinesGrid.Items[0];
        // Sets the current cell to the fifth column so that BeginEdit opens that cell; the grid
        // must have at least five columns.
        LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.Items[0], LinesGrid.Columns[4]);
        LinesGrid.UpdateLayout();
        LinesGrid.ScrollIntoView(LinesGrid.Items[0]);
        LinesGrid.Focus();
        Keyboard.Focus(LinesGrid);
        LinesGrid.BeginEdit();
    }

    /// <summary>
    /// Parties come from the master context, not the active-year context, and are read
    /// synchronously on the UI thread. Only active parties are listed, sorted by name. Because the
    /// value path is Id, SelectedValue is an int, which LoadPendingChallansAsync checks for.
    /// </summary>
    private void LoadParties()
    {
        using var db = _databaseManager.GetMasterContext();
        PartyCombo.ItemsSource = db.Parties.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.Name).ToList();
        PartyCombo.DisplayMemberPath = "Name";
        PartyCombo.SelectedValuePath = "Id";
    }

    private async void LoadChallans_Click(object sender, RoutedEventArgs e) => await LoadOnceAsync(LoadPendingChallansAsync);

    private async Task LoadPendingChallansAsync()
    {
        // Both collections are cleared first so lines from an earlier party or challan set never
        // stay on screen next to new challans.
        PendingChallans.Clear();
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;

        // The check also fails when nothing is selected, because SelectedValue is then not an int.
        if (PartyCombo.SelectedValue is not int partyId)
        {
            ErrorText.Text = "Select a party.";
            return;
        }

        try
        {
            // All four branches build identical rows; they differ only in which service query is
            // called.
            if (_isPurchaseReturnMode)
            {
                foreach (var challan in await _conversionService.GetPendingPurchaseReturnChallans(partyId))
                    PendingChallans.Add(new ChallanPickRow
                    {
                        ChallanId = challan.Id,
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        NetTotal = challan.NetTotal,
                        Status = challan.Status
                    });
            }
            else if (_isSalesReturnMode)
            {
                foreach (var challan in await _conversionService.GetPendingSalesReturnChallans(partyId))
                    PendingChallans.Add(new ChallanPickRow
                    {
                        ChallanId = challan.Id,
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        NetTotal = challan.NetTotal,
                        Status = challan.Status
                    });
            }
            else if (_isSalesMode)
            {
                foreach (var challan in await _conversionService.GetPendingSalesChallans(partyId))
                    PendingChallans.Add(new ChallanPickRow
                    {
                        ChallanId = challan.Id,
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        NetTotal = challan.NetTotal,
                        Status = challan.Status
                    });
            }
            else
            {
                foreach (var challan in await _conversionService.GetPendingPurchaseChallans(partyId))
                    PendingChallans.Add(new ChallanPickRow
                    {
                        ChallanId = challan.Id,
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        NetTotal = challan.NetTotal,
                        Status = challan.Status
                    });
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        // Focus moves to the grid only when rows exist; after an error or an empty result it stays
        // where it was.
        if (PendingChallans.Count > 0)
            FocusChallansGrid();
    }

    private async void LoadLines_Click(object sender, RoutedEventArgs e) => await LoadOnceAsync(LoadConversionLinesAsync);

    /// <summary>
    /// Runs one loader at a time; the finally block clears the flag even when the loader throws, so
    /// a failed load does not block later ones.
    /// </summary>
    private async Task LoadOnceAsync(Func<Task> load)
    {
        if (_isLoading)
            return;
        _isLoading = true;
        try
        {
            await load();
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Reads items only for challans ticked now, from the active-year context. Items with
    /// PendingQty of 0 or less are skipped, so fully converted lines never appear. A second query
    /// loads the challan headers into a dictionary keyed by Id to supply each line's ChallanNo; a
    /// missing header leaves an empty number.
    /// </summary>
    private async Task LoadConversionLinesAsync()
    {
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;
        var selectedIds = PendingChallans.Where(c => c.IsSelected).Select(c => c.ChallanId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one challan.";
            return;
        }

        try
        {
            using var db = _databaseManager.GetActiveYearContext();

            if (_isPurchaseReturnMode)
            {
                var items = await db.PurchaseReturnChallanItems.AsNoTracking()
                    .Where(i => selectedIds.Contains(i.PurchaseReturnChallanId) && i.PendingQty > 0).ToListAsync();
                var challanMap = await db.PurchaseReturnChallans.AsNoTracking().Where(c => selectedIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id);
                foreach (var item in items)
                {
                    challanMap.TryGetValue(item.PurchaseReturnChallanId, out var challan);
                    // ConvertQty starts at the full PendingQty, so an item with 10 pending is
                    // proposed as 10 unless the user lowers it.
                    ConversionLines.Add(new ChallanConvertLineRow
                    {
                        ItemId = item.Id,
                        ChallanNo = challan?.ChallanNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate
                    });
                }
            }
            else if (_isSalesReturnMode)
            {
                var items = await db.SalesReturnChallanItems.AsNoTracking()
                    .Where(i => selectedIds.Contains(i.SalesReturnChallanId) && i.PendingQty > 0).ToListAsync();
                var challanMap = await db.SalesReturnChallans.AsNoTracking().Where(c => selectedIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id);
                foreach (var item in items)
                {
                    challanMap.TryGetValue(item.SalesReturnChallanId, out var challan);
                    ConversionLines.Add(new ChallanConvertLineRow
                    {
                        ItemId = item.Id,
                        ChallanNo = challan?.ChallanNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate
                    });
                }
            }
            else if (_isSalesMode)
            {
                var items = await db.SalesChallanItems.AsNoTracking()
                    .Where(i => selectedIds.Contains(i.SalesChallanId) && i.PendingQty > 0)
                    .ToListAsync();
                var challanMap = await db.SalesChallans.AsNoTracking()
                    .Where(c => selectedIds.Contains(c.Id))
                    .ToDictionaryAsync(c => c.Id);

                foreach (var item in items)
                {
                    challanMap.TryGetValue(item.SalesChallanId, out var challan);
                    ConversionLines.Add(new ChallanConvertLineRow
                    {
                        ItemId = item.Id,
                        ChallanNo = challan?.ChallanNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate
                    });
                }
            }
            else
            {
                var items = await db.PurchaseChallanItems.AsNoTracking()
                    .Where(i => selectedIds.Contains(i.PurchaseChallanId) && i.PendingQty > 0)
                    .ToListAsync();
                var challanMap = await db.PurchaseChallans.AsNoTracking()
                    .Where(c => selectedIds.Contains(c.Id))
                    .ToDictionaryAsync(c => c.Id);

                foreach (var item in items)
                {
                    challanMap.TryGetValue(item.PurchaseChallanId, out var challan);
                    ConversionLines.Add(new ChallanConvertLineRow
                    {
                        ItemId = item.Id,
                        ChallanNo = challan?.ChallanNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate
                    });
                }
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        if (ConversionLines.Count > 0)
            FocusLinesGrid();
    }

    /// <summary>
    /// Validates, then calls the service once for the current mode. On success the window closes
    /// with DialogResult true. On failure the message is shown and the window stays open for
    /// another try.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting)
            return;
        ErrorText.Text = string.Empty;

        // Challan ids are read again from the current ticks, not from when the lines were loaded.
        var selectedIds = PendingChallans.Where(c => c.IsSelected).Select(c => c.ChallanId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one challan.";
            return;
        }

        // Each line must satisfy 0 < ConvertQty <= PendingQty; with 5 pending, 0 and 6 are
        // rejected and 1 to 5 pass. With no lines loaded, this check passes and an empty map is
        // sent.
        if (ConversionLines.Any(l => l.ConvertQty <= 0 || l.ConvertQty > l.PendingQty))
        {
            ErrorText.Text = "Convert quantity must be between 0 and pending quantity.";
            return;
        }

        // After the check above every line has a positive quantity, so the filter keeps them all;
        // the map is keyed by item Id.
        var lineQtyMap = ConversionLines
            .Where(l => l.ConvertQty > 0)
            .ToDictionary(l => l.ItemId, l => l.ConvertQty);

        // The flag is set only after validation, so a rejected attempt never blocks a later one;
        // the finally block clears it after success or failure.
        _isConverting = true;
        try
        {
            if (_isPurchaseReturnMode)
                ResultPurchaseReturnDto = await _conversionService.ConvertPurchaseReturnChallansToPurchaseReturn(selectedIds, lineQtyMap);
            else if (_isSalesReturnMode)
                ResultSalesReturnDto = await _conversionService.ConvertReturnChallansToSalesReturn(selectedIds, lineQtyMap);
            else if (_isSalesMode)
                ResultSalesInvoiceDto = await _conversionService.ConvertChallansToSalesInvoice(selectedIds, lineQtyMap);
            else
                ResultPurchaseInvoiceDto = await _conversionService.ConvertChallansToPurchaseInvoice(selectedIds, lineQtyMap);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            _isConverting = false;
        }
    }

    /// <summary>
    /// Closing with DialogResult false leaves every Result property null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
