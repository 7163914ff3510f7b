using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;
using UserControl = System.Windows.Controls.UserControl;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using FrameworkElement = System.Windows.FrameworkElement;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    /// <summary>
    /// Handles keyboard shortcuts for Form* previews:
    /// - ESC: Close confirmation
    /// - F10: Save & close
    /// </summary>
    public static class FormShortcutService
    {
        /// <summary>
        /// Attaches ESC key handler for close confirmation
        /// </summary>
        public static void AttachEscKeyHandler(Window window, string formName = "Form", Action onClose = null)
        {
            // A null window attaches nothing, so the form gets no Escape shortcut.
            if (window == null) return;

            // The tunnelling PreviewKeyDown fires before focused controls see Escape. Setting
            // Handled here stops the KeyDown handler below from asking a second time for the same
            // key press.
            window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    HandleCloseRequest(window, formName, onClose);
                    e.Handled = true;
                }
            };

            // Also handle KeyDown for non-button focused scenarios
            window.KeyDown += (s, e) =>
            {
                // Runs only when no earlier handler has marked the Escape press handled, so the
                // user is asked at most once per press.
                if (e.Key == Key.Escape && !e.Handled)
                {
                    HandleCloseRequest(window, formName, onClose);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Attaches ESC key handler for UserControls
        /// </summary>
        public static void AttachEscKeyHandler(UserControl control, string formName = "Form", Action onClose = null)
        {
            // A null control attaches nothing. Otherwise this behaves the same way as the Window
            // overload.
            if (control == null) return;

            control.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    HandleCloseRequest(control, formName, onClose);
                    e.Handled = true;
                }
            };

            control.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && !e.Handled)
                {
                    HandleCloseRequest(control, formName, onClose);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Attaches F10 key handler for Save operation
        /// </summary>
        public static void AttachF10SaveHandler(FrameworkElement control, Action onSave, string successMessage = "Entry saved successfully.", Action onClose = null)
        {
            // Nothing is attached without both a target and a save action.
            if (control == null || onSave == null) return;

            control.PreviewKeyDown += (s, e) =>
            {
                // If onSave throws, the success message and the close are skipped and only the
                // error box is shown. The form stays open with its data.
                if (KeyboardService.IsKey(e, Key.F10))
                {
                    try
                    {
                        onSave();
                        ShowSaveSuccess(successMessage);
                        // A caller-supplied onClose replaces the default close. The form is closed
                        // automatically only when no callback is given.
                        onClose?.Invoke();
                        if (onClose == null)
                            CloseFormAfterSave(control);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // Marked handled even after a failed save, so the KeyDown handler does not
                    // retry the save.
                    e.Handled = true;
                }
            };

            control.KeyDown += (s, e) =>
            {
                // Runs only when the preview handler did not already handle F10, so one press
                // saves at most once.
                if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
                {
                    try
                    {
                        onSave();
                        ShowSaveSuccess(successMessage);
                        onClose?.Invoke();
                        if (onClose == null)
                            CloseFormAfterSave(control);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Close MDI child or standalone window after F10 save (before UI reset).
        /// </summary>
        private static void CloseFormAfterSave(FrameworkElement element)
        {
            // The MDI child is checked before Window.GetWindow so that the nearest MDI child
            // closes rather than the window that encloses it. The search includes the element
            // itself.
            var mdiChild = FindAncestor<MDIChildWindow>(element);
            if (mdiChild != null)
            {
                mdiChild.Close();
                return;
            }

            // Used when the element is not inside an MDI child. If the element is in no window,
            // nothing closes.
            var window = Window.GetWindow(element);
            window?.Close();
        }

        /// <summary>
        /// Handles close request with confirmation dialog
        /// </summary>
        private static void HandleCloseRequest(FrameworkElement element, string formName, Action onClose)
        {
            var result = MessageBox.Show(
                $"Are you sure you want to close {formName}?",
                "Confirm Close",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Choosing No, or closing the dialog, leaves everything open and skips onClose.
            if (result == MessageBoxResult.Yes)
            {
                // onClose runs before the container closes, so it can still reach the form's
                // state.
                onClose?.Invoke();

                // First check if in an MDI child, the same order as in CloseFormAfterSave.
                var mdiChild = FindAncestor<MDIChildWindow>(element);
                // The Window is looked up only when the element has no MDI child ancestor.
                if (mdiChild != null)
                {
                    mdiChild.Close();
                }
                else
                {
                    // If not in an MDI child, close the enclosing Window
                    var window = Window.GetWindow(element);
                    window?.Close();
                }
            }
        }

        /// <summary>
        /// Shows a simple close confirmation dialog
        /// </summary>
        public static bool ShowCloseConfirmation(string formName = "Form")
        {
            var result = MessageBox.Show(
                $"Are you sure you want to close {formName}?",
                "Confirm Close",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Only an explicit Yes returns true.
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Shows save success popup and ensures the main window stays in a normal state.
        /// </summary>
        public static void ShowSaveSuccess(string message = "Entry saved successfully.", Window owner = null)
        {
            // The main window is restored both before and after the popup, so a minimise during
            // the modal dialog is also undone.
            EnsureMainWindowRestored();

            var dialogOwner = owner;
            // An owner is replaced by the main window when it is missing, not loaded, or parked
            // off-screen at Left <= -10000.
            if (dialogOwner == null || !dialogOwner.IsLoaded || dialogOwner.Left <= -10000)
            {
                dialogOwner = Application.Current?.MainWindow;
            }

            // When no loaded owner exists, the message box is shown without an owner.
            if (dialogOwner != null && dialogOwner.IsLoaded)
            {
                // The owner is restored before Activate, because activating a minimised window can
                // hide the app.
                if (dialogOwner.WindowState == WindowState.Minimized)
                    dialogOwner.WindowState = WindowState.Normal;

                // Only activate after restore — never while minimized (can hide the app at startup).
                try { dialogOwner.Activate(); } catch { }

                MessageBox.Show(dialogOwner, message, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(message, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            EnsureMainWindowRestored();
        }

        /// <summary>
        /// Restores the main window when it is still loaded and minimized.
        /// </summary>
        public static void EnsureMainWindowRestored()
        {
            try
            {
                var main = Application.Current?.MainWindow;
                // Does nothing when there is no application, no main window, or the main window is
                // not loaded yet. Exceptions are swallowed so callers are never interrupted.
                if (main == null || !main.IsLoaded)
                    return;

                if (main.WindowState == WindowState.Minimized)
                    main.WindowState = WindowState.Normal;
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when a dialog/popup window is visible and should keep focus.
        /// </summary>
        public static bool HasVisibleNonMainWindow()
        {
            try
            {
                var main = Application.Current?.MainWindow;
                if (Application.Current?.Windows == null)
                    return false;

                foreach (Window window in Application.Current.Windows)
                {
                    // The main window and unloaded windows are ignored. Any other visible window
                    // counts as a dialog. If an exception occurs, the result is false.
                    if (window == null || window == main)
                        continue;
                    if (!window.IsLoaded)
                        continue;
                    if (window.IsVisible)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Activates only the main window when no other app window is visible.
        /// Do not use while dialogs are open (blocks shortcuts on save confirmation).
        /// </summary>
        public static void ActivateMainWindowIfNoDialogOpen()
        {
            EnsureMainWindowRestored();

            // The method returns early while a dialog is visible, so focus is not taken from the
            // dialog.
            if (HasVisibleNonMainWindow())
                return;

            try
            {
                var main = Application.Current?.MainWindow;
                if (main != null && main.IsLoaded)
                {
                    main.Activate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Helper to find ancestor of type T
        /// </summary>
        private static T FindAncestor<T>(System.Windows.DependencyObject current) where T : System.Windows.DependencyObject
        {
            while (current != null)
            {
                if (current is T ancestor)
                    return ancestor;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
