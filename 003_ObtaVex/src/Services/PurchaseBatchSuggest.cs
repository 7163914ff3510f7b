/*
 * Drives a typeahead dropdown for a batch-number TextBox. Attach subscribes to the editor's
 * TextChanged and Unloaded events, and each text change reruns Refresh, which filters the batch
 * catalog into a popup built on first use and anchored below the editor. The host forwards key
 * presses to TryHandleKey, which moves the highlight, hides the list or accepts the highlighted
 * row; a mouse click on a row also accepts it. Accept writes the batch number into the editor with
 * TextChanged handling suppressed, detaches everything through Close, and then runs the pick
 * callback. Close resets all state; Attach calls it first, and so does the editor's Unloaded
 * event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// "Best match so far" for the purchase-invoice batch cell: as you type, a
/// small dropdown shows the known batches filtered to what you've typed, with
/// each batch's expiry/qty/rate on the row so the pick is a glance-and-confirm
/// rather than a second screen. Arrow keys move the highlight, Enter accepts
/// the highlighted batch, Esc closes the list keeping the typed text.
/// </summary>
public sealed class PurchaseBatchSuggest
{
    /// <summary>
    /// Holds the current filtered batches in display order; Refresh and Close both clear it.
    /// </summary>
    private readonly List<StockBatch> _matches = new();
    /// <summary>
    /// Holds a copy of the batches passed to Attach, so later changes to the caller's list do not
    /// affect filtering until the next Attach.
    /// </summary>
    private List<StockBatch> _catalog = new();
    private TextBox? _editor;
    private Popup? _popup;
    private ListBox? _list;
    private System.Action<StockBatch>? _pick;
    /// <summary>
    /// True only while Accept writes the chosen batch number into the editor, so the TextChanged
    /// raised by that write does not rerun Refresh and reopen the list.
    /// </summary>
    private bool _suppress;

    public bool IsOpen => _popup?.IsOpen == true;

    /// <summary>
    /// Bind the editor to a batch catalog. `pick` runs after the batch number
    /// has been written back to the editor.
    /// </summary>
    public void Attach(TextBox editor, IReadOnlyList<StockBatch> batches, System.Action<StockBatch> pick)
    {
        // Closing first drops any previous editor's handlers and popup, so attaching to the same
        // editor twice still leaves one subscription of each handler.
        Close();
        // With an empty catalog the editor stays unbound, so IsOpen is false and TryHandleKey
        // returns false for every key.
        if (batches.Count == 0) return;
        _editor = editor;
        _catalog = batches.ToList();
        _pick = pick;
        editor.TextChanged += OnTextChanged;
        editor.Unloaded += OnEditorUnloaded;
        // Filters once on the current text, so a cell that already holds text opens with its
        // matches.
        Refresh(editor.Text);
    }

    public void Close()
    {
        // Close also works when nothing is attached, because each step either checks for null or
        // only resets a field.
        if (_editor != null)
        {
            _editor.TextChanged -= OnTextChanged;
            _editor.Unloaded -= OnEditorUnloaded;
        }
        if (_popup != null) _popup.IsOpen = false;
        _editor = null;
        // The popup is discarded, not just hidden, so the next attachment builds a fresh one
        // through EnsurePopup.
        _popup = null;
        _list = null;
        _pick = null;
        _catalog = new();
        _matches.Clear();
    }

    /// <summary>
    /// Keyboard-first entry. Returns true when the key was consumed (the caller
    /// should not run its own commit/navigation for it).
    /// </summary>
    public bool TryHandleKey(KeyEventArgs e)
    {
        if (_editor == null) return false;
        // F1 hides the list but keeps the editor attached, so typing afterwards reopens it.
        if (e.Key == Key.F1)
        {
            HideList();
            return false; // leave F1 to the caller
        }

        // While the list is hidden (after Esc, F1 or no matches), every key goes back to the
        // caller.
        if (!IsOpen) return false;

        if (e.Key == Key.Escape)
        {
            // Esc closes the list and keeps the typed text.
            e.Handled = true;
            HideList();
            return true;
        }
        if (e.Key == Key.Down)
        {
            e.Handled = true;
            Move(+1);
            return true;
        }
        if (e.Key == Key.Up)
        {
            e.Handled = true;
            Move(-1);
            return true;
        }
        if (e.Key == Key.Enter)
        {
            // Enter accepts the highlighted match.
            if (_list?.SelectedItem is SuggestionRow row)
            {
                e.Handled = true;
                Accept(row.Batch);
                return true;
            }
        }
        return false;
    }

    private void OnEditorUnloaded(object sender, RoutedEventArgs e) => Close();

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // _editor is null after Close, so a late event after detaching does nothing.
        if (_suppress || _editor == null) return;
        Refresh(_editor.Text);
    }

    private void Refresh(string text)
    {
        // Trimming stops surrounding spaces from blocking matches; text that is blank after
        // trimming hides the list.
        var typed = (text ?? string.Empty).Trim();
        _matches.Clear();
        if (typed.Length == 0)
        {
            HideList();
            return;
        }
        // Keeps a case-insensitive substring match, sorts by Rank and then by batch number, and
        // caps the list at 12 rows. For example, typing "ab1" over AB1, XAB1 and AB12 gives AB1
        // (exact, 0), AB12 (prefix, 1), then XAB1 (contains, 2).
        _matches.AddRange(_catalog
            .Where(b => b.BatchNo.Contains(typed, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(b => Rank(b.BatchNo, typed)).ThenBy(b => b.BatchNo, System.StringComparer.OrdinalIgnoreCase)
            .Take(12));
        if (_matches.Count == 0)
        {
            HideList();
            return;
        }
        EnsurePopup();
        if (_list == null || _popup == null || _editor == null) return;
        _list.ItemsSource = null;
        _list.ItemsSource = _matches.Select(b => new SuggestionRow(b)).ToList();
        // Highlights the best-ranked row, so Enter accepts it without any arrow key.
        _list.SelectedIndex = 0;
        _list.ScrollIntoView(_list.SelectedItem);
        _popup.PlacementTarget = _editor;
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Ranks 0 for an exact match, 1 for a prefix and 2 for any other containment, all
    /// case-insensitive like the filter.
    /// </summary>
    private static int Rank(string batchNo, string typed)
    {
        if (batchNo.Equals(typed, System.StringComparison.OrdinalIgnoreCase)) return 0;
        if (batchNo.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    private void Move(int delta)
    {
        if (_list == null || _list.Items.Count == 0) return;
        // No selection (-1) counts as row 0, and the clamp keeps Up on the first row and Down on
        // the last in place. For example, with 5 rows at index 4, +1 gives 5, which clamps to 4.
        var next = System.Math.Clamp((_list.SelectedIndex < 0 ? 0 : _list.SelectedIndex) + delta, 0, _list.Items.Count - 1);
        _list.SelectedIndex = next;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    /// <summary>
    /// Unlike Close, this keeps the editor binding and catalog, so the next text change can show
    /// the list again.
    /// </summary>
    private void HideList()
    {
        if (_popup != null) _popup.IsOpen = false;
    }

    private void EnsurePopup()
    {
        // Built once per attachment and reused by every later Refresh.
        if (_popup != null) return;

        // Focusable false keeps keyboard focus in the editor, where the host receives the keys it
        // passes to TryHandleKey.
        var list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            Focusable = false,
            MaxHeight = 220,
            ItemTemplate = BuildTemplate()
        };
        // Mouse-up is used because the row under the pointer is already selected on button press,
        // so SelectedItem is the clicked batch.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (list.SelectedItem is SuggestionRow row)
            {
                e.Handled = true;
                Accept(row.Batch);
            }
        };

        var hint = new TextBlock
        {
            Text = "↑↓ move    Enter use this batch    Esc keep what you typed    F1 full list",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 124, 143)),
            Margin = new Thickness(8, 4, 8, 6)
        };
        // The hint docks at the bottom and is added before the list, so the list as the last child
        // fills the space above it.
        DockPanel.SetDock(hint, Dock.Bottom);
        var panel = new DockPanel();
        panel.Children.Add(hint);
        panel.Children.Add(list);

        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(44, 95, 138)),
            BorderThickness = new Thickness(1),
            MinWidth = 360,
            Child = panel
        };
        _list = list;
        // StaysOpen keeps the popup up when focus or clicks go elsewhere, so only HideList and
        // Close shut it.
        _popup = new Popup
        {
            Child = border,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None
        };
    }

    /// <summary>
    /// Each row is a DockPanel of four fixed-width text columns, bound by property name to
    /// SuggestionRow.
    /// </summary>
    private static DataTemplate BuildTemplate()
    {
        var template = new DataTemplate(typeof(SuggestionRow));
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(Border.MarginProperty, new Thickness(6, 3, 6, 3));
        panel.AppendChild(TextColumn("BatchNo", 120, FontWeights.SemiBold));
        panel.AppendChild(TextColumn("Expiry", 70, FontWeights.Normal));
        panel.AppendChild(TextColumn("Qty", 60, FontWeights.Normal));
        panel.AppendChild(TextColumn("Rate", 70, FontWeights.Normal));
        template.VisualTree = panel;
        return template;
    }

    private void Accept(StockBatch batch)
    {
        if (_editor == null) return;
        // The callback is copied first because Close clears _pick before it runs.
        var pick = _pick;
        // Suppresses the Refresh that the text write would trigger; finally clears the flag even
        // if the write throws.
        _suppress = true;
        try { _editor.Text = batch.BatchNo; }
        finally { _suppress = false; }
        Close();
        // Runs last, once the editor holds the batch number and this instance is detached.
        pick?.Invoke(batch);
    }

    /// <summary>
    /// Wraps a StockBatch with display strings for the template bindings and keeps the batch itself
    /// for Accept.
    /// </summary>
    private sealed class SuggestionRow
    {
        public SuggestionRow(StockBatch batch) => Batch = batch;
        public StockBatch Batch { get; }
        public string BatchNo => Batch.BatchNo;
        public string Expiry => ExpiryDateService.ToDisplayString(Batch.ExpiryDate);
        /// <summary>
        /// Up to two decimals: 10 shows as 10 and 12.5 as 12.5.
        /// </summary>
        public string Qty => Batch.ClosingQty.ToString("0.##");
        /// <summary>
        /// A rate of zero or less shows as blank rather than 0.
        /// </summary>
        public string Rate => Batch.PurchaseRate > 0 ? Batch.PurchaseRate.ToString("0.###") : "";
    }

    private static FrameworkElementFactory TextColumn(string path, double width, FontWeight weight)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
        text.SetValue(FrameworkElement.WidthProperty, width);
        text.SetValue(TextBlock.FontSizeProperty, 12.0);
        text.SetValue(TextBlock.FontWeightProperty, weight);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return text;
    }
}
