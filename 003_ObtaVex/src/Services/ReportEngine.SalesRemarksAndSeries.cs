/*
 * Adds per-line remarks and dispatch status to the sales rows of a report, and summarises sales
 * and sales returns by bill series for a date range. The enrichment reads remarks with raw SQL
 * over an Npgsql connection and gets dispatch status through the database manager. Both are
 * matched to rows by invoice id and product id. The register groups invoices and returns in the
 * database, then names each series with one lookup shared by both lists.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class ReportEngine
    {
        // Remarks + dispatch enrichment

        private async Task EnrichSalesRowsWithRemarksAndDispatch(List<ReportDisplayRow> rows)
        {
            // Only data rows with a positive document id and an entry type of Sale, compared
            // without case, are enriched. Both passes below leave all other rows untouched.
            var invoiceIds = rows.Where(r => r.RowKind == ReportRowKind.Data
                                          && r.DocumentId is > 0
                                          && string.Equals(r.EntryType, "Sale",
                                                 StringComparison.OrdinalIgnoreCase))
                                 .Select(r => r.DocumentId!.Value)
                                 .Distinct()
                                 .ToList();
            if (invoiceIds.Count == 0) return;

            await using var conn = new NpgsqlConnection(_databaseManager.GetCurrentConnectionString());
            await conn.OpenAsync();

            // Remarks are stored per invoice, so the join repeats the same text once for each
            // product line, which lets the map be keyed by invoice and product.
            const string remarkSql = @"
                SELECT si.id              AS doc_id,
                       itm.product_id     AS product_id,
                       si.remarks         AS remarks
                  FROM sales_invoices si
                  JOIN sales_invoice_items itm ON itm.sales_invoice_id = si.id
                 WHERE si.id = ANY(@ids)";

            await using (var cmd = new NpgsqlCommand(remarkSql, conn))
            {
                // The id list is sent as one array parameter and matched with ANY, so a single
                // round trip covers all the invoices.
                cmd.Parameters.AddWithValue("ids", invoiceIds);
                await using var rdr = await cmd.ExecuteReaderAsync();
                var map = new Dictionary<(int, long), string?>();
                while (await rdr.ReadAsync())
                {
                    var docId = rdr.GetInt32(0);
                    var pid = rdr.GetInt64(1);
                    var remarks = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                    map[(docId, pid)] = remarks;
                }

                foreach (var r in rows)
                {
                    if (r.RowKind != ReportRowKind.Data || r.DocumentId is not > 0) continue;
                    if (!string.Equals(r.EntryType, "Sale",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    var key = (r.DocumentId.Value, (long)r.ProductId);
                    // Rows with no matching key are set to null, which overwrites any remarks they
                    // already carried. ProductId is widened to long to match the key read from the
                    // database.
                    r.Remarks = map.TryGetValue(key, out var rem) ? rem : null;
                }
            }

            var statusMap = await _databaseManager.GetDispatchStatusForBillsAsync(invoiceIds);
            foreach (var r in rows)
            {
                if (r.RowKind != ReportRowKind.Data || r.DocumentId is not > 0) continue;
                if (!string.Equals(r.EntryType, "Sale",
                        StringComparison.OrdinalIgnoreCase)) continue;
                var key = (r.DocumentId.Value, (long)r.ProductId);
                // A row missing from the status map is marked as pending.
                r.DispatchStatus = statusMap.TryGetValue(key, out var s)
                    ? s
                    : DispatchStatusService.StatusPending;
            }
        }

        public async Task<SalesRegisterReportData> GetSalesRegisterAsync(DateTime from, DateTime to)
        {
            await using var yearCtx = GetYearCtx();
            await using var masterCtx = GetMasterCtx();

            // Both date bounds are inclusive, and inactive documents are excluded. Grouping by
            // series happens in the database and returns one NetTotal sum and one count per
            // series.
            var salesRows = await yearCtx.SalesInvoices.AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to && s.IsActive)
                .GroupBy(s => s.BillSeriesId)
                .Select(g => new { BillSeriesId = g.Key, Amount = g.Sum(s => s.NetTotal), Count = g.Count() })
                .ToListAsync();

            var salesReturnRows = await yearCtx.SalesReturns.AsNoTracking()
                .Where(r => r.ReturnDate >= from && r.ReturnDate <= to && r.IsActive)
                .GroupBy(r => r.BillSeriesId)
                .Select(g => new { BillSeriesId = g.Key, Amount = g.Sum(r => r.NetTotal), Count = g.Count() })
                .ToListAsync();

            // Series ids from sales and returns are merged so that one query names both lists. An
            // id with no series row shows as a dash, and a null series name shows as empty text.
            var seriesIds = salesRows.Select(s => s.BillSeriesId)
                .Concat(salesReturnRows.Select(s => s.BillSeriesId))
                .Distinct()
                .ToList();

            var seriesMap = await masterCtx.BillSeries.AsNoTracking()
                .Where(s => seriesIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Series })
                .ToDictionaryAsync(s => s.Id, s => s.Series ?? "");

            // Totals are summed from the grouped rows in memory. Series with 2 bills worth 1500
            // and 1 bill worth 400 give SalesTotal 1900 and SalesBillCount 3.
            return new SalesRegisterReportData
            {
                Rows = salesRows.Select(s => new SalesRegisterReportRow
                {
                    SeriesName = seriesMap.TryGetValue(s.BillSeriesId, out var sn) ? sn : "—",
                    Amount = s.Amount,
                    BillCount = s.Count
                }).OrderBy(r => r.SeriesName).ToList(),
                ReturnRows = salesReturnRows.Select(r => new SalesReturnRegisterReportRow
                {
                    SeriesName = seriesMap.TryGetValue(r.BillSeriesId, out var sn) ? sn : "—",
                    Amount = r.Amount,
                    BillCount = r.Count
                }).OrderBy(r => r.SeriesName).ToList(),
                SalesTotal = salesRows.Sum(s => s.Amount),
                SalesReturnTotal = salesReturnRows.Sum(r => r.Amount),
                SalesBillCount = salesRows.Sum(s => s.Count),
                SalesReturnBillCount = salesReturnRows.Sum(r => r.Count)
            };
        }
    }
}
