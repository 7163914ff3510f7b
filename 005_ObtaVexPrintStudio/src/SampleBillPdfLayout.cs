/*
 * Turns the words and ruling marks read from a sample bill PDF into a three-band print template
 * (heading, item table, totals) for a full or half A4 page. TryBuild scales the source words to
 * the target page, finds the item header row and the first totals line, and splits the usable
 * height between the bands. CopyPage then walks the words line by line. It turns recognised labels
 * and data-like tokens into bound fields and other words into static text, and it copies lines and
 * boxes that lie outside the item region. A set of placed bindings, shared by every field
 * placement, keeps each binding to at most one field. The item table, an optional firm name field
 * and a signature are added afterwards, every band is clamped to the content area, and the
 * manifest is validated before success is reported.
 */
using System.Text.Json;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public static class SampleBillPdfLayout
{
    /// <summary>
    /// Key is the normalized label text that matched, Binding is a data binding or one of the '*'
    /// context keys resolved later, Caption becomes the field's name, and BelowTable marks labels
    /// that may create fields only in the totals band.
    /// </summary>
    private sealed record LabelRule(string Key, string Binding, string Caption, bool BelowTable = false);

    /// <summary>
    /// Keyed by normalized text (lowercase letters and digits only); TryReadLabel joins two
    /// normalized words, so the printed words "Invoice No.:" look up "invoiceno".
    /// </summary>
    private static readonly Dictionary<string, LabelRule> Labels = BuildLabels();

    /// <summary>
    /// Context keys rather than real bindings: ResolveBinding turns each into a firm or party
    /// binding depending on whether a party name has been seen, and turns the name key into a
    /// patient or party binding by trade mode.
    /// </summary>
    private const string ContextGstin = "*gstin";
    private const string ContextPhone = "*phone";
    private const string ContextLicence = "*dl";
    private const string ContextAddress = "*address";
    private const string ContextName = "*name";

    /// <summary>
    /// Returns false with a null result when the sample cannot be laid out: no words, a page under
    /// 20 mm, no item header, or too little height. It returns false with a filled result only when
    /// validation fails, and that result carries the joined issue messages.
    /// </summary>
    public static bool TryBuild(SampleBillFormatRequest request,
        SampleBillReading reading,
        out SampleBillBuildResult? result)
    {
        result = null;
        if (reading.Words.Count == 0 || reading.PageWidthMm < 20 || reading.PageHeightMm < 20)
            return false;

        var target = TargetPage(request);
        var words = Scale(reading, target);
        // headerY is on the same scaled page coordinates as the words, and columns supply the
        // table's columns.
        if (!SampleBillFileReader.TryFindItemHeader(words, out var headerY, out var columns))
            return false;

        // Plain paper prints from near the top edge. Other papers keep a blank top for the
        // pre-printed part: 38 mm when none is given, clamped to 8..50 mm, so a request of 60
        // yields 50.
        var marginTop = request.Paper == SampleBillPaper.PlainPaper
            ? 4M
            : Math.Clamp(request.BlankTopMm <= 0 ? 38M : request.BlankTopMm, 8M, 50M);
        var marginSide = 4M;
        var contentWidth = Math.Max(40M, target.Width - marginSide * 2);
        // Example: A4 portrait letterhead with the default top gives 297 - 38 - 4 = 255 mm, and a
        // half page gives 148.5 - 38 - 4 = 106.5 mm, still above the 70 mm floor.
        var contentHeight = target.Height - marginTop - marginSide;
        if (contentHeight < 70M) return false;

        // Band heights follow the sample. The heading runs from the top margin to the item header
        // row. The items run from that row to the first totals line, or to 22 mm above the bottom
        // margin when no totals line is found.
        var headingHeight = Math.Max(10M, headerY - marginTop);
        var totalsY = FindTotalsY(words, headerY) ?? target.Height - marginSide - 22M;
        var itemsHeight = Math.Max(28M, totalsY - headerY);
        // When the sample's proportions leave less than 12 mm for totals, the heading is cut to at
        // most 28% of the height and items take what remains after 16 mm. Example: content 106.5,
        // heading 60, items 50 gives 122 > 106.5, so the heading becomes 29.82, items 60.68 and
        // totals 16.
        if (headingHeight + itemsHeight + 12M > contentHeight)
        {
            headingHeight = Math.Min(headingHeight, Math.Max(10M, contentHeight * 0.28M));
            itemsHeight = Math.Max(28M, contentHeight - headingHeight - 16M);
        }
        var totalsHeight = contentHeight - headingHeight - itemsHeight;
        // Totals under 12 mm take the shortfall from items, but items never drop below 28 mm. If
        // that floor stops the transfer, the check below rejects a totals band under 8 mm or bands
        // that overrun by more than 0.2 mm.
        if (totalsHeight < 12M)
        {
            var extra = 12M - totalsHeight;
            itemsHeight = Math.Max(28M, itemsHeight - extra);
            totalsHeight = contentHeight - headingHeight - itemsHeight;
        }
        if (totalsHeight < 8M || headingHeight + itemsHeight + totalsHeight > contentHeight + 0.2M)
            return false;

        // The bands stack in this order from the top margin, and CopyPage uses the rounded heading
        // and item heights to find where the totals band starts.
        var header = new PrintLayoutBand
        {
            Name = "Heading",
            Type = PrintBandType.Header,
            HeightMm = Round(headingHeight)
        };
        var itemsBand = new PrintLayoutBand
        {
            Name = "Items",
            Type = PrintBandType.Items,
            HeightMm = Round(itemsHeight)
        };
        var totals = new PrintLayoutBand
        {
            Name = "Totals",
            Type = PrintBandType.Totals,
            HeightMm = Round(totalsHeight)
        };
        // This set is passed to every AddField call, so each binding is placed once, compared
        // case-insensitively, and the first placement wins.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CopyPage(request, reading, target, words, headerY, totalsY,
            marginTop, marginSide, contentWidth, header, itemsBand, totals,
            placed);
        // A plain paper whose firm name line was not detected still gets a firm name field at the
        // heading's top-left corner.
        if (request.Paper == SampleBillPaper.PlainPaper &&
            !placed.Contains("Firm.Name"))
        {
            AddField(header, "Firm name", "Firm.Name", 0, 0,
                Math.Min(120, contentWidth), 7, 13, true, placed);
        }

        // The table edges come from the header row words: the left edge from the first cell, and
        // the right edge from the last cell's right edge plus 6 mm, both shifted into content
        // coordinates. Example: cells spanning 12 to 190 mm with a 4 mm margin give tableX 8 and
        // tableRight 192, a width of 184.
        var headerCells = words
            .Where(word => Math.Abs(word.Ymm - headerY) <= 2)
            .OrderBy(word => word.Xmm)
            .ToList();
        var tableX = headerCells.Count == 0 ? 0 : Math.Max(0, Round(headerCells[0].Xmm - marginSide));
        var tableRight = headerCells.Count == 0
            ? contentWidth
            : Math.Min(contentWidth, Round(headerCells[^1].Xmm + headerCells[^1].WidthMm - marginSide + 6));
        // The table is at least 40 mm wide and is then trimmed so that it ends inside the content
        // width.
        var tableWidth = Math.Max(40M, tableRight - tableX);
        if (tableX + tableWidth > contentWidth) tableWidth = contentWidth - tableX;

        // The table fills the items band from its top. Column widths from the header are floored
        // at 6 mm, and FitColumns then rescales them to the table width.
        var items = new PrintLayoutElement
        {
            Name = request.Paper == SampleBillPaper.FullForm ? "Item values" : "Items",
            Type = PrintElementType.Table,
            LeftMm = tableX,
            TopMm = 0,
            WidthMm = Round(tableWidth),
            HeightMm = itemsBand.HeightMm,
            Columns = columns.Select(column => new PrintTableColumn
            {
                Header = column.Header,
                Binding = column.Binding,
                WidthMm = Math.Max(6, column.WidthMm),
                HorizontalAlignment = column.Alignment,
                Format = column.Format
            }).ToList(),
            Style = new PrintElementStyle
            {
                FontFamily = "Arial",
                FontSize = 7.5M,
                BorderWidth = request.Paper == SampleBillPaper.FullForm ? 0 : 0.2M,
                BorderColor = "#334155",
                Background = "#E2E8F0",
                PaddingMm = 0.3M
            }
        };
        // On a full pre-printed form the column headings are already on the paper, so the table
        // prints values only, with no header and no border.
        if (request.Paper == SampleBillPaper.FullForm)
            items.Properties["showHeader"] = JsonSerializer.SerializeToElement(false);
        FitColumns(items);
        itemsBand.Elements.Add(items);

        // Added only when no normalized word contains "signat", so a signature line copied from
        // the sample is not doubled. It is 48 mm wide at the right edge, 6 mm above the totals
        // band's bottom.
        if (request.Paper == SampleBillPaper.PlainPaper &&
            !request.SignatureAlreadyPrinted &&
            !words.Any(word => Normalize(word.Text).Contains("signat", StringComparison.Ordinal)))
        {
            AddText(totals, "Signature", "Authorised signatory",
                contentWidth - 48, Math.Max(0, totals.HeightMm - 6), 48, 5, 7.5M, true);
        }

        // Runs after every element is placed: it trims anything past the content width or the band
        // height and drops pieces too small to print.
        ClampBand(header, contentWidth);
        ClampBand(itemsBand, contentWidth);
        ClampBand(totals, contentWidth);

        var layout = new PrintTemplateLayout { Bands = [header, itemsBand, totals] };
        // Each build gets a new template id. Document type and trade mode both follow the retail
        // flag, and the page keeps the same margins that were used to place the elements.
        var manifest = new PrintTemplateManifest
        {
            TemplateId = Guid.NewGuid(),
            TemplateVersion = 1,
            Name = "Sample bill",
            Description = "Format placed from the sample PDF. Preview uses sample data. Save with your own name.",
            DocumentTypes = [request.Retail ? PrintDocumentType.RetailSalesInvoice : PrintDocumentType.SalesInvoice],
            TradeMode = request.Retail ? PrintTradeMode.Retail : PrintTradeMode.Wholesale,
            Author = "ObtaVex Print Studio",
            Page = new PrintPageDefinition
            {
                Size = PrintPaperSize.A4,
                Orientation = request.Landscape ? PrintOrientation.Landscape : PrintOrientation.Portrait,
                Portion = request.HalfPage ? PrintPagePortion.HalfPage : PrintPagePortion.FullPage,
                MarginLeftMm = marginSide,
                MarginTopMm = marginTop,
                MarginRightMm = marginSide,
                MarginBottomMm = marginSide
            },
            Tags = ["from-sample", "pdf-layout", request.Paper.ToString().ToLowerInvariant()]
        };

        // If validation fails, the built manifest and layout are still returned, so the issues can
        // be shown.
        var validation = new PrintTemplatePackageService()
            .Validate(manifest, layout, null);
        if (!validation.IsValid)
        {
            result = new SampleBillBuildResult(
                manifest,
                layout,
                string.Join("; ", validation.Issues.Select(issue => issue.Message)),
                false);
            return false;
        }

        var note = request.Paper switch
        {
            SampleBillPaper.Letterhead => "Firm name, address and licences are left off for the letterhead.",
            SampleBillPaper.FullForm => "Only changing values are placed. Headings stay on the pre-printed form.",
            _ => "Labels, lines and boxes are copied from the PDF. Names, invoice numbers and amounts are live fields."
        };
        // This replaces the description set above on the manifest and is also returned as the
        // result message.
        var description = "The format is copied from this PDF’s text, lines and boxes. Change any box, then Preview. Save template uses a new name, which you can edit. In ObtaVex open Printer & Document Format Settings, Import the .ptprint file and Activate it. " + note;
        manifest.Description = description;
        result = new SampleBillBuildResult(manifest, layout, description, true);
        return true;
    }

    /// <summary>
    /// Maps source millimetres onto the target page, stretching X and Y separately, so an A5 sample
    /// on A4 grows by about 1.41 each way. Font size uses the mean of the two scales times 96/72,
    /// clamped to 6..18, so an unscaled 9 pt word becomes 12. Widths stay at least 1 mm and heights
    /// at least 2 mm.
    /// </summary>
    private static List<SampleBillWord> Scale(SampleBillReading reading, (decimal Width, decimal Height) page)
    {
        var scaleX = page.Width / reading.PageWidthMm;
        var scaleY = page.Height / reading.PageHeightMm;
        var fontScale = (scaleX + scaleY) / 2M * 96M / 72M;
        return reading.Words.Select(word => new SampleBillWord(
            word.Text,
            Round(word.Xmm * scaleX),
            Round(word.Ymm * scaleY),
            Math.Max(1, Round(word.WidthMm * scaleX)),
            Math.Max(2, Round(word.HeightMm * scaleY)),
            Math.Clamp(Round(word.FontSize * fontScale), 6M, 18M),
            word.Bold)).ToList();
    }

    /// <summary>
    /// Walks the scaled lines top to bottom and puts each line in the heading or totals band. It
    /// skips lines in the blank top, the header row, and the item rows that the table replaces. A
    /// label becomes static text plus a field over the value after it, a data-like word becomes a
    /// loose field, and any other word becomes static text. Ruling marks are then copied by the
    /// same regions.
    /// </summary>
    private static void CopyPage(SampleBillFormatRequest request,
        SampleBillReading reading,
        (decimal Width, decimal Height) page,
        IReadOnlyList<SampleBillWord> words,
        decimal headerY,
        decimal totalsY,
        decimal marginTop,
        decimal marginSide,
        decimal contentWidth,
        PrintLayoutBand header,
        PrintLayoutBand items,
        PrintLayoutBand totals,
        HashSet<string> placed)
    {
        var fullForm = request.Paper == SampleBillPaper.FullForm;
        // Flips once a party or patient name field is handled. From then on, context labels such
        // as GSTIN or phone bind to the party instead of the firm.
        var partyStarted = false;
        var firmNameCovered = false;
        var firmAddressCovered = false;
        // Counts handled labels, words and covered lines rather than raw words, and caps the copy
        // at about 220 of them.
        var wordCount = 0;
        foreach (var line in Lines(words))
        {
            if (wordCount > 220) break;
            var lineTop = line[0].Ymm;
            // Lines above the blank top (with 0.4 mm slack) are pre-printed, and lines within 2.2
            // mm of the header row are column headings that the table draws itself.
            if (lineTop < marginTop - 0.4M ||
                Math.Abs(lineTop - headerY) <= 2.2M)
            {
                continue;
            }
            if (lineTop > headerY + 2.2M && lineTop < totalsY - 1.2M)
                continue;

            // Element positions are relative to their band, so the totals band's top is the top
            // margin plus the rounded heading and item heights.
            var band = lineTop < headerY ? header : totals;
            var bandTop = ReferenceEquals(band, header)
                ? marginTop
                : marginTop + header.HeightMm + items.HeightMm;
            var usePlain = request.Paper == SampleBillPaper.PlainPaper;
            // On plain paper, the firm name is the first line before any party name that lies in
            // the upper 55% of the header's Y, has no label and has no data token. Example: a
            // header at 90 mm makes only lines above 49.5 mm eligible.
            if (usePlain && !firmNameCovered && !partyStarted && lineTop < headerY * 0.55M &&
                !LineHasLabel(line) &&
                line.All(word => !IsDataToken(word.Text)))
            {
                Cover(band, line, "Firm name", "Firm.Name", bandTop, marginSide, contentWidth, 13, true, placed);
                firmNameCovered = true;
                wordCount++;
                continue;
            }
            // The next line with no label and no data token, wherever it sits, is covered as the
            // firm address, as long as no party name has appeared. Only one address line is taken.
            if (usePlain && firmNameCovered && !partyStarted && !firmAddressCovered && !LineHasLabel(line) &&
                line.All(word => !IsDataToken(word.Text)))
            {
                Cover(band, line, "Firm address", "Firm.Address", bandTop, marginSide, contentWidth, 8, false, placed);
                firmAddressCovered = true;
                wordCount++;
                continue;
            }
            // A matched label consumes one or two words plus every value word up to the next
            // label, so the index can jump ahead.
            for (var index = 0; index < line.Count && wordCount < 220; index++)
            {
                if (TryReadLabel(line, index, out var rule, out var consumed))
                {
                    var binding = ResolveBinding(rule.Binding, partyStarted, request.Retail);
                    // On letterhead and full forms, firm labels are neither drawn nor bound. Bank
                    // name and account rows are also skipped when the request says bank details
                    // are printed.
                    var firmRow = request.Paper != SampleBillPaper.PlainPaper &&
                        binding.StartsWith("Firm.", StringComparison.Ordinal);
                    var bankRow = request.BankAlreadyPrinted &&
                        binding.StartsWith("Firm.Bank", StringComparison.Ordinal);
                    // Label text is copied as static text except on full forms. The tax invoice
                    // title is left out when the request says it is already printed.
                    if (!fullForm && !firmRow)
                    {
                        if (!request.TitleAlreadyPrinted || rule.Key != "taxinvoice")
                            for (var offset = 0; offset < consumed && index + offset < line.Count; offset++)
                                DrawWord(band, line[index + offset], bandTop, marginSide, contentWidth);
                    }
                    // Every word after the label up to the next label is its value, so "Bill No 45
                    // Mobile 98765" splits into Bill No with 45 and Mobile with 98765.
                    var end = index + consumed;
                    var valueWords = new List<SampleBillWord>();
                    while (end < line.Count && !TryReadLabel(line, end, out _, out _))
                        valueWords.Add(line[end++]);
                    if (!firmRow && !bankRow)
                    {
                        // A totals label found in the heading, such as a "Total" above the table,
                        // is drawn as text but gets no field.
                        if (!rule.BelowTable || ReferenceEquals(band, totals))
                        {
                            if (rule.Key != "taxinvoice")
                            {
                                // The field covers the printed value's box when there is one.
                                // Otherwise a 36 mm field is placed 1.2 mm right of the label, and
                                // AddField drops it if its top falls above the band.
                                if (valueWords.Count > 0)
                                    Cover(band, valueWords, rule.Caption, binding, bandTop,
                                        marginSide, contentWidth, 8, placed: placed);
                                else
                                {
                                    var labelWord = line[index];
                                    AddField(band, rule.Caption, binding,
                                        Round(labelWord.Xmm + labelWord.WidthMm + 1.2M - marginSide),
                                        Round(labelWord.Ymm - bandTop),
                                        36,
                                        Round(Math.Max(4.5M, labelWord.HeightMm)),
                                        8,
                                        false,
                                        placed: placed);
                                }
                                // Seeing the party or patient name ends the firm section, both for
                                // context labels and for firm name and address detection.
                                if (binding is "Party.Name" or "Patient.Name")
                                    partyStarted = true;
                            }
                        }
                    }
                    // Moves the index to the last consumed word, so the loop's increment lands on
                    // the next label.
                    index = Math.Max(index, end - 1);
                    wordCount++;
                    continue;
                }

                var word = line[index];
                // Unlabelled values never become static text. A recognisable GSTIN, phone or date
                // gets a field named after its binding, and any other data token, including a
                // punctuation-only word, is dropped.
                if (IsDataToken(word.Text))
                {
                    var binding = GuessLooseBinding(word.Text);
                    if (binding is not null)
                    {
                        var resolved = ResolveBinding(binding, partyStarted, request.Retail);
                        // Off plain paper, a loose firm GSTIN or phone is not bound, because firm
                        // details are pre-printed there.
                        if (request.Paper == SampleBillPaper.PlainPaper || !resolved.StartsWith("Firm.", StringComparison.Ordinal))
                            Cover(band, [word], resolved, resolved, bandTop, marginSide, contentWidth, 8, placed: placed);
                    }
                    wordCount++;
                    continue;
                }
                if (!fullForm) DrawWord(band, word, bandTop, marginSide, contentWidth);
                wordCount++;
            }
        }

        if (fullForm) return;
        // Marks come from the unscaled reading and are scaled here. The divisor is held at 1 or
        // more.
        var scaleX = page.Width / Math.Max(1, reading.PageWidthMm);
        var scaleY = page.Height / Math.Max(1, reading.PageHeightMm);
        var markCount = 0;
        foreach (var mark in reading.Marks)
        {
            if (markCount >= 120) return;
            var left = mark.Xmm * scaleX;
            var top = mark.Ymm * scaleY;
            var width = Math.Max(0.25M, mark.WidthMm * scaleX);
            var height = Math.Max(0.25M, mark.HeightMm * scaleY);
            var center = top + height / 2;
            // A mark is placed by its vertical centre. Marks centred inside the item region are
            // left to the table. Marks above the top margin get negative tops, which ClampBand
            // raises to 0.
            if (center > headerY + 1 && center < totalsY - 1) continue;
            var band = center < headerY ? header : totals;
            var bandTop = ReferenceEquals(band, header)
                ? marginTop
                : marginTop + header.HeightMm + items.HeightMm;
            // Every mark becomes a Line element. A box is an outline with a 0.25 mm border, and an
            // H or V rule is a filled strip at least 0.3 mm thick.
            band.Elements.Add(new PrintLayoutElement
            {
                Name = mark.Kind == "Box" ? "Box" : "Rule",
                Type = PrintElementType.Line,
                LeftMm = Round(left - marginSide),
                TopMm = Round(top - bandTop),
                WidthMm = Round(mark.Kind == "V" ? Math.Max(0.3M, width) : width),
                HeightMm = Round(mark.Kind == "H" ? Math.Max(0.3M, height) : height),
                Style = new PrintElementStyle
                {
                    BorderWidth = mark.Kind == "Box" ? 0.25M : 0,
                    BorderColor = "#111111",
                    Background = mark.Kind == "Box" ? null : "#111111"
                }
            });
            markCount++;
        }
    }

    /// <summary>
    /// Keeps labelled lines from being taken as the firm name or address.
    /// </summary>
    private static bool LineHasLabel(IReadOnlyList<SampleBillWord> line)
    {
        for (var index = 0; index < line.Count; index++)
        {
            if (TryReadLabel(line, index, out _, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Judges only letters and digits. Examples: "1,250.00" is data (6 digits), "12" is data, "A4"
    /// is not, "INV/12/34" is data by the slash rule, and ":" is data because nothing is left after
    /// stripping.
    /// </summary>
    private static bool IsDataToken(string text)
    {
        var compact = new string(text.Where(char.IsLetterOrDigit).ToArray());
        if (compact.Length == 0) return true;
        // GSTIN: 15 alphanumerics. Cover it even though it is not numeric.
        if (compact.Length == 15 && compact.Take(2).All(char.IsDigit) &&
            compact.Skip(2).Take(5).All(char.IsLetter))
        {
            return true;
        }
        var letters = compact.Count(char.IsLetter);
        var digits = compact.Count(char.IsDigit);
        // Mostly numeric tokens with at most two letters, such as "Rs123456", count as data.
        if (digits >= 6 && letters <= 2) return true;
        if (digits >= 2 && letters == 0) return true;
        return text.Count(character => character is '-' or '/') >= 2 && digits >= 4;
    }

    /// <summary>
    /// Checks in this order: 15 characters starting with two digits is a GSTIN, 8 to 12 digits with
    /// no letters is a phone, and two or more dashes or slashes with at least 4 digits is a date.
    /// Example: "98765-43210" has 10 digits, so it is a phone, while "1,250.00" has 6 and gets
    /// null.
    /// </summary>
    private static string? GuessLooseBinding(string text)
    {
        var compact = new string(text.Where(char.IsLetterOrDigit).ToArray());
        if (compact.Length == 15 && compact.Take(2).All(char.IsDigit)) return ContextGstin;
        var digits = compact.Count(char.IsDigit);
        if (digits is >= 8 and <= 12 && compact.Count(char.IsLetter) == 0)
            return ContextPhone;
        if (text.Count(character => character is '-' or '/') >= 2 && digits >= 4)
            return "Document.Date";
        return null;
    }

    /// <summary>
    /// The word keeps its own font, with its box padded by 0.8 mm in width and 0.4 mm in height
    /// (minimums 4 and 3.2 mm), and it is clamped into the band's top-left.
    /// </summary>
    private static void DrawWord(PrintLayoutBand band, SampleBillWord word,
        decimal bandTop, decimal marginSide, decimal contentWidth)
    {
        AddText(band, word.Text, word.Text,
            Round(Math.Max(0, word.Xmm - marginSide)),
            Round(Math.Max(0, word.Ymm - bandTop)),
            Round(Math.Max(4, Math.Min(contentWidth, word.WidthMm + 0.8M))),
            Round(Math.Max(3.2M, word.HeightMm + 0.4M)),
            word.FontSize,
            word.Bold);
    }

    /// <summary>
    /// The field spans the bounding box of the words, is 1 mm wider than they are, is at least 12
    /// by 4 mm, and is never wider than the space left to the content edge. Example: words from 50
    /// to 80 mm with a 4 mm margin give left 46 and width 31.
    /// </summary>
    private static void Cover(PrintLayoutBand band,
        IReadOnlyList<SampleBillWord> words,
        string name,
        string binding,
        decimal bandTop,
        decimal marginSide,
        decimal contentWidth,
        decimal fontSize,
        bool bold = false,
        HashSet<string>? placed = null)
    {
        var left = Round(Math.Max(0, words.Min(word => word.Xmm) - marginSide));
        var top = Round(Math.Max(0, words.Min(word => word.Ymm) - bandTop));
        var right = words.Max(word => word.Xmm + word.WidthMm) - marginSide;
        var bottom = words.Max(word => word.Ymm + word.HeightMm) - bandTop;
        AddField(band, name, binding, left, top,
            Round(Math.Max(12, Math.Min(contentWidth - left, right - left + 1))),
            Round(Math.Max(4, bottom - top)),
            fontSize, bold, placed);
    }

    /// <summary>
    /// Landscape swaps the page to 297 by 210. A half page keeps the width but fixes the height at
    /// 148.5, in landscape too.
    /// </summary>
    private static (decimal Width, decimal Height) TargetPage(SampleBillFormatRequest request)
    {
        decimal width = 210, height = 297;
        if (request.Landscape) (width, height) = (height, width);
        if (request.HalfPage) height = 148.5M;
        return (width, height);
    }

    /// <summary>
    /// Only lines at least 16 mm below the header row count, and a totals word must be a whole
    /// normalized word: "Grand Total" matches on "grand", while "Subtotal" does not. Lines come
    /// sorted top to bottom, so ??= keeps the topmost match.
    /// </summary>
    private static decimal? FindTotalsY(IReadOnlyList<SampleBillWord> words, decimal headerY)
    {
        decimal? best = null;
        foreach (var line in Lines(words))
        {
            var top = line[0].Ymm;
            if (top < headerY + 16) continue;
            var normalized = line.Select(word => Normalize(word.Text)).ToArray();
            if (normalized.Any(item => item is "total" or "grand" or "grandtotal" or "netpayable"
                or "netamount" or "taxable" or "inwords" or "taxablevalue" or "cgst" or "sgst" or "amountinwords"))
            {
                best ??= top;
            }
        }
        return best;
    }

    /// <summary>
    /// Ignores values and label words. The rest counts as a firm name when it spans at least 20 mm
    /// and has a word of 4 or more letters or digits.
    /// </summary>
    private static bool IsFirmNameLine(IReadOnlyList<SampleBillWord> line, bool partyStarted)
    {
        if (partyStarted) return false;
        var content = line.Where(word => !IsValue(word.Text) && !IsLabelKey(Normalize(word.Text))).ToList();
        if (content.Count == 0) return false;
        return content.Sum(word => word.WidthMm) >= 20 && content.Any(word => Normalize(word.Text).Length >= 4);
    }

    /// <summary>
    /// Tries the two-word key first, so "Bill No" reads as billno and consumes both words. Words
    /// that normalize to nothing or to more than 22 characters never start a label. On failure,
    /// rule is null and consumed is 1.
    /// </summary>
    private static bool TryReadLabel(IReadOnlyList<SampleBillWord> line, int index, out LabelRule rule, out int consumed)
    {
        rule = null!;
        consumed = 1;
        var first = Normalize(line[index].Text);
        if (first.Length is > 22 or 0) return false;
        if (index + 1 < line.Count &&
            Labels.TryGetValue(first + Normalize(line[index + 1].Text), out var wide))
        {
            rule = wide;
            consumed = 2;
            return true;
        }
        if (!Labels.TryGetValue(first, out var single)) return false;
        rule = single;
        return true;
    }

    private static bool IsLabelKey(string key) => Labels.ContainsKey(key);

    /// <summary>
    /// Any binding that is not a context key passes through unchanged.
    /// </summary>
    private static string ResolveBinding(string binding, bool partyStarted, bool retail) => binding switch
    {
        ContextGstin => partyStarted ? "Party.Gstin" : "Firm.Gstin",
        ContextPhone => partyStarted ? "Party.Mobile" : "Firm.Mobile",
        ContextLicence => partyStarted ? "Party.DrugLicense" : "Firm.DrugLicense1",
        ContextAddress => partyStarted ? "Party.Address" : "Firm.Address",
        ContextName => retail ? "Patient.Name" : "Party.Name",
        _ => binding
    };

    /// <summary>
    /// Measures free space after a word, up to the next word that starts past its right edge (0.5
    /// mm slack) or up to the content's right edge, less 2 mm. Example: a word ending at 30 mm with
    /// the next word at 45 gives 13.
    /// </summary>
    private static decimal GapAfter(IReadOnlyList<SampleBillWord> line, SampleBillWord word,
        decimal marginSide, decimal contentWidth)
    {
        var next = line.FirstOrDefault(item => item.Xmm > word.Xmm + word.WidthMm - 0.5M);
        var end = next is null ? marginSide + contentWidth : next.Xmm;
        return Math.Max(0, Round(end - (word.Xmm + word.WidthMm) - 2));
    }

    /// <summary>
    /// Returns whether the field was added. It refuses fields under 8 by 3 mm or with a negative
    /// position before checking placed, so a rejected size does not use up the binding. Bindings
    /// containing "Date" get a day-month-year format, and empty values are hidden.
    /// </summary>
    private static bool AddField(PrintLayoutBand band,
        string name,
        string binding,
        decimal left,
        decimal top,
        decimal width,
        decimal height,
        decimal fontSize,
        bool bold,
        HashSet<string>? placed = null)
    {
        if (width < 8 || height < 3 || left < 0 || top < 0)
            return false;
        if (placed is not null && !placed.Add(binding))
            return false;
        band.Elements.Add(new PrintLayoutElement
        {
            Name = name,
            Type = PrintElementType.Field,
            Binding = binding,
            LeftMm = left,
            TopMm = top,
            WidthMm = width,
            HeightMm = height,
            Format = binding.Contains("Date", StringComparison.Ordinal) ? "dd-MM-yyyy" : null,
            Style = new PrintElementStyle
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                Bold = bold,
                HideWhenEmpty = true,
                PaddingMm = 0.2M
            }
        });
        return true;
    }

    /// <summary>
    /// Pads the word's box by 1.5 mm in width and 0.6 mm in height (minimums 8 and 4 mm), and uses
    /// the default 7.5 size in bold.
    /// </summary>
    private static void AddText(PrintLayoutBand band, string name, string text, SampleBillWord word,
        decimal bandTop, decimal marginSide, decimal contentWidth)
    {
        AddText(band, name, text,
            Round(Math.Max(0, word.Xmm - marginSide)),
            Round(Math.Max(0, word.Ymm - bandTop)),
            Round(Math.Max(8, Math.Min(contentWidth, word.WidthMm + 1.5M))),
            Round(Math.Max(4, word.HeightMm + 0.6M)));
    }

    /// <summary>
    /// Skips blank text and boxes under 1 mm wide or 2.5 mm high. The element name is cut to 40
    /// characters while the full text is kept.
    /// </summary>
    private static void AddText(PrintLayoutBand band,
        string name,
        string text,
        decimal left,
        decimal top,
        decimal width,
        decimal height,
        decimal fontSize = 7.5M,
        bool bold = true)
    {
        if (string.IsNullOrWhiteSpace(text) || width < 1 || height < 2.5M) return;
        band.Elements.Add(new PrintLayoutElement
        {
            Name = name.Length > 40 ? name[..40] : name,
            Type = PrintElementType.Text,
            Text = text,
            LeftMm = left,
            TopMm = top,
            WidthMm = width,
            HeightMm = height,
            Style = new PrintElementStyle
            {
                FontFamily = "Arial",
                FontSize = fontSize,
                Bold = bold,
                PaddingMm = 0.15M
            }
        });
    }

    /// <summary>
    /// The RemoveAll predicate also edits each element: it moves negative positions to 0, trims
    /// width to the content edge and height to the band's bottom, then removes what is too small.
    /// Example: a 5 mm text at 20 mm in a 22 mm band is cut to 2 mm and removed, since non-line
    /// elements need 3 mm.
    /// </summary>
    private static void ClampBand(PrintLayoutBand band, decimal contentWidth)
    {
        band.Elements.RemoveAll(element =>
        {
            element.LeftMm = Math.Max(0, element.LeftMm);
            element.TopMm = Math.Max(0, element.TopMm);
            var thin = element.Type is PrintElementType.Rectangle or PrintElementType.Line;
            var minWidth = thin ? 0.2M : 1M;
            if (element.LeftMm + element.WidthMm > contentWidth)
                element.WidthMm = Math.Max(minWidth, contentWidth - element.LeftMm);
            if (element.TopMm + element.HeightMm > band.HeightMm)
                element.HeightMm = band.HeightMm - element.TopMm;
            return element.WidthMm < minWidth ||
                element.HeightMm < (thin ? 0.2M : 3M);
        });
    }

    /// <summary>
    /// Scales visible columns in proportion so they sum to the table width, and the last column
    /// absorbs the rounding remainder. Example: three 10 mm columns in a 100 mm table become 33.33
    /// each, and the last takes the spare 0.01 to reach 33.34.
    /// </summary>
    private static void FitColumns(PrintLayoutElement table)
    {
        var columns = table.Columns.Where(column => column.Visible).ToList();
        if (columns.Count == 0) return;
        var current = columns.Sum(column => column.WidthMm);
        if (current <= 0) return;
        foreach (var column in columns)
            column.WidthMm = Math.Max(0.5M, Round(column.WidthMm * table.WidthMm / current));
        var remaining = table.WidthMm - columns.Sum(column => column.WidthMm);
        columns[^1].WidthMm += remaining;
        if (columns[^1].WidthMm < 0.5M) columns[^1].WidthMm = 0.5M;
        var excess = columns.Sum(column => column.WidthMm) - table.WidthMm;
        if (excess > 0.01M)
            columns[^1].WidthMm = Math.Max(0.5M, columns[^1].WidthMm - excess);
    }

    /// <summary>
    /// A word joins the current line when its Y is within 1.8 mm of that line's first word, not of
    /// the previous word. Example: Y values 50.0, 50.9 and 51.7 form one line, and 52.0 starts the
    /// next. Each line is re-sorted by X, because the Y-first order mixes X across slightly
    /// different heights.
    /// </summary>
    private static List<List<SampleBillWord>> Lines(IReadOnlyList<SampleBillWord> words)
    {
        var lines = new List<List<SampleBillWord>>();
        foreach (var word in words.OrderBy(word => word.Ymm).ThenBy(word => word.Xmm))
        {
            if (lines.Count == 0 || Math.Abs(word.Ymm - lines[^1][0].Ymm) > 1.8M)
                lines.Add([]);
            lines[^1].Add(word);
        }
        foreach (var line in lines)
            line.Sort((left, right) => left.Xmm.CompareTo(right.Xmm));
        return lines;
    }

    /// <summary>
    /// Examples: "123A" has more digits than letters, so it is a value, while "A12B" is not.
    /// </summary>
    private static bool IsValue(string text)
    {
        var letters = text.Count(char.IsLetter);
        var digits = text.Count(char.IsDigit);
        return letters == 0 || digits > letters;
    }

    /// <summary>
    /// Examples: "No.:" becomes "no" and "GSTIN:" becomes "gstin".
    /// </summary>
    private static string Normalize(string text) =>
        new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Halves round away from zero, so 1.005 becomes 1.01 and -1.005 becomes -1.01.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keys must already be normalized, because lookup is ordinal on normalized text. Adding an
    /// existing key replaces the earlier rule.
    /// </summary>
    private static Dictionary<string, LabelRule> BuildLabels()
    {
        var map = new Dictionary<string, LabelRule>(StringComparer.Ordinal);
        void Add(string key, string binding, string caption, bool belowTable = false) =>
            map[key] = new LabelRule(key, binding, caption, belowTable);
        Add("taxinvoice", "Document.Title", "TAX INVOICE");
        Add("invoiceno", "Document.Number", "Invoice");
        Add("invoicenumber", "Document.Number", "Invoice");
        Add("billno", "Document.Number", "Invoice");
        Add("billnumber", "Document.Number", "Invoice");
        Add("invno", "Document.Number", "Invoice");
        Add("invoice", "Document.Number", "Invoice");
        Add("bill", "Document.Number", "Invoice");
        Add("date", "Document.Date", "Date");
        // Party-like labels map to the name context key, so retail bills bind the patient name
        // instead.
        Add("partyname", ContextName, "Party");
        Add("customername", ContextName, "Party");
        Add("patientname", "Patient.Name", "Patient");
        Add("patient", "Patient.Name", "Patient");
        Add("doctor", "Patient.Doctor", "Doctor");
        Add("party", ContextName, "Party");
        Add("customer", ContextName, "Party");
        Add("buyer", ContextName, "Party");
        Add("messrs", ContextName, "Party");
        Add("ms", ContextName, "Party");
        Add("name", ContextName, "Party");
        Add("gstin", ContextGstin, "GSTIN");
        Add("gstno", ContextGstin, "GSTIN");
        Add("dlno", ContextLicence, "DL");
        Add("druglicense", ContextLicence, "DL");
        Add("druglicence", ContextLicence, "DL");
        Add("mobileno", ContextPhone, "Mobile");
        Add("mobile", ContextPhone, "Mobile");
        Add("phone", ContextPhone, "Phone");
        Add("address", ContextAddress, "Address");
        Add("place", "Patient.Place", "Place");
        // The totals labels from here on are marked BelowTable, so they create fields only in the
        // totals band.
        Add("taxablevalue", "Totals.Taxable", "Taxable", true);
        Add("taxable", "Totals.Taxable", "Taxable", true);
        Add("cgst", "Totals.Cgst", "CGST", true);
        Add("sgst", "Totals.Sgst", "SGST", true);
        Add("igst", "Totals.Igst", "IGST", true);
        Add("grandtotal", "Totals.Net", "Total", true);
        Add("netamount", "Totals.Net", "Total", true);
        Add("netpayable", "Totals.Net", "Total", true);
        Add("amountinwords", "Totals.AmountInWords", "In words", true);
        Add("inwords", "Totals.AmountInWords", "In words", true);
        Add("total", "Totals.Net", "Total", true);
        // Bank name and account are skipped when bank details are already printed. All three
        // labels here bind firm fields, so all three are skipped off plain paper.
        Add("bankname", "Firm.BankName", "Bank");
        Add("accountno", "Firm.BankAccount", "Account");
        Add("ifsc", "Firm.Ifsc", "IFSC");
        return map;
    }
}
