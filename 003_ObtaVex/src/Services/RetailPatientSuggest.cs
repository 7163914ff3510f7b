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
/// A compact, self-contained suggestion drop-down for retail customer search.
///
/// This is a Popup — sized by its content, allowed to extend beyond the source,
/// stays open until closed by the code, and uses <see cref="PlacementMode.Bottom"/>,
/// which flips above the editor automatically when there is no room below.
/// </summary>
public sealed class RetailPatientSuggest
{
    private TextBox? _editor;
    private Popup? _popup;
    private ListBox? _list;
    private Func<string, IReadOnlyList<RetailPatient>>? _search;
    private Action<RetailPatient>? _pick;
    private bool _suppress;
    private bool _accepting;

    public bool IsOpen => _popup?.IsOpen ?? false;

    public bool Suppress
    {
        get => _suppress;
        set => _suppress = value;
    }

    /// <summary>
    /// Wire the control to an editor. <paramref name="showImmediately"/> shows the
    /// suggestions for the editor's current text at once, without waiting for a change.
    /// </summary>
    public void Attach(TextBox editor,
                       Func<string, IReadOnlyList<RetailPatient>> search,
                       Action<RetailPatient> pick,
                       bool showImmediately = false)
    {
        // Closing first unhooks any previous editor, so attaching again never leaves two editors
        // raising Refresh.
        Close();

        _editor = editor;
        _search = search;
        _pick = pick;

        editor.TextChanged += OnTextChanged;
        editor.LostFocus += OnEditorLostFocus;
        editor.Unloaded += OnEditorUnloaded;

        if (showImmediately)
            Refresh();
    }

    public void Close()
    {
        if (_editor != null)
        {
            _editor.TextChanged -= OnTextChanged;
            _editor.LostFocus -= OnEditorLostFocus;
            _editor.Unloaded -= OnEditorUnloaded;
        }
        if (_popup != null)
            _popup.IsOpen = false;

        _editor = null;
        _popup = null;
        _list = null;
        _search = null;
        _pick = null;
        _matches.Clear();
    }

    public void Refresh()
    {
        // Suppress lets the owner change the editor text without the list reopening.
        if (_suppress || _editor == null || _search == null) return;

        var query = _editor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(query))
        {
            HideList();
            return;
        }

        _matches.Clear();
        // At most twelve matches are shown, whatever the search returns.
        _matches.AddRange(_search(query).Take(12));

        if (_matches.Count == 0)
        {
            HideList();
            return;
        }

        EnsurePopup();
        // The editor is checked again because EnsurePopup may not produce a list or popup.
        if (_list == null || _popup == null || _editor == null) return;

        // Clearing ItemsSource first makes the list rebuild even when the new row list has equal
        // contents.
        _list.ItemsSource = null;
        _list.ItemsSource = _matches.Select(p => new SuggestionRow(p)).ToList();
        // The first match is highlighted so Enter works without pressing Down.
        _list.SelectedIndex = 0;
        _list.ScrollIntoView(_list.SelectedItem);

        _popup.PlacementTarget = _editor;
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Offered from a PreviewKeyDown on the editor. When the drop-down is open it owns
    /// the navigation keys; otherwise the keys fall through to the owner's own logic.
    /// </summary>
    public bool TryHandleKey(KeyEventArgs e)
    {
        // Nothing is handled while detached, so keys reach the owner unchanged.
        if (_editor == null) return false;

        // F1 hides the list and leaves the key to the owner.
        if (e.Key == Key.F1)
        {
            HideList();
            return false;
        }

        // Navigation keys are taken only while the list is showing; otherwise Up, Down, Enter and
        // Esc keep their normal meaning in the editor.
        if (!IsOpen) return false;

        // Esc closes the list and keeps what was typed.
        if (e.Key == Key.Escape)
        {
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

        // Enter picks the highlighted suggestion.
        if (e.Key == Key.Enter && _list?.SelectedItem is SuggestionRow row)
        {
            e.Handled = true;
            Accept(row.Patient);
            return true;
        }

        return false;
    }

    private void Accept(RetailPatient patient)
    {
        // The callback is captured before Close clears it.
        var pick = _pick;

        // Keeps the lost-focus handler from acting while the pick is applied.
        _accepting = true;
        try
        {
            // Closing before the callback unhooks TextChanged, so text the callback writes into
            // the editor does not reopen the list.
            Close();
            pick?.Invoke(patient);
        }
        finally
        {
            _accepting = false;
        }
    }

    private sealed class SuggestionRow
    {
        public SuggestionRow(RetailPatient patient) => Patient = patient;

        public RetailPatient Patient { get; }
        public string Mobile => Patient.Mobile ?? string.Empty;
        public string Name => Patient.Name;
        public string Place => Patient.PlaceOrAddress ?? string.Empty;
    }

    // -----------------------------------------------------------------
    // Internals
    // -----------------------------------------------------------------

    private readonly List<RetailPatient> _matches = new();

    private void OnEditorUnloaded(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnEditorLostFocus(object sender, RoutedEventArgs e)
    {
        // A pick in progress closes the list itself.
        if (_accepting) return;
        HideList();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void Move(int delta)
    {
        // With no rows there is nothing to move to.
        if (_list == null || _list.Items.Count == 0) return;

        // With nothing selected, movement starts from the first row.
        var current = _list.SelectedIndex < 0 ? 0 : _list.SelectedIndex;
        // Movement stops at the ends instead of wrapping; with 5 rows, Down on row 4 stays on 4.
        var next = Math.Clamp(current + delta, 0, _list.Items.Count - 1);
        _list.SelectedIndex = next;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void HideList()
    {
        // Hiding keeps the popup and handlers, unlike Close, so the list can reopen on the next
        // keystroke.
        if (_popup != null) _popup.IsOpen = false;
    }

    private void EnsurePopup()
    {
        // The popup is built once per attachment; Close drops it and the next Refresh builds a new
        // one.
        if (_popup != null) return;

        var list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            Focusable = false,
            MaxHeight = 220,
            ItemTemplate = BuildTemplate()
        };

        // Pick on click.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Handling the mouse-up on the list selects the row first, so the clicked row is the
            // one picked.
            if (list.SelectedItem is SuggestionRow row)
            {
                e.Handled = true;
                Accept(row.Patient);
            }
        };

        // Hint row beneath the suggestions.
        var hint = new TextBlock
        {
            Text = "↑↓ move    Enter use this patient    Esc keep what you typed    F1 full list",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 124, 143)),
            Margin = new Thickness(8, 4, 8, 6)
        };

        var stack = new DockPanel();
        DockPanel.SetDock(hint, Dock.Bottom);
        stack.Children.Add(hint);
        stack.Children.Add(list);

        _list = list;
        _popup = new Popup
        {
            Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(44, 95, 138)),
                BorderThickness = new Thickness(1),
                Child = stack,
                MinWidth = 460
            },
            // Bottom flips to Top on its own when the editor is too low on screen.
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None
        };
    }

    private static DataTemplate BuildTemplate()
    {
        // Three columns: mobile number, name and place.
        var factory = new FrameworkElementFactory(typeof(DockPanel));
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 3, 6, 3));

        // Fixed widths keep the columns aligned across rows; long text is trimmed with an
        // ellipsis.
        factory.AppendChild(TextColumn("Mobile", width: 110, weight: FontWeights.SemiBold));
        factory.AppendChild(TextColumn("Name", width: 180, weight: FontWeights.SemiBold));
        factory.AppendChild(TextColumn("Place", width: 160, weight: FontWeights.Normal));

        return new DataTemplate(typeof(SuggestionRow)) { VisualTree = factory };
    }

    private static FrameworkElementFactory TextColumn(string path, double width, FontWeight weight)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
        text.SetValue(FrameworkElement.WidthProperty, width);
        text.SetValue(TextBlock.FontSizeProperty, 12.0);
        text.SetValue(TextBlock.FontWeightProperty, weight);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return text;
    }
}
