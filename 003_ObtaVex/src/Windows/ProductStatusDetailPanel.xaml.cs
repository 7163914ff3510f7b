/*
 * Shows a product's status in a WPF panel: ShowProductAsync loads a snapshot from
 * ProductStatusService, and BuildSnapshot turns it into colored blocks for header fields, stock
 * and rates, and available batches. A selection gate gives each request a revision, and a result
 * or error is drawn only if that revision is still current after the await. The financial year of
 * the drawn snapshot is kept and compared with the service's current year before a batch click
 * opens the item ledger and raises LedgerOpened. Clear resets the panel to a placeholder, and
 * RefreshCurrentProductAsync reloads the stored product.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class ProductStatusDetailPanel : UserControl
{
    private readonly ProductStatusService _service;
    /// <summary>
    /// Issues a revision on each Select call, and ShowProductAsync checks that revision after its
    /// await so a load for an earlier selection is not drawn over a newer one.
    /// </summary>
    private readonly StatusSelectionGate _selection = new();
    private Product? _currentProduct;
    /// <summary>
    /// Financial year of the snapshot on screen; 0 means no verified snapshot is shown, which
    /// blocks opening a batch ledger.
    /// </summary>
    private int _displayedYearId;

    /// <summary>
    /// Static, so every panel instance shares these brushes.
    /// </summary>
    private static readonly SolidColorBrush HeaderBrush    = new(Color.FromRgb(55, 71, 79));
    private static readonly SolidColorBrush LabelBrush     = new(Color.FromRgb(96, 125, 139));
    private static readonly SolidColorBrush ValueBrush     = new(Color.FromRgb(38, 50, 56));
    private static readonly SolidColorBrush MutedBrush     = new(Color.FromRgb(84, 110, 122));

    /// <summary>
    /// Raised only after a batch click passes the year check and the ledger has been opened.
    /// </summary>
    public event EventHandler? LedgerOpened;

    public ProductStatusDetailPanel(ProductStatusService service)
    {
        _service = service;
        InitializeComponent();
        // Runs after InitializeComponent because ContentPanel exists only once the XAML is loaded.
        Clear();
    }

    public void Clear()
    {
        // Registers an empty selection with the same gate that pending loads consult before they
        // draw.
        _selection.Select(null);
        _currentProduct = null;
        _displayedYearId = 0;
        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(new TextBlock
        {
            Text = "Select an item to view details.",
            Foreground = MutedBrush,
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(8, 20, 8, 8),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        });
    }

    public async Task ShowProductAsync(Product? product)
    {
        // Takes a new revision before anything else, so even a null product supersedes a load
        // already in flight.
        var revision = _selection.Select(product?.Id);
        _currentProduct = product;
        _displayedYearId = 0;
        // A null product ends in the placeholder; Clear selects null again, which leaves the gate
        // at an empty selection.
        if (product is null) { Clear(); return; }

        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(CreateLoadingBlock(product));

        try
        {
            var snapshot = await _service.LoadSnapshotAsync(product.Id);
            // If the user picked another item while this load ran, its result is discarded and the
            // newer request's view is left alone.
            if (!_selection.IsCurrent(revision, product.Id)) return;
            ContentPanel.Children.Clear();

            // Also rejects a snapshot whose ProductId differs from the requested one, so the panel
            // never shows one item's data under another's selection.
            if (snapshot is null || snapshot.ProductId != product.Id)
            {
                ContentPanel.Children.Add(CreateBlockWithTitle(null, "Item", "#ECEFF1",
                    CreateText("Item details could not be verified. Refresh and try again.")));
                return;
            }
            // Set only on this verified path; the error and mismatch paths leave it at 0, so
            // ledger opening stays blocked.
            _displayedYearId = snapshot.FinancialYearId;
            BuildSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            // Stale failures are dropped the same way as stale results, so an old error cannot
            // replace a newer view.
            if (!_selection.IsCurrent(revision, product.Id)) return;
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(CreateBlockWithTitle(null, "Item", "#FFEBEE",
                CreateText($"Could not load item details: {ex.Message}")));
        }
    }

    /// <summary>
    /// Starts a fresh request with a new revision; with no stored product it simply clears the
    /// panel.
    /// </summary>
    public Task RefreshCurrentProductAsync()
        => ShowProductAsync(_currentProduct);

    private void BuildSnapshot(ProductStatusSnapshot snapshot)
    {
        ContentPanel.Children.Add(CreateBlockWithTitle(
            $"{snapshot.ProductCode} — {snapshot.ItemName}", null, "#E3F2FD",
            BuildHeaderContent(snapshot)));

        ContentPanel.Children.Add(CreateBlockWithTitle(null, "Stock & Rates", "#E8F5E9",
            BuildStockContent(snapshot)));

        // The batch block is omitted entirely when the snapshot has no batches, instead of showing
        // an empty list.
        if (snapshot.Batches.Count > 0)
        {
            ContentPanel.Children.Add(CreateBlockWithTitle(null, "Available Batches", "#FFF3E0",
                BuildBatchList(snapshot)));
        }
    }

    private UIElement BuildHeaderContent(ProductStatusSnapshot s)
    {
        var stack = new StackPanel();
        stack.Children.Add(CreateFieldRow(new("Pack", NullDash(s.Pack)), new("Company", NullDash(s.CompanyName))));
        stack.Children.Add(CreateFieldRow(new("Group", NullDash(s.ItemGroupName)), new("Category", NullDash(s.ItemCategoryName))));
        stack.Children.Add(CreateFieldRow(new("HSN", NullDash(s.HsnCode)), new("Tax", NullDash(s.TaxName)), new("Salt", NullDash(s.DrugSaltName))));
        // Flags is shown as given, without the dash substitution the other fields get.
        stack.Children.Add(CreateFieldRow(new("Schedule", NullDash(s.DrugScheduleName)), new("Flags", s.ScheduleFlags), new("No Disc", s.NoDiscount ? "Yes" : "No")));
        stack.Children.Add(CreateFieldRow(new("Shelf", NullDash(s.Shelf)), new("Rack", NullDash(s.Rack)), new("Unit", FormatUnit(s))));

        if (!string.IsNullOrWhiteSpace(s.Remark))
        {
            stack.Children.Add(new TextBlock
            {
                Text = s.Remark,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ValueBrush,
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 11
            });
        }

        return stack;
    }

    private UIElement BuildStockContent(ProductStatusSnapshot s)
    {
        var stack = new StackPanel();
        // All quantities use two decimals through FormatQty, the same format as amounts.
        stack.Children.Add(CreateFieldRow(new("Closing Qty", FormatQty(s.ClosingQty)), new("Free Qty", FormatQty(s.ClosingFreeQty)), new("Reorder", FormatQty(s.ReorderLevel))));
        stack.Children.Add(CreateFieldRow(new("Min Stock", FormatQty(s.MinStock)), new("Max Stock", FormatQty(s.MaxStock))));
        stack.Children.Add(CreateFieldRow(new("MRP", FormatAmount(s.Mrp)), new("PTR", FormatAmount(s.Ptr)), new("PTS", FormatAmount(s.Pts))));
        stack.Children.Add(CreateFieldRow(new("EPR", FormatAmount(s.Epr)), new("NPR", FormatAmount(s.Npr))));

        // The purchase and sale summaries are added only when they have visible text, and the sale
        // line sits closer to the one above it.
        if (!string.IsNullOrWhiteSpace(s.LastPurchaseSummary))
        {
            stack.Children.Add(new TextBlock
            {
                Text = s.LastPurchaseSummary,
                Foreground = ValueBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        if (!string.IsNullOrWhiteSpace(s.LastSaleSummary))
        {
            stack.Children.Add(new TextBlock
            {
                Text = s.LastSaleSummary,
                Foreground = ValueBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        return stack;
    }

    private UIElement BuildBatchList(ProductStatusSnapshot snapshot)
    {
        var list = new StackPanel();

        // This header row is a separate grid whose column widths match the item template, so
        // headings line up with the batch values below.
        list.Children.Add(CreateBatchHeaderRow());

        var lv = new ListView
        {
            ItemsSource = snapshot.Batches,
            ItemContainerStyle = (Style)FindResource("BatchListItemStyle"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1, 0, 1, 1),
            MaxHeight = 320,
            AlternationCount = 2
        };
        lv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);

        lv.ItemTemplate = CreateBatchDataTemplate();

        // Handles the click on the whole list rather than on each row, so the row has to be found
        // from the element that was actually clicked.
        lv.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Walks up from the clicked text or border to its ListViewItem; clicks on the
            // scrollbar or empty space find none and are ignored.
            var element = FindVisualParent<ListViewItem>(e.OriginalSource as DependencyObject);
            if (element?.DataContext is not ProductStatusBatchLine line) return;

            // If the service's current year has moved on since this snapshot was loaded, the
            // ledger would open against a different year, so the user is asked to refresh first.
            if (_displayedYearId == 0 || _service.CurrentFinancialYearId != _displayedYearId)
            {
                MessageBox.Show(
                    "The financial year changed. Refresh Product Status before opening a batch ledger.",
                    "Product Status", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Uses the snapshot captured when the list was built, so the product id and name are
            // those of the drawn data.
            HelpLedgerLauncher.OpenItemLedger(snapshot.ProductId, snapshot.ItemName, line.BatchNo);
            LedgerOpened?.Invoke(this, EventArgs.Empty);
        };

        list.Children.Add(lv);
        return list;
    }

    private static DataTemplate CreateBatchDataTemplate()
    {
        // Parsed from XAML text on every call, giving each list its own template; the eight column
        // widths (1.2*, 84, then six of 52) must stay in step with CreateBatchHeaderRow, and the
        // second row spans all eight columns for the detail line.
        return (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
              xmlns:sys=""clr-namespace:System;assembly=mscorlib"">
    <Grid Margin=""0,0,0,2"">
        <Grid.ColumnDefinitions>
            <ColumnDefinition Width=""1.2*""/>
            <ColumnDefinition Width=""84""/>
            <ColumnDefinition Width=""52""/>
            <ColumnDefinition Width=""52""/>
            <ColumnDefinition Width=""52""/>
            <ColumnDefinition Width=""52""/>
            <ColumnDefinition Width=""52""/>
            <ColumnDefinition Width=""52""/>
        </Grid.ColumnDefinitions>
        <Grid.RowDefinitions>
            <RowDefinition Height=""Auto""/>
            <RowDefinition Height=""Auto""/>
        </Grid.RowDefinitions>

        <TextBlock Grid.Row=""0"" Grid.Column=""0""
                   Text=""{Binding BatchNo}"" FontSize=""11"" FontWeight=""SemiBold""
                   Foreground=""#1565C0"" TextDecorations=""Underline"" TextTrimming=""CharacterEllipsis""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""1""
                   Text=""{Binding ExpiryDisplay}"" FontSize=""11"" Foreground=""#263238""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""2""
                   Text=""{Binding StockDisplay}"" FontSize=""11"" FontWeight=""SemiBold""
                   Foreground=""#263238"" TextAlignment=""Right""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""3""
                   Text=""{Binding MrpDisplay}"" FontSize=""11"" Foreground=""#263238"" TextAlignment=""Right""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""4""
                   Text=""{Binding PtrDisplay}"" FontSize=""11"" Foreground=""#263238"" TextAlignment=""Right""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""5""
                   Text=""{Binding PtsDisplay}"" FontSize=""11"" Foreground=""#263238"" TextAlignment=""Right""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""6""
                   Text=""{Binding EprDisplay}"" FontSize=""11"" Foreground=""#263238"" TextAlignment=""Right""/>
        <TextBlock Grid.Row=""0"" Grid.Column=""7""
                   Text=""{Binding NprDisplay}"" FontSize=""11"" Foreground=""#263238"" TextAlignment=""Right""/>

        <TextBlock Grid.Row=""1"" Grid.Column=""0"" Grid.ColumnSpan=""8""
                   Text=""{Binding DetailLine}"" FontSize=""9"" Foreground=""#78909C""
                   TextTrimming=""CharacterEllipsis"" Margin=""0,2,0,0""/>
    </Grid>
</DataTemplate>");
    }

    private UIElement CreateBatchHeaderRow()
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(236, 239, 241)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1, 1, 1, 0),
            Padding = new Thickness(6, 4, 6, 4)
        };

        var grid = new Grid();
        // Same widths as the item template: one star column for the batch number, 84 for expiry,
        // and six columns of 52 for the numbers.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        foreach (var w in new[] { 84d, 52, 52, 52, 52, 52, 52 })
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(w) });

        // Headers and alignments are indexed together, so both arrays must hold exactly eight
        // entries, one per grid column.
        string[] headers = { "Batch", "Expiry", "Stock", "MRP", "PTR", "PTS", "EPR", "NPR" };
        var headerAlignments = new[]
        {
            TextAlignment.Left,
            TextAlignment.Left,
            TextAlignment.Right,
            TextAlignment.Right,
            TextAlignment.Right,
            TextAlignment.Right,
            TextAlignment.Right,
            TextAlignment.Right,
        };

        for (int i = 0; i < headers.Length; i++)
        {
            // Right-aligned headings stretch across their column so TextAlignment has the full
            // width to push against; left ones keep their natural size.
            var tb = new TextBlock
            {
                Text = headers[i],
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                TextAlignment = headerAlignments[i],
                HorizontalAlignment = headerAlignments[i] == TextAlignment.Right
                    ? HorizontalAlignment.Stretch
                    : HorizontalAlignment.Left
            };
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
        }

        border.Child = grid;
        return border;
    }

    // ── Layout helpers ────────────────────────────────────────────────────────

    private static Grid CreateFieldRow(params (string Label, string Value)[] fields)
    {
        // Each field gets an equal star column, so three fields take a third of the width each and
        // two fields take half.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        for (int i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (int i = 0; i < fields.Length; i++)
        {
            var (label, value) = fields[i];
            // The right margin keeps a long value in one column from running into the label of the
            // next.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = label + ": ",
                Foreground = LabelBrush,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                Text = value,
                Foreground = ValueBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(panel, i);
            grid.Children.Add(panel);
        }

        return grid;
    }

    private static UIElement CreateText(string text)
        => new TextBlock { Text = text, Foreground = MutedBrush, FontSize = 11, FontStyle = FontStyles.Italic };

    /// <summary>
    /// Both titles are optional: a blank title or section title adds no text block, leaving only
    /// the content inside the colored border.
    /// </summary>
    private static Border CreateBlockWithTitle(string? title, string? sectionTitle, string colorHex, UIElement content)
    {
        var stack = new StackPanel();
        if (!string.IsNullOrWhiteSpace(title))
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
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

        // colorHex must be a string ColorConverter can parse, such as "#E3F2FD"; anything else
        // throws here.
        var bgColor = (Color)ColorConverter.ConvertFromString(colorHex);
        return new Border
        {
            Background = new SolidColorBrush(bgColor),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    /// <summary>
    /// Uses the list's Product, not a snapshot, so the code and name can appear before the load
    /// finishes.
    /// </summary>
    private static UIElement CreateLoadingBlock(Product product)
        => CreateBlockWithTitle(
            $"{product.Code} — {product.ItemName}",
            null,
            "#ECEFF1",
            CreateText("Loading item details…"));

    /// <summary>
    /// Null, empty or whitespace-only values show as an em dash; other values are trimmed, so "
    /// Strip " shows as "Strip".
    /// </summary>
    private static string NullDash(string? value)
        => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Two decimals in the user's culture, for example 1234.5 becomes "1,234.50" under en-US.
    /// </summary>
    private static string FormatAmount(decimal value)
        => value.ToString("N2", CultureInfo.CurrentCulture);

    private static string FormatQty(decimal value)
        => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// With primary "Strip", secondary "Tab" and conversion 10 this gives "Strip / Tab (10)"; a
    /// missing secondary unit or a conversion of zero or less leaves just the primary unit, and a
    /// missing primary unit gives the dash.
    /// </summary>
    private static string FormatUnit(ProductStatusSnapshot s)
    {
        if (string.IsNullOrWhiteSpace(s.PrimaryUnit)) return "—";
        if (string.IsNullOrWhiteSpace(s.SecondaryUnit) || s.SecondaryConversion <= 0)
            return s.PrimaryUnit;
        return $"{s.PrimaryUnit} / {s.SecondaryUnit} ({s.SecondaryConversion:N0})";
    }

    /// <summary>
    /// Checks the starting element itself first, then each visual parent, and returns null when it
    /// reaches the top of the tree without a match.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T parent) return parent;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
