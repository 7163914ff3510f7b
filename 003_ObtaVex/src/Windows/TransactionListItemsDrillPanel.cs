using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Side panel of a transaction list that shows the line items of the selected voucher; the list
    /// window opens it with Show and closes it with HidePanel when CloseRequested is raised.
    /// </summary>
    public sealed class TransactionListItemsDrillPanel : UserControl
    {
        private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(6), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly DataGrid _lines = new() { IsReadOnly = true, AutoGenerateColumns = true, HeadersVisibility = DataGridHeadersVisibility.Column };

        /// <summary>
        /// This is raised by the Close button and by Esc. The panel never hides itself; the owner
        /// calls HidePanel.
        /// </summary>
        public event EventHandler? CloseRequested;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// This records which list opened the panel and is kept after HidePanel.
        /// </summary>
        public string ListStorageKey { get; private set; } = string.Empty;

        public TransactionListItemsDrillPanel()
        {
            var close = new Button { Content = "Close (Esc)", Margin = new Thickness(6), Padding = new Thickness(8, 2, 8, 2) };
            close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
            // Esc is caught on the tunnelling pass so the grid sees it first. It is marked handled
            // so other handlers do not act on it too.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                }
            };

            var header = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            // The title is added last, so it fills the width the close button leaves.
            header.Children.Add(_title);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // The grid is the last child, so it fills the space below the header.
            root.Children.Add(_lines);
            Content = new Border { BorderThickness = new Thickness(1, 0, 0, 0), BorderBrush = System.Windows.Media.Brushes.Gray, Child = root };
        }

        public void Show(string listStorageKey, string voucherNo, IReadOnlyList<TransactionListLineDisplayRow> lines)
        {
            ListStorageKey = listStorageKey;
            _title.Text = $"{voucherNo} — {lines.Count} line(s)";
            _lines.ItemsSource = lines;
            Visibility = Visibility.Visible;
            IsOpen = true;
        }

        public void HidePanel()
        {
            // Clearing ItemsSource drops the panel's reference to the lines while hidden.
            _lines.ItemsSource = null;
            Visibility = Visibility.Collapsed;
            IsOpen = false;
        }
    }
}
