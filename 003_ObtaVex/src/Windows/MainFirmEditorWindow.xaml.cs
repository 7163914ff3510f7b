/*
 * Wraps the firm editor control in a dialog window and maps its save and close callbacks to a
 * dialog result. Saving raises Saved before the window closes, and Escape closes it without
 * saving.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using System.Windows;
using System.Windows.Input;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Modal editor that hosts <see cref="MainFirmEditControl"/> in a window frame.
    /// </summary>
    public partial class MainFirmEditorWindow : Window
    {
        public MainFirmEditorWindow(MasterDbContext context, MainFirm firm, ThemeService themeService = null!)
        {
            InitializeComponent();

            var editor = new MainFirmEditControl(
                context,
                firm,
                onSave: () =>
                {
                    Saved?.Invoke(this, EventArgs.Empty);
                    // Setting DialogResult throws when the window was not opened with ShowDialog.
                    // The empty catch lets Close still run in that case.
                    try { DialogResult = true; } catch { }
                    Close();
                },
                onClose: () =>
                {
                    try { DialogResult = false; } catch { }
                    Close();
                });

            Host.Content = editor;
            KeyDown += Window_PreviewKeyDown;
        }

        public event EventHandler? Saved;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The handler is attached to KeyDown, so the preview check only filters out a preview
            // invocation. Keys other than Escape, or an Escape the hosted editor already handled,
            // leave the window open.
            if (e.RoutedEvent == UIElement.PreviewKeyDownEvent || e.Key != Key.Escape || e.Handled)
                return;

            e.Handled = true;
            try { DialogResult = false; } catch { }
            Close();
        }
    }
}
