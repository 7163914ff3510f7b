/*
 * Assembles letter-head text for a firm and derives its height, in millimetres for FastReport
 * bands and in device-independent units for WPF. BuildLines is the single source of line content:
 * firm name, address, one joined line of tax, licence and contact details, then the report title
 * and optional subtitle. The text and height methods each call it again, so measured heights
 * follow the same lines that get printed. A firm that is not configured contributes nothing, which
 * leaves only the title lines.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Builds firm letter-head strings used on FastReport pages and WPF preview.
/// </summary>
public static class ReportFirmHeaderBuilder
{
    /// <summary>Letter-head band height in millimetres (FastReport <c>ReportTitleBand</c>).</summary>
    public const float FastReportHeaderHeightMm = 28f;

    private const float FastReportLineHeightMm = 4.2f;
    private const float FastReportHeaderPaddingMm = 4f;
    private const double WpfHeaderTopPadding = 4;
    private const double WpfHeaderLineGap = 2;
    private const double WpfHeaderBottomRulePadding = 4;

    public static string BuildFastReportHeaderText(FirmPrintDetails firm, string reportTitle, string? reportSubtitle = null)
    {
        IReadOnlyList<string> lines = BuildLines(firm, reportTitle, reportSubtitle);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The name is added whenever the firm is configured, even if empty; the address and each
    /// detail are skipped when null or whitespace.
    /// </summary>
    public static IReadOnlyList<string> BuildLines(FirmPrintDetails firm, string reportTitle, string? reportSubtitle = null)
    {
        List<string> lines = [];
        if (firm.IsConfigured)
        {
            lines.Add(firm.Name);
            if (!string.IsNullOrWhiteSpace(firm.FormattedAddress))
            {
                lines.Add(firm.FormattedAddress);
            }

            // All present details share one line joined by "   |   ": GSTIN with status, PAN and a
            // mobile give three segments, and the email is added without a label.
            List<string> regulatory = [];
            if (!string.IsNullOrWhiteSpace(firm.GstNo))
            {
                string gst = "GSTIN: " + firm.GstNo;
                if (!string.IsNullOrWhiteSpace(firm.GstStatusLabel))
                {
                    gst += " (" + firm.GstStatusLabel + ")";
                }

                regulatory.Add(gst);
            }

            if (!string.IsNullOrWhiteSpace(firm.Pan))
            {
                regulatory.Add("PAN: " + firm.Pan);
            }

            if (!string.IsNullOrWhiteSpace(firm.DlNo1))
            {
                regulatory.Add("DL 1: " + firm.DlNo1);
            }

            if (!string.IsNullOrWhiteSpace(firm.DlNo2))
            {
                regulatory.Add("DL 2: " + firm.DlNo2);
            }

            if (!string.IsNullOrWhiteSpace(firm.MsmeNo))
            {
                regulatory.Add("MSME: " + firm.MsmeNo);
            }

            if (!string.IsNullOrWhiteSpace(firm.Mobile))
            {
                regulatory.Add("Phone: " + firm.Mobile);
            }

            if (!string.IsNullOrWhiteSpace(firm.Phone2))
            {
                regulatory.Add("Phone 2: " + firm.Phone2);
            }

            if (!string.IsNullOrWhiteSpace(firm.Email))
            {
                regulatory.Add(firm.Email);
            }

            if (regulatory.Count > 0)
            {
                lines.Add(string.Join("   |   ", regulatory));
            }
        }

        // The title is always added, even when empty, so every result has at least one line.
        lines.Add(reportTitle);
        if (!string.IsNullOrWhiteSpace(reportSubtitle))
        {
            lines.Add(reportSubtitle);
        }

        return lines;
    }

    /// <summary>Single-line firm identity for Excel title banner.</summary>
    public static string BuildSingleLineSummary(FirmPrintDetails firm)
    {
        // Unconfigured firms give an empty string; configured ones always include the dash
        // separator, even when the address is empty.
        if (!firm.IsConfigured)
        {
            return string.Empty;
        }

        return $"{firm.Name} — {firm.FormattedAddress}";
    }

    public static float ComputeFastReportHeaderHeightMm(FirmPrintDetails firm, string reportTitle, string? reportSubtitle = null)
    {
        IReadOnlyList<string> lines = BuildLines(firm, reportTitle, reportSubtitle);
        // Each line counts 4.2 mm, plus 4 mm padding, with the 28 mm band as the floor: five lines
        // give 25 mm, so 28 is used, and seven lines give 33.4 mm.
        float blockHeight = lines.Count * FastReportLineHeightMm + FastReportHeaderPaddingMm;
        return Math.Max(FastReportHeaderHeightMm, blockHeight);
    }

    public static double ComputeWpfHeaderHeight(
        FirmPrintDetails firm,
        string reportTitle,
        string? reportSubtitle = null,
        double headerFontScale = 1.0)
    {
        // A zero or negative scale falls back to 1, so heights cannot collapse or go negative.
        double scale = headerFontScale <= 0 ? 1.0 : headerFontScale;
        IReadOnlyList<string> lines = BuildLines(firm, reportTitle, reportSubtitle);
        double height = WpfHeaderTopPadding;
        foreach (string line in lines)
        {
            // Sizes are chosen by comparing text, so any line equal to the firm name or title
            // takes that size; these match the sizes the paginator draws with. Name, address,
            // detail line and title at scale 1 give 4 + 18.25 + 12.625 + 12.625 + 15.75 + 4 =
            // 67.25.
            double fontSize = line == firm.Name ? 13 : line == reportTitle ? 11 : 8.5;
            fontSize *= scale;
            double lineHeight = fontSize * 1.25 + WpfHeaderLineGap;
            height += lineHeight;
        }

        return height + WpfHeaderBottomRulePadding;
    }
}
