/*
 * Adds shared behaviour to master list windows. Toolbar buttons, grid mouse and key events, and
 * window-wide shortcuts all route to caller-supplied actions. Every action except the toolbar's
 * Close first passes the window's CanExecuteListAction check. Other helpers export all grid rows
 * or one selected row through ExcelExportService, set status text, focus search, open MDI edit
 * windows and run deletes that report errors in a message box. The Wire methods only add event
 * handlers, so each call adds another set, and a second call on the same window makes each click
 * or key run its action again.
 */
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Shared wiring for master list windows (toolbar, grid actions, status bar, search focus).
/// Individual list screens remain responsible for ViewModel-specific load/search/CRUD.
/// </summary>
public static class MasterListWindowHelper
{
    /// <summary>
    /// Optional callbacks; a null entry makes its button do nothing. In WireKeyboard, Enter, F2,
    /// F3, F5 and Ctrl+Delete are still marked handled when their callback is null.
    /// </summary>
    public sealed class ListActionHandlers
    {
        public Action? OnNew { get; init; }
        public Action? OnEdit { get; init; }
        public Action? OnDelete { get; init; }
        public Action? OnPrint { get; init; }
        public Action? OnPreview { get; init; }
        public Action? OnExport { get; init; }
        public Action? OnRefresh { get; init; }
        public Action? OnClose { get; init; }
    }

    public static void WireToolbar(
        BaseMasterWindow window,
        ToolbarControl toolbar,
        string configKey,
        ListActionHandlers handlers,
        bool transactionListDefaults = false)
    {
        MasterToolbarConfigService.Apply(toolbar, configKey, transactionListDefaults);

        toolbar.NewClicked += (_, _) => InvokeIfAllowed(window, handlers.OnNew);
        toolbar.EditClicked += (_, _) => InvokeIfAllowed(window, handlers.OnEdit);
        toolbar.DeleteClicked += (_, _) => InvokeIfAllowed(window, handlers.OnDelete);
        toolbar.PrintClicked += (_, _) => InvokeIfAllowed(window, handlers.OnPrint);
        toolbar.PreviewClicked += (_, _) => InvokeIfAllowed(window, handlers.OnPreview);
        toolbar.ExportClicked += (_, _) => InvokeIfAllowed(window, handlers.OnExport);
        toolbar.RefreshClicked += (_, _) => InvokeIfAllowed(window, handlers.OnRefresh);
        // The View button reuses OnEdit, so viewing opens a row the same way editing does.
        toolbar.ViewClicked += (_, _) => InvokeIfAllowed(window, handlers.OnEdit);
        // Close skips CanExecuteListAction, so it works even while other actions are blocked;
        // without OnClose it calls CloseHosted on the window.
        toolbar.CloseClicked += (_, _) =>
        {
            if (handlers.OnClose != null)
                handlers.OnClose();
            else
                window.CloseHosted();
        };
    }

    /// <summary>Wires double-click and Enter/F3 to open the selected row, F8 for account postings and Ctrl+Delete to delete.</summary>
    public static void WireGrid(
        BaseMasterWindow window,
        EnhancedDataGrid grid,
        Action onEdit,
        Action? onDelete = null,
        Action<object?>? onSelectionChanged = null)
    {
        grid.MouseDoubleClick += (_, e) =>
        {
            // A double-click already handled by a child control does not open the row.
            if (e.Handled) return;
            InvokeIfAllowed(window, onEdit);
        };

        // The same handler is attached to the tunnelling PreviewKeyDown and the bubbling KeyDown.
        // They share one event-args object, so once the preview pass sets Handled, the key does
        // not act again on the bubbling pass.
        grid.PreviewKeyDown += OnGridKeyDown;
        grid.KeyDown += OnGridKeyDown;

        void OnGridKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Handled) return;
            if (!window.CanExecuteListAction())
                return;

            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.F3)
            {
                InvokeIfAllowed(window, onEdit);
                e.Handled = true;
                return;
            }
            // F8 acts only in a MasterListWindowBase that supports the posting view. Otherwise the
            // key stays unhandled and can still reach the window-level shortcuts.
            if (e.Key == System.Windows.Input.Key.F8)
            {
                if (window is ObtaVex.Windows.MasterListWindowBase viewPostWin &&
                    viewPostWin.SupportsAccountPostingView)
                {
                    TransactionAccountPostingLauncher.TryOpenFromListRow(viewPostWin.PublicListStorageKey,
                        grid.DataGrid.SelectedItem, grid);
                    e.Handled = true;
                    return;
                }
            }

            // Only Ctrl alone counts; plain Delete or Ctrl+Shift+Delete pass through. The key is
            // marked handled even when onDelete is null.
            if (e.Key == System.Windows.Input.Key.Delete && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                InvokeIfAllowed(window, onDelete);
                e.Handled = true;
            }
        }

        // The callback gets the grid's current SelectedItem, which is null when the selection is
        // cleared.
        if (onSelectionChanged != null)
            grid.SelectionChanged += (_, _) => onSelectionChanged(grid.DataGrid.SelectedItem);
    }

    /// <summary>Wires main-form keyboard shortcuts (F2 New, Enter/F3 Open, F5 Refresh, Ctrl+P Print, Ctrl+Shift+P Preview, F8 Postings, Ctrl+Delete Delete).</summary>
    public static void WireKeyboard(BaseMasterWindow window, ListActionHandlers handlers, FrameworkElement? visualRoot = null)
    {
        void OnKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Handled || !window.CanExecuteListAction())
                return;

            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter:
                    // Enter pressed in a TextBox or ComboBox opens the row only if the grid's
                    // ShouldEnterOpenSelectedRow agrees. Otherwise the key is left to the text
                    // control.
                    if (System.Windows.Input.Keyboard.FocusedElement is TextBox or ComboBox)
                    {
                        if (window is ObtaVex.Windows.MasterListWindowBase masterWin &&
                            masterWin.FindDataGrid() is { } enhanced && enhanced.ShouldEnterOpenSelectedRow())
                        {
                            handlers.OnEdit?.Invoke();
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        handlers.OnEdit?.Invoke();
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.F2:
                    handlers.OnNew?.Invoke();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.F3:
                    handlers.OnEdit?.Invoke();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.F5:
                    handlers.OnRefresh?.Invoke();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.P:
                    // Print needs Control alone, and Ctrl+Shift+P goes to the Preview branch. Both
                    // are ignored while a text box or combo box has focus, or when their callback
                    // is missing, and in those cases the key is left unhandled.
                    if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
                    {
                        if (handlers.OnPrint != null &&
                            System.Windows.Input.Keyboard.FocusedElement is not (TextBox or ComboBox))
                        {
                            handlers.OnPrint();
                            e.Handled = true;
                        }
                    }
                    else if (System.Windows.Input.Keyboard.Modifiers ==
                             (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)
                             && handlers.OnPreview != null &&
                             System.Windows.Input.Keyboard.FocusedElement is not (TextBox or ComboBox))
                    {
                        handlers.OnPreview();
                        e.Handled = true;
                    }

                    break;
                case System.Windows.Input.Key.F8:
                    if (window is ObtaVex.Windows.MasterListWindowBase viewPostWin &&
                        viewPostWin.SupportsAccountPostingView &&
                        System.Windows.Input.Keyboard.FocusedElement is not (TextBox or ComboBox))
                    {
                        var g = viewPostWin.FindDataGrid();
                        TransactionAccountPostingLauncher.TryOpenFromListRow(viewPostWin.PublicListStorageKey,
                            g?.DataGrid.SelectedItem, viewPostWin.DialogContext);
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.Delete:
                    if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
                        System.Windows.Input.Keyboard.FocusedElement is not (TextBox or ComboBox))
                    {
                        handlers.OnDelete?.Invoke();
                        e.Handled = true;
                    }
                    break;
            }
        }

        // The optional visual root gets the same handler as the window, and the Handled check
        // keeps a key from acting at both levels.
        if (visualRoot != null)
        {
            visualRoot.PreviewKeyDown += OnKeyDown;
            visualRoot.KeyDown += OnKeyDown;
        }

        window.PreviewKeyDown += OnKeyDown;
        window.KeyDown += OnKeyDown;
    }

    /// <summary>Exports the grid's rows to Excel.</summary>
    public static void ExportGridData(EnhancedDataGrid grid, string formTitle, Type? itemType = null)
    {
        // Takes every item in the grid's ItemsSource; a null or empty source shows a message and
        // exports nothing.
        var items = grid.DataGrid.ItemsSource?.Cast<object>().ToList();
        if (items == null || items.Count == 0)
        {
            MessageBox.Show("No data to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested name replaces spaces in the title with underscores and adds a local time
        // stamp to the minute, e.g. "Sales Invoice" becomes Sales_Invoice_ followed by a
        // yyyyMMdd_HHmm stamp.
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            FileName = $"{formTitle.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };

        // ShowDialog returns bool?, and both false (cancel) and null stop the export.
        if (saveFileDialog.ShowDialog() != true)
            return;

        try
        {
            var exporter = new ExcelExportService(AppServiceProvider.Current.GetRequiredService<IDatabaseManager>());
            // Without an explicit type, the first row's runtime type decides the exported columns.
            itemType ??= items[0].GetType();
            exporter.ExportToExcel(items, itemType, formTitle, saveFileDialog.FileName);
            MessageBox.Show($"Export complete.\n\n{saveFileDialog.FileName}", "Export Successful",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure from the service or the file write is reported in a message box and not
            // rethrown.
            MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Generates an Excel file for the selected grid row and opens it with the default application.</summary>
    public static void PrintGridSelection(EnhancedDataGrid grid, string formTitle, Func<object, string> describeRow, Type? itemType = null)
    {
        if (grid.DataGrid.SelectedItem == null)
        {
            MessageBox.Show($"Please select a {formTitle.ToLowerInvariant()} record to print.", "No Selection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The temp file name has a stamp to the second, so repeated prints get distinct files;
        // nothing here deletes them.
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"{formTitle.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");

        try
        {
            var exporter = new ExcelExportService(AppServiceProvider.Current.GetRequiredService<IDatabaseManager>());
            var selectedItem = grid.DataGrid.SelectedItem;
            itemType ??= selectedItem.GetType();
            exporter.ExportToExcel(new List<object> { selectedItem }, itemType, formTitle, tempPath);
            // UseShellExecute opens the file in whatever application the system has registered for
            // .xlsx.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // describeRow is called only on this error path, to name the row in the message.
            MessageBox.Show($"Could not open print preview for {describeRow(grid.DataGrid.SelectedItem)}.\n{ex.Message}", "Print",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public static void UpdateStatus(DependencyObject root, string message)
    {
        if (root is not FrameworkElement element)
            return;

        // Looks up an element named "StatusTextBlock" in the element's name scope; if it is
        // missing or not a TextBlock, nothing happens.
        if (element.FindName("StatusTextBlock") is TextBlock tb)
            tb.Text = message;
    }

    public static void FocusSearch(BaseMasterWindow window, string dataGridControlName)
    {
        // The caller passes the grid's x:Name; if it is not found or is not an EnhancedDataGrid,
        // nothing happens.
        if (window.FindName(dataGridControlName) is EnhancedDataGrid grid)
            grid.FocusSearchField();
    }

    public static void OpenEditWindow(string title, UIElement editControl, Action? onClose = null)
    {
        // Opens only when the application's main window is a MainWindow. The control is hosted as
        // an MDI child and activated, and otherwise nothing opens.
        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            var editWindow = mainWindow.CreateMDIChild(title, editControl);
            mainWindow.ActivateMdiChild(editWindow, false);
            mainWindow.Activate();
        }
    }

    private static void InvokeIfAllowed(BaseMasterWindow window, Action? action)
    {
        // A null action, or a window that refuses list actions, is skipped silently.
        if (action == null || !window.CanExecuteListAction())
            return;
        action();
    }

    /// <summary>
    /// Returns nothing to await, so callers learn the outcome only through onSuccess or the error
    /// box.
    /// </summary>
    public static async void RunDeleteAsync(
        Func<Task> deleteAction,
        Action onSuccess,
        string errorTitle = "Error")
    {
        try
        {
            await deleteAction();
            // onSuccess runs only after the delete completes without throwing; an exception from
            // onSuccess itself is also shown under errorTitle.
            onSuccess();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
