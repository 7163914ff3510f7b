/*
 * Builds a WPF trade report designer entirely in code and converts between its controls and a
 * DynamicTradeReportOptions object. ApplyOptions pushes an options object into every control, and
 * BuildOptions reads the controls back into a new one. Layout buttons, Reset, Load and the
 * constructor all go through ApplyOptions. Save and Load pass the design through
 * DynamicTradeReportBuilder.Validate and store it as indented JSON. Source buttons leave the panel
 * unchanged and only raise SourcePresetRequested for the host, while changes to groups, period,
 * measures, rank, top rows and the row list refresh a text preview.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports;

public sealed class DynamicTradeOptionsPanel : UserControl
{
    /// <summary>
    /// Four group levels, outermost first. A level left at None is dropped by BuildOptions, so gaps
    /// between levels close up.
    /// </summary>
    private readonly ComboBox[] _groups = new ComboBox[4];
    /// <summary>
    /// Ordered row fields as Choice&lt;TradeField&gt; items; their order becomes the saved Rows
    /// order. Single selection lets Move and Remove act on exactly one item.
    /// </summary>
    private readonly ListBox _rows = new() { Height = 120, SelectionMode = SelectionMode.Single };
    private readonly ComboBox _addRow = new(), _period = new(), _documents = new();
    /// <summary>
    /// One checkbox per TradeMeasure value, filled in the constructor. BuildOptions saves the keys
    /// whose box is checked.
    /// </summary>
    private readonly Dictionary<TradeMeasure, CheckBox> _measures = [];
    private readonly CheckBox _headings = new() { Content = "Group headings (off = repeat group fields in rows)" },
        _subtotals = new() { Content = "Group subtotals" },
        _grand = new() { Content = "Grand total" }, _rowTotals = new() { Content = "Total columns" },
        _zero = new() { Content = "Hide rows with all selected measures zero" }, _descending = new() { Content = "Sort labels Z → A" };
    /// <summary>
    /// Top rows is free text, parsed only in BuildOptions; any text that is not an integer,
    /// including an empty box, becomes -1.
    /// </summary>
    private readonly TextBox _search = new(), _topRows = new() { Width = 70, Text = "0", VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _rank = new() { MinWidth = 160 };
    private readonly TextBlock _preview = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 8, 0, 0) };

    /// <summary>
    /// Carries the exact button label, for example "Sale − return"; the host decides what the
    /// preset changes.
    /// </summary>
    public event EventHandler<string>? SourcePresetRequested;
    public DynamicTradeOptionsPanel()
    {
        var root = new StackPanel();
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(242, 247, 252)), BorderBrush = Brushes.LightSteelBlue,
            BorderThickness = new(1), CornerRadius = new(8), Padding = new(14), Child = root
        };
        root.Children.Add(new TextBlock { Text = "DYNAMIC TRADE DESIGNER", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.DarkSlateBlue });
        root.Children.Add(new TextBlock { Text = "One workspace for every trade report. Pick a layout or design your own. Qty is in primary units.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 6) });
        var templates = new WrapPanel();
        // Each button's lambda captures its own loop variable, so every button applies the layout
        // it shows.
        foreach (var name in DynamicTradeLayouts.Names)
            templates.Children.Add(Button(name, () => ApplyLayout(name)));
        root.Children.Add(templates);
        var sources = new WrapPanel { Margin = new(0, 4, 0, 0) };
        foreach (var name in new[]
                 {
                     "Sale", "Sale return", "Sale − return", "Purchase", "Purchase return", "Purchase − return",
                     "All trade"
                 })
            sources.Children.Add(Button(name, () => SourcePresetRequested?.Invoke(this, name)));
        root.Children.Add(sources);
        var layout = new WrapPanel();
        var left = new StackPanel { Width = 405, Margin = new(0, 0, 20, 0) };
        var right = new StackPanel { Width = 405 };
        layout.Children.Add(left);
        layout.Children.Add(right);
        root.Children.Add(layout);
        // Section helpers add to c, which is switched to the right column before section 4.
        var c = left;
        Label(c, "1  DOCUMENT SCOPE");
        Bind<TradeDocuments>(_documents,
            [
                new(TradeDocuments.Bills, "Bills / return notes only"),
                new(TradeDocuments.BillsAndPendingChallans, "Bills + pending challans (no double count)"),
                new(TradeDocuments.ChallansOnly, "Challans only (including converted)")
            ]);
        c.Children.Add(_documents);
        Label(c, "2  GROUP HEADERS  ·  outermost to innermost");
        for (var i = 0; i < 4; i++)
        {
            var d = new DockPanel { Margin = new(0, 2, 0, 2) };
            d.Children.Add(new TextBlock { Text = $"Level {i + 1}", Width = 58, VerticalAlignment = VerticalAlignment.Center });
            _groups[i] = new ComboBox();
            // Group levels include None so a level can be cleared.
            Bind(_groups[i], Fields(true));
            d.Children.Add(_groups[i]);
            c.Children.Add(d);
        }

        Label(c, "3  ROW FIELDS  ·  add and arrange any available field");
        // None is left out here so it can never be added as a row field.
        Bind(_addRow, Fields(false));
        _addRow.SelectedValue = TradeField.Product;
        c.Children.Add(_addRow);
        var buttons = new WrapPanel();
        buttons.Children.Add(Button("+ Add field", () =>
        {
            if (_addRow.SelectedValue is TradeField field)
            {
                // Adding a field already in the list does nothing, so adding Product twice leaves
                // one Product row.
                if (!_rows.Items.Cast<Choice<TradeField>>().Any(x => x.Value == field))
                    _rows.Items.Add(new Choice<TradeField>(field, TradeLabels.Field(field)));
            }
            RefreshPreview();
        }));
        buttons.Children.Add(Button("Remove", () =>
        {
            if (_rows.SelectedItem is not null) _rows.Items.Remove(_rows.SelectedItem);
            RefreshPreview();
        }));
        buttons.Children.Add(Button("↑ Up", () => Move(-1)));
        buttons.Children.Add(Button("↓ Down", () => Move(1)));
        c.Children.Add(buttons);
        _rows.DisplayMemberPath = nameof(Choice<TradeField>.Label);
        c.Children.Add(_rows);
        c = right;
        Label(c, "4  COLUMNS & DATA");
        // Only Quarter and Week get descriptive labels; every other period shows its enum name.
        Bind(_period,
            Enum.GetValues<TradePeriod>().Select(p =>
                new Choice<TradePeriod>(p, p == TradePeriod.Quarter
                    ? "Quarter (Apr–Mar FY)"
                    : p == TradePeriod.Week ? "Week (Monday start)" : p.ToString())));
        c.Children.Add(_period);
        var measurePanel = new WrapPanel();
        foreach (var m in Enum.GetValues<TradeMeasure>())
        {
            var check = new CheckBox
            {
                Content = TradeLabels.Measure(m), MinWidth = 145, Margin = new(0, 6, 10, 2)
            }; _measures.Add(m, check); measurePanel.Children.Add(check);
            // These handlers are hooked before the first ApplyOptions, so setting the boxes there
            // also triggers refreshes.
            check.Checked += (_, _) => RefreshPreview();
            check.Unchecked += (_, _) => RefreshPreview();
        }
        c.Children.Add(measurePanel);
        c.Children.Add(new TextBlock
        {
            Text = "Qty and Free are primary units. Qty/Free amounts use the line rate. MRP, PTR and PTS use the saved primary rates. Discount, taxable, GST and line net are the saved amounts.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 6, 0, 5)
        });
        var ranking = new WrapPanel { Margin = new(0, 4, 0, 0) };
        ranking.Children.Add(new TextBlock
        {
            Text = "Top rows (0 = all)", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0)
        });
        ranking.Children.Add(_topRows);
        ranking.Children.Add(new TextBlock
        {
            Text = "ranked by", VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 6, 0)
        });
        Bind(_rank, Enum.GetValues<TradeMeasure>().Select(m => new Choice<TradeMeasure>(m, TradeLabels.Measure(m))));
        ranking.Children.Add(_rank);
        c.Children.Add(ranking);
        Label(c, "5  PRESENTATION & DATA FILTER");
        // These options have no change handlers; they are only read when BuildOptions runs.
        foreach (var check in new[] { _headings, _subtotals, _grand, _rowTotals, _zero, _descending })
        {
            check.Margin = new(0, 3, 0, 3);
            c.Children.Add(check);
        }

        c.Children.Add(new TextBlock
        {
            Text = "Source text contains (any field; applied before totals)", Margin = new(0, 6, 0, 3)
        });
        c.Children.Add(_search);
        var save = new WrapPanel { Margin = new(0, 8, 0, 0) };
        save.Children.Add(Button("Save design…", SaveDesign));
        save.Children.Add(Button("Load design…", LoadDesign));
        // Reset applies a freshly constructed options object, so the defaults come from the
        // initializers in DynamicTradeReportOptions.
        save.Children.Add(Button("Reset design", () => ApplyOptions(new())));
        c.Children.Add(save);
        c.Children.Add(_preview);
        _topRows.TextChanged += (_, _) => RefreshPreview();
        _rank.SelectionChanged += (_, _) => RefreshPreview();
        // The period combo box is appended so it shares the same refresh handler as the group
        // levels.
        foreach (var box in _groups.Append(_period)) box.SelectionChanged += (_, _) => RefreshPreview();
        // Loads the default design and produces the first preview.
        ApplyOptions(new());
    }

    /// <summary>
    /// With none true, TradeField.None is kept as a choice for clearing a group level.
    /// </summary>
    private static IEnumerable<Choice<TradeField>> Fields(bool none) => Enum.GetValues<TradeField>()
        .Where(f => none || f != TradeField.None).Select(f => new Choice<TradeField>(f, TradeLabels.Field(f)));
    /// <summary>
    /// SelectedValuePath lets SelectedValue get and set the enum value directly instead of the
    /// Choice wrapper.
    /// </summary>
    private static void Bind<T>(ComboBox c, IEnumerable<Choice<T>> choices)
    {
        c.ItemsSource = choices.ToList();
        c.DisplayMemberPath = nameof(Choice<T>.Label);
        c.SelectedValuePath = nameof(Choice<T>.Value);
        c.MinHeight = 28;
    }

    private static Button Button(string text, Action action)
    {
        var b = new Button { Content = text, Padding = new(9, 5, 9, 5), Margin = new(0, 2, 5, 3) };
        b.Click += (_, _) => action();
        return b;
    }

    private static void Label(Panel p, string text) => p.Children.Add(new TextBlock
    {
        Text = text, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DarkSlateBlue, Margin = new(0, 12, 0, 6),
        TextWrapping = TextWrapping.Wrap
    });

    /// <summary>
    /// With three rows and row 1 selected, delta +1 moves it to index 2 and keeps it selected.
    /// Moving row 0 up gives j = -1 and returns without change.
    /// </summary>
    private void Move(int delta)
    {
        var i = _rows.SelectedIndex; var j = i + delta;
        if (i < 0 || j < 0 || j >= _rows.Items.Count) return;
        var item = _rows.Items[i]; _rows.Items.RemoveAt(i); _rows.Items.Insert(j, item);
        _rows.SelectedIndex = j; RefreshPreview();
    }

    /// <summary>
    /// Missing group levels receive default(TradeField) through ElementAtOrDefault. The row list is
    /// rebuilt straight from o.Rows without the duplicate check used by Add. Each control change
    /// may refresh the preview along the way, and the final call reflects the complete state.
    /// </summary>
    public void ApplyOptions(DynamicTradeReportOptions o)
    {
        for (var i = 0; i < 4; i++) _groups[i].SelectedValue = o.Groups.ElementAtOrDefault(i);
        _rows.Items.Clear();
        foreach (var field in o.Rows) _rows.Items.Add(new Choice<TradeField>(field, TradeLabels.Field(field)));
        _period.SelectedValue = o.Period;
        _documents.SelectedValue = o.Documents;
        foreach (var (m, c) in _measures) c.IsChecked = o.Measures.Contains(m);
        _headings.IsChecked = o.GroupHeadings; _subtotals.IsChecked = o.Subtotals; _grand.IsChecked = o.GrandTotal;
        _rowTotals.IsChecked = o.RowTotals; _zero.IsChecked = o.HideZeroRows; _descending.IsChecked = o.Descending;
        _search.Text = o.Contains; _topRows.Text = o.TopRows.ToString(); _rank.SelectedValue = o.RankBy;
        RefreshPreview();
    }

    /// <summary>
    /// The layout is applied to a snapshot of the current design, and that object is then pushed
    /// back into the controls.
    /// </summary>
    private void ApplyLayout(string name)
    {
        var options = BuildOptions();
        DynamicTradeLayouts.Apply(name, options);
        ApplyOptions(options);
    }

    /// <summary>
    /// Group levels Party, None, Product, None give Groups [Party, Product]. Period and Documents
    /// fall back to their enum defaults when nothing is selected, RankBy falls back to NetAmount,
    /// and the search text is trimmed.
    /// </summary>
    public DynamicTradeReportOptions BuildOptions() => new()
    {
        Groups = _groups.Select(c => c.SelectedValue as TradeField? ?? TradeField.None).Where(f => f != TradeField.None).ToList(),
        Rows = _rows.Items.Cast<Choice<TradeField>>().Select(x => x.Value).ToList(),
        Period = _period.SelectedValue as TradePeriod? ?? default,
        Documents = _documents.SelectedValue as TradeDocuments? ?? default,
        Measures = _measures.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList(),
        GroupHeadings = _headings.IsChecked == true, Subtotals = _subtotals.IsChecked == true, GrandTotal = _grand.IsChecked == true,
        RowTotals = _rowTotals.IsChecked == true, HideZeroRows = _zero.IsChecked == true, Descending = _descending.IsChecked == true,
        Contains = _search.Text.Trim(), TopRows = int.TryParse(_topRows.Text, out var top) ? top : -1,
        RankBy = _rank.SelectedValue as TradeMeasure? ?? TradeMeasure.NetAmount
    };

    private void RefreshPreview()
    {
        // BuildOptions reads all four group combo boxes, so nothing is shown until every one
        // exists.
        if (_groups.Any(c => c == null)) return;
        var o = BuildOptions();
        // The ranking phrase appears only for a positive count, so 0 (all rows) and -1
        // (unparsable) add nothing.
        var top = o.TopRows > 0 ? $" Top {o.TopRows} by {TradeLabels.Measure(o.RankBy)}." : "";
        // Group fields come first and then row fields, joined by arrows in that order. The second
        // line states the period and how many measures are checked.
        _preview.Text = "Layout: " + string.Join(" → ", o.Groups.Concat(o.Rows).Select(TradeLabels.Field)) +
            $"\n{o.Period} columns × {o.Measures.Count} measures." + top + " Dates, party, division and other master filters stay above.";
    }

    private void SaveDesign()
    {
        try
        {
            // Validation runs before the dialog opens, so an invalid design is reported without
            // asking for a file. Exceptions from validation, the dialog or writing all appear as
            // the same warning box.
            var design = BuildOptions();
            DynamicTradeReportBuilder.Validate(design);
            var d = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Trade report design (*.trade-report.json)|*.trade-report.json",
                FileName = "My trade report.trade-report.json"
            };
            if (d.ShowDialog() == true)
                File.WriteAllText(d.FileName, System.Text.Json.JsonSerializer.Serialize(
                    design, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save design", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LoadDesign()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Trade report design (*.trade-report.json)|*.trade-report.json"
        };
        // Cancelling returns before any file is read.
        if (d.ShowDialog() != true) return;
        try
        {
            var json = File.ReadAllText(d.FileName);
            // A file containing JSON null would deserialize to null, so it is turned into an error
            // here. Because Validate runs first, a design that fails it never reaches ApplyOptions
            // and the controls stay as they were.
            var report = System.Text.Json.JsonSerializer.Deserialize<DynamicTradeReportOptions>(json)
                ?? throw new InvalidOperationException("Empty design file.");
            DynamicTradeReportBuilder.Validate(report);
            ApplyOptions(report);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Load design", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Pairs an enum value with its display text. Bind points DisplayMemberPath at Label and
    /// SelectedValuePath at Value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label);
}
