/*
 * Builds the printable row list for a stock sales statement and hands it to
 * StockSalesStatementDocumentPaginator.Paginate. Every result begins with one header row that
 * tells the report which heading style to show. When headings and item grouping are both on, the
 * paginator fills the rows itself. Otherwise the rows come from StockSalesStatementDataService and
 * are copied into display rows. If headings are on, a group row is placed in front of each run of
 * rows that share a division name.
 */
using ObtaVex.Data;
using ObtaVex.Helpers;
using ObtaVex.Models.DTOs;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// The first row is a group-and-header row with a fixed marker ProductName, and its
    /// ShowDivisionHeading is false only in item-grouped mode. Every return path sends the
    /// accumulated list through Paginate, so pagination always sees that leading row.
    /// </summary>
    public async Task<List<ReportDisplayRow>> BuildAsync(StockSalesStatementOptions stmt)
    {
        var result = new List<ReportDisplayRow>();

        bool useHeadings   = stmt.UseHeadings;
        bool groupByItem   = stmt.GroupByItem;

        // Tell the report whether to show division headings or item headings
        result.Add(new ReportDisplayRow
        {
            IsGroup        = true,
            IsHeader       = true,
            ShowDivisionHeading = !(useHeadings && groupByItem),
            ProductName    = "\x1F"
        });
        // The item-grouped path never calls BuildSimpleAsync; the paginator's own append method
        // supplies all the data rows.
        if (useHeadings && groupByItem)
        {
            await StockSalesStatementDocumentPaginator.AppendItemGroupedRecordsAsync(result, stmt);
            return StockSalesStatementDocumentPaginator.Paginate(result, stmt);
        }

        // ── Get all needed data from Stock engine ─────────────
        var raw = await BuildSimpleAsync(stmt);
        // Each copied row gets IsHeader false, so the leading row stays the only header row.
        var forPrint = raw.Select(r => new ReportDisplayRow
        {
            ProductName = r.ProductName,
            ProductId = r.ProductId,
            PartyId      = r.PartyId,
            PartyName    = r.PartyName,
            Opening      = r.Opening,
            Received     = r.Received,
            Issued       = r.Issued,
            SaleRet      = r.SaleRet,
            Balance      = r.Balance,
            SaleAmount   = r.SaleAmount,
            SaleRetAmt   = r.SaleRetAmt,
            AddlStk      = r.AddlStk,
            ClsNILQty      = r.ClsNILQty,
            ClsNILAmt      = r.ClsNILAmt,
            PurchaseAmount = r.PurchaseAmount,
            AdjustStk    = r.AdjustStk,
            ClosingStock = r.ClosingStock,
            ClosingAmt   = r.ClosingAmt,
            Consumption  = r.Consumption,
            MainCompany  = r.MainCompany,
            SourceType   = r.SourceType,
            DivisionName = r.DivisionName,
            DivisionCode = r.DivisionCode,
            IsHeader     = false,
            IsGroup      = r.IsGroup,
            ShowDivisionHeading = r.ShowDivisionHeading,
        }).ToList();

        // ── Simple list: no headings ──────────────────────────
        if (!useHeadings)
        {
            result.AddRange(forPrint);
            return StockSalesStatementDocumentPaginator.Paginate(result, stmt);
        }

        // ── Headings by division ──────────────────────────────
        //   Product order → division header + rows
        string? lastDivision = null;
        foreach (var r in forPrint)
        {
            // A null division becomes "(No Division)", so consecutive rows with no division share
            // a single heading.
            string curDiv = r.DivisionName ?? "(No Division)";
            // Only a change from the previous row starts a new heading, so grouping follows the
            // incoming order. For example, divisions A, A, B, A produce headings A, B, A.
            if (curDiv != lastDivision)
            {
                // The heading row carries the division name in both ItemName and DivisionName, and
                // a null code is stored as an empty string.
                result.Add(new ReportDisplayRow
                {
                    IsGroup      = true,
                    ItemName     = curDiv,
                    DivisionName = curDiv, DivisionCode = r.DivisionCode ?? string.Empty,
                });
                lastDivision = curDiv;
            }
            result.Add(r);
        }

        return StockSalesStatementDocumentPaginator.Paginate(result, stmt);
    }

    //Stock Sales Statement print order must be PRODUCT NAME
    private async Task<List<StockMovementReport>> BuildSimpleAsync(StockSalesStatementOptions stmt)
    {
        return await StockSalesStatementDataService.BuildRowsAsync(stmt);
    }
}
