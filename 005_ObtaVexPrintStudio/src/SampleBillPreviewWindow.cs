/*
 * Builds a one-page WPF preview of a print template by filling its layout with fixed sample bill
 * data. The constructor asks BuildDocument for a FixedDocument. BuildDocument converts the
 * millimetre layout to device-independent pixels. It places footer bands against the bottom margin
 * first, then stacks the other bands down from the top margin. DrawBand turns each element into a
 * positioned visual, resolving fields through Value and table cells through LineValue. Only one
 * items table gets rows, capped by how many 5 mm rows fit its height.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

internal sealed class SampleBillPreviewWindow : Window
{
    /// <summary>
    /// 96 DIP per inch over 25.4 mm per inch gives about 3.78 DIP per mm, so a 210 mm width becomes
    /// about 793.7 DIP.
    /// </summary>
    private const double DipPerMm = 96d / 25.4d;

    /// <summary>
    /// The document is built once here, so template edits appear only after the preview is
    /// reopened.
    /// </summary>
    public SampleBillPreviewWindow(PrintTemplateManifest manifest, PrintTemplateLayout layout)
    {
        Title = "Bill preview";
        Width = 980;
        Height = 760;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();
        var note = new TextBlock
        {
            Text = "Sample names and amounts only, so you can see the format. Nothing here is saved. Close this preview, change any box, and preview again. Save template with your own name, then in ObtaVex use Printer & Document Format Settings → Imported Templates → Import → Activate.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 8, 12, 8)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var viewer = new DocumentViewer();
        // The viewer is added last so the DockPanel's default last-child fill gives it all space
        // below the note.
        root.Children.Add(viewer);
        Content = root;
        viewer.Document = BuildDocument(manifest, layout);
    }

    private static FixedDocument BuildDocument(PrintTemplateManifest manifest, PrintTemplateLayout layout)
    {
        var pageMm = PageSizeMm(manifest.Page);
        var size = new Size(ToDip(pageMm.Width), ToDip(pageMm.Height));
        var data = SampleData();
        // Only the first Table in the first Items band receives sample rows. DrawBand compares by
        // reference, so any other table renders nothing.
        var table = layout.Bands.FirstOrDefault(band => band.Type == PrintBandType.Items)?.Elements.FirstOrDefault(element => element.Type == PrintElementType.Table);
        // With the header shown, a 20 mm table holds floor((20 - 5) / 5) = 3 rows, so all three
        // sample lines appear. A 12 mm table holds only 1.
        var capacity = RowCapacity(table);
        var lines = data.Lines.Take(capacity).ToList();
        var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
        var bottom = pageMm.Height - manifest.Page.MarginBottomMm;
        // footerTop is not moved between footer bands, so each footer band is placed with its
        // bottom edge on the bottom margin line.
        var footerTop = bottom;
        foreach (var band in layout.Bands)
        {
            if (band.Type is PrintBandType.Footer)
                DrawBand(page, band, manifest.Page.MarginLeftMm, footerTop - band.HeightMm, data, lines, table);
        }

        var y = manifest.Page.MarginTopMm;
        foreach (var band in layout.Bands)
        {
            if (band.Type is PrintBandType.Footer) continue;
            // Stacking stops at the first band that would pass the bottom margin line by more than
            // 0.2 mm; later bands are dropped even if smaller. On A4 portrait with a 10 mm bottom
            // margin the limit is 287 mm, so a band at y = 280 with height 8 (ending at 288) stops
            // the loop.
            if (y + band.HeightMm > footerTop + 0.2m) break;
            // Sample lines go only to the band the table was taken from; every other band gets an
            // empty list.
            DrawBand(page, band, manifest.Page.MarginLeftMm, y, data, ReferenceEquals(band, layout.Bands.FirstOrDefault(band => band.Type == PrintBandType.Items)) ? lines : [], table);
            y += band.HeightMm;
        }
        // The page is measured and arranged before being wrapped in PageContent, so the viewer
        // shows it already laid out.
        page.Measure(size);
        page.Arrange(new Rect(size));
        page.UpdateLayout();
        var document = new FixedDocument { DocumentPaginator = { PageSize = size } };
        var content = new PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        document.Pages.Add(content);
        return document;
    }

    /// <summary>
    /// Element offsets are relative to the band origin and stay in millimetres until the final
    /// ToDip conversion. Unsupported types, and tables other than the chosen one, yield null and
    /// are skipped.
    /// </summary>
    private static void DrawBand(FixedPage page, PrintLayoutBand band, decimal originX, decimal originY, PreviewBill data, IReadOnlyList<PreviewLine> lines, PrintLayoutElement? table)
    {
        foreach (var element in band.Elements)
        {
            FrameworkElement? visual = element.Type switch
            {
                PrintElementType.Text => Text(element.Text ?? string.Empty, element, false),
                PrintElementType.Field => Text(Value(data, element.Binding ?? string.Empty, element.Format), element, false),
                PrintElementType.PageNumber => Text("Page 1 of 1", element, false),
                PrintElementType.Rectangle => new Rectangle { Stroke = Brushes.Black, StrokeThickness = 0.6, Fill = Brushes.Transparent },
                PrintElementType.Line => new Rectangle { Fill = Brushes.Black, Height = 1 },
                PrintElementType.Table when ReferenceEquals(element, table) => Table(element, lines),
                _ => null
            };
            if (visual is null) continue;
            visual.Width = ToDip(element.WidthMm);
            visual.Height = ToDip(element.HeightMm);
            FixedPage.SetLeft(visual, ToDip(originX + element.LeftMm));
            FixedPage.SetTop(visual, ToDip(originY + element.TopMm));
            page.Children.Add(visual);
        }
    }

    /// <summary>
    /// The header flag forces bold, though DrawBand always passes false. Font size has a 6 pt
    /// floor, and any alignment other than "Center" or "Right" falls back to left.
    /// </summary>
    private static FrameworkElement Text(string value, PrintLayoutElement element, bool header)
    {
        return new TextBlock
        {
            Text = value ?? string.Empty,
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(element.Style.FontFamily) ? "Arial" : element.Style.FontFamily),
            FontSize = Math.Max(6d, (double)element.Style.FontSize),
            FontWeight = header || element.Style.Bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = element.Style.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = element.Style.HorizontalAlignment switch { "Center" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left }
        };
    }

    private static FrameworkElement Table(PrintLayoutElement element, IReadOnlyList<PreviewLine> lines)
    {
        // The header is shown unless the "showHeader" property exists and is the JSON literal
        // false; a missing key or any other value keeps it.
        var showHeader = !element.Properties.TryGetValue("showHeader", out var rawShow) || rawShow.ValueKind != JsonValueKind.False;
        var columns = element.Columns.Where(column => column.Visible).ToList();
        var grid = new Grid { Background = Brushes.White };
        foreach (var column in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ToDip(column.WidthMm)) });
        // At least one body row is always drawn, so a table with no lines still shows one row of
        // empty cells under the header.
        var rowCount = Math.Max(1, lines.Count);
        if (showHeader) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToDip(5)) });
        // Every row is a fixed 5 mm, matching the unit RowCapacity divides by; extra rows beyond
        // the element's height overflow the grid.
        for (var row = 0; row < rowCount; row++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToDip(5)) });
        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            if (showHeader)
                AddCell(grid, columns[columnIndex].Header, 0, columnIndex, columns[columnIndex], element, true);
            for (var row = 0; row < rowCount; row++)
            {
                var line = row < lines.Count ? lines[row] : null;
                AddCell(grid, line is null ? string.Empty : LineValue(line, columns[columnIndex].Binding), row + (showHeader ? 1 : 0), columnIndex, columns[columnIndex], element, false);
            }
        }
        return grid;
    }

    /// <summary>
    /// The cell font comes from the column when its size is positive, otherwise from the table
    /// style, with a 6 pt floor.
    /// </summary>
    private static void AddCell(Grid grid, string value, int row, int columnIndex, PrintTableColumn column, PrintLayoutElement table, bool header)
    {
        var text = new TextBlock
        {
            Text = value ?? string.Empty,
            FontFamily = new FontFamily("Arial"),
            FontSize = Math.Max(6d, (double)(column.FontSize > 0 ? column.FontSize : table.Style.FontSize)),
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = column.HorizontalAlignment switch { "Center" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left },
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 1, 0)
        };
        var border = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(header || table.Style.BorderWidth > 0 ? 0.4 : 0),
            Background = header ? new SolidColorBrush(Color.FromRgb(226, 232, 240)) : Brushes.White,
            Child = text
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, columnIndex);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Uses the same header rule as Table, so capacity and drawn rows agree. Without a table, one
    /// sample line is taken.
    /// </summary>
    private static int RowCapacity(PrintLayoutElement? table)
    {
        if (table is null) return 1;
        var headerHeight = table.Properties.TryGetValue("showHeader", out var raw) && raw.ValueKind == JsonValueKind.False ? 0m : 5m;
        return Math.Max(1, (int)Math.Floor((table.HeightMm - headerHeight) / 5m));
    }

    /// <summary>
    /// Unknown bindings give an empty string. Firm.Phone reuses the firm mobile, and Patient.Mobile
    /// reuses the party mobile.
    /// </summary>
    private static string Value(PreviewBill data, string binding, string? format) => binding switch
    {
        "Firm.Name" => data.FirmName,
        "Firm.Address" => data.FirmAddress,
        "Firm.Gstin" => data.FirmGstin,
        "Firm.DrugLicense1" => data.DrugLicence,
        "Firm.Mobile" => data.FirmMobile,
        "Firm.Phone" => data.FirmMobile,
        "Firm.BankName" => data.Bank,
        "Firm.BankAccount" => data.Account,
        "Firm.Ifsc" => data.Ifsc,
        "Party.Name" => data.PartyName,
        "Party.Address" => data.PartyAddress,
        "Party.Gstin" => data.PartyGstin,
        "Party.DrugLicense" => data.PartyLicence,
        "Party.Mobile" => data.PartyMobile,
        "Patient.Name" => data.Patient,
        "Patient.Doctor" => data.Doctor,
        "Patient.Place" => data.Place,
        "Patient.Mobile" => data.PartyMobile,
        "Document.Number" => data.Number,
        "Document.Date" => data.Date.ToString(string.IsNullOrWhiteSpace(format) ? "dd-MM-yyyy" : format, CultureInfo.CurrentCulture),
        "Document.Title" => "TAX INVOICE",
        "Totals.Taxable" => Money(data.Taxable),
        "Totals.Gst" => Money(data.Gst),
        "Totals.Cgst" => Money(data.Gst / 2),
        "Totals.Sgst" => Money(data.Gst / 2),
        "Totals.Net" => Money(data.Net),
        "Totals.AmountInWords" => data.Words,
        _ => string.Empty
    };

    /// <summary>
    /// Line.Ptr and Line.Rate both show the rate, and the discount is always "0".
    /// </summary>
    private static string LineValue(PreviewLine line, string binding) => binding switch
    {
        "Line.SerialNumber" => line.Serial.ToString(CultureInfo.CurrentCulture),
        "Line.ProductName" => line.Product,
        "Line.Pack" => line.Pack,
        "Line.Hsn" => line.Hsn,
        "Line.Batch" => line.Batch,
        "Line.Expiry" => line.Expiry,
        "Line.Mrp" => Money(line.Mrp),
        "Line.Ptr" or "Line.Rate" => Money(line.Rate),
        "Line.Quantity" => line.Quantity.ToString("0.##", CultureInfo.CurrentCulture),
        "Line.FreeQuantity" => line.Free.ToString("0.##", CultureInfo.CurrentCulture),
        "Line.GstPercent" => line.Gst.ToString("0.##", CultureInfo.CurrentCulture),
        "Line.Amount" => Money(line.Amount),
        "Line.DiscountPercent" => "0",
        _ => string.Empty
    };

    /// <summary>
    /// Always two decimals, with the current culture's decimal separator: 1046 becomes "1046.00".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// The sample totals hold together (1046 taxable + 188 GST = 1234 net), but they are not
    /// derived from the line amounts.
    /// </summary>
    private static PreviewBill SampleData() => new(
        "Sample Medical", "12 Sample Road, Sample City", "27AAAAA0000A1Z5", "DL-000001", "9800000001", "Sample Bank", "000000000001", "SAMP0000001",
        "Sample Customer", "45 Market Road", "27BBBBB0000B1Z5", "DL-000099", "9800000002", "Sample Patient", "Dr Sample", "Sample Place",
        "SA-1001", new DateTime(2026, 11, 23), 1046m, 188m, 1234m, "One thousand two hundred thirty four only",
        [new PreviewLine(1, "Sample Tablet 500", "10's", "3004", "B001", "12-27", 20m, 16m, 10m, 0m, 12m, 160m),
         new PreviewLine(2, "Sample Syrup", "100 ml", "3004", "B014", "06-27", 85m, 72m, 2m, 0m, 12m, 144m),
         new PreviewLine(3, "Sample Capsule", "15's", "3004", "B220", "03-28", 42m, 36m, 6m, 1m, 5m, 216m)]);

    /// <summary>
    /// Dimensions always start from 210 × 297 mm whatever the paper size. Orientation is swapped
    /// first, so a landscape A4 half page ends as 297 × 148.5.
    /// </summary>
    private static (decimal Width, decimal Height) PageSizeMm(PrintPageDefinition page)
    {
        var width = 210m;
        var height = 297m;
        if (page.Orientation == PrintOrientation.Landscape) (width, height) = (height, width);
        if (page.Portion == PrintPagePortion.HalfPage && page.Size == PrintPaperSize.A4) height = 148.5m;
        return (width, height);
    }

    private static double ToDip(decimal mm) => (double)mm * DipPerMm;
    private sealed record PreviewBill(string FirmName, string FirmAddress, string FirmGstin, string DrugLicence, string FirmMobile, string Bank, string Account, string Ifsc, string PartyName, string PartyAddress, string PartyGstin, string PartyLicence, string PartyMobile, string Patient, string Doctor, string Place, string Number, DateTime Date, decimal Taxable, decimal Gst, decimal Net, string Words, IReadOnlyList<PreviewLine> Lines);
    private sealed record PreviewLine(int Serial, string Product, string Pack, string Hsn, string Batch, string Expiry, decimal Mrp, decimal Rate, decimal Quantity, decimal Free, decimal Gst, decimal Amount);
}
