/*
 * Turns a sample-bill request into an editable print template by copying a starter manifest and
 * layout, then changing them in place. BuildFromReading first tries a layout copied from the PDF
 * reading and falls back to Build when that fails. Build sets orientation and page portion, then
 * ApplyPaper sets margins and strips preprinted parts, ScaleToContentWidth widens elements,
 * FitToPage shrinks bands, and ApplyColumns replaces the item columns. This order matters because
 * each step reads page values or widths set by the step before it. The summary text is assembled
 * from the short notes that these steps return.
 */
using System;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

/// <summary>
/// Adapts the starter bill layout to the recognised sample form.
///
/// The starter layout supplies the checked mapping for GST totals, item rows,
/// payment, deliveries and E-way values. Sample-specific choices then decide
/// whether firm identity/bank/signature belong beside a printed title or are
/// included on plain paper. The shape remains editable afterwards.
/// </summary>
public static class SampleBillFormatBuilder
{
    /// <summary>
    /// Width the starter design is drawn for. A4 portrait with both 4mm side margins gives 210 - 8
    /// = 202mm, a scale factor of 1, while landscape gives 297 - 8 = 289mm, about 1.43.
    /// </summary>
    private const decimal DesignWidthMm = 202m;
    private const decimal SideMarginMm = 4m;
    private const decimal BottomMarginMm = 4m;

    /// <summary>
    /// A null reading skips the PDF attempt. The fallback note is added only when the reading held
    /// at least one word, so a reading with no text gets the plain Build summary.
    /// </summary>
    public static SampleBillBuildResult BuildFromReading(SampleBillFormatRequest request, SampleBillReading? reading)
    {
        if (reading != null && SampleBillPdfLayout.TryBuild(request, reading, out var pdfLayout))
            return pdfLayout;

        // Column suggestions still come from the reading when there is one, even though the PDF
        // layout could not be built.
        var build = Build(request, reading?.Columns);
        return reading?.Words is { Count: > 0 }
            ? build with { Summary = build.Summary + " The PDF text was not clear enough to copy the whole bill, so a standard format was used. The sample stays behind the page." }
            : build;
    }

    public static SampleBillBuildResult Build(
        SampleBillFormatRequest request,
        IReadOnlyList<SuggestedBillColumn>? columns)
    {
        // The starter catalog returns a fresh manifest and layout, which every later step edits in
        // place.
        var (manifest, layout) = request.Retail
            ? PrintStudioStarterCatalog.CreateForSample(request.HalfPage, retail: true)
            : PrintStudioStarterCatalog.CreateForSample(request.HalfPage, retail: false);
        // Orientation and portion must be set before ApplyPaper and FitToPage, because page height
        // and content width are derived from them.
        manifest.Page.Orientation = request.Landscape
            ? PrintOrientation.Landscape
            : PrintOrientation.Portrait;
        manifest.Page.Portion = request.HalfPage ? PrintPagePortion.HalfPage : PrintPagePortion.FullPage;

        var paperNote = ApplyPaper(request, manifest, layout);
        ScaleToContentWidth(manifest.Page, layout);
        FitToPage(manifest.Page, layout);
        var columnNote = ApplyColumns(layout, columns);

        // Produces names such as "Half A4 landscape retail", which become the start of the
        // manifest name.
        var shape = (request.HalfPage ? "Half" : "Full") + " A4 "
            + (request.Landscape ? "landscape " : "portrait ")
            + (request.Retail ? "retail" : "wholesale");
        var paper = request.Paper switch
        {
            SampleBillPaper.Letterhead => "letterhead",
            SampleBillPaper.FullForm => "pre-printed form",
            _ => "plain paper",
        };
        manifest.Name = shape + " · " + paper;
        manifest.Tags.Add(request.Paper switch
        {
            SampleBillPaper.Letterhead => "letterhead",
            SampleBillPaper.FullForm => "pre-printed",
            _ => "plain-paper",
        });
        manifest.Tags.Add("from-sample");
        var paperSentence = request.Paper switch
        {
            SampleBillPaper.Letterhead => "Firm name, address, GSTIN and drug licences are left off this format so the printed letterhead shows through. Party, items and totals still print.",
            SampleBillPaper.FullForm => "Only the values that change on each bill are placed. Column headings, firm name and licence lines stay on the pre-printed form.",
            _ => "Firm name, address, GSTIN and drug licences are included for plain paper.",
        };
        var summary = paperSentence;
        if (paperNote.Length > 0) summary += " " + paperNote;
        if (columnNote.Length > 0) summary += " " + columnNote;
        summary += " Drag any box that does not line up, then save the template.";
        manifest.Description = summary;
        // PlacedFromSample is always false on this path.
        return new SampleBillBuildResult(manifest, layout, summary, false);
    }

    /// <summary>
    /// Sets margins for the chosen paper and removes elements the stock already carries. Returns a
    /// note only when the requested blank top had to be shortened.
    /// </summary>
    private static string ApplyPaper(SampleBillFormatRequest request, PrintTemplateManifest manifest, PrintTemplateLayout layout)
    {
        var pageHeight = PageHeightMm(manifest.Page);
        const decimal MinimumSignatureHeight = 78m;
        // Keeps at least 78mm plus the bottom margin below the top margin, capped at 50mm. For
        // full A4 portrait, 297 - 4 - 78 = 215 gives 50. For half A4, 148.5 - 82 = 66.5 also gives
        // 50.
        var latestTopMargin = Math.Min(50m, pageHeight - BottomMarginMm - MinimumSignatureHeight);
        // A blank top of zero or less defaults to 38mm. A request for 60mm is clamped to 50mm. The
        // outer Math.Max keeps the clamp maximum at or above its 8mm minimum, because Math.Clamp
        // throws when max is below min.
        var topMargin = request.Paper == SampleBillPaper.PlainPaper
            ? 4m
            : Math.Clamp(request.BlankTopMm <= 0 ? 38m : request.BlankTopMm, 8m, Math.Max(8m, latestTopMargin));
        // The 0.1mm tolerance stops rounding noise from being reported as shortening. For example,
        // 60 clamped to 50 is reported, but 50 itself is not.
        var clampedBlankTop = request.Paper != SampleBillPaper.PlainPaper
            && request.BlankTopMm > 0
            && topMargin < request.BlankTopMm - 0.1m;

        manifest.Page.MarginLeftMm = SideMarginMm;
        manifest.Page.MarginRightMm = SideMarginMm;
        manifest.Page.MarginTopMm = decimal.Round(topMargin, 2);
        manifest.Page.MarginBottomMm = BottomMarginMm;

        // Plain paper keeps firm identity, bank and signature. Only the title is dropped, and only
        // when it is already printed.
        if (request.Paper == SampleBillPaper.PlainPaper)
        {
            if (request.TitleAlreadyPrinted)
                RemoveMatchingText(layout, IsTitle);
            return string.Empty;
        }

        // Letterhead and pre-printed paper lose every page-header band whatever it holds. The
        // element filter below then handles firm, bank, signature and title items in the remaining
        // bands.
        layout.Bands.RemoveAll(band => band.Type == PrintBandType.PageHeader);

        // On a pre-printed form every Text element goes, including headings and labels, so only
        // bound values and tables remain.
        foreach (var band in layout.Bands)
            band.Elements.RemoveAll(element =>
                IsFirmIdentity(element)
                || (request.BankAlreadyPrinted && IsBank(element))
                || (request.SignatureAlreadyPrinted && IsSignature(element))
                || (request.TitleAlreadyPrinted && IsTitle(element))
                || (request.Paper == SampleBillPaper.FullForm && element.Type == PrintElementType.Text));

        if (request.Paper == SampleBillPaper.FullForm)
        {
            // Form tables print bare values. The header row is hidden through a JSON property, and
            // the border and background are cleared so the printed grid shows through.
            foreach (var table in layout.Bands.SelectMany(band => band.Elements).Where(element => element.Type == PrintElementType.Table))
            {
                table.Name = "Item values";
                table.Properties["showHeader"] = JsonSerializer.SerializeToElement(false);
                table.Style.BorderWidth = 0;
                table.Style.Background = null;
            }
        }

        // Bands emptied by the removals are dropped, but the Items band is kept even when empty.
        layout.Bands.RemoveAll(band => band.Elements.Count == 0 && band.Type != PrintBandType.Items);
        if (!clampedBlankTop) return string.Empty;
        return "The blank top was shortened so the bill still fits on the page.";
    }

    private static string ApplyColumns(
        PrintTemplateLayout layout,
        IReadOnlyList<SuggestedBillColumn>? columns)
    {
        // Fewer than four suggested columns are ignored and the starter columns stay. Only the
        // first table found is changed.
        if (columns == null || columns.Count < 4) return string.Empty;
        var table = layout.Bands.SelectMany(band => band.Elements)
            .FirstOrDefault(element => element.Type == PrintElementType.Table);
        if (table is null) return string.Empty;

        // Each suggested width is raised to at least 6mm before FitColumns rescales the whole set
        // to the table width.
        table.Columns = columns
            .Select(column => new PrintTableColumn
            {
                Header = column.Header,
                Binding = column.Binding,
                WidthMm = Math.Max(6m, column.WidthMm),
                HorizontalAlignment = column.Alignment,
                Format = column.Format,
            })
            .ToList();
        FitColumns(table);

        return "Item columns follow the sample headings: " + string.Join(", ", table.Columns.Select(column => column.Header)) + ".";
    }

    /// <summary>
    /// Scales each element's left edge and width by content width / 202. Tops and heights are not
    /// scaled. Any element that then runs past the right edge is trimmed, but never below 1mm wide.
    /// </summary>
    private static void ScaleToContentWidth(PrintPageDefinition page, PrintTemplateLayout layout)
    {
        var contentWidth = ContentWidthMm(page);
        if (contentWidth <= 0) return;

        // The starter design is shared with GST templates. A landscape sheet has more width, so
        // the copy does not remain artificially narrow.
        var factor = contentWidth / DesignWidthMm;
        foreach (var element in layout.Bands.SelectMany(band => band.Elements))
        {
            element.LeftMm = RoundMm(element.LeftMm * factor);
            element.WidthMm = Math.Max(1m, RoundMm(element.WidthMm * factor));

            var rightOverflow = element.LeftMm + element.WidthMm - contentWidth;
            if (rightOverflow > 0) element.WidthMm = Math.Max(1m, element.WidthMm - rightOverflow);

            if (element.Type != PrintElementType.Table) continue;
            // Table columns are scaled with a 6mm floor and then refitted to the table's new
            // width.
            foreach (var column in element.Columns) column.WidthMm = Math.Max(6m, RoundMm(column.WidthMm * factor));
            FitColumns(element);
        }
    }

    /// <summary>
    /// Removes extra height when the bands together exceed the page height between the margins.
    /// Overflow of 0.1mm or less is tolerated.
    /// </summary>
    private static void FitToPage(PrintPageDefinition page, PrintTemplateLayout layout)
    {
        var available = PageHeightMm(page) - page.MarginTopMm - page.MarginBottomMm;
        var overflow = layout.Bands.Sum(band => band.HeightMm) - available;
        if (overflow <= 0.1m) return;

        // Billing totals and signatures are the bottom anchor. Shrink the body table rather than
        // shifting totals, E-way details or the signature/e-sign area down.
        var table = layout.Bands.FirstOrDefault(band => band.Type == PrintBandType.Items);
        // If bands total 180mm against 106.5mm available, the overflow is 73.5mm. A 100mm Items
        // band can give up 72mm, down to 28mm, leaving 1.5mm. That remainder is taken from the
        // lowest other band.
        if (table is not null) overflow -= ShrinkBand(table, overflow, minimumHeight: 28m);
        // Other bands shrink from the last one upward, to no less than 8mm each. If every band
        // reaches its minimum, the overflow remains.
        foreach (var band in layout.Bands.Where(band => band.Type != PrintBandType.Items).Reverse())
        {
            if (overflow <= 0.1m) return;
            overflow -= ShrinkBand(band, overflow, minimumHeight: 8m);
        }
    }

    /// <summary>
    /// Returns the amount actually removed, which is never more than the overflow and never takes
    /// the band below its minimum. A band already at or under its minimum returns 0.
    /// </summary>
    private static decimal ShrinkBand(PrintLayoutBand band, decimal overflow, decimal minimumHeight)
    {
        var shrink = Math.Min(overflow, Math.Max(0m, band.HeightMm - minimumHeight));
        if (shrink <= 0) return 0m;
        band.HeightMm = RoundMm(band.HeightMm - shrink);

        var table = band.Elements.FirstOrDefault(element => element.Type == PrintElementType.Table);
        // The band's table is stretched or cut to the new band height so it fills the band
        // exactly.
        if (table is not null) table.HeightMm = band.HeightMm;

        foreach (var element in band.Elements)
        {
            // Elements whose bottom edge still lies within the band, allowing 0.01mm, are left
            // alone. Others are cut at the band bottom.
            if (element.TopMm + element.HeightMm <= band.HeightMm + 0.01m) continue;
            element.HeightMm = RoundMm(band.HeightMm - element.TopMm);
            // An element cut below 3mm is set to 3mm and moved up so its bottom meets the band
            // bottom, never above the band top.
            if (element.HeightMm < 3m) { element.HeightMm = 3m; element.TopMm = Math.Max(0m, RoundMm(band.HeightMm - element.HeightMm)); }
        }
        return shrink;
    }

    /// <summary>
    /// Rescales visible columns in proportion so their widths add up to the table width, with a
    /// 0.5mm floor for each. Hidden columns keep their widths. For a 100mm table with three 30mm
    /// columns, each becomes 33.33, and the leftover 0.01 goes to the last column, giving 33.34.
    /// </summary>
    private static void FitColumns(PrintLayoutElement table)
    {
        var visible = table.Columns.Where(column => column.Visible).ToList();
        if (visible.Count == 0) return;
        var total = visible.Sum(column => column.WidthMm);
        if (total <= 0) return;
        foreach (var column in visible) column.WidthMm = Math.Max(0.5m, RoundMm(column.WidthMm * table.WidthMm / total));
        var remainder = table.WidthMm - visible.Sum(column => column.WidthMm);
        visible[^1].WidthMm += remainder;
        if (visible[^1].WidthMm < 0.5m) visible[^1].WidthMm = 0.5m;
        // The floors can push the total past the table width. The last column absorbs that overrun
        // down to 0.5mm, so the total can still exceed the width.
        var overrun = visible.Sum(column => column.WidthMm) - table.WidthMm;
        if (overrun > 0.01m) visible[^1].WidthMm = Math.Max(0.5m, visible[^1].WidthMm - overrun);
    }

    /// <summary>
    /// Bindings matched case-insensitively. Elements bound to these are removed on letterhead and
    /// pre-printed paper.
    /// </summary>
    private static readonly HashSet<string> FirmIdentityBindings = new(StringComparer.OrdinalIgnoreCase)
    {
        "Firm.Name", "Firm.Address", "Firm.City", "Firm.State", "Firm.PinCode",
        "Firm.Phone", "Firm.Mobile", "Firm.Email", "Firm.Gstin", "Firm.Pan",
        "Firm.DrugLicense1", "Firm.DrugLicense2", "Firm.Fssai", "Firm.Logo",
    };

    private static readonly HashSet<string> FirmBankBindings = new(StringComparer.OrdinalIgnoreCase)
    {
        "Firm.BankName", "Firm.BankAccount", "Firm.Ifsc",
    };

    private static bool IsFirmIdentity(PrintLayoutElement element)
    {
        return element.Binding is not null && FirmIdentityBindings.Contains(element.Binding);
    }

    private static bool IsBank(PrintLayoutElement element)
    {
        // Because && binds tighter than ||, an element counts as bank when its binding is in the
        // bank set or it is a Text element whose text contains "bank" in any case.
        return element.Binding is not null && FirmBankBindings.Contains(element.Binding) ||
               element.Type == PrintElementType.Text && (element.Text?.Contains("bank", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static bool IsSignature(PrintLayoutElement element)
    {
        return element.Type == PrintElementType.Text &&
               ((element.Text?.Contains("signatory", StringComparison.OrdinalIgnoreCase) ?? false) ||
                (element.Text?.Contains("signature", StringComparison.OrdinalIgnoreCase) ?? false));
    }

    private static bool IsTitle(PrintLayoutElement element)
    {
        // Matching is substring and case-insensitive, so any text containing either phrase counts
        // as the title.
        return element.Type == PrintElementType.Text &&
               ((element.Text?.Contains("TAX INVOICE", StringComparison.OrdinalIgnoreCase) ?? false) ||
                (element.Text?.Contains("PHARMACY INVOICE", StringComparison.OrdinalIgnoreCase) ?? false));
    }

    private static void RemoveMatchingText(PrintTemplateLayout layout, Func<PrintLayoutElement, bool> match)
    {
        foreach (var band in layout.Bands)
            band.Elements.RemoveAll(element => match(element));
    }

    private static decimal ContentWidthMm(PrintPageDefinition page)
    {
        var (width, _) = PaperMm(page);
        // Content width never drops below 20mm, even when the margins exceed the paper width.
        return Math.Max(20m, width - page.MarginLeftMm - page.MarginRightMm);
    }

    private static decimal PageHeightMm(PrintPageDefinition page)
    {
        // Only half-page A4 is halved, to 148.5mm, whatever the orientation. A half-page portion
        // on other sizes uses the full height.
        return page.Portion == PrintPagePortion.HalfPage && page.Size == PrintPaperSize.A4
            ? 148.5m
            : PaperMm(page).HeightMm;
    }

    private static (decimal WidthMm, decimal HeightMm) PaperMm(PrintPageDefinition page)
    {
        // Sizes not listed fall back to A4. Landscape swaps width and height below.
        var (portraitWidth, portraitHeight) = page.Size switch
        {
            PrintPaperSize.A4 => (210m, 297m),
            PrintPaperSize.A5 => (148m, 210m),
            PrintPaperSize.Letter => (215.9m, 279.4m),
            PrintPaperSize.Legal => (215.9m, 355.6m),
            _ => (210m, 297m),
        };
        return page.Orientation == PrintOrientation.Landscape
            ? (portraitHeight, portraitWidth)
            : (portraitWidth, portraitHeight);
    }

    /// <summary>
    /// Rounds to hundredths of a millimetre with midpoints rounded away from zero, so 12.345
    /// becomes 12.35.
    /// </summary>
    private static decimal RoundMm(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
