/*
 * Shows the keyboard shortcuts for one named entry screen, filling the title and grid from the
 * shortcut catalog for that name. Escape or the close button dismisses it.
 */
using System.Windows;
using System.Windows.Input;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class TransactionEntryShortcutsWindow : Window
    {
        public TransactionEntryShortcutsWindow(string screenName, Window owner = null)
        {
            InitializeComponent();
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            Title = screenName + " — Keyboard Shortcuts";
            TitleTextBlock.Text = screenName + " — keyboard shortcuts";
            ShortcutsGrid.ItemsSource = TransactionEntryShortcutCatalog.GetShortcuts(screenName);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown reaches the window before its child controls, so Escape closes the
            // window even when the grid has focus.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
