/*
 * Shows a list of history lines over the entry form and colours each row by transaction type. The
 * caller fills it with SetRows or empties it with ClearRows, and can ask it to size its columns.
 * Enter or a double-click on a row that has a Source raises RowActivated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class TransactionEntryInlineHistoryOverlay : UserControl
{
    /// <summary>
    /// Built as frozen brushes, which are read-only and can be shared by every row without a copy
    /// per row.
    /// </summary>
    private static readonly Brush SaleRowBackground = Freeze(Color.FromRgb(223, 245, 228));
    private static readonly Brush SaleRowForeground = Freeze(Color.FromRgb(27, 94, 32));
    private static readonly Brush ReturnRowBackground = Freeze(Color.FromRgb(255, 236, 217));
    private static readonly Brush ReturnRowForeground = Freeze(Color.FromRgb(138, 75, 0));
    private static readonly Brush PurchaseRowBackground = Freeze(Color.FromRgb(220, 238, 255));
    private static readonly Brush PurchaseRowForeground = Freeze(Color.FromRgb(13, 71, 161));

    private readonly ObservableCollection<EntryHistoryLine> _rows = new();

    public TransactionEntryInlineHistoryOverlay()
    {
        InitializeComponent();
        InventoryLabelSettings.ApplyToDataGrid(HistoryGrid);
        HistoryGrid.ItemsSource = _rows;
        // PreviewKeyDown runs before the DataGrid handles the key itself, so Enter can be caught
        // here.
        HistoryGrid.PreviewKeyDown += HistoryGrid_PreviewKeyDown;
    }

    private void HistoryGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (HistoryGrid.SelectedItem is not EntryHistoryLine row || row.Source == null)
            return;

        RowActivated?.Invoke(this, row);
        // Marked handled only after raising the event, so the DataGrid does not also move to the
        // next row. Enter on a row without a Source passes through unchanged.
        e.Handled = true;
    }

    public event EventHandler<EntryHistoryLine>? RowActivated;

    /// <summary>
    /// Replaces the whole contents; the incoming list is copied row by row into the bound
    /// collection.
    /// </summary>
    public void SetRows(IReadOnlyList<EntryHistoryLine> rows)
    {
        _rows.Clear();
        foreach (var row in rows)
            _rows.Add(row);
    }

    public double AutoSizeColumns()
    {
        // Headers are made bold before sizing. The sizer is given the bound rows and the grid's
        // font size, and its result is passed back to the caller.
        TransactionEntryUiHelper.ApplyBoldColumnHeaders(HistoryGrid);
        return HistoryGridColumnSizer.AutoSizeColumns(HistoryGrid, _rows, HistoryGrid.FontSize);
    }

    public void ClearRows()
    {
        _rows.Clear();
    }

    private void HistoryGrid_LoadingRow(object? sender, System.Windows.Controls.DataGridRowEventArgs e)
    {
        if (e.Row.Item is not EntryHistoryLine line)
            return;

        // Purchase and purchase-return rows share one colour pair. Types not listed here get no
        // colours set.
        switch (line.Type)
        {
            case TransactionType.Sale:
                e.Row.Background = SaleRowBackground;
                e.Row.Foreground = SaleRowForeground;
                break;
            case TransactionType.SaleReturn:
                e.Row.Background = ReturnRowBackground;
                e.Row.Foreground = ReturnRowForeground;
                break;
            case TransactionType.Purchase:
            case TransactionType.PurchaseReturn:
                e.Row.Background = PurchaseRowBackground;
                e.Row.Foreground = PurchaseRowForeground;
                break;
        }
    }

    private void HistoryGrid_MouseDoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not EntryHistoryLine row || row.Source == null)
            return;

        RowActivated?.Invoke(this, row);
    }

    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
