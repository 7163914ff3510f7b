/*
 * A dialog that narrows a fixed list of menu hits by the typed query and, on Enter or
 * double-click, returns the picked menu item through SelectedItem with DialogResult true.
 * Filtering reruns on every text change and once at construction. Keys are handled in the preview
 * phase, so Escape, Enter and the arrow keys act on the list while focus stays in the query box.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// MSW-52: Menu find/jump dialog — filters the menu entries; Enter opens the picked item.
    /// </summary>
    public partial class MenuSearchWindow : Window
    {
        /// <summary>
        /// The full list; each filter pass starts from it.
        /// </summary>
        private readonly IReadOnlyList<MenuSearchCatalog.Hit> _hits;

        public System.Windows.Controls.MenuItem? SelectedItem { get; private set; }

        /// <summary>
        /// ApplyFilter runs after InitializeComponent because it reads QueryBox and ResultsList.
        /// </summary>
        public MenuSearchWindow(IReadOnlyList<MenuSearchCatalog.Hit> hits)
        {
            _hits = hits;
            InitializeComponent();
            ApplyFilter();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            QueryBox.Focus();
        }

        private void QueryBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var filtered = MenuSearchCatalog.Filter(_hits, QueryBox.Text);
            ResultsList.ItemsSource = filtered;
            bool hasQuery = !string.IsNullOrWhiteSpace(QueryBox.Text);
            // With an empty query nothing is preselected, so Enter does nothing until an arrow key
            // picks a row. With a query, the first match is selected.
            ResultsList.SelectedIndex = hasQuery && filtered.Count > 0 ? 0 : -1;
            CountText.Text = filtered.Count == 1 ? "1 menu" : $"{filtered.Count} menus";

            if (ResultsList.SelectedItem != null)
                ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        }

        /// <summary>
        /// Preview handling runs before the query box gets the key, so arrows move the list
        /// selection instead of the caret.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                OpenSelected();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                Move(1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up)
            {
                Move(-1);
                e.Handled = true;
            }
        }

        private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        private void Move(int delta)
        {
            if (ResultsList.Items.Count == 0)
                return;

            // Example: with no selection, both Down and Up pick index 0. At index 4 of 5 rows,
            // Down gives 5, which is clamped to 4.
            int newIdx = ResultsList.SelectedIndex < 0 ? 0 : ResultsList.SelectedIndex + delta;
            if (newIdx < 0)
                newIdx = 0;
            if (newIdx >= ResultsList.Items.Count)
                newIdx = ResultsList.Items.Count - 1;

            ResultsList.SelectedIndex = newIdx;
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        }

        private void OpenSelected()
        {
            // Without a selected hit the dialog stays open.
            if (ResultsList.SelectedItem is not MenuSearchCatalog.Hit hit)
                return;

            SelectedItem = hit.Item;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}
