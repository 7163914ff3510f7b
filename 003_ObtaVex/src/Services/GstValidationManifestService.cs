/*
 * Records local validation details for an exported GST file in two forms: a JSON file written next
 * to the export, and a worksheet added to an open workbook. Both carry the same fixed catalog
 * version, the caller's rule ID and schema version, a generation time and a boundary note.
 */
using System;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;

namespace ObtaVex.Services;

/// <summary>
/// Writes non-authoritative, local-only sidecars and workbook metadata for GST export packets.
/// It never implies portal acceptance or filing confirmation.
/// </summary>
public static class GstValidationManifestService
{
    public static string WriteSidecar(string exportedFilePath, string ruleId, string schemaVersion, string? note = null)
    {
        // The suffix is appended to the full name, so "gstr1.xlsx" gets
        // "gstr1.xlsx.validation.json"; an existing sidecar at that path is overwritten.
        var sidecarPath = exportedFilePath + ".validation.json";
        var payload = new
        {
            catalogVersion = "2026.08.1",
            ruleId,
            schemaVersion,
            generatedAtUtc = DateTime.UtcNow,
            exportedFileName = Path.GetFileName(exportedFilePath),
            note = note ?? "Local preparation/validation evidence only; it is not GST Portal acceptance or filing confirmation."
        };
        File.WriteAllText(sidecarPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        return sidecarPath;
    }

    public static void AddWorksheet(XLWorkbook workbook, string ruleId, string schemaVersion)
    {
        // Sheet names must be unique within a workbook, so a second call on the same workbook
        // cannot add another sheet with this name.
        var ws = workbook.AddWorksheet("Validation Info");
        ws.Cell("A1").Value = "GST Validation Information";
        ws.Cell("A1").Style.Font.SetBold().Font.SetFontSize(15);
        ws.Cell("A3").Value = "Catalog version";
        ws.Cell("B3").Value = "2026.08.1";
        ws.Cell("A4").Value = "Rule ID";
        ws.Cell("B4").Value = ruleId;
        ws.Cell("A5").Value = "Schema/version";
        ws.Cell("B5").Value = schemaVersion;
        ws.Cell("A6").Value = "Generated";
        // Local time is written here, while the sidecar records UTC.
        ws.Cell("B6").Value = DateTime.Now;
        ws.Cell("B6").Style.DateFormat.Format = "dd-MM-yyyy hh:mm";
        ws.Cell("A8").Value = "Boundary";
        ws.Cell("B8").Value = "Local preparation/validation only; not GST Portal acceptance or filing confirmation.";
        ws.Cell("B8").Style.Alignment.WrapText = true;
        ws.Column(1).Width = 24;
        ws.Column(2).Width = 72;
    }
}
