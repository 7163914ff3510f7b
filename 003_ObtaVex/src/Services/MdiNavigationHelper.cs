/*
 * Finds the MDI child window that hosts a visual element and uses it to compare focus, pick the
 * top child and close hosts or dialogs. FindHostingMdi is the shared walk up the visual tree. The
 * close helpers fall back to the containing Window when there is no MDI host, and
 * IsModalDialogOpen scans the application's window list.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    public static class MdiNavigationHelper
    {
        /// <summary>
        /// Returns the nearest MDIChildWindow ancestor, counting the element itself; null input, or
        /// an element outside any MDI child, gives null.
        /// </summary>
        public static ObtaVex.Windows.MDIChildWindow? FindHostingMdi(DependencyObject? element)
        {
            var current = element;
            while (current != null)
            {
                if (current is ObtaVex.Windows.MDIChildWindow child)
                    return child;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// True only when the keyboard-focused element and the scope both sit inside MDI children
        /// and those children differ. Focus outside any MDI child gives false.
        /// </summary>
        public static bool IsFocusInOverlayMdiChild(DependencyObject scope)
        {
            var focusedMdi = FindHostingMdi(System.Windows.Input.Keyboard.FocusedElement as DependencyObject);
            if (focusedMdi == null)
                return false;

            var scopeMdi = FindHostingMdi(scope);
            if (scopeMdi == null)
                return false;

            return !ReferenceEquals(focusedMdi, scopeMdi);
        }

        public static ObtaVex.Windows.MDIChildWindow? GetTopmostMdi(System.Collections.Generic.IEnumerable<ObtaVex.Windows.MDIChildWindow> windows)
            => System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(windows, System.Windows.Controls.Panel.GetZIndex));

        public static void CloseHostingMdi(DependencyObject? element)
        {
            var child = FindHostingMdi(element);
            child?.Close();
        }

        /// <summary>Closes MDI edit/entry hosts and true modal windows (not the main shell).</summary>
        public static void CloseHostedContent(FrameworkElement element, Action? beforeClose = null)
        {
            // Runs before the host lookup, so it fires even when nothing ends up closed.
            beforeClose?.Invoke();

            var child = FindHostingMdi(element);
            if (child != null)
            {
                child.Close();
                return;
            }

            var window = Window.GetWindow(element);
            // Only secondary windows are closed this way; the main shell is never closed here.
            if (window != null && !ReferenceEquals(window, Application.Current?.MainWindow))
                window.Close();
        }

        /// <summary>True when a dialog window owned by the shell or an MDI child is open (actual popup/modal).</summary>
        public static bool IsModalDialogOpen()
        {
            try
            {
                var app = Application.Current;
                if (app == null)
                    return false;

                var main = app.MainWindow;
                foreach (Window window in app.Windows)
                {
                    if (window == null || ReferenceEquals(window, main))
                        continue;

                    try
                    {
                        // Any visible window with an Owner counts, whether or not it was shown
                        // modally. Errors from one window are skipped, and an outer error reports
                        // false.
                        if (window.IsVisible && window.Owner != null)
                            return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
