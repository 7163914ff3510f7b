/*
 * Shows a caller-supplied list of item history rows in a read-only WPF dialog. The rows are copied
 * into a list bound to a DataGrid. On load, keyboard focus moves to the first row, and Escape or
 * the close button closes the window. FocusFirstRow is internal and static, so other windows can
 * reuse it on their own grids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows;

/// <summary>
/// One grid row; string properties default to empty so bound columns never show null.
/// </summary>
public sealed class ItemHistoryLookupRow
{
    public string InvoiceNo { get; init; } = string.Empty;
    public string PartyName { get; init; } = string.Empty;
    public string BatchNo { get; init; } = string.Empty;
    public System.DateTime InvoiceDate { get; init; }
    public string TypeLabel { get; init; } = string.Empty;
    public decimal Qty { get; init; }
    public decimal FreeQty { get; init; }
    public decimal Rate { get; init; }
    public decimal Amount { get; init; }
}

public partial class ItemHistoryLookupWindow : Window
{
    public ItemHistoryLookupWindow(string title, string header, IEnumerable<ItemHistoryLookupRow> rows)
    {
        InitializeComponent();
        Title = title;
        HeaderText.Text = header;
        // ToList enumerates the rows once, so the grid binds to a fixed snapshot rather than a
        // lazy sequence.
        HistoryGrid.ItemsSource = rows.ToList();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        FocusFirstRow(HistoryGrid);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking the key handled keeps Escape from reaching the grid's own handling after the
        // window closes.
        e.Handled = true;
        Close();
    }

    private void HistoryGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    internal static void FocusFirstRow(DataGrid grid)
    {
        // With no rows there is nothing to select, so the grid itself takes focus and Escape still
        // works.
        if (grid.Items.Count == 0)
        {
            grid.Focus();
            return;
        }

        grid.SelectedIndex = 0;
        grid.CurrentItem = grid.Items[0];
        // Forcing layout generates the row containers, so ContainerFromIndex(0) can return the
        // first row instead of null.
        grid.UpdateLayout();
        grid.ScrollIntoView(grid.Items[0]);
        grid.Focus();

        if (grid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row)
        {
            // Moving focus forward from the row lands it inside the first cell, so arrow keys
            // start from there.
            row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        Keyboard.Focus(grid);
    }
}
