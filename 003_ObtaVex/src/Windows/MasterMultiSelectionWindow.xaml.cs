/*
 * Shows a selection panel in a modal dialog where the user picks several items, and hands them
 * back through SelectedItems once confirmed. The constructor puts the panel in dialog and
 * extended-selection mode. On Loaded it selects the preselected ids and moves focus to the panel's
 * search box, retrying at three dispatcher priorities. With a settings key, the window's size and
 * position are restored on Loaded. They are saved through a 500 ms debounce timer after moves or
 * resizes, and once more on Closing. Saves are skipped until the restore has run, so startup
 * resizes cannot overwrite the stored bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class MasterMultiSelectionWindow : Window
{
    /// <summary>
    /// Stays empty unless ConfirmSelection runs, so Cancel and Escape return no items.
    /// </summary>
    public IReadOnlyList<object> SelectedItems { get; private set; } = System.Array.Empty<object>();

    private readonly MasterSelectionPanel _panel;
    private readonly string? _settingsKey;
    private readonly DispatcherTimer _boundsSaveTimer;
    /// <summary>
    /// Lets ConfirmSelection run once, so a second Enter, F10 or OK click does not re-read the
    /// panel or set DialogResult again.
    /// </summary>
    private bool _confirmed;
    private bool _boundsRestored;

    public MasterMultiSelectionWindow(
        string title,
        IEnumerable<object> items,
        List<ColumnDefinition> columns,
        ObtaVex.Services.ThemeService themeService,
        IEnumerable<int>? preselectedIds = null,
        string? settingsKey = null)
    {
        InitializeComponent();
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _settingsKey = settingsKey;
        _boundsSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _boundsSaveTimer.Tick += (_, _) =>
        {
            _boundsSaveTimer.Stop();
            SaveWindowBounds();
        };

        _panel = new MasterSelectionPanel(title, items, columns, themeService, settingsKey: settingsKey);
        _panel.ConfigureDialogMode(true);
        _panel.ConfigureExtendedSelection(true);
        PanelHost.Content = _panel;

        // The ids are copied to a list now, so the Loaded handler uses a fixed set. A null
        // argument becomes an empty list.
        var ids = preselectedIds?.ToList() ?? [];
        Loaded += (_, _) =>
        {
            _panel.SelectItemsByIds(ids);
            _panel.EnsureHighlightForPickNavigation();
            Activate();
            _panel.FocusSearchBoxForNavigation();
            // Each deferred retry does nothing once the window is unloaded or hidden. It refocuses
            // the search box only when keyboard focus has left the window.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!IsLoaded || !IsVisible) return;
                Activate();
                if (!IsKeyboardFocusWithin) _panel.FocusSearchBoxForNavigation();
            });
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!IsLoaded || !IsVisible) return;
                Activate();
                if (!IsKeyboardFocusWithin) _panel.FocusSearchBoxForNavigation();
            });
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                if (!IsLoaded || !IsVisible) return;
                Activate();
                if (!IsKeyboardFocusWithin) _panel.FocusSearchBoxForNavigation();
            });
        };
        PreviewKeyDown += Window_PreviewKeyDown;
        // Subscribed after the focus handler, so restoring bounds runs after the selection and
        // focus steps.
        Loaded += (_, _) => RestoreWindowBounds();
        SizeChanged += (_, _) => QueueWindowBoundsSave();
        LocationChanged += (_, _) => QueueWindowBoundsSave();
        Closing += (_, _) => SaveWindowBounds();
    }

    private void QueueWindowBoundsSave()
    {
        // Stopping and restarting the timer restarts its 500 ms countdown. A drag that raises many
        // events therefore saves once, 500 ms after the last one.
        if (!_boundsRestored || string.IsNullOrWhiteSpace(_settingsKey)) return;
        _boundsSaveTimer.Stop();
        _boundsSaveTimer.Start();
    }

    private void RestoreWindowBounds()
    {
        if (string.IsNullOrWhiteSpace(_settingsKey))
        {
            _boundsRestored = true;
            return;
        }
        var bounds = HelpWindowSettingsService.LoadWindowBounds(_settingsKey);
        if (bounds != null)
        {
            Width = bounds.Value.width;
            Height = bounds.Value.height;
            // The position is applied only when the saved window's centre lies in the current work
            // area. Otherwise only the size is restored and the window stays centred.
            if (bounds.Value.left != null && bounds.Value.top != null &&
                IsOnScreen(bounds.Value.left.Value, bounds.Value.top.Value, bounds.Value.width, bounds.Value.height))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = bounds.Value.left.Value;
                Top = bounds.Value.top.Value;
            }
        }
        _boundsRestored = true;
    }

    /// <summary>
    /// For example, with a work area 1920 wide, left 1800 and width 400 give centerX 2000, which is
    /// past the right edge, so the result is false.
    /// </summary>
    private static bool IsOnScreen(double left, double top, double width, double height)
    {
        var workArea = SystemParameters.WorkArea;
        var centerX = left + width / 2;
        var centerY = top + height / 2;
        return centerX >= workArea.Left && centerX <= workArea.Right &&
               centerY >= workArea.Top && centerY <= workArea.Bottom;
    }

    private void SaveWindowBounds()
    {
        if (!_boundsRestored || string.IsNullOrWhiteSpace(_settingsKey)) return;
        // Stores ActualWidth and ActualHeight, the rendered size, rather than the requested Width
        // and Height.
        HelpWindowSettingsService.SaveWindowBounds(_settingsKey, ActualWidth, ActualHeight, Left, Top);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter || KeyboardService.IsKey(e, Key.F10))
        {
            // Marking the key handled on the tunnelling preview event keeps Enter or F10 from also
            // reaching the focused control inside the panel.
            ConfirmSelection();
            e.Handled = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ConfirmSelection()
    {
        if (_confirmed) return;
        // The selection is read from the panel before Close.
        SelectedItems = _panel.GetExtendedSelectedItems();
        _confirmed = true;
        DialogResult = true;
        Close();
    }
}
