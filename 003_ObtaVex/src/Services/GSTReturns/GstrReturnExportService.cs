/*
 * Turns GST return data into files at paths the caller chooses. Excel exports copy an official
 * template into place, open it with ClosedXML, let GstrExcelTemplateFillService write the figures,
 * and save it. JSON exports map the data into private payload classes and serialize them with
 * shared options. Every public method runs its synchronous file work inside Task.Run, so template
 * lookup or IO exceptions surface when the returned task is awaited. After each file is written, a
 * validation manifest sidecar keyed by rule set and schema version is written beside it, and a
 * GstrExportResult with the path, kind, format and summary is returned.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.GSTReturns;

/// <summary>
/// Compiles GST return data into offline portal formats (GSTR-1, 2, 3B, 9, 4 Annual).
/// Spreadsheet exports clone official templates from <c>Config/GST/Templates/</c>.
/// </summary>
public sealed class GstrReturnExportService : IGstrReturnExportService
{
    /// <summary>
    /// One fill service exists per export service instance, and the template lambdas below capture
    /// it even though ExportFromTemplate itself is static.
    /// </summary>
    private readonly GstrExcelTemplateFillService _templateFill = new();

    /// <summary>
    /// The summary argument is evaluated inside the Task.Run lambda before the template copy
    /// starts, using the row counts of the five GSTR-1 sections in data.
    /// </summary>
    public Task<GstrExportResult> ExportGstr1ExcelAsync(GSTR1Data data, string filePath, string? firmGstin = null, string? firmName = null)
        => Task.Run(() => ExportFromTemplate(GstTemplatePaths.Gstr1Template, filePath, wb =>
            _templateFill.FillGstr1Workbook(wb, data, firmGstin, firmName), GstReturnKind.Gstr1,
            $"B2B {data.B2B.Count}, B2CL {data.B2CLarge.Count}, B2CS {data.B2CSmall.Count}, CDN {data.CreditDebitNotes.Count}, HSN {data.HSNSummary.Count} (official template)"));

    public Task<GstrExportResult> ExportGstr1JsonAsync(GSTR1Data data, string filePath, string? firmGstin = null)
        => Task.Run(() =>
        {
            // The payload is built in memory first, so a failure while mapping rows leaves
            // whatever is at filePath untouched.
            var payload = BuildGstr1Json(data, firmGstin);
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            // WriteAllText replaces any existing file at the path, and the sidecar is written only
            // after the JSON is on disk.
            File.WriteAllText(filePath, json);
            GstValidationManifestService.WriteSidecar(filePath, "GSTR1-OFFLINE-EXPORT-v3", "GST3.2.2");
            return new GstrExportResult
            {
                FilePath = filePath,
                ReturnKind = GstReturnKind.Gstr1,
                Format = "JSON",
                Summary = $"Period {payload.Fp}, B2B {data.B2B.Count} invoices"
            };
        });

    public Task<GstrExportResult> ExportGstr3BExcelAsync(GSTR3BData data, string filePath, string? firmGstin = null, string? firmName = null)
        => Task.Run(() =>
        {
            // Follows the same copy, fill, save and sidecar sequence as ExportFromTemplate,
            // written inline with the GSTR-3B rule set and version that ExportFromTemplate's
            // switch would also pick.
            var template = GstTemplatePaths.GetTemplatePath(GstTemplatePaths.Gstr3BTemplate);
            // Copying first puts a file holding the template's sheets at the destination for
            // ClosedXML to open, and overwrite replaces any earlier export at that path.
            File.Copy(template, filePath, overwrite: true);
            using var wb = new XLWorkbook(filePath);
            _templateFill.FillGstr3BWorkbook(wb, data, firmGstin, firmName);
            // Save writes back to filePath, which is the copy, so the template file itself stays
            // unchanged.
            wb.Save();
            GstValidationManifestService.WriteSidecar(filePath, "GSTR3B-OFFLINE-EXPORT-v2", "GST3.2.2");

            return new GstrExportResult
            {
                FilePath = filePath,
                ReturnKind = GstReturnKind.Gstr3B,
                Format = "Excel",
                Summary = $"Tax payable ₹{data.TaxPayable.TotalPayable:N2} (official GSTR-3B utility template)"
            };
        });

    public Task<GstrExportResult> ExportGstr3BJsonAsync(GSTR3BData data, string filePath, string? firmGstin = null)
        => Task.Run(() =>
        {
            // Unlike GSTR-1, the 3B data object is embedded whole as Data and serialized with the
            // same camel-case options, so its own property names decide the JSON shape.
            var payload = new Gstr3BJsonRoot
            {
                Gstin = firmGstin ?? string.Empty,
                Fp = GstReturnFormatting.FormatReturnPeriod(data.ToDate),
                Version = "GST3.2.2",
                Data = data
            };
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            File.WriteAllText(filePath, json);
            GstValidationManifestService.WriteSidecar(filePath, "GSTR3B-OFFLINE-EXPORT-v2", "GST3.2.2");

            return new GstrExportResult
            {
                FilePath = filePath,
                ReturnKind = GstReturnKind.Gstr3B,
                Format = "JSON",
                Summary = $"Period {payload.Fp}, payable ₹{data.TaxPayable.TotalPayable:N2}"
            };
        });

    /// <summary>
    /// The summary counts B2B, credit/debit note and HSN rows, and the fill method receives only
    /// the data and GSTIN, not a firm name.
    /// </summary>
    public Task<GstrExportResult> ExportGstr2ExcelAsync(GSTR2Data data, string filePath, string? firmGstin = null)
        => Task.Run(() => ExportFromTemplate(GstTemplatePaths.Gstr2Template, filePath, wb =>
            _templateFill.FillGstr2B2BWorkbook(wb, data, firmGstin), GstReturnKind.Gstr2,
            $"B2B {data.B2B.Count}, CDN {data.CreditDebitNotes.Count}, HSN {data.HSNSummary.Count} (official template)"));

    /// <summary>
    /// Only the header is filled, from firmGstin and periodEnd, and the summary tells the user to
    /// finish the return in the offline tool.
    /// </summary>
    public Task<GstrExportResult> ExportGstr9ExcelAsync(DateTime periodEnd, string filePath, string? firmGstin = null)
        => Task.Run(() => ExportFromTemplate(GstTemplatePaths.Gstr9Template, filePath, wb =>
            _templateFill.FillGstr9Header(wb, firmGstin, periodEnd), GstReturnKind.Gstr9,
            $"Annual return header FY {GstReturnFormatting.FormatFinancialYear(periodEnd)} (open in offline tool to complete)"));

    public Task<GstrExportResult> ExportGstr4AnnualExcelAsync(DateTime periodEnd, string filePath, string? firmGstin = null)
        => Task.Run(() => ExportFromTemplate(GstTemplatePaths.Gstr4AnnualTemplate, filePath, wb =>
            _templateFill.FillGstr4AnnualHeader(wb, firmGstin, periodEnd), GstReturnKind.Gstr4Annual,
            $"Composition annual header FY {GstReturnFormatting.FormatFinancialYear(periodEnd)} (open in offline tool to complete)"));

    /// <summary>
    /// Shared Excel path: copy the named template over filePath, open it and fill it through the
    /// caller's delegate, save it, then write the sidecar. If the template is missing,
    /// GetTemplatePath throws before anything is copied, so no destination file is created.
    /// </summary>
    private static GstrExportResult ExportFromTemplate(
        string templateFileName,
        string filePath,
        Action<XLWorkbook> fill,
        GstReturnKind kind,
        string summary)
    {
        File.Copy(GstTemplatePaths.GetTemplatePath(templateFileName), filePath, overwrite: true);
        using var wb = new XLWorkbook(filePath);
        fill(wb);
        wb.Save();
        // GSTR-1 and GSTR-3B get fixed rule sets. Any other kind builds its rule set from its enum
        // name in upper case; for example, Gstr9 gives GSTR9-OFFLINE-EXPORT-v1 with schema
        // OFFICIAL-TEMPLATE.
        var (ruleSet, schemaVersion) = kind switch
        {
            GstReturnKind.Gstr1 => ("GSTR1-OFFLINE-EXPORT-v3", "GST3.2.2"),
            GstReturnKind.Gstr3B => ("GSTR3B-OFFLINE-EXPORT-v2", "GST3.2.2"),
            _ => ($"{kind.ToString().ToUpperInvariant()}-OFFLINE-EXPORT-v1", "OFFICIAL-TEMPLATE")
        };
        // Called after Save, so the workbook on disk is already complete when the sidecar is
        // written.
        GstValidationManifestService.WriteSidecar(filePath, ruleSet, schemaVersion);

        return new GstrExportResult
        {
            FilePath = filePath,
            ReturnKind = kind,
            Format = "Excel",
            Summary = summary
        };
    }

    /// <summary>
    /// Shared by both JSON exports: output is indented, null properties are dropped, and names are
    /// camel-cased. So Gstin is written as gstin, and a null note Inum or Ctin is left out
    /// entirely.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Maps each GSTR-1 section row for row into payload objects. Fp comes from the data's ToDate
    /// through FormatReturnPeriod, and a null firmGstin becomes an empty string.
    /// </summary>
    private static Gstr1JsonRoot BuildGstr1Json(GSTR1Data data, string? firmGstin) => new()
    {
        Gstin = firmGstin ?? string.Empty,
        Fp = GstReturnFormatting.FormatReturnPeriod(data.ToDate),
        Version = "GST3.2.2",
        Data = new Gstr1JsonData
        {
            B2B = data.B2B.Select(i => new Gstr1JsonB2B
            {
                Ctin = i.GSTIN,
                Inv = new[]
                {
                    new Gstr1JsonInvoice
                    {
                        // Dates are formatted with the invariant culture as two-digit day,
                        // two-digit month and four-digit year joined by hyphens, regardless of the
                        // machine's regional settings.
                        Inum = i.InvoiceNo,
                        Idt = i.InvoiceDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                        Val = i.InvoiceValue,
                        Pos = i.PlaceOfSupply,
                        Rchrg = "N",
                        InvTyp = "R",
                        Itms = new[]
                        {
                            new Gstr1JsonItem
                            {
                                // Every B2B row becomes its own entry holding exactly one invoice
                                // with one item numbered 1. Two rows for the same GSTIN therefore
                                // produce two separate entries rather than one grouped entry.
                                Num = 1,
                                ItmDet = new Gstr1JsonItemDetail
                                {
                                    Rt = i.GSTRate,
                                    Txval = i.TaxableAmount,
                                    Camt = i.CGSTAmount,
                                    Samt = i.SGSTAmount,
                                    Iamt = i.IGSTAmount,
                                    Csamt = i.CessAmount
                                }
                            }
                        }
                    }
                }
            }).ToList(),
            B2Cl = data.B2CLarge.Select(i => new Gstr1JsonB2Cl
            {
                Inum = i.InvoiceNo,
                Idt = i.InvoiceDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                Val = i.InvoiceValue,
                Pos = i.PlaceOfSupply,
                Rt = i.GSTRate,
                Txval = i.TaxableAmount,
                Iamt = i.IGSTAmount,
                Csamt = i.CessAmount
            }).ToList(),
            B2Cs = data.B2CSmall.Select(i => new Gstr1JsonB2Cs
            {
                Typ = "OE",
                Pos = i.PlaceOfSupply,
                Rt = i.GSTRate,
                Txval = i.TaxableAmount,
                Camt = i.CGSTAmount,
                Samt = i.SGSTAmount,
                Iamt = i.IGSTAmount,
                Csamt = i.CessAmount
            }).ToList(),
            Cdnr = data.CreditDebitNotes.Select(n => new Gstr1JsonCdn
            {
                NtNum = n.NoteNo,
                NtDt = n.NoteDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                Ntty = GstReturnFormatting.FormatNoteType(n.NoteType),
                Inum = n.OriginalInvoiceNo,
                Val = n.NoteValue,
                Txval = n.TaxableAmount,
                Camt = n.CGSTAmount,
                Samt = n.SGSTAmount,
                Iamt = n.IGSTAmount,
                Csamt = n.CessAmount,
                Ctin = n.GSTIN
            }).ToList(),
            Hsn = data.HSNSummary.Select(h => new Gstr1JsonHsn
            {
                HsnSc = h.HSNCode,
                Desc = h.Description,
                Uqc = h.UQC,
                Qty = h.TotalQuantity,
                Txval = h.TaxableValue,
                Iamt = h.IGSTAmount,
                Camt = h.CGSTAmount,
                Samt = h.SGSTAmount,
                Csamt = h.CessAmount
            }).ToList(),
            DocIssue = data.DocumentSummary.Select(d => new Gstr1JsonDoc
            {
                DocTyp = d.DocumentType,
                Docs = new[]
                {
                    new Gstr1JsonDocRange
                    {
                        // Each document summary row yields a single range that carries its from
                        // and to numbers and its issued, cancelled and net counts unchanged.
                        From = d.FromNumber,
                        To = d.ToNumber,
                        Totnum = d.TotalIssued,
                        Cancel = d.Cancelled,
                        NetIssue = d.NetIssued
                    }
                }
            }).ToList()
        }
    };

    /// <summary>
    /// The private payload classes only fix the JSON shape. Their property defaults matter only for
    /// members left unset, and BuildGstr1Json sets all of them.
    /// </summary>
    private sealed class Gstr1JsonRoot
    {
        public string Gstin { get; set; } = string.Empty;
        public string Fp { get; set; } = string.Empty;
        public string Version { get; set; } = "GST3.2.2";
        public Gstr1JsonData Data { get; set; } = new();
    }

    /// <summary>
    /// Wraps the 3B data with the same header fields as the GSTR-1 root, and ExportGstr3BJsonAsync
    /// replaces the default new data object.
    /// </summary>
    private sealed class Gstr3BJsonRoot
    {
        public string Gstin { get; set; } = string.Empty;
        public string Fp { get; set; } = string.Empty;
        public string Version { get; set; } = "GST3.2.2";
        public GSTR3BData Data { get; set; } = new();
    }

    private sealed class Gstr1JsonData
    {
        public List<Gstr1JsonB2B> B2B { get; set; } = new();
        public List<Gstr1JsonB2Cl> B2Cl { get; set; } = new();
        public List<Gstr1JsonB2Cs> B2Cs { get; set; } = new();
        public List<Gstr1JsonCdn> Cdnr { get; set; } = new();
        public List<Gstr1JsonHsn> Hsn { get; set; } = new();
        public List<Gstr1JsonDoc> DocIssue { get; set; } = new();
    }

    private sealed class Gstr1JsonB2B
    {
        public string Ctin { get; set; } = string.Empty;
        public Gstr1JsonInvoice[] Inv { get; set; } = Array.Empty<Gstr1JsonInvoice>();
    }

    private sealed class Gstr1JsonInvoice
    {
        public string Inum { get; set; } = string.Empty;
        public string Idt { get; set; } = string.Empty;
        public decimal Val { get; set; }
        public string Pos { get; set; } = string.Empty;
        public string Rchrg { get; set; } = "N";
        public string InvTyp { get; set; } = "R";
        public Gstr1JsonItem[] Itms { get; set; } = Array.Empty<Gstr1JsonItem>();
    }

    private sealed class Gstr1JsonItem
    {
        public int Num { get; set; }
        public Gstr1JsonItemDetail ItmDet { get; set; } = new();
    }

    private sealed class Gstr1JsonItemDetail
    {
        public decimal Rt { get; set; }
        public decimal Txval { get; set; }
        public decimal Camt { get; set; }
        public decimal Samt { get; set; }
        public decimal Iamt { get; set; }
        public decimal Csamt { get; set; }
    }

    private sealed class Gstr1JsonB2Cl
    {
        public string Inum { get; set; } = string.Empty;
        public string Idt { get; set; } = string.Empty;
        public decimal Val { get; set; }
        public string Pos { get; set; } = string.Empty;
        public decimal Rt { get; set; }
        public decimal Txval { get; set; }
        /// <summary>
        /// B2CL rows carry only Iamt and Csamt amounts, with no Camt or Samt fields, unlike B2CS
        /// rows.
        /// </summary>
        public decimal Iamt { get; set; }
        public decimal Csamt { get; set; }
    }

    private sealed class Gstr1JsonB2Cs
    {
        public string Typ { get; set; } = "OE";
        public string Pos { get; set; } = string.Empty;
        public decimal Rt { get; set; }
        public decimal Txval { get; set; }
        public decimal Camt { get; set; }
        public decimal Samt { get; set; }
        public decimal Iamt { get; set; }
        public decimal Csamt { get; set; }
    }

    private sealed class Gstr1JsonCdn
    {
        public string NtNum { get; set; } = string.Empty;
        public string NtDt { get; set; } = string.Empty;
        public string Ntty { get; set; } = "C";
        /// <summary>
        /// Nullable, so with the shared options a note without an original invoice number or
        /// counterpart GSTIN leaves these keys out.
        /// </summary>
        public string? Inum { get; set; }
        public decimal Val { get; set; }
        public decimal Txval { get; set; }
        public decimal Camt { get; set; }
        public decimal Samt { get; set; }
        public decimal Iamt { get; set; }
        public decimal Csamt { get; set; }
        public string? Ctin { get; set; }
    }

    private sealed class Gstr1JsonHsn
    {
        public string HsnSc { get; set; } = string.Empty;
        /// <summary>
        /// Left out of the JSON when the HSN row has no description.
        /// </summary>
        public string? Desc { get; set; }
        public string Uqc { get; set; } = string.Empty;
        public decimal Qty { get; set; }
        public decimal Txval { get; set; }
        public decimal Iamt { get; set; }
        public decimal Camt { get; set; }
        public decimal Samt { get; set; }
        public decimal Csamt { get; set; }
    }

    private sealed class Gstr1JsonDoc
    {
        public string DocTyp { get; set; } = string.Empty;
        public Gstr1JsonDocRange[] Docs { get; set; } = Array.Empty<Gstr1JsonDocRange>();
    }

    private sealed class Gstr1JsonDocRange
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public int Totnum { get; set; }
        public int Cancel { get; set; }
        public int NetIssue { get; set; }
    }
}
