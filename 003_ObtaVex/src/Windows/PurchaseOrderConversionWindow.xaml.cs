/*
 * Turns the pending purchase orders of one party into a purchase invoice inside a modal WPF
 * dialog. The user picks a party, loads its pending orders into PendingOrders, ticks some, loads
 * their open lines into ConversionLines, edits convert quantities and converts. _linesOrderIds
 * remembers which orders the shown lines came from, so Convert_Click can tell when the ticks
 * changed after loading. On success the service's DTO is kept in ResultPurchaseInvoiceDto and
 * DialogResult becomes true. Escape, F5, F6 and F10 mirror cancel, load orders, load lines and
 * convert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class PurchaseOrderConversionWindow : Window
{
    private readonly IDocumentConversionService _conversionService;
    private readonly IDatabaseManager _databaseManager;
    private readonly int? _initialPartyId;
    /// <summary>
    /// Set before the line query runs, so it holds the ticked ids even when that query fails; the
    /// ids are in PendingOrders order, which keeps the SequenceEqual check in Convert_Click stable
    /// for the same set of ticks.
    /// </summary>
    private List<int> _linesOrderIds = [];

    /// <summary>
    /// Stays null unless conversion succeeds, so callers should read it only after DialogResult is
    /// true.
    /// </summary>
    public PurchaseInvoiceDto? ResultPurchaseInvoiceDto { get; private set; }
    public ObservableCollection<OrderPickRow> PendingOrders { get; } = [];
    public ObservableCollection<OrderConvertLineRow> ConversionLines { get; } = [];

    public PurchaseOrderConversionWindow(int? initialPartyId = null)
    {
        InitializeComponent();
        _conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _initialPartyId = initialPartyId;

        ObtaVex.Services.InventoryLabelSettings.ApplyToDataGrid(LinesGrid);

        OrdersGrid.ItemsSource = PendingOrders;
        LinesGrid.ItemsSource = ConversionLines;
        // The parties and SelectedValuePath must be in place before SelectedValue is set, or the
        // initial party id would match no item.
        LoadParties();

        if (_initialPartyId.HasValue)
            PartyCombo.SelectedValue = _initialPartyId.Value;
    }

    /// <summary>
    /// Orders load by themselves only when a party was passed in; focus then goes to the orders
    /// grid if any rows came back, otherwise to the party picker.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialPartyId.HasValue)
            await LoadPendingOrdersAsync();

        if (PendingOrders.Count > 0)
            FocusOrdersGrid();
        else
            PartyCombo.Focus();
    }

    /// <summary>
    /// Handled at window level in the preview phase, so these keys work whichever control has
    /// focus; the F5 and F6 tasks are not awaited and report their own errors in ErrorText.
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
            _ = LoadPendingOrdersAsync();
            return;
        }

        if (e.Key == Key.F6)
        {
            e.Handled = true;
            _ = LoadConversionLinesAsync();
            return;
        }

        if (KeyboardService.IsKey(e, Key.F10))
        {
            e.Handled = true;
            // Commits a cell still being edited so the typed quantity reaches ConvertQty before
            // Convert_Click validates it.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            Convert_Click(sender, e);
        }
    }

    private void OrdersGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Space or Key.Enter)
        {
            e.Handled = true;
            ToggleSelectedOrder();
            return;
        }

        // Modifiers must equal Control exactly, so Ctrl+Shift+A does not tick all rows.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var row in PendingOrders)
                row.IsSelected = true;
            return;
        }

        if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var row in PendingOrders)
                row.IsSelected = false;
        }
    }

    /// <summary>
    /// Enter commits the edit and moves editing one row down; on the last row it hands focus to the
    /// Convert button instead.
    /// </summary>
    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        LinesGrid.CommitEdit();
        // With no selection the index is -1, so Enter starts editing the first row.
        if (LinesGrid.SelectedIndex < LinesGrid.Items.Count - 1)
        {
            LinesGrid.SelectedIndex++;
            LinesGrid.CurrentItem = LinesGrid.SelectedItem;
            LinesGrid.BeginEdit();
            return;
        }

        ConvertButton.Focus();
    }

    private void ToggleSelectedOrder()
    {
        if (OrdersGrid.SelectedItem is not OrderPickRow row)
            return;

        row.IsSelected = !row.IsSelected;
    }

    private void FocusOrdersGrid()
    {
        if (PendingOrders.Count == 0)
        {
            OrdersGrid.Focus();
            return;
        }

        OrdersGrid.SelectedIndex = 0;
        OrdersGrid.CurrentItem = OrdersGrid.Items[0];
        // Layout is updated before ScrollIntoView so the first row is generated and can receive
        // focus.
        OrdersGrid.UpdateLayout();
        OrdersGrid.ScrollIntoView(OrdersGrid.Items[0]);
        OrdersGrid.Focus();
        Keyboard.Focus(OrdersGrid);
    }

    private void FocusLinesGrid()
    {
        if (ConversionLines.Count == 0)
            return;

        LinesGrid.SelectedIndex = 0;
        LinesGrid.CurrentItem = LinesGrid.Items[0];
        // Opens editing on the fifth column (index 4) of the first row, so the grid must define at
        // least five columns.
        LinesGrid.CurrentCell = new DataGridCellInfo(
            LinesGrid.Items[0],
            LinesGrid.Columns[4]);
        LinesGrid.UpdateLayout();
        LinesGrid.ScrollIntoView(LinesGrid.Items[0]);
        LinesGrid.Focus();
        Keyboard.Focus(LinesGrid);
        LinesGrid.BeginEdit();
    }

    private void LoadParties()
    {
        using var masterDb = _databaseManager.GetMasterContext();
        // Only active parties, sorted by name; ToList materialises them before the context is
        // disposed.
        PartyCombo.ItemsSource = masterDb.Parties
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToList();
        PartyCombo.DisplayMemberPath = "Name";
        PartyCombo.SelectedValuePath = "Id";
    }

    private async void LoadOrders_Click(object sender, RoutedEventArgs e)
    {
        await LoadPendingOrdersAsync();
    }

    private async Task LoadPendingOrdersAsync()
    {
        // Both lists are cleared because lines from the previous party's orders no longer apply.
        PendingOrders.Clear();
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;

        // SelectedValue is not an int when no party is chosen, which stops the load with a
        // message.
        if (PartyCombo.SelectedValue is not int partyId)
        {
            ErrorText.Text = "Select a party.";
            return;
        }

        try
        {
            var orders = await _conversionService.GetPendingPurchaseOrders(partyId);
            foreach (var o in orders)
            {
                PendingOrders.Add(new OrderPickRow
                {
                    OrderId = o.Id,
                    OrderNo = o.OrderNo,
                    OrderDate = o.OrderDate,
                    NetTotal = o.NetTotal,
                    Status = o.Status
                });
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        if (PendingOrders.Count > 0)
            FocusOrdersGrid();
    }

    private async void LoadLines_Click(object sender, RoutedEventArgs e)
    {
        await LoadConversionLinesAsync();
    }

    private async Task LoadConversionLinesAsync()
    {
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one order.";
            return;
        }
        // Recording these ids lets Convert_Click detect ticks changed after the lines were loaded.
        _linesOrderIds = selectedIds;

        try
        {
            using var yearDb = _databaseManager.GetActiveYearContext();
            // Only lines with PendingQty above zero are loaded, so fully received lines never
            // appear.
            var items = await yearDb.PurchaseOrderItems
                .AsNoTracking()
                .Where(i => selectedIds.Contains(i.PurchaseOrderId) && i.PendingQty > 0)
                .ToListAsync();

            // Keyed by order id only to fill OrderNo; a missing order leaves OrderNo empty.
            var orders = await yearDb.PurchaseOrders
                .AsNoTracking()
                .Where(o => selectedIds.Contains(o.Id))
                .ToDictionaryAsync(o => o.Id);

            ConversionLines.Clear();
            foreach (var i in items)
            {
                orders.TryGetValue(i.PurchaseOrderId, out var order);
                // ConvertQty starts at the full pending quantity, so converting without edits
                // takes everything still open.
                ConversionLines.Add(new OrderConvertLineRow
                {
                    ItemId = i.Id,
                    OrderNo = order?.OrderNo ?? string.Empty,
                    ProductId = i.ProductId,
                    BatchNo = i.BatchNo ?? string.Empty,
                    PendingQty = i.PendingQty,
                    ConvertQty = i.PendingQty,
                    Rate = i.Rate
                });
            }

        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        if (ConversionLines.Count > 0)
            FocusLinesGrid();
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // The order ids are read from the current checkboxes. If they differ from the ones used to
        // load the lines, the lines are reloaded for review instead of converting.
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one order.";
            return;
        }

        // Example: lines were loaded for orders [3, 5], then 5 is unticked; [3, 5] differs from
        // [3], so the lines reload and nothing converts until the user confirms.
        if (ConversionLines.Count > 0 && !_linesOrderIds.SequenceEqual(selectedIds))
        {
            await LoadConversionLinesAsync();
            // Keeps the reload's own error message if it failed, rather than overwriting it.
            if (ErrorText.Text.Length == 0)
                ErrorText.Text = "Order selection changed. Check the reloaded lines and convert again.";
            return;
        }

        // When no lines were loaded yet they are loaded here and, if any exist, converted at once
        // with their default full quantities.
        if (ConversionLines.Count == 0)
        {
            await LoadConversionLinesAsync();
            if (ConversionLines.Count == 0)
            {
                ErrorText.Text = "No pending items on selected orders.";
                return;
            }
        }

        // Example: pending 10 and convert 12 is rejected; 0 is allowed and means the line is
        // skipped.
        if (ConversionLines.Any(l => l.ConvertQty < 0 || l.ConvertQty > l.PendingQty))
        {
            ErrorText.Text = "Convert quantity must be between 0 and pending quantity.";
            return;
        }

        // Lines with zero quantity are left out, so the service only receives item ids to convert.
        var convertQuantities = ConversionLines
            .Where(l => l.ConvertQty > 0)
            .ToDictionary(l => l.ItemId, l => l.ConvertQty);
        if (convertQuantities.Count == 0)
        {
            ErrorText.Text = "Enter at least one convert quantity.";
            return;
        }

        try
        {
            // On failure the dialog stays open with the message, and ResultPurchaseInvoiceDto
            // keeps its previous value.
            ResultPurchaseInvoiceDto =
                await _conversionService.ConvertOrdersToPurchaseInvoice(selectedIds, convertQuantities);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Leaves ResultPurchaseInvoiceDto untouched and reports a cancelled dialog to the caller.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
