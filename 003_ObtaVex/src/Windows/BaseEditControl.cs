/*
 * Gives entry controls a shared save and close flow. Once the control is loaded, it registers Esc
 * and F10 handlers through FormShortcutService, and the Save and Cancel buttons follow the same
 * pattern. A save runs the subclass's ExecuteSave, shows a success message, invokes OnSaveCallback
 * and closes the enclosing MDIChildWindow, while closing invokes OnCloseCallback first.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Base class for edit/entry controls with universal Esc and F10 handling
    /// </summary>
    public abstract class BaseEditControl : UserControl
    {
        protected Action? OnSaveCallback { get; set; }
        protected Action? OnCloseCallback { get; set; }
        protected string FormName { get; set; } = "Entry Form";

        protected BaseEditControl()
        {
            // Handlers are attached on Loaded rather than here, so subclass constructors can set
            // FormName and the callbacks first.
            Loaded += BaseEditControl_Loaded;
        }

        private void BaseEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            FormShortcutService.AttachEscKeyHandler(this, FormName, () =>
            {
                OnCloseCallback?.Invoke();
                CloseChildWindow();
            });

            FormShortcutService.AttachF10SaveHandler(this, ExecuteSave, GetSaveSuccessMessage(), () =>
            {
                OnSaveCallback?.Invoke();
                CloseChildWindow();
            });
        }

        protected abstract void ExecuteSave();

        protected virtual string GetSaveSuccessMessage() => "Entry saved successfully.";

        /// <summary>
        /// Walks up the visual tree to the nearest MDIChildWindow and closes it; nothing happens if
        /// none is found.
        /// </summary>
        protected void CloseChildWindow()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is MDIChildWindow child)
                {
                    child.Close();
                    break;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }

        /// <summary>
        /// If ExecuteSave throws, an error is shown and the callback and close are skipped, so the
        /// form stays open.
        /// </summary>
        protected void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExecuteSave();
                FormShortcutService.ShowSaveSuccess(GetSaveSuccessMessage());
                OnSaveCallback?.Invoke();
                CloseChildWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The form closes only when the user confirms.
            if (FormShortcutService.ShowCloseConfirmation(FormName))
            {
                OnCloseCallback?.Invoke();
                CloseChildWindow();
            }
        }
    }
}
