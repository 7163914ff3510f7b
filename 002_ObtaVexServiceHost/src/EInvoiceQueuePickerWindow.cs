/*
 * Shows pending GST compliance queue rows in a grid, lets the operator tick some, and turns the
 * ticked rows into an EInvoiceProcessOptions for the caller. The window builds its whole layout in
 * code. When it loads, when either category box is toggled, or when Refresh is clicked,
 * ReloadAsync fetches rows off the UI thread and refills the bound collection. Each row's
 * IsSelected drives its check box, so clicks and SetAll change the same state that
 * ProcessSelectedAsync later reads. The caller opens the window as a dialog and reads
 * ResultOptions only when the dialog returns true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ObtaVex.ServiceHost;

/// <summary>
/// One grid row. Only IsSelected can change after creation, and it raises PropertyChanged so the
/// bound check box stays in step with code that sets it.
/// </summary>
public sealed class GstComplianceQueueItem : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start ticked, so with no preselected document every loaded row is selected for export.
    /// </summary>
    private bool _isSelected = true;

    public long OutboxId { get; init; }
    public int DocumentId { get; init; }
    public string DocumentNo { get; init; } = string.Empty;
    public DateTime? DocumentDate { get; init; }
    public string Operation { get; init; } = string.Empty;
    public string OperationLabel { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string LastError { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an equal value avoids a change notification when nothing changed.
            if (_isSelected == value)
                return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class EInvoiceQueuePickerWindow : Window
{
    private readonly ObservableCollection<GstComplianceQueueItem> _items;
    private readonly DataGrid _grid;
    private readonly CheckBox _includeEinvoice;
    private readonly CheckBox _includeEway;
    private readonly TextBlock _status;
    private readonly Button _processButton;
    /// <summary>
    /// Document id whose rows alone get ticked on each reload; null leaves every row ticked.
    /// </summary>
    private readonly int? _preselectDocumentId;

    /// <summary>
    /// Stays null on Cancel or when nothing is exported; it is set just before DialogResult becomes
    /// true.
    /// </summary>
    public EInvoiceProcessOptions? ResultOptions { get; private set; }

    public EInvoiceQueuePickerWindow(int? preselectDocumentId = null)
    {
        _items = [];
        _preselectDocumentId = preselectDocumentId;

        Title = preselectDocumentId is { } pre
            ? $"Process GST Queue — invoice #{pre}"
            : "Process GST Compliance Queue";
        Width = 920;
        Height = 560;
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5E4F6"));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;

        var root = new DockPanel { Margin = new Thickness(16) };

        var toolbar = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        toolbar.Children.Add(new TextBlock
        {
            Text = "Select invoices, then export. " +
                   "Generate-IRN rows are packed into the largest possible NIC bulk JSON array " +
                   "(≈2 MB per file). Firm owner uploads each bulk file once on the e-Invoice portal, " +
                   "then drops the response JSON back.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        _includeEinvoice = new CheckBox { Content = "Show e-Invoice (IRN) queue", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        _includeEway = new CheckBox { Content = "Show e-Way Bill queue", IsChecked = true };
        // The handlers are attached after IsChecked is set, so building the window starts no load;
        // the first load comes from Loaded. Each later toggle reloads the list and rebuilds the
        // selection.
        _includeEinvoice.Checked += async (_, _) => await ReloadAsync();
        _includeEinvoice.Unchecked += async (_, _) => await ReloadAsync();
        _includeEway.Checked += async (_, _) => await ReloadAsync();
        _includeEway.Unchecked += async (_, _) => await ReloadAsync();

        var checks = new StackPanel { Orientation = Orientation.Horizontal };
        checks.Children.Add(_includeEinvoice);
        checks.Children.Add(_includeEway);
        toolbar.Children.Add(checks);

        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        actions.Children.Add(MakeButton("Select all", (_, _) => SetAll(true)));
        actions.Children.Add(MakeButton("Select none", (_, _) => SetAll(false), 8));
        actions.Children.Add(MakeButton("Refresh", async (_, _) => await ReloadAsync(), 8));
        _processButton = MakeButton("Export selected (max bulk)", async (_, _) => await ProcessSelectedAsync(), 16);
        actions.Children.Add(_processButton);
        // Cancel closes the window without setting ResultOptions, so it stays null.
        actions.Children.Add(MakeButton("Cancel", (_, _) => { DialogResult = false; Close(); }, 8));
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        _status = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.DimGray
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = _items,
            Background = Brushes.White
        };

        // The PropertyChanged trigger writes a click into IsSelected at once, instead of waiting
        // for the row edit to commit, so export sees the tick.
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Sel",
            Binding = new Binding(nameof(GstComplianceQueueItem.IsSelected))
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            },
            Width = 40
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Category",
            Binding = new Binding(nameof(GstComplianceQueueItem.Category)),
            Width = 100,
            IsReadOnly = true
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Invoice",
            Binding = new Binding(nameof(GstComplianceQueueItem.DocumentNo)),
            Width = 110,
            IsReadOnly = true
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Date",
            Binding = new Binding(nameof(GstComplianceQueueItem.DocumentDate))
            {
                StringFormat = "dd-MM-yyyy"
            },
            Width = 90,
            IsReadOnly = true
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Operation",
            Binding = new Binding(nameof(GstComplianceQueueItem.OperationLabel)),
            Width = 180,
            IsReadOnly = true
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Binding = new Binding(nameof(GstComplianceQueueItem.Status)),
            Width = 100,
            IsReadOnly = true
        });
        // CreatedUtc is formatted as stored; no conversion to local time happens here.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Queued (UTC)",
            Binding = new Binding(nameof(GstComplianceQueueItem.CreatedUtc))
            {
                StringFormat = "dd-MMM HH:mm"
            },
            Width = 110,
            IsReadOnly = true
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Last error",
            Binding = new Binding(nameof(GstComplianceQueueItem.LastError)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            IsReadOnly = true
        });

        root.Children.Add(_grid);
        Content = root;

        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// The left value is the gap before the button and spaces the buttons in the action row.
    /// </summary>
    private static Button MakeButton(string text, RoutedEventHandler onClick, double left = 0)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(left, 0, 0, 0),
            MinWidth = 90
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Applies to every row currently loaded.
    /// </summary>
    private void SetAll(bool selected)
    {
        foreach (var item in _items)
            item.IsSelected = selected;

        // Ends any open edit, then forces the grid to redraw check boxes so they show the new
        // value.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        _grid.Items.Refresh();
    }

    /// <summary>
    /// Reads the category boxes on the UI thread before the background query starts. The export
    /// button is off while loading, so a half-filled list cannot be exported.
    /// </summary>
    private async Task ReloadAsync()
    {
        var includeEinvoice = _includeEinvoice.IsChecked == true;
        var includeEway = _includeEway.IsChecked == true;
        var preselect = _preselectDocumentId;

        _status.Text = "Loading queue…";
        _processButton.IsEnabled = false;

        try
        {
            // Task.Run keeps the query off the UI thread, and ConfigureAwait(true) resumes back on
            // the UI thread. WPF needs that resume before _items can change, because the grid is
            // bound to it.
            var rows = await Task.Run(() =>
                EInvoiceManualExportAgent.ListPendingAsync(
                    includeEinvoice,
                    includeEway,
                    preselect)).ConfigureAwait(true);

            _items.Clear();
            foreach (var row in rows)
            {
                // A preselected document overrides the default tick. For example, preselect 42
                // ticks only rows whose DocumentId is 42 and unticks the rest. This runs on every
                // reload, so manual ticks are lost when the list reloads.
                if (preselect is { } pre)
                    row.IsSelected = row.DocumentId == pre;
                _items.Add(row);
            }

            _status.Text = _items.Count == 0
                ? "No pending / failed queue items for the selected categories."
                : $"{_items.Count} item(s). Export packs IRN work into max-size bulk JSON for one portal upload per file.";

            // Export is only possible when at least one row has loaded.
            _processButton.IsEnabled = _items.Count > 0;
        }
        catch (Exception ex)
        {
            _status.Text = "Could not load queue: " + ex.Message;
            MessageBox.Show(_status.Text, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs synchronously even though it returns Task, so the async button handler can await it.
    /// </summary>
    private Task ProcessSelectedAsync()
    {
        var selected = _items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Select at least one queue item.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return Task.CompletedTask;
        }

        // Only ticked rows count. For example, ticking two e-Invoice rows gives their two outbox
        // ids, ProcessEInvoice true and ProcessEWayBill false. The category strings must match
        // exactly what the listing returns, or both flags stay false.
        ResultOptions = new EInvoiceProcessOptions
        {
            OutboxIds = selected.Select(i => i.OutboxId).ToList(),
            ProcessEInvoice = selected.Any(i => i.Category == "e-Invoice"),
            ProcessEWayBill = selected.Any(i => i.Category == "e-Way Bill"),
            ExportIrnAsBulkArray = true
        };

        // ResultOptions is set first so the caller can read it as soon as ShowDialog returns true.
        // WPF allows setting DialogResult only on a window shown with ShowDialog.
        DialogResult = true;
        Close();
        return Task.CompletedTask;
    }
}
