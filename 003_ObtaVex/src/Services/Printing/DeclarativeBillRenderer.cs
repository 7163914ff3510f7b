/*
 * Turns a print template package and a bill's data into a WPF FixedDocument whose pages are laid
 * out in millimetres and converted to device-independent pixels. Render checks that the template
 * accepts the bill's document type and trade mode, then sets the page count from how many lines
 * fit the first table of the first Items band. Each page is built band by band from the top margin
 * down, except footers, which are pinned to the bottom margin. ShouldRenderBand picks the bands
 * for each page, and the items band gets only that page's slice of lines. Elements become text
 * blocks, shapes, images, QR codes or a grid table, with values looked up by reflection on dotted
 * property paths.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ObtaVex.Printing.Contracts;
using QRCoder;
using Size = System.Windows.Size;
using FontFamily = System.Windows.Media.FontFamily;
using TextAlignment = System.Windows.TextAlignment;
namespace ObtaVex.Services.Printing;
public sealed class DeclarativeBillRenderer
{
    /// <summary>
    /// 96 DIP per inch over 25.4 mm per inch, so 1 mm is about 3.78 DIP; an A4 width of 210 mm
    /// becomes about 793.7 DIP.
    /// </summary>
    private const double DipPerMm = 96d / 25.4d;
    /// <summary>
    /// Used when a table has no usable headerHeightMm or rowHeightMm property. ResolveRowCapacity
    /// and CreateTable read the same values, so the number of lines paged per sheet matches the
    /// number of rows drawn.
    /// </summary>
    private static readonly decimal DefaultTableHeaderHeightMm = 5m;
    private static readonly decimal DefaultTableRowHeightMm = 5m;
    /// <summary>
    /// Throws InvalidOperationException when the template lists neither the bill's document type
    /// nor its trade mode (unless the mode is Any), or when a band or element does not fit the
    /// page.
    /// </summary>
    public DeclarativeBillRenderResult Render(PrintTemplatePackage package, BillPrintData data)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(data);
        if (!package.Manifest.DocumentTypes.Contains(data.DocumentType))
        {
            throw new InvalidOperationException($"Template '{package.Manifest.Name}' does not support {data.DocumentType}.");
        }
        // A template marked Any accepts any trade mode. Otherwise the template's mode must match
        // the bill's.
        if (package.Manifest.TradeMode != PrintTradeMode.Any && package.Manifest.TradeMode != data.TradeMode)
        {
            throw new InvalidOperationException($"Template '{package.Manifest.Name}' does not support {data.TradeMode} mode.");
        }
        var sizeMm = GetPageSizeMm(package.Manifest.Page);
        var pageSize = new Size(ToDip(sizeMm.WidthMm), ToDip(sizeMm.HeightMm));
        // Only the first Items band and the first Table element inside it drive pagination and
        // receive line data. Any other table element renders nothing, because RenderBand matches
        // tables by reference to this one.
        var itemsBand = package.Layout.Bands.FirstOrDefault(band => band.Type == PrintBandType.Items);
        var itemTable = itemsBand?.Elements.FirstOrDefault(element => element.Type == PrintElementType.Table);
        var rowCapacity = ResolveRowCapacity(itemTable);
        // The capacity is at least 1, so the division is safe. For example, 23 lines with a
        // capacity of 10 give ceil(2.3) = 3 pages. Zero lines, or no item table, still give one
        // page.
        var pageCount = itemTable is null ? 1 : Math.Max(1, (int)Math.Ceiling(data.Lines.Count / (double)rowCapacity));
        var document = new FixedDocument();
        // Setting the paginator's page size lets the caller print or preview at the template's
        // paper size instead of a default.
        document.DocumentPaginator.PageSize = pageSize;
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            var page = BuildPage(package, data, sizeMm, pageSize, pageIndex, pageCount, itemsBand, itemTable, rowCapacity);
            var content = new PageContent();
            ((IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }
        return new DeclarativeBillRenderResult
        {
            Document = document,
            Paginator = document.DocumentPaginator,
            PageSize = pageSize
        };
    }
    /// <summary>
    /// Builds one sheet. Non-footer bands stack downward from the top margin, each advancing the
    /// cursor by its own height. Bands are skipped or included per page by ShouldRenderBand.
    /// </summary>
    private static FixedPage BuildPage(
        PrintTemplatePackage package,
        BillPrintData data,
        (decimal WidthMm, decimal HeightMm) pageSizeMm,
        Size pageSize,
        int pageIndex,
        int pageCount,
        PrintLayoutBand? itemsBand,
        PrintLayoutElement? itemTable,
        int rowCapacity)
    {
        var definition = package.Manifest.Page;
        var page = new FixedPage
        {
            Width = pageSize.Width,
            Height = pageSize.Height,
            Background = Brushes.White
        };
        // Element positions are relative to the left margin, so this width is the limit RenderBand
        // checks each element against.
        var contentWidthMm = pageSizeMm.WidthMm - definition.MarginLeftMm - definition.MarginRightMm;
        var contentBottomMm = pageSizeMm.HeightMm - definition.MarginBottomMm;
        var currentTopMm = definition.MarginTopMm;
        var itemsBandIndex = itemsBand is null ? -1 : package.Layout.Bands.IndexOf(itemsBand);
        for (var index = 0; index < package.Layout.Bands.Count; index++)
        {
            var band = package.Layout.Bands[index];
            if (band.Type == PrintBandType.Footer)
            {
                // Footers go on every page with their bottom edge at the bottom margin. They do
                // not move the cursor and receive no line data.
                RenderBand(page, package, data, band, definition.MarginLeftMm, contentBottomMm - band.HeightMm, contentWidthMm, pageIndex, pageCount, Array.Empty<BillLinePrintData>(), itemTable, rowCapacity);
                continue;
            }
            if (!ShouldRenderBand(band, index, itemsBandIndex, pageIndex, pageCount))
            {
                continue;
            }
            // The 0.01 mm tolerance absorbs decimal rounding, so a band that ends exactly on the
            // bottom margin is still accepted.
            if (currentTopMm + band.HeightMm > contentBottomMm + 0.01m)
            {
                throw new InvalidOperationException($"Band '{band.Name}' does not fit within the printable page height.");
            }
            var pageLines = Array.Empty<BillLinePrintData>() as IReadOnlyList<BillLinePrintData>;
            if (ReferenceEquals(band, itemsBand))
            {
                pageLines = data.Lines.Skip(pageIndex * rowCapacity).Take(rowCapacity).ToList();
            }
            RenderBand(page, package, data, band, definition.MarginLeftMm, currentTopMm, contentWidthMm, pageIndex, pageCount, pageLines, itemTable, rowCapacity);
            currentTopMm += band.HeightMm;
        }
        // Runs a full layout pass so the page has its final size and child positions before it is
        // printed or previewed.
        page.Measure(pageSize);
        page.Arrange(new Rect(pageSize));
        page.UpdateLayout();
        return page;
    }
    /// <summary>
    /// Header, PageHeader, Items and RepeatOnEveryPage bands appear on every page. Any other band
    /// appears on the first page only if it sits before the items band, or if there is no items
    /// band at all. Otherwise it appears on the last page only. For example, a Totals band after
    /// Items on a three-page bill shows only on page index 2. A one-page bill is both first and
    /// last, so it shows every band.
    /// </summary>
    private static bool ShouldRenderBand(PrintLayoutBand band, int bandIndex, int itemsBandIndex, int pageIndex, int pageCount)
    {
        if (band.Type == PrintBandType.Header || band.Type == PrintBandType.PageHeader || band.Type == PrintBandType.Items || band.RepeatOnEveryPage)
        {
            return true;
        }
        if (itemsBandIndex < 0)
        {
            return pageIndex == 0;
        }
        if (bandIndex < itemsBandIndex)
        {
            return pageIndex == 0;
        }
        return pageIndex == pageCount - 1;
    }
    /// <summary>
    /// Places each element at the band origin plus the element's own offsets. An element wider than
    /// the content area throws. Unknown element types, missing images or QR values, and tables
    /// other than the item table yield null and are skipped.
    /// </summary>
    private static void RenderBand(
        FixedPage page,
        PrintTemplatePackage package,
        BillPrintData data,
        PrintLayoutBand band,
        decimal originXmm,
        decimal originYmm,
        decimal contentWidthMm,
        int pageIndex,
        int pageCount,
        IReadOnlyList<BillLinePrintData> pageLines,
        PrintLayoutElement? itemTable,
        int rowCapacity)
    {
        foreach (var element in band.Elements)
        {
            if (element.LeftMm + element.WidthMm > contentWidthMm + 0.01m)
            {
                throw new InvalidOperationException($"Element '{element.Name}' extends beyond the printable page width.");
            }
            FrameworkElement? visual = element.Type switch
            {
                PrintElementType.Text => CreateText(element, element.Text),
                PrintElementType.Field => CreateText(element, FormatValue(ResolveValue(data, element.Binding), element.Format)),
                PrintElementType.PageNumber => CreateText(element, $"Page {pageIndex + 1} of {pageCount}"),
                PrintElementType.Rectangle => CreateRectangle(element),
                PrintElementType.Line => CreateLine(element),
                PrintElementType.Image => CreateImage(element, package, ResolveValue(data, element.Binding)),
                PrintElementType.QrCode => CreateQrCode(element, ResolveValue(data, element.Binding)),
                PrintElementType.Table when ReferenceEquals(element, itemTable) => CreateTable(element, pageLines, rowCapacity),
                _ => null
            };
            if (visual is null)
            {
                continue;
            }
            visual.Width = ToDip(element.WidthMm);
            // Text-like elements in some bands may be taller than their template height; see
            // TextHeightDip.
            visual.Height = TextHeightDip(band, element);
            FixedPage.SetLeft(visual, ToDip(originXmm + element.LeftMm));
            FixedPage.SetTop(visual, ToDip(originYmm + element.TopMm));
            page.Children.Add(visual);
        }
    }
    /// <summary>
    /// With HideWhenEmpty set and a blank value, a hidden Border is returned. It is still placed on
    /// the page but draws nothing. Font size is clamped to at least 1, and text that does not wrap
    /// is trimmed with an ellipsis.
    /// </summary>
    private static FrameworkElement CreateText(PrintLayoutElement element, string? value)
    {
        if (element.Style.HideWhenEmpty && string.IsNullOrWhiteSpace(value))
        {
            return new Border { Visibility = Visibility.Hidden };
        }
        var text = new TextBlock
        {
            Text = value ?? string.Empty,
            FontFamily = SafeFontFamily(element.Style.FontFamily),
            FontSize = Math.Max(1d, (double)element.Style.FontSize),
            FontWeight = element.Style.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = element.Style.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = ParseBrush(element.Style.Foreground, Brushes.Black),
            Background = ParseBrush(element.Style.Background, Brushes.Transparent),
            TextWrapping = element.Style.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = element.Style.Wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextAlignment = ParseTextAlignment(element.Style.HorizontalAlignment),
            Padding = new Thickness(ToDip(element.Style.PaddingMm))
        };
        return WrapBorder(text, element.Style);
    }
    /// <summary>
    /// Stroke thickness never drops below 0.5 DIP, so a zero or missing border width still draws a
    /// visible outline.
    /// </summary>
    private static FrameworkElement CreateRectangle(PrintLayoutElement element)
        => new Rectangle
        {
            Stroke = ParseBrush(element.Style.BorderColor, Brushes.Black),
            StrokeThickness = Math.Max(0.5, ToDip(element.Style.BorderWidth)),
            Fill = ParseBrush(element.Style.Background, Brushes.Transparent)
        };
    /// <summary>
    /// Heights up to 1 mm are treated as a horizontal rule. Taller elements draw a diagonal from
    /// the top-left corner to the bottom-right corner.
    /// </summary>
    private static FrameworkElement CreateLine(PrintLayoutElement element)
        => new Line
        {
            X1 = 0,
            Y1 = 0,
            X2 = ToDip(element.WidthMm),
            Y2 = element.HeightMm <= 1m ? 0 : ToDip(element.HeightMm),
            Stroke = ParseBrush(element.Style.BorderColor, Brushes.Black),
            StrokeThickness = Math.Max(0.5, ToDip(element.Style.BorderWidth))
        };
    // Image embedding: bytes pass-through or resolved from a relative asset path. The asset is
    // decoded into a bitmap on load so the stream can be released right away.
    private static FrameworkElement? CreateImage(PrintLayoutElement element, PrintTemplatePackage package, object? boundValue)
    {
        // A bound byte array takes precedence over the asset property. An asset path without the
        // prefix gets it added, so "logo.png" is looked up as "assets/logo.png".
        var bytes = boundValue as byte[];
        if (bytes is null && element.Properties.TryGetValue("asset", out var asset) && asset.ValueKind == JsonValueKind.String)
        {
            var path = asset.GetString();
            if (!string.IsNullOrWhiteSpace(path))
            {
                var normalized = path.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) ? path : "assets/" + path;
                package.Assets.TryGetValue(normalized, out bytes);
            }
        }
        // Returning null makes RenderBand skip the element, so a missing asset leaves a gap
        // instead of an error.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap immutable, which lets WPF use it across threads during
        // printing.
        bitmap.Freeze();
        return new Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform };
    }
    private static FrameworkElement? CreateQrCode(PrintLayoutElement element, object? boundValue)
    {
        // A bound value that is not a string is ignored, and the element's static text is used
        // instead.
        var value = boundValue as string ?? element.Text;
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Error-correction level M, 8 pixels per module, with the quiet-zone border drawn around
        // the code.
        var bytes = PngByteQRCodeHelper.GetQRCode(value, QRCodeGenerator.ECCLevel.M, 8, true);
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        var image = new Image
        {
            Source = bitmap,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        // Nearest-neighbour scaling keeps module edges sharp when the image is stretched to the
        // element's size.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }
    /// <summary>
    /// The grid always has exactly rowCapacity data rows, plus an optional header row. Pages with
    /// fewer lines are padded with blank rows, so the table keeps the same height. Cell borders on
    /// data rows are drawn only when the header is shown.
    /// </summary>
    private static FrameworkElement CreateTable(PrintLayoutElement element, IReadOnlyList<BillLinePrintData> lines, int rowCapacity)
    {
        var showHeader = ShowTableHeader(element);
        var headerHeight = showHeader
            ? GetDecimalProperty(element, "headerHeightMm", DefaultTableHeaderHeightMm)
            : 0m;
        var rowHeight = GetDecimalProperty(element, "rowHeightMm", DefaultTableRowHeightMm);
        var grid = new Grid
        {
            Background = Brushes.White,
            ClipToBounds = true
        };
        // Hidden columns get no definition. Widths are fixed in DIP, so columns wider in total
        // than the element are cut off by ClipToBounds.
        foreach (var column in element.Columns.Where(column => column.Visible))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ToDip(column.WidthMm)) });
        }
        // Only allocate a header row when the template actually wants one.
        if (showHeader)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToDip(headerHeight)) });
        }
        for (var rowIndex = 0; rowIndex < rowCapacity; rowIndex++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToDip(rowHeight)) });
        }
        var visibleColumns = element.Columns.Where(column => column.Visible).ToList();
        if (showHeader)
        {
            for (var columnIndex = 0; columnIndex < visibleColumns.Count; columnIndex++)
            {
                var column = visibleColumns[columnIndex];
                AddTableCell(grid, column.Header, 0, columnIndex, column, element.Style, isHeader: true, drawBorder: true);
            }
        }
        var dataRowOffset = showHeader ? 1 : 0;
        for (var rowIndex = 0; rowIndex < rowCapacity; rowIndex++)
        {
            // Rows past the end of this page's lines become empty cells, keeping the grid lines
            // and backgrounds uniform.
            var line = rowIndex < lines.Count ? lines[rowIndex] : null;
            for (var columnIndex = 0; columnIndex < visibleColumns.Count; columnIndex++)
            {
                var column = visibleColumns[columnIndex];
                var value = line is null ? string.Empty : FormatColumnValue(ResolveLineValue(line, column.Binding), column);
                AddTableCell(grid, value, rowIndex + dataRowOffset, columnIndex, column, element.Style, isHeader: false, drawBorder: showHeader);
            }
        }
        return grid;
    }
    /// <summary>
    /// A column's font family and a positive font size override the element style. Header cells are
    /// bold, use the style background or a light grey default, and get 0.4 DIP borders when
    /// drawBorder is set.
    /// </summary>
    private static void AddTableCell(Grid grid, string value, int row, int columnIndex, PrintTableColumn column, PrintElementStyle style, bool isHeader, bool drawBorder)
    {
        var fontFamily = string.IsNullOrWhiteSpace(column.FontFamily) ? style.FontFamily : column.FontFamily;
        var fontSize = column.FontSize > 0 ? column.FontSize : style.FontSize;
        var text = new TextBlock
        {
            Text = value ?? string.Empty,
            FontFamily = SafeFontFamily(fontFamily),
            FontSize = Math.Max(1d, (double)fontSize),
            FontWeight = isHeader || style.Bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = ParseTextAlignment(column.HorizontalAlignment),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Padding = new Thickness(1)
        };
        var cell = new Border
        {
            BorderBrush = ParseBrush(style.BorderColor, Brushes.Black),
            BorderThickness = new Thickness(drawBorder ? 0.4 : 0),
            Background = isHeader ? ParseBrush(style.Background, new SolidColorBrush(Color.FromRgb(226, 232, 240))) : Brushes.White,
            Child = text
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, columnIndex);
        grid.Children.Add(cell);
    }
    private static Border WrapBorder(UIElement child, PrintElementStyle style)
        => new()
        {
            BorderBrush = ParseBrush(style.BorderColor, Brushes.Black),
            BorderThickness = new Thickness(Math.Max(0d, ToDip(style.BorderWidth))),
            Background = ParseBrush(style.Background, Brushes.Transparent),
            Child = child
        };
    /// <summary>
    /// Walks a dotted path from the bill object, matching public instance properties without regard
    /// to case. For example, "A.B" reads property A, then B on its value. A missing property or a
    /// null value along the way gives null, which formats as an empty string.
    /// </summary>
    private static object? ResolveValue(BillPrintData data, string? binding)
    {
        // Line-prefixed bindings refer to table rows, which have no single value at bill level.
        if (string.IsNullOrWhiteSpace(binding) || binding.StartsWith("Line.", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        object? current = data;
        foreach (var segment in binding.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current is null)
            {
                return null;
            }
            var property = current.GetType().GetProperty(segment, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            current = property?.GetValue(current);
        }
        return current;
    }
    /// <summary>
    /// Reads one property of a line after stripping an optional "Line." prefix. The rest is not
    /// split, so a nested path finds no property and returns null.
    /// </summary>
    private static object? ResolveLineValue(BillLinePrintData line, string binding)
    {
        var propertyName = binding.StartsWith("Line.", StringComparison.OrdinalIgnoreCase)
            ? binding["Line.".Length..]
            : binding;
        var property = line.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return property?.GetValue(line);
    }
    /// <summary>
    /// Text, Field and PageNumber elements in Party, Totals, TaxSummary and Footer bands are at
    /// least 1.35 times their font size tall. For example, font size 16 in a 3 mm (11.3 DIP) box
    /// grows to 21.6 DIP, while font size 10 in a 5 mm (18.9 DIP) box keeps 18.9.
    /// </summary>
    private static double TextHeightDip(PrintLayoutBand band, PrintLayoutElement element)
    {
        var minimum = ToDip(element.HeightMm);
        if (element.Type is not (PrintElementType.Text or PrintElementType.Field or PrintElementType.PageNumber))
        {
            return minimum;
        }

        if (band.Type is not (PrintBandType.Party or PrintBandType.Totals or PrintBandType.TaxSummary or PrintBandType.Footer))
        {
            return minimum;
        }

        return Math.Max(minimum, Math.Max(1d, (double)element.Style.FontSize) * 1.35d);
    }

    private static string FormatColumnValue(object? value, PrintTableColumn column)
    {
        // A negative DecimalPlaces on a column that RateDecimalPolicy recognises as a rate routes
        // numeric values through that policy's formatting. BlankIfZero is honoured there before
        // formatting.
        if (column.DecimalPlaces < 0 && RateDecimalPolicy.IsRateValue(column.Binding) && value is IFormattable && value is not DateTime && value is not string)
        {
            var rate = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            if (column.BlankIfZero && rate == 0m)
            {
                return string.Empty;
            }
            return RateDecimalPolicy.Format(rate, CultureInfo.CurrentCulture);
        }
        if (column.BlankIfZero && IsZero(value))
        {
            return string.Empty;
        }
        // Fixed decimals come from a custom pattern: DecimalPlaces 2 gives "0.00", so 12.5 prints
        // as 12.50 with the current culture's separator.
        if (column.DecimalPlaces >= 0 && value is IFormattable numeric && value is not DateTime)
        {
            var formatSpec = column.DecimalPlaces == 0 ? "0" : "0." + new string('0', column.DecimalPlaces);
            return numeric.ToString(formatSpec, CultureInfo.CurrentCulture);
        }
        return FormatValue(value, column.Format);
    }
    /// <summary>
    /// Only numeric types count as zero, so BlankIfZero never blanks strings, dates or other
    /// values.
    /// </summary>
    private static bool IsZero(object? value)
        => value switch
        {
            byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToDecimal(value, CultureInfo.InvariantCulture) == 0m,
            decimal decimalValue => decimalValue == 0m,
            double doubleValue => doubleValue == 0d,
            float floatValue => floatValue == 0f,
            _ => false
        };
    /// <summary>
    /// Null gives an empty string. Dates default to day-month-year when no format is given. Other
    /// formattable values use their general format when the format is blank.
    /// </summary>
    private static string FormatValue(object? value, string? format)
    {
        if (value is null)
        {
            return string.Empty;
        }
        if (value is DateTime date)
        {
            return date.ToString(string.IsNullOrWhiteSpace(format) ? "dd-MM-yyyy" : format, CultureInfo.CurrentCulture);
        }
        if (value is IFormattable formattable)
        {
            return formattable.ToString(string.IsNullOrWhiteSpace(format) ? null : format, CultureInfo.CurrentCulture);
        }
        return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
    }
    /// <summary>
    /// Fits floor((table height minus header) / row height) rows, never fewer than 1, with row
    /// height clamped to at least 1 mm. For example, a 40 mm table with a 5 mm header and 5 mm rows
    /// holds 7 rows.
    /// </summary>
    private static int ResolveRowCapacity(PrintLayoutElement? table)
    {
        if (table is null)
        {
            return 1;
        }
        var showHeader = ShowTableHeader(table);
        var headerHeight = showHeader
            ? GetDecimalProperty(table, "headerHeightMm", DefaultTableHeaderHeightMm)
            : 0m;
        var rowHeight = Math.Max(1m, GetDecimalProperty(table, "rowHeightMm", DefaultTableRowHeightMm));
        return Math.Max(1, (int)Math.Floor((table.HeightMm - headerHeight) / rowHeight));
    }
    /// <summary>
    /// The header shows by default. Only a JSON false or the string "false", in any letter case,
    /// hides it.
    /// </summary>
    private static bool ShowTableHeader(PrintLayoutElement element)
    {
        if (!element.Properties.TryGetValue("showHeader", out var value))
        {
            return true;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => !string.Equals(value.GetString(), "false", StringComparison.OrdinalIgnoreCase),
            _ => true
        };
    }
    private static decimal GetDecimalProperty(PrintLayoutElement element, string propertyName, decimal defaultValue)
    {
        if (!element.Properties.TryGetValue(propertyName, out var value))
        {
            return defaultValue;
        }
        // Only a positive number is accepted; anything else falls back to the caller's default
        // so a hand-edited template with a stray string cannot crash printing.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) && number > 0)
        {
            return number;
        }
        return defaultValue;
    }
    /// <summary>
    /// Thermal rolls use a fixed 500 mm length. A custom size falls back to A4 for whichever
    /// dimension is missing.
    /// </summary>
    private static (decimal WidthMm, decimal HeightMm) GetPageSizeMm(PrintPageDefinition page)
    {
        var size = page.Size switch
        {
            PrintPaperSize.A4 => (210m, 297m),
            PrintPaperSize.A5 => (148m, 210m),
            PrintPaperSize.Letter => (215.9m, 279.4m),
            PrintPaperSize.Legal => (215.9m, 355.6m),
            PrintPaperSize.Thermal58Mm => (58m, 500m),
            PrintPaperSize.Thermal80Mm => (80m, 500m),
            PrintPaperSize.Custom => (page.CustomWidthMm ?? 210m, page.CustomHeightMm ?? 297m),
            _ => (210m, 297m)
        };
        if (page.Orientation == PrintOrientation.Landscape)
        {
            // Landscape swaps width and height before the half-page rule runs.
            size = (size.Item2, size.Item1);
        }
        // Half page applies only to A4 and replaces the height after any swap. Portrait gives 210
        // × 148.5 mm and landscape gives 297 × 148.5 mm.
        if (page.Portion == PrintPagePortion.HalfPage && page.Size == PrintPaperSize.A4)
        {
            size.Item2 = 148.5m;
        }
        return size;
    }
    /// <summary>
    /// Uses Arial when the name is blank or the FontFamily constructor throws.
    /// </summary>
    private static FontFamily SafeFontFamily(string? name)
    {
        try
        {
            return new FontFamily(string.IsNullOrWhiteSpace(name) ? "Arial" : name);
        }
        catch
        {
            return new FontFamily("Arial");
        }
    }
    /// <summary>
    /// BrushConverter accepts colour names and hex strings such as "#FF0000". Blank or unparsable
    /// values return the given fallback.
    /// </summary>
    private static Brush ParseBrush(string? value, Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        try
        {
            return (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
        }
        catch
        {
            return fallback;
        }
    }
    /// <summary>
    /// Matching trims the value and ignores letter case. Unknown or null values fall back to left
    /// alignment.
    /// </summary>
    private static TextAlignment ParseTextAlignment(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
    /// <summary>
    /// The conversion is done in double, so results carry floating-point rounding, for example 5 mm
    /// becomes about 18.897637 DIP.
    /// </summary>
    private static double ToDip(decimal millimetres) => (double)millimetres * DipPerMm;
}
