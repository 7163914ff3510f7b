/*
 * Builds the report options screen entirely in code. Every field is created when the object is
 * constructed, and InitializeComponent then styles those controls, wires their event handlers and
 * nests them into panels, assigning the finished tree to Content as its last step. The layout is a
 * DockPanel with a gradient header, then the toolbar, then a body Grid: its first column scrolls
 * the stacked option sections, and the next two columns hold a splitter and a column-ordering
 * panel. Those two columns start at zero width. Small static helpers set text and margins and
 * return the same control, so calls can nest inside Fill.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Windows;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// Each field is created here, but it joins the visual tree only where InitializeComponent
    /// passes it to Fill; a field left out of every Fill call never appears.
    /// </summary>
    internal Border HeaderBorder = new();
    /// <summary>
    /// The header brush holds these same stop objects, so setting their Color later changes the
    /// header gradient without rebuilding the brush.
    /// </summary>
    internal GradientStop HeaderStartStop = new();
    internal GradientStop HeaderEndStop = new();
    internal Button ToggleColumnsButton = new();
    internal TextBlock TitleText = new();
    internal TextBlock SubtitleText = new();
    internal ToolbarControl OptionsToolbar = new();
    /// <summary>
    /// These become body grid columns 1 and 2, and both start at width 0. The splitter and the
    /// columns panel stay hidden until these widths are changed.
    /// </summary>
    internal System.Windows.Controls.ColumnDefinition ColumnsSplitterColumn = new();
    internal System.Windows.Controls.ColumnDefinition ColumnsPanelColumn = new();
    internal StackPanel FilterStack = new();
    internal TextBlock PeriodHeader = new();
    internal YearComparisonOptionsPanel ComparisonPanel = new();
    internal WrapPanel DateRangePanel = new();
    internal TextBox FromDateText = new();
    internal TextBox ToDateText = new();
    internal WrapPanel StatementCyclePanel = new();
    internal ComboBox StatementCycleCombo = new();
    internal WrapPanel PendingChallanPanel = new();
    internal CheckBox IncludePendingChallanCheck = new();
    internal WrapPanel SeriesFilterPanel = new();
    internal ComboBox SeriesFilterCombo = new();
    internal WrapPanel StockOnlyDocumentsPanel = new();
    internal CheckBox IncludeStockOnlyDocumentsCheck = new();
    internal WrapPanel StockSettlementVouchersPanel = new();
    internal CheckBox IncludeStockSettlementVouchersCheck = new();
    internal WrapPanel AsOfDatePanel = new();
    internal TextBox AsOfDateText = new();
    internal WrapPanel DaysIdlePanel = new();
    internal TextBox DaysIdleText = new();
    internal WrapPanel ExpiryUptoPanel = new();
    internal TextBox ExpiryUptoText = new();
    internal StockSalesStatementOptionsPanel StockSalesPanel = new();
    internal DynamicTradeOptionsPanel DynamicTradePanel = new();
    internal MonthwiseReportOptionsPanel MonthwisePanel = new();
    internal TextBlock EntryTypeHeader = new();
    internal WrapPanel EntryTypePanel = new();
    internal CheckBox IncludeSalesCheck = new();
    internal CheckBox IncludeSalesReturnCheck = new();
    internal CheckBox IncludePurchaseCheck = new();
    internal CheckBox IncludePurchaseReturnCheck = new();
    internal TextBlock GstSectionHeader = new();
    internal WrapPanel GstSectionPanel = new();
    internal CheckBox IncludeGstB2BCheck = new();
    internal CheckBox IncludeGstB2CCheck = new();
    internal CheckBox IncludeGstCdnCheck = new();
    internal TextBlock BillTypeHeader = new();
    internal WrapPanel BillTypePanel = new();
    internal RadioButton BillTypeBothRadio = new();
    internal RadioButton BillTypeCashRadio = new();
    internal RadioButton BillTypeCreditRadio = new();
    internal TextBlock FiltersHeader = new();
    internal StackPanel FiltersPanel = new();
    internal ReportMultiPickField PartyPick = new();
    internal ReportMultiPickField ProductPick = new();
    internal ReportMultiPickField AccountGroupPick = new();
    internal ReportMultiPickField CompanyPick = new();
    internal ReportMultiPickField SalesmanPick = new();
    internal ReportMultiPickField CityPick = new();
    internal ReportMultiPickField AreaPick = new();
    internal ReportMultiPickField RoutePick = new();
    internal ReportMultiPickField CategoryPick = new();
    internal ReportMultiPickField ItemGroupPick = new();
    internal ReportMultiPickField ItemCategoryPick = new();
    internal ReportMultiPickField StatePick = new();
    internal ReportMultiPickField MainCompanyPick = new();
    internal ReportMultiPickField DoctorPick = new();
    internal ReportMultiPickField HsnPick = new();
    internal ReportMultiPickField TaxPick = new();
    internal ReportMultiPickField DrugSaltPick = new();
    /// <summary>
    /// This check goes straight into FilterStack after FiltersPanel, not inside FiltersPanel, so it
    /// can be shown or hidden apart from the pick fields.
    /// </summary>
    internal CheckBox ActiveOnlyCheck = new();
    internal TextBlock ModeHeader = new();
    internal WrapPanel ModePanel = new();
    internal RadioButton DetailModeRadio = new();
    internal RadioButton SummaryModeRadio = new();
    internal CheckBox ShowZeroHeadsOption = new();
    internal TextBlock GroupingHeader = new();
    internal WrapPanel GroupingPanel = new();
    internal StackPanel MainSubGroupingPanel = new();
    internal ComboBox MainGroupCombo = new();
    internal RadioButton MainHeadingRadio = new();
    internal RadioButton MainInlineRadio = new();
    internal ComboBox SubGroupCombo = new();
    internal RadioButton SubHeadingRadio = new();
    internal RadioButton SubInlineRadio = new();
    internal TextBlock DisplayHeader = new();
    internal StackPanel DisplayPanel = new();
    internal WrapPanel LegacyGroupDisplayPanel = new();
    internal RadioButton HeadingDisplayRadio = new();
    internal RadioButton InlineDisplayRadio = new();
    internal CheckBox DateTotalsCheck = new();
    internal CheckBox MonthTotalsCheck = new();
    internal CheckBox ShowBillAdjustmentsCheck = new();
    internal StackPanel OutstandingPartyOrderPanel = new();
    internal ComboBox OutstandingPartyOrderCombo = new();
    internal StackPanel OutstandingPrintOptionsPanel = new();
    internal ComboBox OutstandingPrintLayoutCombo = new();
    internal CheckBox OutstandingBillsOnlyCheck = new();
    internal CheckBox GrandTotalCheck = new();
    internal TextBlock ValuationHeader = new();
    internal WrapPanel ValuationPanel = new();
    internal CheckBox IncludeClosingStockCheck = new();
    internal TextBlock SaleAmountModeLabel = new();
    internal ComboBox SaleAmountModeCombo = new();
    internal TextBlock SaleValueLabel = new();
    internal ComboBox SaleValueBasisCombo = new();
    internal TextBlock StockValueLabel = new();
    internal ComboBox StockValueBasisCombo = new();
    internal CheckBox StockValueIncludeGstCheck = new();
    internal WrapPanel ExtraFilterPanel = new();
    internal CheckBox AdverseCashBankOnlyCheck = new();
    internal StackPanel TopNPanel = new();
    internal TextBox TopNText = new();
    internal StackPanel MonthsAheadPanel = new();
    internal TextBox MonthsAheadText = new();
    internal StackPanel YearComparePanel = new();
    internal TextBox CurrentYearText = new();
    internal TextBox PreviousYearText = new();
    internal GridSplitter ColumnsSplitter = new();
    internal Border ColumnsPanel = new();
    internal Button MoveColumnUpButton = new();
    internal Button MoveColumnDownButton = new();
    internal DataGrid ColumnsGrid = new();

    /// <summary>
    /// ToString returns Label, so a ComboBox holding these objects shows the label text while Day
    /// stays available on the selected item.
    /// </summary>
    private sealed class CycleComboItem
    {
        public CycleComboItem(int? day, string label)
        {
            Day = day;
            Label = label;
        }

        public int? Day { get; }
        public string Label { get; }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Pairs a series scope with an optional series id and a display label for one choice in the
    /// series filter.
    /// </summary>
    private sealed class SeriesFilterItem
    {
        public SeriesFilterItem(DocumentSeriesScope scope, int? seriesId, string label)
        {
            Scope = scope;
            SeriesId = seriesId;
            Label = label;
        }

        public DocumentSeriesScope Scope { get; }
        public int? SeriesId { get; }
        public string Label { get; }
    }

    /// <summary>
    /// This has to run before the control is shown, because Content is set only on its last line. A
    /// WPF element can have only one parent, so running it a second time would throw when a field
    /// is added to a second panel. It would also subscribe PreviewKeyDown and every click handler
    /// again.
    /// </summary>
    public void InitializeComponent()
    {
        PreviewKeyDown += Root_PreviewKeyDown;

        HeaderStartStop.Color = Color.FromRgb(0x1F, 0x4E, 0x79);
        HeaderStartStop.Offset = 0;
        HeaderEndStop.Color = Color.FromRgb(0x2E, 0x75, 0xB6);
        HeaderEndStop.Offset = 1;
        var headerBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        headerBrush.GradientStops.Add(HeaderStartStop);
        headerBrush.GradientStops.Add(HeaderEndStop);
        HeaderBorder.Background = headerBrush;
        HeaderBorder.Padding = new Thickness(10, 6, 10, 6);

        ToggleColumnsButton.Content = "Columns";
        ToggleColumnsButton.Padding = new Thickness(10, 2, 10, 2);
        ToggleColumnsButton.VerticalAlignment = VerticalAlignment.Center;
        ToggleColumnsButton.Click += ToggleColumns_Click;
        DockPanel.SetDock(ToggleColumnsButton, Dock.Right);
        TitleText.FontSize = 16;
        TitleText.FontWeight = FontWeights.SemiBold;
        TitleText.Foreground = Brushes.White;
        SubtitleText.Foreground = Brushes.White;
        SubtitleText.Opacity = 0.85;
        HeaderBorder.Child = Fill(new DockPanel(), ToggleColumnsButton, Fill(new StackPanel(), TitleText, SubtitleText));

        ColumnsSplitterColumn.Width = new GridLength(0);
        ColumnsPanelColumn.Width = new GridLength(0);

        Header(PeriodHeader, "Period");
        Fill(DateRangePanel, Caption("From"), Box(FromDateText, 100), Caption("To"), Box(ToDateText, 100));
        StatementCycleCombo.MinWidth = 180;
        StatementCycleCombo.SelectionChanged += StatementCycleCombo_SelectionChanged;
        Fill(StatementCyclePanel, Caption("Statement cycle"), StatementCycleCombo);
        Fill(PendingChallanPanel, Option(IncludePendingChallanCheck, "Include pending challans"));
        SeriesFilterCombo.MinWidth = 180;
        Fill(SeriesFilterPanel, Caption("Series"), SeriesFilterCombo);
        Fill(StockOnlyDocumentsPanel, Option(IncludeStockOnlyDocumentsCheck, "Include stock-only documents"));
        Fill(StockSettlementVouchersPanel, Option(IncludeStockSettlementVouchersCheck, "Include stock settlement vouchers"));
        Fill(AsOfDatePanel, Caption("As of"), Box(AsOfDateText, 100));
        Fill(DaysIdlePanel, Caption("Days idle"), Box(DaysIdleText, 60));
        Fill(ExpiryUptoPanel, Caption("Expiry up to"), Box(ExpiryUptoText, 100));

        Header(EntryTypeHeader, "Entry types");
        Fill(EntryTypePanel,
            Option(IncludeSalesCheck, "Sales"),
            Option(IncludeSalesReturnCheck, "Sales return"),
            Option(IncludePurchaseCheck, "Purchase"),
            Option(IncludePurchaseReturnCheck, "Purchase return"));

        Header(GstSectionHeader, "GST transactions");
        Fill(GstSectionPanel,
            Option(IncludeGstB2BCheck, "B2B"),
            Option(IncludeGstB2CCheck, "B2C"),
            Option(IncludeGstCdnCheck, "Credit/debit notes"));

        Header(BillTypeHeader, "Bill type");
        Fill(BillTypePanel,
            Radio(BillTypeBothRadio, "Both", "BillType"),
            Radio(BillTypeCashRadio, "Cash", "BillType"),
            Radio(BillTypeCreditRadio, "Credit", "BillType"));

        Header(FiltersHeader, "Filters");
        Fill(FiltersPanel,
            PartyPick, ProductPick, AccountGroupPick, CompanyPick, SalesmanPick, CityPick, AreaPick, RoutePick,
            CategoryPick, ItemGroupPick, ItemCategoryPick, StatePick, MainCompanyPick, DoctorPick, HsnPick, TaxPick, DrugSaltPick);
        Option(ActiveOnlyCheck, "Active only");

        Header(ModeHeader, "Mode");
        Fill(ModePanel,
            Radio(DetailModeRadio, "Detail", "ReportMode"),
            Radio(SummaryModeRadio, "Summary", "ReportMode"),
            Option(ShowZeroHeadsOption, "Show zero heads"));

        Header(GroupingHeader, "Grouping");
        MainGroupCombo.MinWidth = 160;
        SubGroupCombo.MinWidth = 160;
        Fill(MainSubGroupingPanel,
            Fill(new WrapPanel(), Caption("Main group"), MainGroupCombo,
                Radio(MainHeadingRadio, "Heading", "MainHeading"), Radio(MainInlineRadio, "Inline", "MainHeading")),
            Fill(new WrapPanel(), Caption("Sub group"), SubGroupCombo,
                Radio(SubHeadingRadio, "Heading", "SubHeading"), Radio(SubInlineRadio, "Inline", "SubHeading")));
        Fill(GroupingPanel, MainSubGroupingPanel);

        Header(DisplayHeader, "Display");
        Fill(LegacyGroupDisplayPanel,
            Radio(HeadingDisplayRadio, "Heading wise", "HeadingDisplay"),
            Radio(InlineDisplayRadio, "Inline", "HeadingDisplay"));
        OutstandingPartyOrderPanel.Orientation = Orientation.Horizontal;
        OutstandingPartyOrderCombo.MinWidth = 140;
        Fill(OutstandingPartyOrderPanel, Caption("Party order"), OutstandingPartyOrderCombo);
        OutstandingPrintOptionsPanel.Orientation = Orientation.Horizontal;
        OutstandingPrintLayoutCombo.MinWidth = 180;
        Fill(OutstandingPrintOptionsPanel, Caption("Print layout"), OutstandingPrintLayoutCombo);
        Fill(DisplayPanel,
            LegacyGroupDisplayPanel,
            Option(DateTotalsCheck, "Date totals"),
            Option(MonthTotalsCheck, "Month totals"),
            Option(ShowBillAdjustmentsCheck, "Show bill adjustments"),
            OutstandingPartyOrderPanel,
            OutstandingPrintOptionsPanel,
            Option(OutstandingBillsOnlyCheck, "Outstanding bills only"),
            Option(GrandTotalCheck, "Grand total"));

        Header(ValuationHeader, "Valuation");
        SaleAmountModeCombo.MinWidth = 160;
        SaleValueBasisCombo.MinWidth = 200;
        StockValueBasisCombo.MinWidth = 200;
        Fill(ValuationPanel,
            Option(IncludeClosingStockCheck, "Include closing stock"),
            Caption(SaleAmountModeLabel, "Sale amount"), SaleAmountModeCombo,
            Caption(SaleValueLabel, "Sale value"), SaleValueBasisCombo,
            Caption(StockValueLabel, "Stock value"), StockValueBasisCombo,
            Option(StockValueIncludeGstCheck, "Include GST"));

        TopNPanel.Orientation = Orientation.Horizontal;
        Fill(TopNPanel, Caption("Top"), Box(TopNText, 60));
        MonthsAheadPanel.Orientation = Orientation.Horizontal;
        Fill(MonthsAheadPanel, Caption("Months ahead"), Box(MonthsAheadText, 60));
        YearComparePanel.Orientation = Orientation.Horizontal;
        Fill(YearComparePanel, Caption("Current year"), Box(CurrentYearText, 80), Caption("Previous year"), Box(PreviousYearText, 80));
        Fill(ExtraFilterPanel, Option(AdverseCashBankOnlyCheck, "Cash/bank only"), TopNPanel, MonthsAheadPanel, YearComparePanel);

        FilterStack.Margin = new Thickness(10);
        Fill(FilterStack,
            PeriodHeader, ComparisonPanel, DateRangePanel, StatementCyclePanel, PendingChallanPanel, SeriesFilterPanel,
            StockOnlyDocumentsPanel, StockSettlementVouchersPanel, AsOfDatePanel, DaysIdlePanel, ExpiryUptoPanel,
            StockSalesPanel, DynamicTradePanel, MonthwisePanel,
            EntryTypeHeader, EntryTypePanel, GstSectionHeader, GstSectionPanel, BillTypeHeader, BillTypePanel,
            FiltersHeader, FiltersPanel, ActiveOnlyCheck, ModeHeader, ModePanel, GroupingHeader, GroupingPanel,
            DisplayHeader, DisplayPanel, ValuationHeader, ValuationPanel, ExtraFilterPanel);
        var optionsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = FilterStack
        };

        ColumnsSplitter.Width = 5;
        ColumnsSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(ColumnsSplitter, 1);
        MoveColumnUpButton.Content = "Move up";
        MoveColumnUpButton.Margin = new Thickness(0, 0, 6, 0);
        MoveColumnUpButton.Click += MoveColumnUp_Click;
        MoveColumnDownButton.Content = "Move down";
        MoveColumnDownButton.Click += MoveColumnDown_Click;
        ColumnsGrid.SelectionChanged += ColumnsGrid_SelectionChanged;
        var columnButtons = Fill(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) },
            MoveColumnUpButton, MoveColumnDownButton);
        DockPanel.SetDock(columnButtons, Dock.Top);
        ColumnsPanel.Padding = new Thickness(6);
        ColumnsPanel.BorderBrush = Brushes.LightGray;
        ColumnsPanel.BorderThickness = new Thickness(1, 0, 0, 0);
        ColumnsPanel.Child = Fill(new DockPanel(), columnButtons, ColumnsGrid);
        Grid.SetColumn(ColumnsPanel, 2);

        var body = new Grid();
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        body.ColumnDefinitions.Add(ColumnsSplitterColumn);
        body.ColumnDefinitions.Add(ColumnsPanelColumn);
        Fill(body, optionsScroll, ColumnsSplitter, ColumnsPanel);

        DockPanel.SetDock(HeaderBorder, Dock.Top);
        // ConfigureToolbar relabels these buttons: Save runs, Export/Print/View handle settings.
        OptionsToolbar.SaveClicked += Run_Click;
        OptionsToolbar.ExportClicked += ExportSettings_Click;
        OptionsToolbar.PrintClicked += ImportSettings_Click;
        OptionsToolbar.ViewClicked += ExportAllSettings_Click;
        OptionsToolbar.CloseClicked += Close_Click;
        DockPanel.SetDock(OptionsToolbar, Dock.Top);
        Content = Fill(new DockPanel(), HeaderBorder, OptionsToolbar, body);
    }

    /// <summary>
    /// Children are added in argument order. In a StackPanel or WrapPanel that order is the visual
    /// order. In a DockPanel the last child fills the remaining space, which is why the title stack
    /// and the body are passed last.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The 10-unit top margin separates one section from the one above it, and the 4-unit bottom
    /// margin keeps the heading close to its own controls.
    /// </summary>
    private static TextBlock Header(TextBlock block, string text)
    {
        block.Text = text;
        block.FontWeight = FontWeights.SemiBold;
        block.Margin = new Thickness(0, 10, 0, 4);
        return block;
    }

    /// <summary>
    /// Creates a throwaway label for captions that no other code needs to reach.
    /// </summary>
    private static TextBlock Caption(string text) => Caption(new TextBlock(), text);

    /// <summary>
    /// This overload styles an existing field, such as SaleAmountModeLabel, so that label can be
    /// hidden or renamed later along with its combo box.
    /// </summary>
    private static TextBlock Caption(TextBlock block, string text)
    {
        block.Text = text;
        block.VerticalAlignment = VerticalAlignment.Center;
        block.Margin = new Thickness(0, 2, 6, 2);
        return block;
    }

    /// <summary>
    /// The fixed width keeps date and number boxes the same size as they wrap, and the right margin
    /// of 10 spaces them from the next caption.
    /// </summary>
    private static TextBox Box(TextBox box, double width)
    {
        box.Width = width;
        box.Margin = new Thickness(0, 2, 10, 2);
        return box;
    }

    /// <summary>
    /// Works for both CheckBox and RadioButton, and returns the same typed control so it can be
    /// stored and passed to Fill in one expression.
    /// </summary>
    private static T Option<T>(T control, string text) where T : ContentControl
    {
        control.Content = text;
        control.VerticalAlignment = VerticalAlignment.Center;
        control.Margin = new Thickness(0, 2, 12, 2);
        return control;
    }

    /// <summary>
    /// Radio buttons with the same GroupName are mutually exclusive whatever their parent. So the
    /// three BillType buttons form one choice, while MainHeading and SubHeading stay two separate
    /// pairs.
    /// </summary>
    private static RadioButton Radio(RadioButton radio, string text, string groupName)
    {
        radio.GroupName = groupName;
        return Option(radio, text);
    }
}
