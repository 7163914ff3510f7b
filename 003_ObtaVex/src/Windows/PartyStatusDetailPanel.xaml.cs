/*
 * Shows a detail view of one account (party) inside a WPF panel: a loading block appears first,
 * then the header, a balances section and one grid per non-empty list of bills, vouchers or
 * documents. ShowPartyAsync loads the snapshot through PartyStatusService. The shared
 * StatusSelectionGate lets a slow load that finishes after a newer selection drop its result.
 * Every section is built in code as a coloured Border added to ContentPanel. Clicks on the "Doc
 * No" column of a grid go to PartyStatusDocumentNavigation with the current party id and the
 * financial year that was shown, and DocumentOpened is raised only when navigation reports
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class PartyStatusDetailPanel : System.Windows.Controls.UserControl
{
    private static readonly SolidColorBrush HeaderBrush = new(Color.FromRgb(55, 71, 79));
    private static readonly SolidColorBrush LabelBrush = new(Color.FromRgb(96, 125, 139));
    private static readonly SolidColorBrush ValueBrush = new(Color.FromRgb(38, 50, 56));
    private static readonly SolidColorBrush LinkBrush = new(Color.FromRgb(21, 101, 192));
    private static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(84, 110, 122));
    /// <summary>
    /// SizeToCells sizes a column to the widest cell content in it, not to its header text, so each
    /// column built below also sets a MinWidth.
    /// </summary>
    private static readonly DataGridLength SizeToContentWidth = new(1, DataGridLengthUnitType.SizeToCells);

    private readonly PartyStatusService _service;
    /// <summary>
    /// Each ShowPartyAsync call registers the requested party here and gets back a revision. After
    /// the await, that revision is checked so a result for a selection that has since changed is
    /// not drawn.
    /// </summary>
    private readonly StatusSelectionGate _selection = new();

    /// <summary>
    /// Raised after a document link click, and only when the navigation call returns true.
    /// </summary>
    public event EventHandler? DocumentOpened;
    private Party? _currentParty;
    /// <summary>
    /// Financial year id of the snapshot on screen. It stays 0 until a snapshot for the current
    /// party has loaded, and it is passed to navigation with every link click.
    /// </summary>
    private int _displayedYearId;
    private const double DateColumnMinWidth = 82;
    private const double AmountColumnMinWidth = 70;
    private const double DocNoColumnMinWidth = 80;

    public PartyStatusDetailPanel(PartyStatusService service)
    {
        _service = service;
        InitializeComponent();
        // Starts with the placeholder text, so the panel is never blank before the first
        // selection.
        Clear();
    }

    /// <summary>
    /// Clears the gate's selection as well as the view, so a load still in flight for an earlier
    /// party fails its IsCurrent check and draws nothing.
    /// </summary>
    public void Clear()
    {
        _selection.Select(null);
        _currentParty = null;
        _displayedYearId = 0;
        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(new TextBlock
        {
            Text = "Select an account to view details.",
            Foreground = MutedBrush,
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(8, 20, 8, 8),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        });
    }

    /// <summary>
    /// Shows the loading block at once, awaits the snapshot, and then replaces the loading block
    /// with the sections, a verification message, or an error message. Null returns the panel to
    /// its placeholder state.
    /// </summary>
    public async Task ShowPartyAsync(Party? party)
    {
        // Registered before the await. If a second call arrives while this one is waiting, the
        // second call's registration makes this revision stale.
        var requestRevision = _selection.Select(party?.Id);
        _currentParty = party;
        // Reset before loading so a link click cannot pair the new party with the previous party's
        // year.
        _displayedYearId = 0;
        if (party == null)
        {
            Clear();
            return;
        }

        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(CreateLoadingBlock(party));

        try
        {
            var snapshot = await _service.LoadSnapshotAsync(party.Id);
            // A stale result returns without touching the UI, so the newer request's loading block
            // or content stays on screen.
            if (!_selection.IsCurrent(requestRevision, party.Id))
            {
                return;
            }

            ContentPanel.Children.Clear();
            // A snapshot for a different party id is treated like a missing one. The year id then
            // stays 0 and no sections are built.
            if (snapshot == null || snapshot.PartyId != party.Id)
            {
                ContentPanel.Children.Add(CreateBlockWithTitle(
                    null,
                    "Account",
                    "#ECEFF1",
                    CreateText("Account details could not be verified. Refresh and try again.")));
                return;
            }

            _displayedYearId = snapshot.FinancialYearId;
            BuildSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            // Errors from a request that has been replaced are dropped in the same way as stale
            // results.
            if (!_selection.IsCurrent(requestRevision, party.Id))
            {
                return;
            }

            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(CreateBlockWithTitle(
                null,
                "Account",
                "#FFEBEE",
                CreateText($"Could not load account details: {ex.Message}")));
        }
    }

    /// <summary>
    /// Repeats the whole load for the same party object, including the loading block. With no party
    /// it clears the panel.
    /// </summary>
    public Task RefreshCurrentPartyAsync()
    {
        return ShowPartyAsync(_currentParty);
    }

    /// <summary>
    /// Adds the header and balance blocks, which always appear, then one grid block per list. The
    /// order of these calls is the top-to-bottom order on screen.
    /// </summary>
    private void BuildSnapshot(PartyStatusSnapshot snapshot)
    {
        // A blank or whitespace-only print name falls back to the party name. The loading block
        // uses the same rule, so the title does not change when loading ends.
        var partyTitle = string.IsNullOrWhiteSpace(snapshot.PrintName)
            ? snapshot.PartyName
            : snapshot.PrintName;

        ContentPanel.Children.Add(CreateBlockWithTitle(
            $"{snapshot.PartyCode} — {partyTitle}",
            null,
            "#E3F2FD",
            BuildHeaderContent(snapshot)));

        ContentPanel.Children.Add(CreateBlockWithTitle(
            null,
            "Balances & Totals",
            "#E8F5E9",
            BuildBalanceContent(snapshot)));

        AddGridBlockIfAny(snapshot.OutstandingBills, "Outstanding Bills", "#FFEBEE", BuildOutstandingGrid);
        AddGridBlockIfAny(snapshot.RecentVouchers, "Receipts & Payments", "#F1F8E9", BuildVoucherGrid);
        AddGridBlockIfAny(snapshot.RecentSales, "Sales", "#FFF3E0", BuildDocumentGrid);
        AddGridBlockIfAny(snapshot.RecentSalesReturns, "Sales Return", "#FCE4EC", BuildDocumentGrid);
        AddGridBlockIfAny(snapshot.RecentPurchases, "Purchase", "#EDE7F6", BuildDocumentGrid);
        AddGridBlockIfAny(snapshot.RecentPurchaseReturns, "Purchase Return", "#E0F7FA", BuildDocumentGrid);
    }

    /// <summary>
    /// The `is not { Count: &gt; 0 }` pattern skips both null and empty lists, so a section with no
    /// rows has no block or title at all.
    /// </summary>
    private void AddGridBlockIfAny<T>(
        IReadOnlyList<T>? items,
        string title,
        string color,
        Func<IReadOnlyList<T>, UIElement> buildGrid)
    {
        if (items is not { Count: > 0 })
        {
            return;
        }

        ContentPanel.Children.Add(CreateBlockWithTitle(null, title, color, buildGrid(items)));
    }

    /// <summary>
    /// Each CreateFieldRow call is one line of label/value pairs that share the width equally. The
    /// address goes on its own wrapping line and is left out entirely when blank.
    /// </summary>
    private UIElement BuildHeaderContent(PartyStatusSnapshot s)
    {
        var panel = new StackPanel();

        panel.Children.Add(CreateFieldRow(
            ("Account Group", s.AccountGroupName),
            ("Balance Type", s.BalanceTypeLabel)));

        panel.Children.Add(CreateFieldRow(
            ("Contact Person", NullDash(s.ContactPerson)),
            ("Salesman", NullDash(s.SalesmanName))));

        panel.Children.Add(CreateFieldRow(
            ("GSTIN", NullDash(s.Gstin)),
            ("DL No", NullDash(s.DrugLicenseDisplay)),
            ("FSSAI", NullDash(null))));

        panel.Children.Add(CreateFieldRow(
            ("City", NullDash(s.CityName)),
            ("Area", NullDash(s.AreaName))));

        panel.Children.Add(CreateFieldRow(
            ("Phone", NullDash(s.Phone)),
            ("Email", NullDash(s.Email))));

        if (!string.IsNullOrWhiteSpace(s.AddressText))
        {
            panel.Children.Add(new TextBlock
            {
                Text = s.AddressText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ValueBrush,
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 11
            });
        }

        return panel;
    }

    private UIElement BuildBalanceContent(PartyStatusSnapshot s)
    {
        var panel = new StackPanel();
        // The outstanding amount gets a sign before reconciliation: if OutstandingIsPayable is
        // true, an amount of 500 is passed as -500, otherwise as 500. The ledger balance and this
        // signed value feed both "Account O/s" and "On-account / other".
        var reconciliation = new PartyAccountReconciliation(
            s.ClosingBalance,
            s.OutstandingIsPayable ? -s.OutstandingAmount : s.OutstandingAmount);

        panel.Children.Add(CreateFieldRow(
            ("Ledger Bal", MasterDisplayFormatService.FormatLedgerBalance(s.ClosingBalance)),
            ("Account O/s", MasterDisplayFormatService.FormatLedgerBalance(reconciliation.LedgerNet)),
            ("Bill pending", FormatAmount(s.OutstandingAmount))));

        panel.Children.Add(CreateFieldRow(
            ("On-account / other", MasterDisplayFormatService.FormatLedgerBalance(
                reconciliation.OnAccountAndOtherDifference)),
            ("O/s Bills", s.OutstandingBillCount.ToString(CultureInfo.CurrentCulture))));

        panel.Children.Add(CreateFieldRow(
            ("Sales Today", FormatAmount(s.SalesToday)),
            ("MTD", FormatAmount(s.SalesMtd)),
            ("YTD", FormatAmount(s.SalesYtd))));

        panel.Children.Add(CreateFieldRow(
            ("Purchase Today", FormatAmount(s.PurchaseToday)),
            ("MTD", FormatAmount(s.PurchaseMtd)),
            ("YTD", FormatAmount(s.PurchaseYtd))));

        panel.Children.Add(CreateFieldRow(
            ("Credit Limit", FormatAmount(s.CreditLimit)),
            ("Credit Days", s.CreditDays.ToString(CultureInfo.CurrentCulture))));

        return panel;
    }

    /// <summary>
    /// The grid binds directly to the voucher lines. The click handler reads the clicked row's
    /// Kind, DocumentId and DocNo, and acts only when the click landed in the "Doc No" column.
    /// </summary>
    private UIElement BuildVoucherGrid(IReadOnlyList<PartyStatusVoucherLine> items)
    {
        var grid = CreateBaseGrid();
        grid.ItemsSource = items;

        grid.Columns.Add(CreateAutoTextColumn("Type", nameof(PartyStatusVoucherLine.VoucherType), 52));
        AddClickableDocNoColumn(grid, nameof(PartyStatusVoucherLine.DocNo));
        grid.Columns.Add(CreateDateColumn(nameof(PartyStatusVoucherLine.DocDate)));
        grid.Columns.Add(CreateAmountColumn("Amount", nameof(PartyStatusVoucherLine.Amount)));
        grid.Columns.Add(CreateAutoTextColumn("Days", nameof(PartyStatusVoucherLine.Days), 40));

        // PreviewMouseLeftButtonUp fires when the button is released. TryGetRow finds the cell
        // under the pointer and returns false for clicks on headers, scroll bars or empty space,
        // so those do nothing.
        grid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (TryGetRow<PartyStatusVoucherLine>(grid, e.OriginalSource, out var line, out var columnHeader)
                && columnHeader == "Doc No"
                && PartyStatusDocumentNavigation.TryOpenForParty(
                    line.Kind,
                    line.DocumentId,
                    line.DocNo,
                    _currentParty?.Id ?? 0,
                    _displayedYearId))
            {
                DocumentOpened?.Invoke(this, EventArgs.Empty);
            }
        };

        return grid;
    }

    /// <summary>
    /// Works the same way as the voucher grid over document lines. The Tag column takes a star
    /// width and absorbs the spare width left by the columns sized to content.
    /// </summary>
    private UIElement BuildDocumentGrid(IReadOnlyList<PartyStatusDocumentLine> items)
    {
        var grid = CreateBaseGrid();
        grid.ItemsSource = items;

        grid.Columns.Add(CreateAutoTextColumn("Type", nameof(PartyStatusDocumentLine.Category), 64));
        AddClickableDocNoColumn(grid, nameof(PartyStatusDocumentLine.DocNo));
        grid.Columns.Add(CreateDateColumn(nameof(PartyStatusDocumentLine.DocDate)));
        grid.Columns.Add(CreateAmountColumn("Amount", nameof(PartyStatusDocumentLine.Amount)));
        grid.Columns.Add(CreateAutoTextColumn("Tag", nameof(PartyStatusDocumentLine.Tag), 48, starFill: true));
        grid.Columns.Add(CreateAutoTextColumn("Days", nameof(PartyStatusDocumentLine.Days), 40));

        grid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (TryGetRow<PartyStatusDocumentLine>(grid, e.OriginalSource, out var line, out var columnHeader)
                && columnHeader == "Doc No"
                && PartyStatusDocumentNavigation.TryOpenForParty(
                    line.Kind,
                    line.DocumentId,
                    line.DocNo,
                    _currentParty?.Id ?? 0,
                    _displayedYearId))
            {
                DocumentOpened?.Invoke(this, EventArgs.Empty);
            }
        };

        return grid;
    }

    /// <summary>
    /// Unlike the other grids, the rows shown are display copies carrying a cumulative amount, and
    /// the grid may grow to 220 rather than the base 120. Navigation here uses the bill's source
    /// document id and its purchase flag, not a document kind.
    /// </summary>
    private UIElement BuildOutstandingGrid(IReadOnlyList<OutstandingBillEntry> items)
    {
        var grid = CreateBaseGrid();
        grid.ItemsSource = BuildOutstandingDisplayRows(items);
        grid.MaxHeight = 220;

        AddClickableDocNoColumn(grid, nameof(OutstandingBillDisplayRow.BillNo));
        grid.Columns.Add(CreateDateColumn(nameof(OutstandingBillDisplayRow.BillDate), "Date"));
        grid.Columns.Add(CreateAmountColumn("Bill Amt", nameof(OutstandingBillDisplayRow.BillAmount)));
        grid.Columns.Add(CreateAmountColumn("Rcvd", nameof(OutstandingBillDisplayRow.ReceivedAmount)));
        grid.Columns.Add(CreateAmountColumn("Pending", nameof(OutstandingBillDisplayRow.PendingAmount)));
        grid.Columns.Add(CreateAutoTextColumn("Days", nameof(OutstandingBillDisplayRow.Days), 40));
        grid.Columns.Add(CreateAutoTextColumn("Age", nameof(OutstandingBillDisplayRow.Age), 40));
        grid.Columns.Add(CreateAmountColumn("Cumul.", nameof(OutstandingBillDisplayRow.CumulativeAmount)));

        grid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!TryGetRow<OutstandingBillDisplayRow>(grid, e.OriginalSource, out var line, out var columnHeader))
            {
                return;
            }

            // The link column's header is "Doc No", as set by AddClickableDocNoColumn, so this
            // test matches clicks on that column.
            if (columnHeader is "Doc No" or "Bill No"
                && PartyStatusDocumentNavigation.TryOpenOutstandingBill(
                    line.SourceDocumentId,
                    line.IsPurchaseBill,
                    line.BillNo,
                    _currentParty?.Id ?? 0,
                    _displayedYearId))
            {
                DocumentOpened?.Invoke(this, EventArgs.Empty);
            }
        };

        return grid;
    }

    /// <summary>
    /// Sorts bills by date and then by bill number before the cumulative pass, so the cumulative
    /// figures follow that order. Bill numbers compare as strings: "B10" sorts before "B9" on the
    /// same date.
    /// </summary>
    private static List<OutstandingBillDisplayRow> BuildOutstandingDisplayRows(
        IReadOnlyList<OutstandingBillEntry> items)
    {
        var orderedBills = items
            .OrderBy(b => b.BillDate)
            .ThenBy(b => b.BillNo)
            .ToList();
        var rows = new List<OutstandingBillDisplayRow>(orderedBills.Count);

        // The helper reads each bill's pending amount through the selector and calls the callback
        // with the bill and its cumulative value. The callback appends rows in the order it is
        // called.
        OutstandingBillDisplayHelper.ApplyCumulativePending(
            orderedBills,
            b => b.PendingAmount,
            (source, cumulative) => rows.Add(new OutstandingBillDisplayRow
            {
                BillNo = source.BillNo,
                BillDate = source.BillDate,
                BillAmount = source.BillAmount,
                ReceivedAmount = source.ReceivedAmount,
                PendingAmount = source.PendingAmount,
                Days = source.Days,
                Age = source.Age,
                CumulativeAmount = cumulative,
                SourceDocumentId = source.SourceDocumentId,
                IsPurchaseBill = source.IsPurchaseBill
            }));

        return rows;
    }

    /// <summary>
    /// Read-only, single full-row selection, horizontal lines only. MaxHeight 120 makes longer
    /// lists scroll inside the block instead of stretching the panel.
    /// </summary>
    private static DataGrid CreateBaseGrid()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserReorderColumns = false,
            CanUserResizeRows = false,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            RowHeight = 22,
            ColumnHeaderHeight = 24,
            ColumnWidth = SizeToContentWidth,
            MaxHeight = 120,
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(248, 248, 248)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        return grid;
    }

    /// <summary>
    /// The binding's "dd-MMM-yy" format gives a two-digit day, an abbreviated month name and a
    /// two-digit year, joined by hyphens.
    /// </summary>
    private static DataGridTextColumn CreateDateColumn(string propertyName, string header = "Date")
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(propertyName) { StringFormat = "dd-MMM-yy" },
            Width = SizeToContentWidth,
            MinWidth = DateColumnMinWidth
        };

        return column;
    }

    /// <summary>
    /// "N2" shows two decimals with group separators, so 1234.5 displays as "1,234.50" under an
    /// en-US culture. The alignment helper is given the same format and the decimal type.
    /// </summary>
    private static DataGridTextColumn CreateAmountColumn(string header, string propertyName)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(propertyName) { StringFormat = "N2" },
            Width = SizeToContentWidth,
            MinWidth = AmountColumnMinWidth
        };

        GridColumnAlignmentHelper.ApplyToTextColumn(
            column,
            typeof(decimal),
            propertyName,
            bold: false,
            stringFormat: "N2");

        return column;
    }

    /// <summary>
    /// With starFill the column takes a share of the remaining width. Otherwise it is sized to its
    /// cells, with minWidth as the floor.
    /// </summary>
    private static DataGridTextColumn CreateAutoTextColumn(string header, string propertyName, double minWidth, bool starFill = false)
    {
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(propertyName),
            Width = starFill ? new DataGridLength(1, DataGridLengthUnitType.Star) : SizeToContentWidth,
            MinWidth = minWidth
        };
    }

    /// <summary>
    /// A template column is used so the number can look like a link (blue, underlined, hand
    /// cursor). The header text "Doc No" is the value the click handlers compare against.
    /// </summary>
    private static void AddClickableDocNoColumn(DataGrid grid, string propertyName)
    {
        var column = new DataGridTemplateColumn
        {
            Header = "Doc No",
            Width = SizeToContentWidth,
            MinWidth = DocNoColumnMinWidth
        };

        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding(propertyName));
        factory.SetValue(TextBlock.ForegroundProperty, LinkBrush);
        factory.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
        factory.SetValue(TextBlock.CursorProperty, System.Windows.Input.Cursors.Hand);
        factory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(TextBlock.MarginProperty, new Thickness(4, 0, 4, 0));

        column.CellTemplate = new DataTemplate { VisualTree = factory };
        grid.Columns.Add(column);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element until it finds a DataGridCell. It fails
    /// when none is found or the cell has no column. The header is filled in before the row type
    /// check, so columnHeader can be set even when false is returned.
    /// </summary>
    private static bool TryGetRow<T>(DataGrid grid, object? originalSource, out T row, out string? columnHeader)
        where T : class
    {
        row = null!;
        columnHeader = null;

        var current = originalSource as DependencyObject;
        while (current != null && current is not DataGridCell)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        if (current is not DataGridCell { Column: { } column } cell)
        {
            return false;
        }

        columnHeader = column.Header?.ToString();
        // A cell whose DataContext is not the expected row type, such as a placeholder item, gives
        // false.
        if (cell.DataContext is not T typedRow)
        {
            return false;
        }

        row = typedRow;
        return true;
    }

    /// <summary>
    /// Flat copy of an outstanding bill plus CumulativeAmount. The grid columns bind to these
    /// property names through nameof, so renaming a property also changes its binding.
    /// </summary>
    private sealed class OutstandingBillDisplayRow
    {
        public string BillNo { get; init; } = string.Empty;
        public DateTime BillDate { get; init; }
        public decimal BillAmount { get; init; }
        public decimal ReceivedAmount { get; init; }
        public decimal PendingAmount { get; init; }
        public decimal CumulativeAmount { get; init; }
        public int Days { get; init; }
        public string Age { get; init; } = string.Empty;
        public int SourceDocumentId { get; init; }
        public bool IsPurchaseBill { get; init; }
    }

    /// <summary>
    /// One star column per field, so three fields each get a third of the width. The label is
    /// followed by ": " and the value wraps inside its own column.
    /// </summary>
    private static Grid CreateFieldRow(params (string label, string value)[] fields)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        for (var i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < fields.Length; i++)
        {
            var (label, value) = fields[i];
            var cellStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 6, 0)
            };

            cellStack.Children.Add(new TextBlock
            {
                Text = label + ": ",
                Foreground = LabelBrush,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });

            cellStack.Children.Add(new TextBlock
            {
                Text = value,
                Foreground = ValueBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });

            Grid.SetColumn(cellStack, i);
            grid.Children.Add(cellStack);
        }

        return grid;
    }

    private static UIElement CreateText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = MutedBrush,
            FontSize = 11,
            FontStyle = FontStyles.Italic
        };
    }

    /// <summary>
    /// Either title is optional and is skipped when blank. The party title is larger and bold, and
    /// the section title sits just above the content. Each call creates new brushes for its
    /// background and border.
    /// </summary>
    private static Border CreateBlockWithTitle(string? partyTitle, string? sectionTitle, string colorHex, UIElement content)
    {
        var stack = new StackPanel();

        if (!string.IsNullOrWhiteSpace(partyTitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = partyTitle,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = HeaderBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        if (!string.IsNullOrWhiteSpace(sectionTitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = sectionTitle,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = HeaderBrush,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        stack.Children.Add(content);

        // ColorConverter throws if the string is not a colour it can parse. Every caller here
        // passes a "#RRGGBB" literal.
        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        return new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
            Child = stack,
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Built only from the Party object, because no snapshot exists yet at this point. The title
    /// uses the same "code — title" form as the header of a loaded snapshot.
    /// </summary>
    private static Border CreateLoadingBlock(Party party)
    {
        var partyTitle = string.IsNullOrWhiteSpace(party.PrintName) ? party.Name : party.PrintName;
        return CreateBlockWithTitle(
            $"{party.Code} — {partyTitle}",
            null,
            "#ECEFF1",
            CreateText("Loading account details…"));
    }

    /// <summary>
    /// Null, empty or whitespace-only values become an em dash. Other values are trimmed, so "  ABC
    /// " shows as "ABC".
    /// </summary>
    private static string NullDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    /// <summary>
    /// Uses the current culture, so the separators match the machine's settings, for example 1234.5
    /// as "1,234.50" under en-US.
    /// </summary>
    private static string FormatAmount(decimal value)
    {
        return value.ToString("N2", CultureInfo.CurrentCulture);
    }
}
