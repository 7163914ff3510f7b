using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace ObtaVex.Services;

/// <summary>
/// Focuses the document header on new-entry screens so Tab order starts at the top.
/// Uses Dispatcher ApplicationIdle priority so bindings are applied before focus moves.
/// </summary>
public static class TransactionEntryInitialFocusHelper
{
    /// <summary>
    /// Focuses series Help when <paramref name="trySeriesHelp"/> returns true;
    /// otherwise the first visible header field.
    /// </summary>
    public static void FocusHeader(
        FrameworkElement root,
        Func<UIElement[]> getVisibleFields,
        Func<bool>? trySeriesHelp = null)
    {
        // An already-loaded root is queued at once; otherwise the focus is queued from the first
        // Loaded event.
        if (root.IsLoaded)
        {
            _ = root.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                () => RunFocus(getVisibleFields, trySeriesHelp));
            return;
        }

        root.Loaded += OnLoaded;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes on the first Loaded so later reloads of the element do not steal focus
            // again.
            root.Loaded -= OnLoaded;
            _ = root.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                () => RunFocus(getVisibleFields, trySeriesHelp));
        }
    }

    private static void RunFocus(Func<UIElement[]> getVisibleFields, Func<bool>? trySeriesHelp)
    {
        // When the series Help callback reports it handled focus, the header field focus is
        // skipped.
        if (trySeriesHelp != null && trySeriesHelp())
        {
            return;
        }

        TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(getVisibleFields);
    }
}
