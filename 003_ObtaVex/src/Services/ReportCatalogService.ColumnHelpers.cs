/*
 * Builds the screen results and column layouts behind the report catalog. MasterListReport and
 * BillWiseProfitReport load rows, through a MasterListExportService over the database manager from
 * the service provider or through the report engine. They count only Data rows and wrap the rows
 * with summary lines in a ReportScreenResult, and CashBankBookReport does the same from the
 * engine's book data. Register writes a ReportDefinition into the shared Definitions dictionary by
 * key. The column builders use Col and Cols to supply the column lists those registrations pass
 * in.
 */
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public static partial class ReportCatalogService
    {
        /// <summary>
        /// Grouping from runOptions is applied before counting, and the count keeps only Data rows,
        /// so added grouping rows are not counted. For example, three data rows plus two grouping
        /// rows give "Rows: 3". The title comes from GetRequired(key), and the label falls back to
        /// "Rows" when the catalog has none for the key.
        /// </summary>
        private static async Task<ReportScreenResult> MasterListReport(string key, ReportRunOptions runOptions, IServiceProvider services)
        {
            // With the ?. operator, a null provider and a missing registration both end in the
            // same InvalidOperationException.
            var db = services?.GetService<IDatabaseManager>()
                ?? throw new InvalidOperationException("Database manager is required for a master list.");
            var master = new MasterListExportService(db);
            var raw = await master.LoadAsync(key, runOptions);
            var rows = MasterListReportGrouping.Apply(raw, runOptions);
            var dataRows = rows.Count(row => row.RowKind == ReportRowKind.Data);
            var definition = GetRequired(key);
            var countLabel = MasterListReportCatalog.CountLabel(key) ?? "Rows";
            return ListResult(rows, definition.Title, $"{countLabel}: {dataRows}");
        }

        /// <summary>
        /// The caller's runOptions object is changed in place before the engine call. The key,
        /// Detail mode and an empty group hierarchy are forced, so any grouping the caller chose is
        /// dropped, and the caller sees these values after the call.
        /// </summary>
        private static async Task<ReportScreenResult> BillWiseProfitReport(ReportRunOptions runOptions, IReportEngine engine, IServiceProvider services)
        {
            runOptions.ReportKey = "BillWiseProfit";
            runOptions.DetailMode = ReportDetailMode.Detail;
            runOptions.GroupHierarchy = new List<ReportGroupLevel>();
            var profit = await engine.GenerateProfitReport(runOptions);
            // Bill count and totals use only Data rows, so any other rows in the engine's result
            // are not added in, though they are still shown and exported.
            var data = profit.Where(r => r.RowKind == ReportRowKind.Data).ToList();
            // The note is appended straight after the bill count, in the same summary line.
            var gstNote = FormatProfitGstNote(runOptions, services);
            return new ReportScreenResult
            {
                Items = profit,
                ExportData = profit,
                ExportSheetName = "Bill-wise Profit",
                DrillHint = "Double-click a bill to open the sales invoice or sales return. Esc = back to options.",
                Summary = Summary(
                    $"Bills: {data.Count}{gstNote}",
                    $"Sale: ₹ {data.Sum(r => r.SaleValue):N2}",
                    $"Cost (NPR): ₹ {data.Sum(r => r.NPRValue):N2}",
                    $"Profit: ₹ {data.Sum(r => r.GrossProfit):N2}")
            };
        }

        #region Register helpers

        /// <summary>
        /// Assigning through the indexer replaces an earlier definition with the same key instead
        /// of throwing. A null, empty or whitespace drillHint gets the generic drill-down text.
        /// </summary>
        private static void Register(
            string key, string title, string category,
            ReportFilterKind filterKind,
            IReadOnlyList<ReportColumnDefinition> columns,
            string? drillHint = null)
        {
            Definitions[key] = new ReportDefinition
            {
                Key = key,
                Title = title,
                Category = category,
                FilterKind = filterKind,
                Columns = columns,
                DrillHint = string.IsNullOrWhiteSpace(drillHint)
                    ? "Double-click a row to drill down to ledger or entry."
                    : drillHint!
            };
        }

        /// <summary>
        /// With includeEntryType, a stretched Type column comes first and takes the leftover width.
        /// Otherwise Date is first and every column has a fixed width.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> DailySummaryColumns(bool includeEntryType = false)
        {
            var list = new List<ReportColumnDefinition>();
            if (includeEntryType)
                list.Add(Col("Type", nameof(DailySalesSummaryRow.EntryType), 120, stretch: true));
            list.AddRange(new[]
            {
                Col("Date", nameof(DailySalesSummaryRow.Date), 100, "dd-MM-yyyy"),
                Col("Cash Bills", nameof(DailySalesSummaryRow.CashBillCount), 80),
                Col("Cash Amount", nameof(DailySalesSummaryRow.CashAmount), 110, "N2"),
                Col("Credit Bills", nameof(DailySalesSummaryRow.CreditBillCount), 85),
                Col("Credit Amount", nameof(DailySalesSummaryRow.CreditAmount), 110, "N2"),
                Col("Total Bills", nameof(DailySalesSummaryRow.TotalBillCount), 85),
                Col("Total Amount", nameof(DailySalesSummaryRow.TotalAmount), 110, "N2"),
            });
            return list;
        }

        /// <summary>
        /// The binding paths here are plain strings, so unlike DailySummaryColumns they are not
        /// checked against a row type when compiled.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> GstTaxWiseColumns() => Cols(
            Col("Type", "EntryType", 90), Col("Doc No", "DocumentNo", 110), Col("Date", "DocumentDate", 105, "dd-MM-yyyy"),
            Col("Party", "PartyName", 160, stretch: true), Col("City", "City", 100),
            Col("GSTIN", "GSTIN", 120), Col("Rate %", "GSTRate", 70, "N2"), Col("Docs", "InvoiceCount", 60, "N0"),
            Col("Qty", "Qty", 80, "N2"), Col("Taxable", "TaxableAmount", 100, "N2"),
            Col("CGST", "CGSTAmount", 90, "N2"), Col("SGST", "SGSTAmount", 90, "N2"),
            Col("IGST", "IGSTAmount", 90, "N2"), Col("GST", "GSTAmount", 90, "N2"),
            Col("Invoice Value", "InvoiceValue", 110, "N2"));

        /// <summary>
        /// Starts with HSN, Description and UQC and adds a Product column. The rest matches the
        /// tax-wise layout in a different order.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> GstHsnWiseColumns() => Cols(
            Col("HSN", "HSNCode", 90), Col("Description", "Description", 140), Col("UQC", "UQC", 60),
            Col("Type", "EntryType", 90), Col("Doc No", "DocumentNo", 110), Col("Date", "DocumentDate", 105, "dd-MM-yyyy"),
            Col("Party", "PartyName", 140, stretch: true), Col("City", "City", 100), Col("Product", "ProductName", 140),
            Col("Rate %", "GSTRate", 70, "N2"), Col("Qty", "Qty", 80, "N2"), Col("Docs", "InvoiceCount", 60, "N0"),
            Col("Taxable", "TaxableAmount", 100, "N2"), Col("CGST", "CGSTAmount", 90, "N2"),
            Col("SGST", "SGSTAmount", 90, "N2"), Col("IGST", "IGSTAmount", 90, "N2"), Col("GST", "GSTAmount", 90, "N2"),
            Col("Invoice Value", "InvoiceValue", 110, "N2"));

        /// <summary>
        /// Starts with GSTIN and Party, the widest column at 180 and the one that stretches.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> GstPartyWiseColumns() => Cols(
            Col("GSTIN", "GSTIN", 120), Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100),
            Col("Type", "EntryType", 90), Col("Doc No", "DocumentNo", 110), Col("Date", "DocumentDate", 105, "dd-MM-yyyy"),
            Col("Docs", "InvoiceCount", 60, "N0"), Col("Rate %", "GSTRate", 70, "N2"), Col("Taxable", "TaxableAmount", 100, "N2"),
            Col("CGST", "CGSTAmount", 90, "N2"), Col("SGST", "SGSTAmount", 90, "N2"), Col("IGST", "IGSTAmount", 90, "N2"),
            Col("GST", "GSTAmount", 90, "N2"), Col("Invoice Value", "InvoiceValue", 110, "N2"));

        /// <summary>
        /// Adds a POS column and drops Qty and Docs. Invoice Value binds to NetTotal, not to
        /// InvoiceValue as in the other GST layouts.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> GstRegisterColumns() => Cols(
            Col("Type", "EntryType", 90), Col("Doc No", "DocumentNo", 110), Col("Date", "DocumentDate", 105, "dd-MM-yyyy"),
            Col("Party", "PartyName", 170, stretch: true), Col("City", "City", 100),
            Col("GSTIN", "GSTIN", 120), Col("POS", "PlaceOfSupply", 90), Col("Rate %", "GSTRate", 70, "N2"),
            Col("Taxable", "TaxableAmount", 100, "N2"), Col("CGST", "CGSTAmount", 90, "N2"),
            Col("SGST", "SGSTAmount", 90, "N2"), Col("IGST", "IGSTAmount", 90, "N2"),
            Col("GST", "GSTAmount", 90, "N2"), Col("Invoice Value", "NetTotal", 110, "N2"));

        /// <summary>
        /// Width is in pixels unless stretch is set; a star column takes the leftover space, with
        /// width acting as its weight.
        /// </summary>
        private static ReportColumnDefinition Col(string header, string path, double width,
            string? format = null, bool stretch = false) =>
            new()
            {
                Header = header,
                BindingPath = path,
                StringFormat = format,
                Width = width,
                IsStarWidth = stretch
            };

        /// <summary>
        /// Returns the params array itself as the read-only list, with no copy.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> Cols(params ReportColumnDefinition[] columns) => columns;

        #endregion

        /// <summary>
        /// Opening and closing balances come from the engine for the whole selection, even when
        /// only adverse rows are listed.
        /// </summary>
        private static async Task<ReportScreenResult> CashBankBookReport(IReportEngine engine, ReportFilter filter)
        {
            // Entries are shown and exported as returned, with no filtering here.
            var data = await engine.GenerateCashBankBook(filter);
            // In adverse-only mode every returned entry is counted as adverse. Otherwise the count
            // checks IsAdverseBalance on each entry. With no entries, the last line names the
            // filter to clear: the adverse-only switch if it is on, else the account.
            return new ReportScreenResult
            {
                Items = data.Entries,
                ExportData = data.Entries,
                ExportSheetName = "Cash Bank Book",
                DrillHint = "Double-click voucher to open receipt/payment entry.",
                Summary = Summary(
                    $"Opening: ₹ {MasterDisplayFormatService.FormatLedgerBalance(data.OpeningBalance)}",
                    $"Closing: ₹ {MasterDisplayFormatService.FormatLedgerBalance(data.ClosingBalance)}",
                    filter.AdverseCashBankBalancesOnly
                        ? $"Adverse rows: {data.Entries.Count} (opening/closing are for all selected accounts)"
                        : $"Adverse rows: {data.Entries.Count(e => e.IsAdverseBalance)}",
                    data.Entries.Count > 0
                        ? $"Book rows: {data.Entries.Count}"
                        : filter.AdverseCashBankBalancesOnly
                            ? "No adverse balances found. Turn off the adverse-only filter to see the full book."
                            : "No entries for this account and period. Clear the account to show all cash/bank accounts.")
            };
        }
    }
}
