/*
 * Prints or exports to PDF a batch of transaction documents, and builds the data and layouts that
 * bills use. PrintMany and ExportPdf loop over document ids and hand each one to TryOutput.
 * TryOutput loads the bundle, runs the output callback, and updates shared counters and the first
 * error message through ref parameters. A bundle carries either a paginator rendered from an
 * imported template (attached by TryApplyImportedTemplate through CopyWithImportedTemplate) or a
 * built-in FlowDocument. BuildTemplateData maps firm, party, header and lines into the template
 * contract. BuildTradeFullPageDocument stacks card-wrapped blocks into a full-page trade bill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Printing;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Sets up one PrintDialog and reuses it for every document in the list, then returns how many
    /// printed and how many failed. An empty list returns at once without touching printer settings
    /// or showing a dialog.
    /// </summary>
    public TransactionMultiPrintOutcome PrintMany(string screenKey, IReadOnlyList<int> documentIds)
    {
        if (documentIds.Count == 0)
            return new TransactionMultiPrintOutcome { Message = "No documents matched the filter." };

        // Settings are read once here, so every document in the batch gets the same copy count and
        // printer choice.
        var p = _printerSettings.GetSettings();
        var dlg = new PrintDialog();
        _printerSettings.ConfigurePrintDialog(dlg);
        // The ticket is created if it is missing, and the copy count is clamped to 1..99 (0
        // becomes 1, 150 becomes 99). Any exception here is swallowed, so printing goes on with
        // whatever copy count the dialog already has.
        try
        {
            dlg.PrintTicket ??= new PrintTicket();
            dlg.PrintTicket.CopyCount = System.Math.Clamp(p.Copies, 1, 99);
        }
        catch { /* printer may not support ticket */ }
        // The dialog is shown only when settings ask for it. Cancelling returns before any
        // document is loaded, so nothing is counted as printed or failed.
        if (p.AskPrinterEachTime && dlg.ShowDialog() != true)
            return new TransactionMultiPrintOutcome { Cancelled = true, Message = "Print cancelled." };
        // When neither the settings nor the dialog picked a queue, the local default queue is
        // used.
        if (dlg.PrintQueue == null)
        {
            var srv = new LocalPrintServer();
            dlg.PrintQueue = srv.DefaultPrintQueue;
        }

        var printed = 0;
        var failed = 0;
        string? firstError = null;
        foreach (var id in documentIds)
        {
            // countAsPrint is true, so each document that prints without throwing also increments
            // its stored print count.
            TryOutput(screenKey, id, bundle =>
            {
                if (bundle.ImportedPaginator is not null)
                {
                    // The page size is the template's own size when it has one. Otherwise each
                    // dimension falls back separately: the dialog's printable area if it is
                    // positive, else A4.
                    var pageSize = bundle.ImportedPageSize ?? new Size(
                        dlg.PrintableAreaWidth > 0 ? dlg.PrintableAreaWidth : A4WidthDip,
                        dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : A4HeightDip);
                    // The paginator is prepared for the chosen size before it is sent to the
                    // printer.
                    ReportPrintPaginationHelper.Prepare(bundle.ImportedPaginator, pageSize);
                    dlg.PrintDocument(bundle.ImportedPaginator, bundle.Description);
                    return;
                }

                // A failed result is turned into an exception so that TryOutput counts the
                // document as failed and can record its message.
                var printResult = PrintPrepared(dlg, bundle.Document, bundle.Description, bundle.Format);
                if (!printResult.Success)
                    throw new InvalidOperationException(printResult.ErrorMessage ?? "Print failed.");
            }, countAsPrint: true, ref printed, ref failed, ref firstError);
        }

        // Message carries only the first error, and it is null when every document succeeded.
        return new TransactionMultiPrintOutcome { Printed = printed, Failed = failed, Message = firstError };
    }

    /// <summary>
    /// Collects the pages of all matching documents, in list order, into a single PDF file at
    /// outputPath.
    /// </summary>
    public TransactionMultiPrintOutcome ExportPdf(string screenKey, IReadOnlyList<int> documentIds, string outputPath)
    {
        if (documentIds.Count == 0)
            return new TransactionMultiPrintOutcome { Message = "No documents matched the filter." };

        // A bare file name has no directory part, so in that case nothing is created and the file
        // goes to the current directory.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        var printed = 0;
        var failed = 0;
        string? firstError = null;

        // One PdfDocument gathers the pages from every id. It is written out only after the loop,
        // and only if it has pages.
        using var document = new PdfSharp.Pdf.PdfDocument();

        foreach (var id in documentIds)
        {
            // countAsPrint is false, so exporting leaves print counts alone, though the printed
            // counter still tallies exported documents.
            TryOutput(screenKey, id, bundle =>
            {
                if (bundle.ImportedPaginator is not null)
                {
                    // Template pages use the template's size, or A4 if it has none. The printer's
                    // printable area plays no part here.
                    var pageSize = bundle.ImportedPageSize ?? new Size(A4WidthDip, A4HeightDip);
                    ReportWpfPdfExporter.AppendPages(document, bundle.ImportedPaginator, pageSize);
                    return;
                }

                // The built-in layout is forced to A4 first, so the page size passed below is read
                // back from the document after that layout.
                ApplyBillPageLayout(bundle.Document, bundle.Format, A4WidthDip, A4HeightDip);
                var paginator = ((IDocumentPaginatorSource)bundle.Document).DocumentPaginator;
                ReportWpfPdfExporter.AppendPages(document, paginator,
                    new Size(bundle.Document.PageWidth, bundle.Document.PageHeight));
            }, countAsPrint: false, ref printed, ref failed, ref firstError);
        }

        // When every document failed or yielded no pages, no file is saved and Printed stays at 0.
        if (document.PageCount == 0)
            return new TransactionMultiPrintOutcome { Failed = failed, Message = firstError ?? "PDF export produced no pages." };

        document.Save(outputPath);
        return new TransactionMultiPrintOutcome { Printed = printed, Failed = failed, PdfPath = outputPath, Message = firstError };
    }

    /// <summary>
    /// Runs a single document through the pipeline. It fetches the bundle, calls output, and
    /// updates the caller's counters. firstError uses ??=, so only the earliest message is kept. A
    /// bundle that is not successful counts as failed without output ever being called.
    /// </summary>
    private bool TryOutput(
        string screenKey,
        int documentId,
        Action<BillDocumentBundle> output,
        bool countAsPrint,
        ref int printed,
        ref int failed,
        ref string? firstError)
    {
        try
        {
            // A load failure reported in the bundle and an exception thrown by the loader both end
            // as failed++, in different branches.
            var bundle = GetDocumentBundle(screenKey, documentId);
            if (!bundle.Success)
            {
                failed++;
                firstError ??= bundle.ErrorMessage ?? "Print failed.";
                return false;
            }

            output(bundle);
            // The print count is updated only after output returned normally.
            if (countAsPrint)
                DocumentPrintCountService.TryIncrement(screenKey, documentId, bundle.DocumentNo);

            printed++;
            return true;
        }
        catch (Exception ex)
        {
            failed++;
            firstError ??= ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Tries to render the bill with an imported declarative template. It returns the legacy bundle
    /// unchanged when the resolver selects the built-in format, when no imported template is
    /// available, or when building, rendering or copying throws.
    /// </summary>
    private BillDocumentBundle TryApplyImportedTemplate(
        BillDocumentBundle legacyBundle,
        ObtaVex.Printing.Contracts.PrintDocumentType documentType,
        ObtaVex.Printing.Contracts.PrintTradeMode tradeMode,
        FirmPrintDetails firm,
        Party party,
        DocumentPrintHeader header,
        IReadOnlyList<BillPrintLine> lines,
        decimal subTotal,
        decimal discount,
        decimal gstAmount,
        decimal netTotal)
    {
        try
        {
            var resolution = _templateResolver.Resolve(documentType, tradeMode);
            // Both conditions lead to the built-in layout, so a resolution that has a template but
            // still asks for the built-in format keeps the legacy output.
            if (resolution.UseBuiltInFormat || resolution.ImportedTemplate is null)
                return legacyBundle;

            var data = BuildTemplateData(
                documentType,
                tradeMode,
                firm,
                party,
                header,
                legacyBundle,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal);
            // The rendered paginator and page size are copied onto a new bundle, so the legacy
            // bundle itself is not changed.
            var rendered = _declarativeRenderer.Render(resolution.ImportedTemplate, data);
            return CopyWithImportedTemplate(
                legacyBundle,
                rendered.Paginator,
                rendered.PageSize,
                resolution.ImportedTemplate.Manifest.Name,
                resolution.ImportedTemplate.Manifest.TemplateVersion);
        }
        catch (Exception)
        {
            // Every exception is discarded here, so a broken template quietly falls back to the
            // built-in bill.
            return legacyBundle;
        }
    }

    /// <summary>
    /// Maps the bill's models into the template contract. Serial numbers, per-line CGST/SGST/IGST,
    /// the tax summary rows and several totals are derived here rather than copied.
    /// </summary>
    private static ObtaVex.Printing.Contracts.BillPrintData BuildTemplateData(
        ObtaVex.Printing.Contracts.PrintDocumentType documentType,
        ObtaVex.Printing.Contracts.PrintTradeMode tradeMode,
        FirmPrintDetails firm,
        Party party,
        DocumentPrintHeader? header,
        BillDocumentBundle bundle,
        IReadOnlyList<BillPrintLine> lines,
        decimal subTotal,
        decimal discount,
        decimal gstAmount,
        decimal netTotal)
    {
        // SerialNumber comes from the list position, so the first line is 1. For non-retail trade
        // modes, RateIncludingTax adds GST to the rate: 100 at 12% becomes 112.
        var printLines = lines.Select((line, index) =>
        {
            // When the header is null, the line is treated as intra-state.
            var itemGst = ResolveTemplateGst(line.GstAmount, line.Cgst, line.Sgst, line.Igst,
                header?.IsInterState == true);
            return new ObtaVex.Printing.Contracts.BillLinePrintData
            {
                SerialNumber = index + 1,
                ProductId = line.ProductId,
                ProductName = line.Description,
                ProductCode = line.ProductCode,
                Ptr = line.Ptr,
                RateIncludingTax = tradeMode == ObtaVex.Printing.Contracts.PrintTradeMode.Retail
                    ? line.Rate
                    : line.Rate * (1 + line.GstRate / 100m),
                Pack = line.Pack,
                Company = line.Manufacturer,
                Hsn = line.HsnCode,
                Batch = line.Batch,
                Expiry = line.Expiry,
                Quantity = line.Qty,
                FreeQuantity = line.FreeQty,
                Unit = line.UnitName,
                Mrp = line.Mrp,
                Rate = line.Rate,
                DiscountPercent = line.Discount1Percent,
                DiscountAmount = line.TotalDiscountAmount,
                TaxableAmount = line.TaxableAmount,
                GstPercent = line.GstRate,
                GstAmount = line.GstAmount,
                Cgst = itemGst.Cgst,
                Sgst = itemGst.Sgst,
                Igst = itemGst.Igst,
                Amount = line.LineTotal,
                Scheme = line.SchemeQty > 0 ? line.SchemeQty.ToString("0.##") : line.FreeDisplay
            };
        }).ToList();

        // Lines are grouped by GST rate in ascending order. Lines at 5%, 12% and 5% give two rows,
        // 5% then 12%, each summing its taxable and GST amounts.
        var taxRows = lines.GroupBy(line => line.GstRate).OrderBy(group => group.Key)
            .Select(group => new ObtaVex.Printing.Contracts.TaxSummaryPrintData
            {
                GstPercent = group.Key,
                TaxableAmount = group.Sum(line => line.TaxableAmount),
                GstAmount = group.Sum(line => line.GstAmount)
            }).ToList();

        // Ship-to uses the header's values as soon as any one of its four fields is non-blank, and
        // then ignores the party entirely. Otherwise it repeats the party's name, address, city
        // and GSTIN.
        var shipToDiffers = !string.IsNullOrWhiteSpace(header?.ShipToName)
                            || !string.IsNullOrWhiteSpace(header?.ShipToAddress)
                            || !string.IsNullOrWhiteSpace(header?.ShipToGstin)
                            || !string.IsNullOrWhiteSpace(header?.ShipToPlace);
        // Taxable, CGST, SGST and IGST are summed from the mapped lines. Adjustments is what is
        // left of the net after those amounts: net 1120, taxable 1000, GST 120 and round-off 0
        // give 0. TaxSummaryText writes one fixed-width row per rate, joined with newlines.
        return new ObtaVex.Printing.Contracts.BillPrintData
        {
            DocumentType = documentType,
            TradeMode = tradeMode,
            Firm = new ObtaVex.Printing.Contracts.FirmPrintData
            {
                Name = firm.Name,
                Address = firm.FormattedAddress,
                City = firm.CityName,
                State = firm.StateName,
                PinCode = firm.Pin,
                Phone = firm.Phone2,
                Mobile = firm.Mobile,
                Email = firm.Email,
                Gstin = firm.GstNo,
                Pan = firm.Pan,
                DrugLicense1 = firm.DlNo1,
                DrugLicense2 = firm.DlNo2,
                Fssai = firm.FssaiNo,
                BankName = firm.BankName,
                BankAccount = firm.BankAccountNo,
                Ifsc = firm.BankIfsc,
                Logo = TryReadLogo(firm.LogoPath)
            },
            Party = new ObtaVex.Printing.Contracts.PartyPrintData
            {
                Id = party?.Id ?? 0,
                Code = party?.Code,
                Name = FirstNonEmpty(party?.PrintName, party?.Name),
                Address = JoinAddress(party),
                City = party?.City?.Name,
                State = party?.State?.Name,
                PinCode = party?.PinCode,
                Gstin = party?.GSTIN,
                DrugLicense = FirstNonEmpty(party?.DrugLicenseNumber, party?.DrugLicenseNumber2),
                Mobile = FirstNonEmpty(party?.Mobile, party?.Phone1, party?.Phone),
                Email = party?.Email,
                Area = party?.Area?.Name,
                Route = party?.Root?.Name
            },
            ShipTo = new ObtaVex.Printing.Contracts.PartyPrintData
            {
                Name = shipToDiffers ? header?.ShipToName : FirstNonEmpty(party?.PrintName, party?.Name),
                Address = shipToDiffers ? header?.ShipToAddress : JoinAddress(party),
                City = shipToDiffers ? header?.ShipToPlace : party?.City?.Name,
                Gstin = shipToDiffers ? header?.ShipToGstin : party?.GSTIN
            },
            Patient = new ObtaVex.Printing.Contracts.PatientPrintData
            {
                Code = header?.PatientCode,
                Name = header?.PatientName,
                Mobile = header?.PatientMobile,
                Place = header?.PatientPlace,
                Doctor = header?.DoctorName
            },
            Document = new ObtaVex.Printing.Contracts.DocumentHeaderPrintData
            {
                Title = bundle.DocumentTitle,
                Number = bundle.DocumentNo,
                Date = bundle.DocumentDate,
                DueDate = header?.DueDate,
                ReferenceNumber = header?.PartyBillNo,
                ReferenceDate = header?.PartyBillDate,
                OrderNumber = header?.OrderNo,
                ChallanNumber = header?.ChallanNo,
                PaymentMode = header?.BillType,
                Transport = FirstNonEmpty(header?.Transport, header?.DispatchThrough),
                PlaceOfSupply = party?.State?.Name
            },
            Lines = printLines,
            Taxes = taxRows,
            Totals = new ObtaVex.Printing.Contracts.BillTotalsPrintData
            {
                Gross = subTotal,
                Discount = discount,
                Taxable = printLines.Sum(line => line.TaxableAmount),
                Gst = gstAmount,
                Cgst = printLines.Sum(line => line.Cgst),
                Sgst = printLines.Sum(line => line.Sgst),
                Igst = printLines.Sum(line => line.Igst),
                RoundOff = header?.RoundingAmount ?? 0,
                Adjustments = netTotal - printLines.Sum(line => line.TaxableAmount) - gstAmount - (header?.RoundingAmount ?? 0),
                TaxSummaryText = string.Join('\n', taxRows.Select(t => $"{t.GstPercent,5:0.##}% {t.TaxableAmount,16:N2} {t.GstAmount,14:N2}")),
                Net = netTotal,
                AmountInWords = ToIndianCurrencyWords(netTotal) + " Rupees Only"
            },
            Compliance = new ObtaVex.Printing.Contracts.CompliancePrintData
            {
                Irn = header?.Irn,
                AckNumber = header?.AckNo,
                AckDate = header?.AckDate,
                SignedQr = header?.SignedQr,
                EWayBillNumber = header?.EwayBillNo,
                EWayBillDate = header?.EwayBillDate,
                EWayBillValidUntil = header?.EwayValidUpto
            },
            AdditionalFields = new Dictionary<string, string?>
            {
                ["Document.Remarks"] = header?.Remarks,
                ["Document.Remark1"] = header?.Remark1,
                ["Document.Remark2"] = header?.Remark2,
                ["Document.OrderedBy"] = header?.OrderedBy
            }
        };
    }

    /// <summary>
    /// Fills in the GST split for a line that has only a total.
    /// </summary>
    private static (decimal Cgst, decimal Sgst, decimal Igst) ResolveTemplateGst(
        decimal gst,
        decimal cgst,
        decimal sgst,
        decimal igst,
        bool interState)
    {
        // An existing split is kept whenever any part is non-zero, and a zero total returns the
        // parts as given.
        if (cgst != 0 || sgst != 0 || igst != 0 || gst == 0)
            return (cgst, sgst, igst);
        // For inter-state supply the whole amount goes to IGST.
        if (interState)
            return (0, 0, gst);
        // Otherwise the total is halved and rounded to two decimals away from zero, and SGST takes
        // the remainder so the parts add up exactly. For 10.05 the half is 5.025, so CGST is 5.03
        // and SGST is 5.02.
        var half = decimal.Round(gst / 2, 2, MidpointRounding.AwayFromZero);
        return (half, gst - half, 0);
    }

    /// <summary>
    /// Builds a new bundle that copies every legacy field, including the FlowDocument, and adds the
    /// imported paginator, page size, template name and version. Callers choose the imported path
    /// by checking ImportedPaginator.
    /// </summary>
    private static BillDocumentBundle CopyWithImportedTemplate(
        BillDocumentBundle source,
        DocumentPaginator paginator,
        Size pageSize,
        string templateName,
        int templateVersion) =>
        new()
        {
            Document = source.Document,
            Format = source.Format,
            Description = source.Description,
            DocumentNo = source.DocumentNo,
            DocumentTitle = source.DocumentTitle,
            DocumentDate = source.DocumentDate,
            PartyEmail = source.PartyEmail,
            PartyMobile = source.PartyMobile,
            PartyName = source.PartyName,
            RecipientCity = source.RecipientCity,
            PartyId = source.PartyId,
            IsRetailDocument = source.IsRetailDocument,
            ExportLines = source.ExportLines,
            SubTotal = source.SubTotal,
            Discount = source.Discount,
            GstAmount = source.GstAmount,
            NetTotal = source.NetTotal,
            ImportedPaginator = paginator,
            ImportedPageSize = pageSize,
            ImportedTemplateName = templateName,
            ImportedTemplateVersion = templateVersion
        };

    /// <summary>
    /// Returns null for a blank path, a missing file, or any read error, so a bad logo setting
    /// never stops the bill.
    /// </summary>
    private static byte[]? TryReadLogo(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
            return null;
        try
        {
            return File.Exists(logoPath) ? File.ReadAllBytes(logoPath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins the non-blank address fields with ", ". Duplicates are removed case-insensitively
    /// before trimming, so two values that differ only in surrounding spaces both remain. A party
    /// with no address gives an empty string, not null.
    /// </summary>
    private static string? JoinAddress(Party? party)
    {
        if (party is null)
            return null;
        var parts = new[] { party.Address, party.AddressLine1, party.AddressLine2, party.AddressLine3 }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(value => value!.Trim());
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Both enum members count as the trade full-page layout.
    /// </summary>
    private static bool IsTradeFullPageFormat(DocumentPrintFormat format)
        => format is DocumentPrintFormat.GeneralTradeFullPage or DocumentPrintFormat.GenerateTradeFullPage;

    /// <summary>
    /// Stacks card-wrapped blocks in this order: firm header, party, optional e-invoice details,
    /// line grid, GST summary, declaration and footer.
    /// </summary>
    private static FlowDocument BuildTradeFullPageDocument(
        FirmPrintDetails firm,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        Party? party,
        IReadOnlyList<BillPrintLine> lines,
        decimal subTotal,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        DocumentPrintFormat format,
        DocumentPrintHeader? header,
        IReadOnlyList<SalesInvoiceCreditAdjustment>? creditAdjustments = null)
    {
        // A null list of credit adjustments is treated as empty.
        var credits = creditAdjustments ?? Array.Empty<SalesInvoiceCreditAdjustment>();
        var document = CreateBaseDocument(format);

        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, format)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, format)));
        // The compliance block appears only when the header has e-invoice details.
        if (HasEInvoiceComplianceDetails(header))
            document.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header)));
        // Only GeneralTradeFullPage gets the 11-column grid, and other formats get the quotation
        // grid. The minimum row count takes into account the credits whose adjusted amount is
        // positive.
        if (format == DocumentPrintFormat.GeneralTradeFullPage)
            document.Blocks.Add(WrapInCard(BuildGeneralTradeLineTable(lines, MinimumRowsFor(format, header, party, credits.Count(a => a.AdjustedAmount > 0)), format)));
        else
            document.Blocks.Add(WrapInCard(BuildQuotationLineTable(lines, MinimumRowsFor(format, header, party, credits.Count(a => a.AdjustedAmount > 0)), format)));
        document.Blocks.Add(WrapInCard(BuildGstSummaryTable(lines, gstAmount, format)));
        document.Blocks.Add(WrapInCard(BuildDeclarationBlock(firm, documentTitle, header, format)));
        document.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, subTotal, discount, gstAmount, netTotal, netTotal, credits, format)));

        return document;
    }

    /// <summary>
    /// Wholesale / general-trade sales-invoice item grid (11 columns).
    /// Header: Sr · Product Name · Pack · Qty · Rate · MRP · Disc1 · Disc2 · Taxable Amount · GST% · Amount.
    /// </summary>
    private static Table BuildGeneralTradeLineTable(
        IReadOnlyList<BillPrintLine> lines,
        int minimumRows = 14,
        DocumentPrintFormat? format = null)
    {
        // A null format falls back to the general-trade layout for its typography.
        var f = format ?? DocumentPrintFormat.GeneralTradeFullPage;
        var typo = BillPrintTypography.For(f);
        // Both arrays hold 11 entries, one per column in header order, and must stay in step with
        // the header labels and the row builder.
        int[] columnLimits = { 4, 36, 8, 7, 9, 9, 6, 6, 11, 6, 11 };
        double[] columnWeights = { 0.45, 2.8, 0.7, 0.55, 0.7, 0.7, 0.5, 0.5, 0.9, 0.5, 0.9 };

        var table = new Table { CellSpacing = 0, FontSize = typo.GridDataFontSize };
        // Star widths share the width in proportion, so Product Name (2.8) is about six times as
        // wide as Sr (0.45).
        foreach (var weight in columnWeights)
            table.Columns.Add(new TableColumn { Width = new GridLength(weight, GridUnitType.Star) });

        var header = new TableRowGroup();
        // Most labels pass through the configurable heading map, while Sr, Disc1, Disc2 and GST%
        // are fixed.
        header.Rows.Add(TableHeaderRow(typo.GridHeaderFontSize, columnLimits,
            "Sr",
            InventoryLabelSettings.MapHeading("Product Name"),
            InventoryLabelSettings.MapHeading("Pack"),
            InventoryLabelSettings.MapHeading("Qty"),
            InventoryLabelSettings.MapHeading("Rate"),
            InventoryLabelSettings.MapHeading("MRP"),
            "Disc1",
            "Disc2",
            InventoryLabelSettings.MapHeading("Taxable Amount"),
            "GST%",
            InventoryLabelSettings.MapHeading("Amount")));
        table.RowGroups.Add(header);

        var body = new TableRowGroup();
        // The lambda captures sr and pre-increments it, so numbering starts at 1 and only rows
        // built by the line factory take a number. The Return Items heading row takes none.
        var sr = 0;
        AppendLinesWithReturnSection(body, lines,
            line => CreateGeneralTradeLineRow(++sr, line, typo, columnLimits),
            () => CreateSectionHeadingRow("Return Items", columnLimits.Length, typo.GridHeaderFontSize));
        // The padding is based on lines.Count: with a minimum of 14 and 5 lines, 9 blank rows are
        // added. When there are more lines than the minimum, none are added.
        var emptyRowsNeeded = Math.Max(0, minimumRows - lines.Count);
        for (var i = 0; i < emptyRowsNeeded; i++)
            body.Rows.Add(CreateEmptyDetailedLineRow(typo, columnLimits.Length));
        table.RowGroups.Add(body);
        return table;
    }
}
