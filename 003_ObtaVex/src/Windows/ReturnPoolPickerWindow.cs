/*
 * Builds a modal WPF window in code: a grid bound to the given rows by property name, with an
 * editable Issue Qty column and OK/Cancel buttons. The OK button, Enter, and a double-click in
 * single-select mode all call Confirm. Confirm commits any pending edit, checks each selected row,
 * stores the selection in _selected and sets DialogResult, which closes the window. Callers read
 * GetSelectedRows after ShowDialog returns true; until then it returns an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ObtaVex.Windows;

/// <summary>
/// A modal built in code that lists pending return-pool rows (customer RTS or self expiry) and
/// lets the user pick the rows to return and the quantity to issue from each. Rows are read by
/// their property names, so any pool row type with the listed members can be shown.
/// </summary>
public class ReturnPoolPickerWindow : Window
{
    private readonly DataGrid _grid;
    /// <summary>
    /// Only the list is new; it holds the caller's row objects, so Issue Qty edits made in the grid
    /// are written straight into those objects.
    /// </summary>
    private readonly List<object> _rows;

    public ReturnPoolPickerWindow(string title, IEnumerable<object> rows, bool allowMultiSelect)
    {
        Title = title;
        Width = 900;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _rows = rows.ToList();
        // A row not yet given an issue quantity starts with its whole pending quantity.
        foreach (dynamic row in _rows)
        {
            if (row.IssueQty <= 0m)
                row.IssueQty = row.PendingQty;
        }

        var root = new DockPanel { Margin = new Thickness(10) };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The dock is set before the grid is added last, because DockPanel gives its last child
        // the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        var okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", Width = 80, IsCancel = true };
        // Cancel needs no handler, since IsCancel closes the dialog with DialogResult false.
        okButton.Click += (_, _) => Confirm();
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        root.Children.Add(buttons);

        var hint = new TextBlock
        {
            Text = allowMultiSelect
                ? "Select the rows to return (Ctrl/Shift for several) and edit Issue Qty if needed."
                : "Select the row to return and edit Issue Qty if needed.",
            Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = allowMultiSelect ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ItemsSource = _rows
        };
        AddColumn("Product", "ProductName", true, new DataGridLength(1, DataGridLengthUnitType.Star));
        AddColumn("Batch", "BatchNo", true);
        AddColumn("Expiry", "ExpiryDate", true, stringFormat: "MM/yy");
        AddColumn("Company", "CompanyName", true);
        AddColumn("Customer", "CustomerName", true);
        AddColumn("Pending", "PendingQty", true, stringFormat: "N2");
        AddColumn("Rate", "Rate", true, stringFormat: "N2");
        AddColumn("Issue Qty", "IssueQty", false, stringFormat: "N2");
        _grid.MouseDoubleClick += (_, _) =>
        {
            // In extended mode a double-click does nothing here, so the user confirms with OK or
            // Enter.
            if (!allowMultiSelect)
                Confirm();
        };
        _grid.PreviewKeyDown += (_, e) =>
        {
            // Enter confirms unless a cell is being edited, where it commits the edit instead.
            if (e.Key == Key.Enter && !IsEditingCell())
            {
                e.Handled = true;
                Confirm();
            }
        };
        root.Children.Add(_grid);

        Content = root;
        Loaded += (_, _) =>
        {
            if (_rows.Count > 0)
            {
                // Selecting the first row lets OK or Enter work at once; with no rows nothing is
                // selected, and Confirm shows its "Select at least one row" message.
                _grid.SelectedIndex = 0;
                _grid.Focus();
            }
        };
    }

    /// <summary>
    /// The rows picked on OK, each with an issue quantity above zero and not above its pending
    /// quantity.
    /// </summary>
    public IEnumerable<object> GetSelectedRows() => _selected;

    /// <summary>
    /// Stays empty until Confirm succeeds, and is then replaced as a whole, not appended to.
    /// </summary>
    private List<object> _selected = new();

    private void AddColumn(string header, string path, bool readOnly, DataGridLength? width = null, string? stringFormat = null)
    {
        var binding = new Binding(path) { StringFormat = stringFormat };
        // The editable column writes back when the cell loses focus; read-only columns bind one
        // way so that nothing is written back to the row.
        if (!readOnly)
            binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
        else
            binding.Mode = BindingMode.OneWay;
        var column = new DataGridTextColumn { Header = header, Binding = binding, IsReadOnly = readOnly };
        if (width.HasValue)
            column.Width = width.Value;
        _grid.Columns.Add(column);
    }

    private bool IsEditingCell()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        // Any focused TextBox counts as editing, which covers the text box of a cell being edited.
        return focused is TextBox;
    }

    private void Confirm()
    {
        // Committing first pushes a value typed but not yet written into its row, so the check
        // below sees it.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var picked = _grid.SelectedItems.Cast<object>().ToList();
        if (picked.Count == 0)
        {
            MessageBox.Show("Select at least one row.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (dynamic row in picked)
        {
            // With pending 10, an issue of 12 or 0 is rejected and 10 is accepted; the first bad
            // row stops the confirm and the dialog stays open.
            if (row.IssueQty <= 0m || row.IssueQty > row.PendingQty)
            {
                MessageBox.Show($"Issue Qty for {row.ProductName} ({row.BatchNo}) must be above zero and not more than the pending {row.PendingQty:N2}.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        _selected = picked;
        // Setting DialogResult closes the modal and makes ShowDialog return true.
        DialogResult = true;
    }
}
