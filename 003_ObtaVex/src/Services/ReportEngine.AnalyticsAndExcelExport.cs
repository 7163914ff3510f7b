/*
 * Builds the analytics result lists behind the report engine and writes report objects to Excel.
 * Some methods only hand their options to a builder or to the report query service under a fixed
 * report key. Others query the year context for transactions and the master context for names,
 * then join the two in memory by id, falling back to "Unknown" when no name is found. The Excel
 * export makes one worksheet, picks a layout from the runtime type of the data, auto-fits the
 * columns and saves to the given path, which it returns.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using YearReportQuery = ObtaVex.Services.Reporting.YearReportQueryService;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>Profit report (via <see cref="ProfitReportBuilder"/>).</summary>
        public Task<List<ReportDisplayRow>> GenerateProfitReport(ReportRunOptions options)
        {
            // A new builder is created on each call, so no builder state carries over from one
            // report to the next.
            var builder = new ProfitReportBuilder(_databaseManager, _firmContextService);
            return builder.BuildAsync(options, null, false, false);
        }

        /// <summary>
        /// Grouping, summing and ordering all run in the database; both date bounds are inclusive,
        /// so invoices dated exactly at from or to are counted.
        /// </summary>
        public async Task<List<SalesmanPerformanceRow>> GenerateSalesmanPerformance(DateTime from, DateTime to)
        {
            using var yearCtx = GetYearCtx();
            using var masterCtx = GetMasterCtx();

            var data = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to)
                .GroupBy(s => s.SalesmanId)
                .Select(g => new
                {
                    SalesmanId = g.Key,
                    TotalSales = g.Sum(x => x.NetTotal),
                    TotalGST = g.Sum(x => x.GSTAmount),
                    Count = g.Count()
                })
                .OrderByDescending(r => r.TotalSales)
                .ToListAsync();

            // SalesmanId is nullable, so this list can hold a null for invoices with no salesman;
            // that entry can never equal a salesman Id in the lookup.
            var smIds = data.Select(d => d.SalesmanId).ToList();
            // Names are looked up in Salesmen by SalesmanId. Ids with no match, and invoices
            // without a salesman, show as "Unknown" instead of being dropped.
            var parties = await masterCtx.Salesmen
                .AsNoTracking()
                .Where(p => smIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            // Rows keep the database order by TotalSales descending. A group with a null key
            // becomes Id 0: for example, unassigned invoices totalling 500 give a row with Id 0,
            // Name "Unknown" and TotalSales 500.
            return data.Select(d => new SalesmanPerformanceRow
            {
                Id = d.SalesmanId ?? 0,
                Name = (d.SalesmanId is int sid ? parties.GetValueOrDefault(sid) : null) ?? "Unknown",
                TotalSales = d.TotalSales,
                TotalGST = d.TotalGST,
                TransactionCount = d.Count
            }).ToList();
        }

        public async Task<List<DailySalesSummaryRow>> GenerateDailySalesSummary(DateTime from, DateTime to)
            => await GenerateDailyDateSummary("DailySalesSummary", from, to);

        /// <summary>
        /// Used by the daily sales summary with a fixed key, and callable with other keys that
        /// share the same loader and options.
        /// </summary>
        public async Task<List<DailySalesSummaryRow>> GenerateDailyDateSummary(string reportKey, DateTime from, DateTime to)
        {
            // The caller's dates go through the financial-year scope's ClampDateRange, and only
            // the clamped pair goes into the filter.
            var (clampedFrom, clampedTo) = FinancialYearReportScope.Resolve(_databaseManager).ClampDateRange(from, to);
            // All four transaction kinds are switched on here, unlike the transaction summary,
            // which keeps the caller's choices.
            var options = new ReportRunOptions
            {
                ReportKey = reportKey,
                Filter = new ReportFilter { FromDate = clampedFrom, ToDate = clampedTo },
                IncludeSales = true, IncludeSalesReturn = true, IncludePurchase = true, IncludePurchaseReturn = true
            };
            // The key is passed both inside the options and as an argument, so the two always
            // match.
            return await _reportQueryService.LoadDailyDateSummaryAsync(reportKey, options);
        }

        public async Task<List<DailySalesSummaryRow>> GenerateDailyTransactionSummary(ReportRunOptions runOptions)
        {
            // Only the clamped dates and the four include flags are copied into a fresh options
            // object. Any other filter settings or report key on the caller's object are not
            // passed on, and the caller's object itself is left unchanged.
            var (clampedFrom, clampedTo) = FinancialYearReportScope.Resolve(_databaseManager)
                .ClampDateRange(runOptions.Filter.FromDate, runOptions.Filter.ToDate);
            runOptions = new ReportRunOptions
            {
                ReportKey = "DailyTransactionSummary",
                Filter = new ReportFilter { FromDate = clampedFrom, ToDate = clampedTo },
                IncludeSales = runOptions.IncludeSales,
                IncludeSalesReturn = runOptions.IncludeSalesReturn,
                IncludePurchase = runOptions.IncludePurchase,
                IncludePurchaseReturn = runOptions.IncludePurchaseReturn
            };
            return await _reportQueryService.LoadDailyDateSummaryAsync("DailyTransactionSummary", runOptions);
        }

        public async Task<List<TopNRow>> GenerateTopProducts(DateTime from, DateTime to, int topN = 10)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Every sales invoice item is read into memory first; the date range is then applied
            // through the invoice ids below, because items are matched to dates only through their
            // invoice.
            var siItems = await yearCtx.SalesInvoiceItems.AsNoTracking().ToListAsync();
            var salesInvIds = siItems.Select(s => s.SalesInvoiceId).Distinct().ToList();
            // Only invoices that own at least one loaded item and fall inside the inclusive range
            // are kept.
            var validInvIds = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => salesInvIds.Contains(s.Id) && s.InvoiceDate >= from && s.InvoiceDate <= to)
                .Select(s => s.Id)
                .ToListAsync();
            var filtered = siItems.Where(s => validInvIds.Contains(s.SalesInvoiceId)).ToList();
            // Ranking runs in memory by amount. For example, with product A at 300, B at 500 and
            // topN 1, only B is returned. A topN of zero or less yields an empty list.
            var grouped = filtered.GroupBy(s => s.ProductId)
                .Select(g => new { ProductId = g.Key, TotalAmount = g.Sum(x => x.Amount), TotalQty = g.Sum(x => x.Qty), Count = g.Count() })
                .OrderByDescending(r => r.TotalAmount).Take(topN).ToList();
            var productIds = grouped.Select(g => g.ProductId).ToList();
            var products = await masterCtx.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.ItemName });

            return grouped.Select(g =>
            {
                // A product id missing from the master table gives an empty Code and the name
                // "Unknown" instead of dropping the row.
                var prod = products.GetValueOrDefault(g.ProductId);
                return new TopNRow
                {
                    Id = g.ProductId,
                    Code = prod?.Code ?? string.Empty,
                    Name = prod?.ItemName ?? "Unknown",
                    TotalAmount = g.TotalAmount,
                    TotalQty = g.TotalQty,
                    TransactionCount = g.Count
                };
            }).ToList();
        }

        /// <summary>
        /// Unlike the product ranking, grouping, ordering and the topN cut all run in the database.
        /// </summary>
        public async Task<List<TopNRow>> GenerateTopParties(DateTime from, DateTime to, int topN = 10)
        {
            using var yearCtx = GetYearCtx();
            using var masterCtx = GetMasterCtx();

            var invoices = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to)
                .GroupBy(s => s.PartyId)
                .Select(g => new
                {
                    PartyId = g.Key,
                    TotalAmount = g.Sum(x => x.NetTotal),
                    TotalGST = g.Sum(x => x.GSTAmount),
                    Count = g.Count()
                })
                .OrderByDescending(r => r.TotalAmount)
                .Take(topN)
                .ToListAsync();

            var partyIds = invoices.Select(g => g.PartyId).ToList();
            var masterParties = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            // Invoice headers carry no item quantities or party codes here, so Code is empty and
            // TotalQty is 0 on every row, while TotalGST is filled from the invoices.
            return invoices.Select(r => new TopNRow
            {
                Id = r.PartyId,
                Code = string.Empty,
                Name = masterParties.GetValueOrDefault(r.PartyId) ?? "Unknown",
                TotalAmount = r.TotalAmount,
                TotalQty = 0,
                TransactionCount = r.Count,
                TotalGST = r.TotalGST
            }).ToList();
        }

        public async Task<List<MovingItemRow>> GenerateMovingItemsReport(DateTime from, DateTime to)
        {
            // The slow and non-moving thresholds are fixed at 90 and 180 days, and the dates are
            // passed through without the financial-year clamp used by the daily summaries.
            var options = new ReportRunOptions
            {
                ReportKey = "MovingSlowNonMoving",
                Filter = new ReportFilter
                {
                    FromDate = from,
                    ToDate = to,
                    SlowMovingDays = 90,
                    NonMovingDays = 180
                }
            };
            // A new query service is built from the database manager on each call instead of using
            // the injected report query service.
            var q = new YearReportQuery(_databaseManager);
            return await q.LoadMovingItemsAsync(options);
        }

        public async Task<List<DrugLicenseExpiryRow>> GenerateDrugLicenseExpiryReport()
        {
            var masterCtx = GetMasterCtx();

            // Only active parties with a non-empty license number are listed.
            var parties = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive && !string.IsNullOrEmpty(p.DrugLicenseNumber))
                .ToListAsync();

            // Every row gets ExpiryDate null, DaysToExpiry 0 and IsExpired false; no expiry value
            // is read from the party here.
            return parties.Select(p => new DrugLicenseExpiryRow
            {
                PartyId = p.Id,
                PartyCode = p.Code,
                PartyName = p.Name,
                DrugLicenseNumber = p.DrugLicenseNumber,
                ExpiryDate = null,
                DaysToExpiry = 0,
                IsExpired = false
            }).ToList();
        }

        public Task<List<GstAnalyticalRow>> GenerateGstAnalyticalReport(
            GstAnalyticalSide side,
            GstAnalyticalKind kind,
            ReportRunOptions options)
        {
            // The GST engine is handed to the builder along with the database and firm context
            // services.
            var builder = new GstAnalyticalReportBuilder(_databaseManager, _firmContextService, _gstEngine);
            return builder.BuildAsync(side, kind, options);
        }

        /// <summary>
        /// All the work runs synchronously, and the method returns an already completed task
        /// holding outputPath.
        /// </summary>
        public Task<string> ExportToExcel<T>(T reportData, string reportTitle, string outputPath) where T : class
        {
            using var wb = new XLWorkbook();
            // Excel limits worksheet names to 31 characters, so a 40-character title keeps only
            // its first 31.
            var sheetName = reportTitle.Length > 31 ? reportTitle.Substring(0, 31) : reportTitle;
            var ws = wb.Worksheets.Add(sheetName);

            // The type patterns are tested in order against the runtime object, and any type not
            // listed falls through to the generic name and value dump.
            switch (reportData)
            {
                case LedgerReportData ledger:
                    ExportLedger(ws, ledger);
                    break;
                case TrialBalanceReportData tb:
                    ExportTrialBalance(ws, tb);
                    break;
                case SalesRegisterReportData sr:
                    // Both registers share one reflection-based layout, so their entries are cast
                    // to object and only the title text differs.
                    ExportRegister(ws, sr.Entries.Cast<object>().ToList(), sr.FromDate, sr.ToDate, "Sales Register");
                    break;
                case PurchaseRegisterReportData pr:
                    ExportRegister(ws, pr.Entries.Cast<object>().ToList(), pr.FromDate, pr.ToDate, "Purchase Register");
                    break;
                case OutstandingReportData outstanding:
                    ExportOutstanding(ws, outstanding);
                    break;
                default:
                    ExportGeneric(ws, reportData);
                    break;
            }

            // Columns are auto-fitted only after every layout has written its cells, so widths
            // reflect the final contents.
            ws.Columns().AdjustToContents();
            // The workbook is saved before the using block disposes it at the end of the method.
            wb.SaveAs(outputPath);
            return Task.FromResult(outputPath);
        }

        /// <summary>
        /// Layout: a title, the period and the opening balance in rows 1 to 3, with row 4 left
        /// blank and headers on row 5. With three entries, data fills rows 6 to 8 and the closing
        /// line lands on row 10.
        /// </summary>
        private void ExportLedger(IXLWorksheet ws, LedgerReportData data)
        {
            ws.Cell(1, 1).Value = $"Ledger: {data.AccountName}";
            ws.Cell(2, 1).Value = $"Period: {data.FromDate:dd/MM/yyyy} to {data.ToDate:dd/MM/yyyy}";
            ws.Cell(3, 1).Value = $"Opening: {data.OpeningBalance:N2} {(data.OpeningIsDebit ? "Dr" : "Cr")}";

            var row = 5;
            var headers = new[] { "Date", "Type", "Voucher No", "Particulars", "Debit", "Credit", "Balance" };
            for (var i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
                ws.Cell(row, i + 1).Style.Font.Bold = true;
            }

            foreach (var entry in data.Entries)
            {
                row++;
                ws.Cell(row, 1).Value = entry.Date.ToString("dd/MM/yyyy");
                ws.Cell(row, 2).Value = entry.VoucherType;
                ws.Cell(row, 3).Value = entry.VoucherNo;
                ws.Cell(row, 4).Value = entry.Particulars;
                // Debit and credit are written as numbers, while the running balance is text with
                // a Dr or Cr suffix, so that column cannot be summed in the sheet.
                ws.Cell(row, 5).Value = entry.DebitAmount;
                ws.Cell(row, 6).Value = entry.CreditAmount;
                ws.Cell(row, 7).Value = $"{entry.RunningBalance:N2} {(entry.IsDebit ? "Dr" : "Cr")}";
            }

            row += 2;
            ws.Cell(row, 4).Value = "Closing:";
            ws.Cell(row, 7).Value = $"{data.ClosingBalance:N2} {(data.ClosingIsDebit ? "Dr" : "Cr")}";
            ws.Cell(row, 4).Style.Font.Bold = true;
        }

        /// <summary>
        /// Headers sit on row 3 and entries start on row 4. The totals come from the data object
        /// rather than being summed here, and sit one blank row below the last entry.
        /// </summary>
        private void ExportTrialBalance(IXLWorksheet ws, TrialBalanceReportData data)
        {
            ws.Cell(1, 1).Value = $"Trial Balance as of {data.AsOfDate:dd/MM/yyyy}";
            var row = 3;

            ws.Cell(row, 1).Value = "Account";
            ws.Cell(row, 2).Value = "Debit";
            ws.Cell(row, 3).Value = "Credit";
            ws.Range(row, 1, row, 3).Style.Font.Bold = true;

            foreach (var entry in data.Entries)
            {
                row++;
                ws.Cell(row, 1).Value = entry.AccountName;
                ws.Cell(row, 2).Value = entry.DebitBalance;
                ws.Cell(row, 3).Value = entry.CreditBalance;
            }

            row += 2;
            ws.Cell(row, 1).Value = "Total:";
            ws.Cell(row, 2).Value = data.TotalDebit;
            ws.Cell(row, 3).Value = data.TotalCredit;
            ws.Range(row, 1, row, 3).Style.Font.Bold = true;
        }

        /// <summary>
        /// The title and period are always written; an empty list stops there with no header row.
        /// </summary>
        private void ExportRegister(IXLWorksheet ws, List<object> entries, DateTime from, DateTime to, string title)
        {
            ws.Cell(1, 1).Value = title;
            ws.Cell(2, 1).Value = $"Period: {from:dd/MM/yyyy} to {to:dd/MM/yyyy}";

            if (entries.Count == 0) return;

            var row = 4;
            // Columns come from the public properties of the first entry's runtime type, and that
            // same set is read from every later entry.
            var props = entries[0].GetType().GetProperties();
            for (var i = 0; i < props.Length; i++)
            {
                ws.Cell(row, i + 1).Value = props[i].Name;
                ws.Cell(row, i + 1).Style.Font.Bold = true;
            }

            foreach (var entry in entries)
            {
                row++;
                for (var i = 0; i < props.Length; i++)
                {
                    var val = props[i].GetValue(entry);
                    // Dates become dd/MM/yyyy text and decimals stay numeric. Any other value is
                    // written through ToString, and a null gives an empty cell.
                    if (val is DateTime dt)
                        ws.Cell(row, i + 1).Value = dt.ToString("dd/MM/yyyy");
                    else if (val is decimal d)
                        ws.Cell(row, i + 1).Value = d;
                    else
                        ws.Cell(row, i + 1).Value = val?.ToString() ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Headers are on row 3 and bills start on row 4. The total goes in column 6 so it lines up
        /// under Pending.
        /// </summary>
        private void ExportOutstanding(IXLWorksheet ws, OutstandingReportData data)
        {
            ws.Cell(1, 1).Value = $"Outstanding Report as of {data.AsOfDate:dd/MM/yyyy}";
            var row = 3;

            var headers = new[] { "Party", "Bill No", "Bill Date", "Bill Amount", "Received", "Pending", "Days", "Age", "Cumulative" };
            for (var i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
                ws.Cell(row, i + 1).Style.Font.Bold = true;
            }

            foreach (var entry in data.Entries)
            {
                row++;
                ws.Cell(row, 1).Value = entry.PartyName;
                ws.Cell(row, 2).Value = entry.BillNo;
                ws.Cell(row, 3).Value = entry.BillDate.ToString("dd/MM/yyyy");
                ws.Cell(row, 4).Value = entry.BillAmount;
                ws.Cell(row, 5).Value = entry.PaidAmount;
                ws.Cell(row, 6).Value = entry.OutstandingAmount;
                ws.Cell(row, 7).Value = entry.AgeDays;
                ws.Cell(row, 8).Value = entry.AgeingBucket;
                ws.Cell(row, 9).Value = entry.CumulativeAmount;
            }

            row += 2;
            ws.Cell(row, 1).Value = "Total Pending:";
            ws.Cell(row, 6).Value = data.TotalOutstanding;
            ws.Cell(row, 1).Style.Font.Bold = true;
        }

        private void ExportGeneric<T>(IXLWorksheet ws, T data) where T : class
        {
            ws.Cell(1, 1).Value = typeof(T).Name;
            // Uses the generic parameter T, not the runtime type, to find properties.
            // Generic-typed properties such as lists are skipped, so only scalar values are
            // listed.
            var props = typeof(T).GetProperties().Where(p => !p.PropertyType.IsGenericType || p.PropertyType == typeof(string)).ToList();
            var row = 3;
            for (var i = 0; i < props.Count; i++)
            {
                // Each property takes its own row from row 3 down, with the name in column 1 and
                // its ToString text, or empty for null, in column 2.
                ws.Cell(row + i, 1).Value = props[i].Name;
                ws.Cell(row + i, 2).Value = props[i].GetValue(data)?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// These three registers differ only in the fixed report key handed to the query service
        /// with the caller's options.
        /// </summary>
        public async Task<List<ReportDisplayRow>> GenerateConfigurableSalesRegister(ReportRunOptions options)
            => await _reportQueryService.LoadAsync("SalesRegister", options);

        public async Task<List<ReportDisplayRow>> GenerateInvoiceDetailRegister(ReportRunOptions options)
            => await _reportQueryService.LoadAsync("InvoiceDetailRegister", options);

        public async Task<List<ReportDisplayRow>> GenerateConfigurablePurchaseRegister(ReportRunOptions options)
            => await _reportQueryService.LoadAsync("PurchaseRegister", options);
    }
}
