/*
 * Describes one count row for the dashboard's master list and writes a list of such rows to an
 * Excel workbook with ClosedXML. The record derives display strings and an inactive count from
 * Total and the nullable Active. SaveExcel writes a title block in rows 1 to 3 and headers in row
 * 5, then one item per row from row 6. It then adds a filter, frozen rows, column widths and a
 * number format before saving to the given path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace ObtaVex.Services
{
    /// <summary>One row of the curated master strip.
    /// Active is nullable: not every master has an active flag, and
    /// such a row shows "—".</summary>
    public sealed record DashboardMasterStat(
        string Group,
        string Name,
        int Total,
        int? Active,
        // Optional drilldown target.
        string ActionId = null)
    {
        public string ActiveDisplay => Active?.ToString("N0") ?? "—";
        /// <summary>
        /// Inactive is Total minus Active, so Total 120 with Active 95 displays "25".
        /// </summary>
        public string InactiveDisplay => Active is null ? "—" : (Total - Active.Value).ToString("N0");
        /// <summary>
        /// Returns 0 instead of a dash when Active is null, so callers needing a dash use
        /// InactiveDisplay.
        /// </summary>
        public int Inactive => Active is null ? 0 : Total - Active.Value;
        public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
    }

    // ─── master counts export ──────────────────────────────────────────────

    public static class DashboardMasterExport
    {
        public static void SaveExcel(
            IEnumerable<DashboardMasterStat> rows, DateTime snapshot, string path)
        {
            // Listing the rows once lets the loop use Count and indexing without enumerating the
            // source again.
            var list = rows.ToList();
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Masters");

            ws.Cell(1, 1).Value = "Master Statistics";
            ws.Range(1, 1, 1, 5).Merge().Style.Font.SetBold().Font.SetFontSize(16);
            ws.Cell(2, 1).Value = $"Snapshot: {snapshot:dd MMM yyyy HH:mm}";
            // "—" in the active/open column means the master genuinely
            // has no such field — worth stating once, in the export.
            ws.Cell(3, 1).Value =
                "— indicates this master has no active-status field; cheque books use open/closed.";
            ws.Range(3, 1, 3, 5).Merge();

            string[] headers = ["Group", "Master", "Total", "Active / Open", "Inactive / Closed"];
            for (int i = 0; i < headers.Length; i++)
                ws.Cell(5, i + 1).Value = headers[i];
            var hdr = ws.Range(5, 1, 5, 5);
            hdr.Style.Font.SetBold();
            hdr.Style.Fill.SetBackgroundColor(XLColor.FromHtml("#173A55"));
            hdr.Style.Font.SetFontColor(XLColor.White);

            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                // Data starts below the header row 5, so item 0 lands on row 6.
                int row = i + 6;
                ws.Cell(row, 1).Value = r.Group;
                ws.Cell(row, 2).Value = r.Name;
                ws.Cell(row, 3).Value = r.Total;
                // With no Active value, columns 4 and 5 stay empty in the sheet instead of showing
                // a dash.
                if (r.Active is int a) { ws.Cell(row, 4).Value = a; ws.Cell(row, 5).Value = r.Inactive; }
                // Odd indices shade every second data row, starting with row 7.
                if (i % 2 == 1)
                    ws.Range(row, 1, row, 5).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#F3F7FB"));
            }

            // The last data row is Count + 5, so 3 rows end at row 8; an empty list still gives
            // row 6.
            int last = Math.Max(6, list.Count + 5);
            ws.Range(5, 1, last, 5).SetAutoFilter();
            ws.SheetView.FreezeRows(5);
            ws.Column(1).Width = 24;
            ws.Column(2).Width = 38;
            ws.Columns(3, 5).Width = 20;
            ws.Range(6, 3, last, 5).Style.NumberFormat.Format = "#,##0";

            wb.SaveAs(path);
        }
    }
}
