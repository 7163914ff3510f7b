/*
 * Shows a party-and-product history panel placed at the active row of a transaction entry item
 * grid. Grid focus, selection and current-cell events, along with the public On… calls, all lead
 * to RefreshAsync. RefreshAsync decides visibility from grid focus, session flags and the screen's
 * saved display mode. It then loads history rows asynchronously, sizes the shell to the row count
 * and column widths, and sets its top margin from the row's position. A newer refresh cancels the
 * previous load, and the saved preferences are read again whenever PreferencesChanged fires.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;


namespace ObtaVex.Services;

/// <summary>
/// Binds inline item+party history overlay above the active transaction entry grid row.
/// </summary>
public sealed class TransactionEntryInlineHistoryHost : IDisposable
{
    /// <summary>Maximum history rows shown before the overlay scrolls internally.</summary>
    public const int MaxVisibleRows = 7;

    /// <summary>Approximate height of one history grid row in device-independent pixels.</summary>
    public const double HistoryRowHeight = 24;

    /// <summary>Column header strip height (matches overlay header cell padding).</summary>
    public const double HistoryHeaderHeight = 28;

    /// <summary>Vertical padding on the overlay shell.</summary>
    public const double ShellPadding = 2;

    private readonly DataGrid _itemsGrid;
    private readonly FrameworkElement _overlayShell;
    private readonly FrameworkElement _positionRoot;
    private readonly TransactionEntryInlineHistoryOverlay _overlay;
    /// <summary>
    /// Its result fills the overlay's rows. The call receives no cancellation token, so a cancelled
    /// load is discarded once it returns instead of being stopped.
    /// </summary>
    private readonly ICrossYearHistoryService _historyService;
    private readonly EntryHistoryContext _entryContext;
    private readonly string _screenKey;
    private readonly Func<int?> _getPartyId;
    private readonly Func<int?> _getProductId;
    /// <summary>
    /// Returns the active row index, or a negative value when the host has none; ResolveRowIndex
    /// then searches the grid.
    /// </summary>
    private readonly Func<int> _getRowIndex;
    private readonly Action<PartyItemHistory>? _onRowActivated;
    /// <summary>
    /// Belongs to the single load in flight. CancelLoad cancels and disposes it before each new
    /// load, and on hide and dispose.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private ScrollViewer? _gridScrollViewer;
    private bool _disposed;
    /// <summary>
    /// Set by OnProductChanged and ShowForProductPickAsync. It only opens the overlay when the
    /// display mode is Collapsible, and is cleared by ClearProductPickFlag or when focus leaves the
    /// grid.
    /// </summary>
    private bool _showAfterProductPick;
    /// <summary>
    /// True only while ShowForProductPickAsync is awaiting its refresh, so that refresh shows the
    /// overlay whatever the flags and mode say.
    /// </summary>
    private bool _forceProductPickDisplay;
    /// <summary>
    /// Starts true only in AlwaysOn mode, flips on TogglePanel and resets to false when keyboard
    /// focus leaves the grid.
    /// </summary>
    private bool _sessionVisible;

    public TransactionEntryInlineHistoryHost(
        DataGrid itemsGrid,
        FrameworkElement overlayShell,
        FrameworkElement positionRoot,
        TransactionEntryInlineHistoryOverlay overlay,
        ICrossYearHistoryService historyService,
        Func<int?> getPartyId,
        Func<int?> getProductId,
        Func<int> getRowIndex,
        Action<PartyItemHistory>? onRowActivated = null,
        EntryHistoryContext entryContext = EntryHistoryContext.SalesOrReturn,
        string? screenKey = null)
    {
        _itemsGrid = itemsGrid;
        _overlayShell = overlayShell;
        _positionRoot = positionRoot;
        _overlay = overlay;
        _historyService = historyService;
        _entryContext = entryContext;
        // With no screen key, Purchase context uses "PurchaseInvoice" and every other context uses
        // "SalesInvoice".
        _screenKey = string.IsNullOrWhiteSpace(screenKey)
            ? (entryContext == EntryHistoryContext.Purchase
                ? "PurchaseInvoice"
                : "SalesInvoice")
            : screenKey;
        _getPartyId = getPartyId;
        _getProductId = getProductId;
        _getRowIndex = getRowIndex;
        _onRowActivated = onRowActivated;
        var settings = TransactionEntryHistoryPreferencesService.Get(_screenKey);
        _sessionVisible = settings.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn;

        _overlay.RowActivated += OnOverlayRowActivated;
        _itemsGrid.LayoutUpdated += OnItemsGridLayoutUpdated;
        _itemsGrid.CurrentCellChanged += (_, _) => _ = RefreshAsync();
        _itemsGrid.SelectionChanged += (_, _) => _ = RefreshAsync();
        _itemsGrid.GotKeyboardFocus += (_, _) => _ = RefreshAsync();
        _itemsGrid.LostKeyboardFocus += OnItemsGridLostKeyboardFocus;
        _itemsGrid.Loaded += OnItemsGridLoaded;
        TransactionEntryHistoryPreferencesService.PreferencesChanged += OnPreferencesChanged;

        // Loaded priority defers the first refresh until queued work at higher priority, such as
        // layout and bindings, has been processed.
        _ = _itemsGrid.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            () => RefreshAsync());
    }

    /// <summary>Toggles the overlay for the current session and refreshes it.</summary>
    public void TogglePanel()
    {
        _sessionVisible = !_sessionVisible;
        _ = RefreshAsync();
    }

    public void OnPartyChanged()
    {
        _ = RefreshAsync();
    }

    public void OnProductChanged()
    {
        _showAfterProductPick = true;
        _ = RefreshAsync();
    }

    public async Task ShowForProductPickAsync()
    {
        // All three flags are set before the refresh so ShouldShowOverlay returns true; the
        // finally block clears the force flag even when the load throws.
        _showAfterProductPick = true;
        _forceProductPickDisplay = true;
        _sessionVisible = true;
        try
        {
            await RefreshAsync().ConfigureAwait(true);
        }
        finally
        {
            _forceProductPickDisplay = false;
        }
    }

    public void ClearProductPickFlag()
    {
        _showAfterProductPick = false;
    }

    public void OnGridLineFocus()
    {
        _ = RefreshAsync();
    }

    private void OnItemsGridLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // LostKeyboardFocus bubbles up from cells inside the grid, so a move between two cells
        // must not hide the overlay.
        if (_itemsGrid.IsKeyboardFocusWithin)
        {
            return;
        }

        _showAfterProductPick = false;
        _forceProductPickDisplay = false;
        _sessionVisible = false;
        CancelLoad();
        HideOverlay();
    }

    private void OnItemsGridLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on Loaded because the grid's template, which holds the ScrollViewer, is only in the
        // visual tree by then.
        _gridScrollViewer = FindScrollViewer(_itemsGrid);
        if (_gridScrollViewer != null)
        {
            _gridScrollViewer.ScrollChanged += OnGridScrollChanged;
        }
    }

    private void OnGridScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdatePosition();
    }

    private void OnItemsGridLayoutUpdated(object sender, EventArgs e)
    {
        UpdatePosition();
    }

    private void OnPreferencesChanged()
    {
        var s = TransactionEntryHistoryPreferencesService.Get(_screenKey);
        // A mode change to AlwaysOn shows the overlay at once; other modes keep the current
        // session flag.
        if (s.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn)
        {
            _sessionVisible = true;
        }

        _ = RefreshAsync();
    }

    private void OnOverlayRowActivated(object? sender, EntryHistoryLine row)
    {
        if (row.Source != null)
        {
            _onRowActivated?.Invoke(row.Source);
        }
    }

    private async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (!ShouldShowOverlay())
        {
            CancelLoad();
            HideOverlay();
            return;
        }

        var partyId = _getPartyId();
        var productId = ResolveProductId();
        var rowIndex = ResolveRowIndex();
        // Needs a positive party, a positive product and a row. For example, a new line with no
        // product picked yet hides the overlay.
        if (partyId is not > 0 || productId is not > 0 || rowIndex < 0)
        {
            CancelLoad();
            HideOverlay();
            return;
        }

        CancelLoad();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;
        try
        {
            var rows = await _historyService.GetPartyProductEntryHistory(
                partyId.Value,
                productId.Value,
                3,
                2,
                2,
                2,
                5,
                _entryContext);
            // A later refresh has replaced this token, so these rows are stale and are dropped
            // without touching the overlay.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (rows.Count == 0)
            {
                _overlay.ClearRows();
                // No history still shows an empty shell one row high and 640 wide, so the panel
                // stays visible rather than vanishing.
                ShowOverlay(rowIndex, rowCount: 1, contentWidth: 640);
                return;
            }

            _overlay.SetRows(rows);
            // The overlay's auto-sized column width becomes the shell width in ShowOverlay.
            var contentWidth = _overlay.AutoSizeColumns();
            ShowOverlay(rowIndex, rows.Count, contentWidth);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _overlay.ClearRows();
            HideOverlay();
        }
    }

    private bool ShouldShowOverlay()
    {
        // Nothing shows unless keyboard focus is inside the grid, whatever the flags or mode.
        if (!_itemsGrid.IsKeyboardFocusWithin)
        {
            return false;
        }

        if (_forceProductPickDisplay || _sessionVisible)
        {
            return true;
        }

        var settings = TransactionEntryHistoryPreferencesService.Get(_screenKey);
        if (settings.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn)
        {
            return true;
        }

        // Collapsible mode shows the overlay only after a product pick; any other mode that is not
        // AlwaysOn stays hidden here.
        return _showAfterProductPick
               && settings.DisplayMode == TransactionEntryHistoryDisplayMode.Collapsible;
    }

    private int? ResolveProductId()
    {
        var fromHost = _getProductId();
        if (fromHost is > 0)
        {
            return fromHost;
        }

        // Falls back to the ProductId of the grid's current row only.
        var current = _itemsGrid.CurrentItem ?? _itemsGrid.SelectedItem;
        if (current != null)
        {
            var id = TryReadProductId(current);
            if (id is > 0)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries in order: the host's index, the first row whose ProductId matches, the selected row's
    /// index, then row 0. It returns -1 only for an empty grid or when no product resolves. When
    /// two lines hold the same product, the first one is used.
    /// </summary>
    private int ResolveRowIndex()
    {
        var rowIndex = _getRowIndex();
        if (rowIndex >= 0)
        {
            return rowIndex;
        }

        var productId = ResolveProductId();
        if (productId is not > 0)
        {
            return -1;
        }

        for (var ri = 0; ri < _itemsGrid.Items.Count; ri++)
        {
            if (TryReadProductId(_itemsGrid.Items[ri]) == productId)
            {
                return ri;
            }
        }

        if (_itemsGrid.SelectedItem != null)
        {
            var selectedIndex = _itemsGrid.Items.IndexOf(_itemsGrid.SelectedItem);
            if (selectedIndex >= 0)
            {
                return selectedIndex;
            }
        }

        return _itemsGrid.Items.Count > 0 ? 0 : -1;
    }

    private static int? TryReadProductId(object item)
    {
        // Reads the property by reflection, so it works for any row type with an int ProductId.
        // Row objects without that property, such as the new-item placeholder, give null.
        var prop = item.GetType().GetProperty("ProductId");
        if (prop?.GetValue(item) is int id && id > 0)
        {
            return id;
        }

        return null;
    }

    private void ShowOverlay(int rowIndex, int rowCount, double contentWidth)
    {
        // Height is the header, plus 1 to 7 rows, plus padding. For example, 10 rows clamp to 7:
        // 28 + 7×24 + 2 = 198. Zero rows count as 1: 28 + 24 + 2 = 54.
        var visibleRows = Math.Min(Math.Max(rowCount, 1), MaxVisibleRows);
        var shellHeight = HistoryHeaderHeight
                          + (visibleRows * HistoryRowHeight)
                          + ShellPadding;

        _overlayShell.Height = shellHeight;
        _overlayShell.MinHeight = shellHeight;
        _overlayShell.MaxHeight = shellHeight;

        // Equal Width, MinWidth and MaxWidth fix the shell size, so it cannot stretch with its
        // container.
        if (contentWidth > 0)
        {
            _overlayShell.Width = contentWidth;
            _overlayShell.MinWidth = contentWidth;
            _overlayShell.MaxWidth = contentWidth;
        }

        _overlayShell.HorizontalAlignment = HorizontalAlignment.Left;
        _overlayShell.Visibility = Visibility.Visible;
        _overlayShell.IsHitTestVisible = true;
        if (_positionRoot is Panel panel)
        {
            // Turns off clipping so a shell placed past the panel's bottom edge can still be seen.
            panel.ClipToBounds = false;
        }

        UpdatePosition(rowIndex);
    }

    private void HideOverlay()
    {
        _overlay.ClearRows();
        _overlayShell.Visibility = Visibility.Collapsed;
        _overlayShell.IsHitTestVisible = false;
    }

    private void UpdatePosition()
    {
        UpdatePosition(ResolveRowIndex());
    }

    private void UpdatePosition(int rowIndex)
    {
        // Layout and scroll events also arrive while the overlay is hidden; those calls change
        // nothing.
        if (_overlayShell.Visibility != Visibility.Visible || rowIndex < 0)
        {
            return;
        }

        var top = ResolveOverlayTop(rowIndex);
        _overlayShell.Margin = new Thickness(0, top, 0, 0);
    }

    private double ResolveOverlayTop(int rowIndex)
    {
        // ContainerFromIndex gives null for a row that is not realized, such as one scrolled out
        // of a virtualized grid. That case and a zero-height container use the estimate below.
        if (_itemsGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is FrameworkElement host
            && host.ActualHeight > 0)
        {
            try
            {
                // Maps the row's bottom-left corner into _positionRoot coordinates, so the shell's
                // top edge lines up with the bottom of the row. A row scrolled above the top gives
                // a negative Y, which is clamped to 0.
                var bounds = host.TransformToAncestor(_positionRoot).Transform(new Point(0, host.ActualHeight));
                return Math.Max(0, bounds.Y);
            }
            catch
            {
                // Visuals may not be connected yet; fall through to estimate.
            }
        }

        // The estimate assumes 25-pixel rows below the header. For example, row 2 gives 28 + 3×25
        // = 103.
        return HistoryHeaderHeight + ((rowIndex + 1) * 25d);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        // A depth-first search that returns the first ScrollViewer found, starting with root
        // itself.
        if (root is ScrollViewer sv)
        {
            return sv;
        }

        var count = VisualTreeHelper.GetChildrenCount(root!);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root!, i);
            var found = FindScrollViewer(child);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private void CancelLoad()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a RefreshAsync queued on the dispatcher returns right away after disposal.
        _disposed = true;
        CancelLoad();
        TransactionEntryHistoryPreferencesService.PreferencesChanged -= OnPreferencesChanged;
        _overlay.RowActivated -= OnOverlayRowActivated;
        _itemsGrid.LayoutUpdated -= OnItemsGridLayoutUpdated;
        _itemsGrid.LostKeyboardFocus -= OnItemsGridLostKeyboardFocus;
        if (_gridScrollViewer != null)
        {
            _gridScrollViewer.ScrollChanged -= OnGridScrollChanged;
        }
    }
}
