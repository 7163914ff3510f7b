/*
 * Lets the user pick a GST return kind, financial year and period, loads a preview workspace for
 * that request, and shows its sections in a searchable, totalled grid with export actions.
 * Selection changes cascade in one direction: ConfigureModes fills the mode combo,
 * ConfigurePeriods fills the period combo, ApplyPeriod writes the From/To dates, and
 * InvalidatePreview discards any loaded preview. While code sets controls, the _changing flag
 * stops the change handlers from restarting that chain. A preview is stamped with _generation and
 * dropped if anything changes during the load. Exports only run against the cached workspace whose
 * request matches the current controls.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.GSTReturns;

namespace ObtaVex.Windows;

public partial class GstReturnFilingWindow : Window
{
    /// <summary>
    /// Supplies the financial years, firm name, GSTIN, the Load call and the Export service used
    /// throughout the window.
    /// </summary>
    private readonly GstReturnWorkspaceSource _source;
    /// <summary>
    /// Holds the last preview that finished loading for the current selection. It is set to null on
    /// every invalidation, and that disables the export buttons.
    /// </summary>
    private GstReturnWorkspace? _workspace;
    /// <summary>
    /// Stays false until the constructor has filled the combos, so selection events raised during
    /// setup are ignored.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while code itself changes combos or date text, so the matching handlers do not start the
    /// cascade again.
    /// </summary>
    private bool _changing;
    private bool _busy;
    /// <summary>
    /// Incremented on every invalidation, at the start of every load and when the view unloads. A
    /// load compares its captured value after the await and drops its result on a mismatch.
    /// </summary>
    private int _generation;

    /// <summary>
    /// The parameterless form builds its data source with GstReturnWorkspaceSource.Create().
    /// </summary>
    public GstReturnFilingWindow(GstReturnKind initialReturn = GstReturnKind.Gstr1)
        : this(initialReturn, GstReturnWorkspaceSource.Create()) { }

    public GstReturnFilingWindow(GstReturnKind initialReturn, GstReturnWorkspaceSource source)
    {
        _source = source;
        InitializeComponent();

        // Offers the six supported kinds in this order. GSTR-2 and quarterly GSTR-4 get custom
        // labels; the other kinds use GstReturnPeriod.Name.
        ReturnTypeCombo.ItemsSource = new[]
        {
            GstReturnKind.Gstr1, GstReturnKind.Gstr2, GstReturnKind.Gstr3B,
            GstReturnKind.Gstr4Quarterly, GstReturnKind.Gstr4Annual, GstReturnKind.Gstr9
        }.Select(kind => new ReturnChoice(kind, kind switch
        {
            GstReturnKind.Gstr2 => "GSTR-2 (legacy)",
            GstReturnKind.Gstr4Quarterly => "CMP-08 / GSTR-4",
            _ => GstReturnPeriod.Name(kind)
        })).ToList();
        // First throws if initialReturn is not one of the six kinds listed above. _ready is still
        // false here, so ReturnType_Changed does nothing.
        ReturnTypeCombo.SelectedItem = ReturnTypeCombo.Items.Cast<ReturnChoice>()
            .First(x => x.Kind == initialReturn);

        // Lists the newest year first. If the active year id is not found, the first (newest) year
        // is selected; with no years the selection stays null and the period setup returns early.
        YearCombo.ItemsSource = source.Years.OrderByDescending(y => y.StartYear).ToList();
        YearCombo.SelectedItem = YearCombo.Items.Cast<FinancialYearInfo>()
            .FirstOrDefault(y => y.FinancialYearId == source.ActiveYearId)
            ?? YearCombo.Items.Cast<FinancialYearInfo>().FirstOrDefault();

        FirmText.Text = source.FirmName + "  •  GSTIN: " +
            (string.IsNullOrWhiteSpace(source.Gstin) ? "not configured" : source.Gstin);

        TransactionFieldInputHelper.AttachDateField(FromDateText);
        TransactionFieldInputHelper.AttachDateField(ToDateText);
        // _ready is set just before ConfigureModes so that the full cascade runs exactly once,
        // from here.
        _ready = true;
        ConfigureModes();
        // Unloading bumps the generation, so a preview still loading is thrown away instead of
        // updating a closed view.
        WorkspaceRoot.Unloaded += (_, _) => _generation++;
    }

    /// <summary>
    /// Falls back to GSTR-1 when nothing is selected.
    /// </summary>
    private GstReturnKind SelectedReturn =>
        (ReturnTypeCombo.SelectedItem as ReturnChoice)?.Kind ?? GstReturnKind.Gstr1;

    private GstReturnPeriodMode Mode =>
        PeriodModeCombo.SelectedItem is GstReturnPeriodMode mode ? mode : GstReturnPeriodMode.Monthly;

    /// <summary>
    /// Annual returns get only Annual mode, quarterly GSTR-4 gets only Quarterly, and every other
    /// kind gets Monthly, Quarterly and Custom. The combo is disabled whenever only one mode is
    /// offered.
    /// </summary>
    private void ConfigureModes()
    {
        // Suppresses PeriodMode_Changed while the items and index are replaced; ConfigurePeriods
        // is called directly at the end instead.
        _changing = true;
        PeriodModeCombo.ItemsSource = GstReturnPeriod.IsAnnual(SelectedReturn)
            ? new[] { GstReturnPeriodMode.Annual }
            : SelectedReturn == GstReturnKind.Gstr4Quarterly
                ? new[] { GstReturnPeriodMode.Quarterly }
                : new[] { GstReturnPeriodMode.Monthly, GstReturnPeriodMode.Quarterly, GstReturnPeriodMode.Custom };
        PeriodModeCombo.SelectedIndex = 0;
        PeriodModeCombo.IsEnabled = !GstReturnPeriod.IsAnnual(SelectedReturn) &&
            SelectedReturn != GstReturnKind.Gstr4Quarterly;
        _changing = false;
        ConfigurePeriods();
    }

    private void ConfigurePeriods()
    {
        // Returns without doing anything if setup is unfinished or no year is selected.
        if (!_ready || YearCombo.SelectedItem is not FinancialYearInfo fy) return;
        _changing = true;
        var now = DateTime.Today;
        // Gives an index into the April-based month list for today. For example, July in a year
        // that starts this calendar year gives 7-4=3 (July), and February in the year's end year
        // gives 2+8=10 (February). Any other date gives 0 (April).
        int defaultMonth = now.Year == fy.StartYear && now.Month >= 4
            ? now.Month - 4 : now.Year == fy.EndYear && now.Month < 4 ? now.Month + 8 : 0;
        PeriodCombo.ItemsSource = Mode switch
        {
            GstReturnPeriodMode.Monthly => Enumerable.Range(0, 12)
                .Select(i => new DateTime(fy.StartYear, 4, 1).AddMonths(i).ToString("MMMM yyyy")).ToArray(),
            GstReturnPeriodMode.Quarterly => new[] { "Q1 · Apr–Jun", "Q2 · Jul–Sep", "Q3 · Oct–Dec", "Q4 · Jan–Mar" },
            GstReturnPeriodMode.Annual => new[] { "Full financial year" },
            _ => new[] { "Custom date range" }
        };
        // The quarter is the default month divided by 3, so month index 10 gives 3, which is Q4
        // (Jan–Mar).
        PeriodCombo.SelectedIndex = Mode == GstReturnPeriodMode.Monthly ? defaultMonth
            : Mode == GstReturnPeriodMode.Quarterly ? defaultMonth / 3 : 0;
        // Only Monthly and Quarterly have a choice of period. The date boxes can be edited, and
        // are shown, only in Custom mode.
        PeriodCombo.IsEnabled = Mode is GstReturnPeriodMode.Monthly or GstReturnPeriodMode.Quarterly;
        FromDateText.IsReadOnly = ToDateText.IsReadOnly = Mode != GstReturnPeriodMode.Custom;
        FromDateField.Visibility = ToDateField.Visibility = Mode == GstReturnPeriodMode.Custom
            ? Visibility.Visible : Visibility.Collapsed;
        _changing = false;
        ApplyPeriod();
    }

    private void ApplyPeriod()
    {
        if (!_ready || YearCombo.SelectedItem is not FinancialYearInfo fy) return;
        _changing = true;
        // Custom mode resolves as Annual, so switching to Custom fills the date boxes with the
        // whole financial year as a starting range. Math.Max turns a -1 selection into index 0.
        var period = GstReturnPeriod.Resolve(fy.StartYear,
            Mode == GstReturnPeriodMode.Custom ? GstReturnPeriodMode.Annual : Mode,
            Math.Max(0, PeriodCombo.SelectedIndex));
        // These writes happen under _changing, so Date_Changed does not fire. InvalidatePreview
        // then runs once, explicitly.
        FromDateText.Text = DateEntryService.ToDisplayString(period.From);
        ToDateText.Text = DateEntryService.ToDisplayString(period.To);
        _changing = false;
        InvalidatePreview();
    }

    /// <summary>
    /// Every handler checks both flags, so only changes made by the user start the cascade, and
    /// each one starts from its own step.
    /// </summary>
    private void ReturnType_Changed(object sender, SelectionChangedEventArgs e) { if (_ready && !_changing) ConfigureModes(); }
    private void Year_Changed(object sender, SelectionChangedEventArgs e) { if (_ready && !_changing) ConfigurePeriods(); }
    private void PeriodMode_Changed(object sender, SelectionChangedEventArgs e) { if (_ready && !_changing) ConfigurePeriods(); }
    private void Period_Changed(object sender, SelectionChangedEventArgs e) { if (_ready && !_changing) ApplyPeriod(); }
    private void Date_Changed(object sender, TextChangedEventArgs e) { if (_ready && !_changing) InvalidatePreview(); }

    /// <summary>
    /// Builds the request from the controls. It throws InvalidOperationException when no year is
    /// selected or either date fails to parse. Both dates are cut to midnight.
    /// </summary>
    private GstReturnRequest GetRequest()
    {
        if (YearCombo.SelectedItem is not FinancialYearInfo fy) throw new InvalidOperationException("Select a financial year.");
        if (!DateEntryService.TryParse(FromDateText.Text, out var from, out _) ||
            !DateEntryService.TryParse(ToDateText.Text, out var to, out _))
            throw new InvalidOperationException("Enter valid From and To dates (dd/mm/yyyy).");
        GstReturnPeriod.Validate(SelectedReturn, fy.StartYear, from, to);
        return new GstReturnRequest(SelectedReturn, fy.FinancialYearId, fy.StartYear, from.Date, to.Date);
    }

    /// <summary>
    /// The generation bump makes any load already running discard its result. The grid, section
    /// list, summary cards and columns are then cleared.
    /// </summary>
    private void InvalidatePreview()
    {
        _generation++;
        _workspace = null;
        SectionList.ItemsSource = null;
        SummaryCards.ItemsSource = null;
        ReturnGrid.ItemsSource = null;
        ReturnGrid.Columns.Clear();
        ReturnHeading.Text = GstReturnPeriod.Name(SelectedReturn);
        SectionHeading.Text = "Preview your return";
        SectionDescription.Text = "";
        TotalsText.Text = "";
        EmptyText.Text = "Choose a period, then click Preview.";
        EmptyText.Visibility = Visibility.Visible;
        // The hint depends on the return kind: legacy GSTR-2, quarterly composition, annual
        // returns, or the general text for the rest.
        HintText.Text = SelectedReturn == GstReturnKind.Gstr2
            ? "Legacy GSTR-2 purchase-books workpaper only. For current ITC matching use GSTR-2B Reconciliation; this is not a current filing return."
            : SelectedReturn == GstReturnKind.Gstr4Quarterly
                ? "Quarterly composition: CMP-08 from April 2019 (historical quarterly GSTR-4 only through March 2019). Annual GSTR-4 is a separate return."
                : GstReturnPeriod.IsAnnual(SelectedReturn)
                    ? "Full April–March financial year. Book schedules are prepared for reconciliation; filed payments and other portal figures require review."
                    : "Preview book records by return section. Search, check totals, and export the selected period.";
        // The caption repeats the dates exactly as shown in the text boxes.
        PeriodCaption.Text = FromDateText.Text + " – " + ToDateText.Text + "  •  INR";
        StatusText.Text = "Period / return changed · Click Preview to load current data.";
        // With _workspace now null, this disables every export button.
        UpdateActions();
    }

    /// <summary>
    /// While busy, the period controls and Preview are disabled and the progress indicator is
    /// shown.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        PeriodControls.IsEnabled = PreviewButton.IsEnabled = !busy;
        LoadingProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateActions();
    }

    /// <summary>
    /// Every export needs a loaded workspace and no running operation. The official export is never
    /// offered for quarterly GSTR-4, and JSON exists only for GSTR-1 and GSTR-3B.
    /// </summary>
    private void UpdateActions()
    {
        WorkbookButton.IsEnabled = !_busy && _workspace is not null;
        OfficialButton.IsEnabled = !_busy && _workspace is not null &&
            SelectedReturn != GstReturnKind.Gstr4Quarterly;
        JsonButton.IsEnabled = !_busy && _workspace is not null &&
            SelectedReturn is GstReturnKind.Gstr1 or GstReturnKind.Gstr3B;
        JsonButton.Visibility = SelectedReturn is GstReturnKind.Gstr1 or GstReturnKind.Gstr3B
            ? Visibility.Visible : Visibility.Collapsed;
        // For annual returns, the official template gets only the header filled, and the label and
        // tooltip say so.
        OfficialButton.Content = GstReturnPeriod.IsAnnual(SelectedReturn) ? "Official template (header only)" : "Official Excel utility";
        OfficialButton.ToolTip = GstReturnPeriod.IsAnnual(SelectedReturn)
            ? "Copies the official template and fills GSTIN / FY. Complete return figures using the workpaper and portal records."
            : "Export into the installed offline utility template; validate in the GST utility before upload.";
    }

    private async void Preview_Click(object sender, RoutedEventArgs e) =>
        await LoadPreviewAsync();

    /// <summary>
    /// Public so that callers can start a preview directly. It returns at once if an operation is
    /// already running.
    /// </summary>
    public async Task LoadPreviewAsync()
    {
        if (_busy) return;
        try
        {
            // The request is built before the busy state is set, so a validation error goes
            // straight to the catch, which resets the preview.
            var request = GetRequest();
            int generation = ++_generation;
            SetBusy(true);
            StatusText.Text = "Loading return sections…";
            var workspace = await _source.Load(request);
            // The result is dropped if the generation moved on (a period change, an unload or
            // another load) or if the controls no longer give an equal request. The finally block
            // still clears the busy state.
            if (generation != _generation || request != GetRequest()) return;
            _workspace = workspace;
            SummaryCards.ItemsSource = workspace.Metrics;
            SectionList.ItemsSource = workspace.Sections;
            HintText.Text = workspace.Guidance;
            // Quarterly composition from 1 April 2019 is headed CMP-08; earlier quarters are
            // headed as historical GSTR-4.
            if (request.Kind == GstReturnKind.Gstr4Quarterly)
                ReturnHeading.Text = request.From >= new DateTime(2019, 4, 1) ? "CMP-08 · Quarterly composition" : "GSTR-4 · Historical quarterly";
            // Selecting the first section raises Section_Changed, which builds the grid columns.
            SectionList.SelectedIndex = workspace.Sections.Count > 0 ? 0 : -1;
            StatusText.Text = $"Loaded {GstReturnPeriod.Name(request.Kind)} · {request.From:dd-MMM-yyyy} to {request.To:dd-MMM-yyyy} · {workspace.Sections.Count} sections · Amounts in INR";
        }
        catch (Exception ex)
        {
            InvalidatePreview();
            StatusText.Text = "Preview failed · " + ex.Message;
            MessageBox.Show(ex.Message, "GST Return", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Rebuilds the grid columns from the selected section's DataTable schema, binding each column
    /// to the DataRowView by column name.
    /// </summary>
    private void Section_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SectionList.SelectedItem is not GstReturnSection section) return;
        ReturnGrid.ItemsSource = null;
        ReturnGrid.Columns.Clear();
        SectionHeading.Text = section.Title;
        SectionDescription.Text = section.Description;
        // Clearing the search resets the row filter left over from the previous section.
        // ApplySearch runs again at the end, so the totals are computed even if the text was
        // already empty.
        SearchText.Text = "";
        foreach (DataColumn column in section.Table.Columns)
        {
            // Numbers are right-aligned. Widths are 290 for the listed wrapping text columns, 115
            // for numbers, 112 for dates and 180 for everything else.
            bool numeric = column.DataType == typeof(decimal) || column.DataType == typeof(int);
            var multiline = column.ColumnName is "Particulars" or "Required" or "Source" or "Status" or "Description";
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,
                numeric ? TextAlignment.Right : TextAlignment.Left));
            if (multiline) style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            // The tooltip shows the full cell value, or "Review required" when the cell is null.
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                new Binding($"[{column.ColumnName}]") { TargetNullValue = "Review required" }));
            // Null cells show a dash. Decimals use N2, so 1234.5 appears as 1,234.50 in a culture
            // that uses comma grouping.
            var binding = new Binding($"[{column.ColumnName}]") { TargetNullValue = "—" };
            if (column.DataType == typeof(decimal)) binding.StringFormat = "N2";
            else if (column.DataType == typeof(DateTime)) binding.StringFormat = "dd-MMM-yyyy";
            ReturnGrid.Columns.Add(new DataGridTextColumn
            {
                Header = GstReturnWorkspace.ColumnLabel(column.ColumnName),
                Binding = binding,
                ElementStyle = style,
                Width = multiline ? 290 : numeric ? 115 : column.DataType == typeof(DateTime) ? 112 : 180,
                MinWidth = 85,
                SortMemberPath = column.ColumnName
            });
        }
        ReturnGrid.ItemsSource = section.Table.DefaultView;
        ApplySearch();
    }

    private void ToggleSections_Click(object sender, RoutedEventArgs e)
    {
        // Toggling collapses or restores the section column and its spacer, and relabels the
        // button.
        bool show = SectionPanel.Visibility != Visibility.Visible;
        SectionPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        SectionColumn.Width = show ? new GridLength(190) : new GridLength(0);
        SectionSpacer.Width = show ? new GridLength(10) : new GridLength(0);
        SectionToggleButton.Content = show ? "Hide sections" : "Show sections";
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) { if (_ready) ApplySearch(); }
    /// <summary>
    /// Clearing the text raises Search_Changed, which reapplies the now-empty filter.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e) { SearchText.Clear(); SearchText.Focus(); }

    /// <summary>
    /// Filters the section's DefaultView and recomputes the row count and the decimal totals for
    /// the rows still visible.
    /// </summary>
    private void ApplySearch()
    {
        if (SectionList.SelectedItem is not GstReturnSection section) return;
        string raw = SearchText.Text.Trim();
        // Escapes the text for a DataView LIKE expression. Quotes are doubled and brackets and
        // wildcards are wrapped in brackets, so "50%" becomes "50[%]" and matches a literal
        // percent sign.
        string escaped = string.Concat(raw.Select(c => c switch
        {
            '\'' => "''", '[' => "[[]", ']' => "[]]", '%' => "[%]", '*' => "[*]", _ => c.ToString()
        }));
        // Each column is converted to a string and matched as a substring, with the tests joined
        // by OR, so a match in any column keeps the row. Empty search text removes the filter.
        section.Table.DefaultView.RowFilter = raw.Length == 0 ? "" : string.Join(" OR ",
            section.Table.Columns.Cast<DataColumn>().Select(c => $"CONVERT([{c.ColumnName}], 'System.String') LIKE '%{escaped}%'"));
        var rows = section.Table.DefaultView.Cast<DataRowView>().ToList();
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = raw.Length > 0 ? "No matching rows. Clear search to show this section." : "No book records in this section for the selected period.";
        // Totals are taken over the visible rows for decimal columns whose names do not contain
        // "Rate". DBNull cells are skipped, and a column with no values shows a dash. For example,
        // rows of 100.00 and 50.50 give "Label: 150.50".
        string[] totals = section.Table.Columns.Cast<DataColumn>()
            .Where(c => c.DataType == typeof(decimal) && !c.ColumnName.Contains("Rate", StringComparison.OrdinalIgnoreCase))
            .Select(column =>
            {
                var values = rows.Where(r => r[column.ColumnName] != DBNull.Value).Select(r => (decimal)r[column.ColumnName]).ToList();
                return GstReturnWorkspace.ColumnLabel(column.ColumnName) + ": " + (values.Count == 0 ? "—" : values.Sum().ToString("N2"));
            }).ToArray();
        // The count shows visible rows against section.Count, followed by the totals.
        TotalsText.Text = $"{rows.Count:N0} of {section.Count:N0} rows  |  " + string.Join("   ·   ", totals);
    }

    private async void Workbook_Click(object sender, RoutedEventArgs e) => await ExportAsync("workbook");
    private async void Official_Click(object sender, RoutedEventArgs e) => await ExportAsync("official");
    private async void Json_Click(object sender, RoutedEventArgs e) => await ExportAsync("json");

    /// <summary>
    /// The format is one of "workbook", "official" or "json". The cached workspace must belong to
    /// the current request, or the export is refused.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        if (_busy) return;
        try
        {
            var request = GetRequest();
            if (_workspace is null || _workspace.Request != request) throw new InvalidOperationException("Preview the current period before exporting.");
            var data = _workspace;
            // Offline GSTR-1 and GSTR-3B exports need the dates to match exactly one of the year's
            // 12 months or 4 quarters. For example, 1 April to 15 April is rejected.
            if (format != "workbook" && request.Kind is GstReturnKind.Gstr1 or GstReturnKind.Gstr3B)
            {
                var months = Enumerable.Range(0, 12)
                    .Select(i => GstReturnPeriod.Resolve(request.StartYear, GstReturnPeriodMode.Monthly, i));
                var quarters = Enumerable.Range(0, 4)
                    .Select(i => GstReturnPeriod.Resolve(request.StartYear, GstReturnPeriodMode.Quarterly, i));
                if (!months.Concat(quarters).Any(p => p == (request.From, request.To)))
                    throw new InvalidOperationException("Offline return exports require a complete month or quarter. Use Export workpaper for a custom range.");
            }
            // An official export for GSTR-3B, GSTR-9 or annual GSTR-4 is saved as .xlsm; any other
            // official export, and the workbook, is saved as .xlsx.
            bool officialExcelUtility = format == "official" && request.Kind is
                GstReturnKind.Gstr3B or GstReturnKind.Gstr9 or GstReturnKind.Gstr4Annual;
            string extension = format == "json" ? "json" : officialExcelUtility ? "xlsm" : "xlsx";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = $"{extension.ToUpperInvariant()} files (*.{extension})|*.{extension}",
                FileName = $"{request.Kind}_{request.From:yyyyMMdd}_{request.To:yyyyMMdd}_{format}.{extension}"
            };
            // Cancelling returns before the busy state is set; the finally block's SetBusy(false)
            // still runs.
            if (dialog.ShowDialog() != true) return;
            SetBusy(true);
            StatusText.Text = "Exporting…";

            string message;
            if (format == "workbook")
            {
                // The workbook is written on a thread-pool thread, so the window stays responsive.
                await Task.Run(() => data.ExportWorkbook(dialog.FileName, _source.Gstin, _source.FirmName));
                message = "All preview sections exported as a books workpaper. This workbook is not a portal-upload file.";
            }
            else message = (await (request.Kind switch
            {
                GstReturnKind.Gstr1 => format == "json"
                    ? _source.Export.ExportGstr1JsonAsync(data.Gstr1!, dialog.FileName, _source.Gstin)
                    : _source.Export.ExportGstr1ExcelAsync(data.Gstr1!, dialog.FileName, _source.Gstin, _source.FirmName),
                GstReturnKind.Gstr3B => format == "json"
                    ? _source.Export.ExportGstr3BJsonAsync(data.Gstr3B!, dialog.FileName, _source.Gstin)
                    : _source.Export.ExportGstr3BExcelAsync(data.Gstr3B!, dialog.FileName, _source.Gstin, _source.FirmName),
                GstReturnKind.Gstr2 => _source.Export.ExportGstr2ExcelAsync(data.Gstr2!, dialog.FileName, _source.Gstin),
                GstReturnKind.Gstr4Annual => _source.Export.ExportGstr4AnnualExcelAsync(request.To, dialog.FileName, _source.Gstin),
                GstReturnKind.Gstr9 => _source.Export.ExportGstr9ExcelAsync(request.To, dialog.FileName, _source.Gstin),
                _ => throw new InvalidOperationException("Use the quarterly books workpaper with the portal's matching CMP-08 / historical utility.")
            })).Summary ?? "Export complete. Validate in the matching offline utility.";
            StatusText.Text = message;
            MessageBox.Show(message + "\n\n" + dialog.FileName, "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export failed · " + ex.Message;
            MessageBox.Show(ex.Message, "GST Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) =>
        MdiNavigationHelper.CloseHostedContent(WorkspaceRoot);

    /// <summary>
    /// Escape closes the hosted view, F10 runs a preview and Ctrl+F selects the search box. Each
    /// marks the key as handled.
    /// </summary>
    private async void Workspace_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            MdiNavigationHelper.CloseHostedContent(WorkspaceRoot);
            e.Handled = true;
        }
        else if (KeyboardService.IsKey(e, Key.F10))
        {
            e.Handled = true;
            await LoadPreviewAsync();
        }
        else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchText.Focus();
            SearchText.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Pairs each return kind with the label shown in the return-type combo.
    /// </summary>
    private sealed record ReturnChoice(GstReturnKind Kind, string Name);
}
