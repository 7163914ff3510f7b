/*
 * Chooses which window should own a dialog and how the dialog is positioned, and finds the list
 * window that hosts an element. A candidate owner must be loaded and must already have a native
 * window handle. GetDialogOwner tries the context itself, then the window containing it, then the
 * application's main window. It returns null when none qualifies, and ApplyOwner turns that null
 * into screen centring.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class WindowOwnerHelper
{
    public static Window? GetDialogOwner(DependencyObject? context)
    {
        var owner = ResolveOwnerFromContext(context);
        if (CanBeOwner(owner))
        {
            return owner;
        }

        // Window.GetWindow finds the window hosting the element. The lookup is skipped for a null
        // context.
        var window = context is null
            ? null
            : Window.GetWindow(context);
        if (CanBeOwner(window))
        {
            return window;
        }

        return GetMainWindow();
    }

    /// <summary>
    /// Preserve a loaded owner as normal modal behavior. If the owner is temporarily unavailable,
    /// center by WPF instead of making a hidden native dialog that would freeze the caller.
    /// </summary>
    public static void ApplyOwner(Window dialog, DependencyObject? context)
    {
        var owner = GetDialogOwner(context);
        // The reference check keeps a dialog from becoming its own owner when the context passed
        // in is the dialog itself.
        if (owner is not null && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return;
        }

        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public static MasterListWindowBase? FindHostedListWindow(DependencyObject? start)
    {
        var current = start;
        while (current is not null)
        {
            if (current is MasterListWindowBase list)
            {
                return list;
            }

            // An element whose Tag holds a list window also counts as a match and ends the walk.
            if (current is FrameworkElement { Tag: MasterListWindowBase taggedList })
            {
                return taggedList;
            }

            // Falls back to the logical parent when there is no visual parent. The loop returns
            // null once both parents are missing at the root.
            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private static Window? ResolveOwnerFromContext(DependencyObject? context)
    {
        if (context is Window window)
        {
            return window;
        }

        if (context is BaseMasterWindow master && master.IsLoaded)
        {
            return master;
        }

        return null;
    }

    private static Window? GetMainWindow()
    {
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        if (mainWindow is null)
        {
            return null;
        }

        return CanBeOwner(mainWindow) ? mainWindow : null;
    }

    private static bool CanBeOwner(Window? window)
    {
        if (window is null || !window.IsLoaded)
        {
            return false;
        }

        // The native handle stays zero until the window is actually created, so only windows with
        // a real handle are accepted as owners.
        return new WindowInteropHelper(window).Handle != System.IntPtr.Zero;
    }
}
