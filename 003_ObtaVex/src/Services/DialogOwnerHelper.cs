using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace ObtaVex.Services
{
    /// <summary>
    /// Anchors modal dialogs over the shopkeeper's current window.
    /// </summary>
    public static class DialogOwnerHelper
    {
        /// <param name="context">Any control on the parent view (resolves its window). Pass null for main window fallback.</param>
        public static void TrySetOwner(Window dialog, DependencyObject context = null)
        {
            if (context != null)
            {
                var host = Window.GetWindow(context);
                // An unloaded window cannot be an Owner, so such hosts fall through to the
                // fallbacks.
                if (host != null && host.IsLoaded)
                {
                    dialog.Owner = host;
                    // Owned dialogs stay out of the taskbar so they do not appear as separate
                    // applications.
                    dialog.ShowInTaskbar = false;
                    return;
                }
            }

            // Falls back to the active, visible window other than the dialog itself, since a
            // window cannot own itself.
            var candidate = Application.Current?.Windows.OfType<Window>()
                .Where(window => !ReferenceEquals(window, dialog) && window.IsLoaded && window.IsVisible && window.IsActive)
                .FirstOrDefault();

            if (candidate != null)
            {
                dialog.Owner = candidate;
                dialog.ShowInTaskbar = false;
                return;
            }

            // Last resort: the application's main window, if it is loaded.
            var mainWindow = Application.Current?.MainWindow;
            // If nothing qualifies, Owner is left unset and the dialog shows unowned.
            if (mainWindow != null && mainWindow.IsLoaded)
            {
                dialog.Owner = mainWindow;
                dialog.ShowInTaskbar = false;
            }
        }
    }
}
