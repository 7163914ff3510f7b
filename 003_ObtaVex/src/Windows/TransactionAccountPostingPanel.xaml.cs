/*
 * Shows ledger posting lines in a grid, with debit and credit totals and a status line. The grid
 * is bound once to _rows in the constructor. ShowPlaceholder and Bind both clear and refill that
 * same collection, so the grid updates through collection change notifications.
 */
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.Services;
using ObtaVex.Models;

namespace ObtaVex.Windows
{
    public partial class TransactionAccountPostingPanel : UserControl
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<AccountPostingLineDisplay> _rows = new();

        public TransactionAccountPostingPanel()
        {
            InitializeComponent();
            PostingGrid.ItemsSource = _rows;
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(PostingGrid);
        }

        /// <summary>
        /// Clears the grid and blanks both totals instead of showing zeros, then shows the message
        /// in the status line.
        /// </summary>
        public void ShowPlaceholder(string message)
        {
            _rows.Clear();
            TotalDebitText.Text = string.Empty;
            TotalCreditText.Text = string.Empty;
            StatusText.Visibility = System.Windows.Visibility.Visible;
            StatusText.Text = message;
        }

        /// <summary>
        /// The status is picked in order. No lines shows a message. A balanced preview shows only
        /// the count. Anything else shows balanced or unbalanced with a color. Example: 3
        /// unbalanced lines with Difference 12.5 in preview mode give "PREVIEW — UNBALANCED — diff
        /// 12.50" in dark red.
        /// </summary>
        public void Bind(TransactionAccountPostingResult result, bool isPreview = false)
        {
            _rows.Clear();
            foreach (var line in result.Lines)
                _rows.Add(line);

            TotalDebitText.Text = result.TotalDebit.ToString("N2");
            TotalCreditText.Text = result.TotalCredit.ToString("N2");

            if (result.Lines.Count == 0)
            {
                StatusText.Text = "No account postings for this entry.";
                StatusText.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            if (isPreview && result.IsBalanced)
            {
                StatusText.Text = $"{result.Lines.Count} posting(s)";
                StatusText.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            StatusText.Visibility = System.Windows.Visibility.Visible;
            var banner = isPreview ? "PREVIEW — " : string.Empty;
            StatusText.Text = result.IsBalanced
                ? $"{banner}{result.Lines.Count} posting(s) — balanced"
                : $"{banner}UNBALANCED — diff {result.Difference:N2}";
            StatusText.Foreground = result.IsBalanced ? Brushes.DarkGreen : Brushes.DarkRed;
        }
    }
}
