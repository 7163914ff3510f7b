using Microsoft.EntityFrameworkCore;
using Dapper;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class BooksIntelligenceService
{
    // Combines invoice-level and opening-balance outstanding rows for the active financial year up
    // to the as-of date. It keeps only rows whose outstanding amount is above zero.
    private async Task<List<OutstandingSqlRow>> LoadOpenInvoiceOutstandingAsync(bool payable, CancellationToken ct)
    {
        var fy = FinancialYearReportScope.Resolve(_database);
        // The same clamp into the financial year as the analysis uses.
        var asOf = DateTime.Today < fy.FyStartDate ? fy.FyStartDate : DateTime.Today > fy.FyEndDate ? fy.FyEndDate : DateTime.Today;
        var request = new ReportQueryParameters
        {
            FromDate = fy.FyStartDate, ToDate = asOf, FinancialYearId = fy.FinancialYearId, FyStartDate = fy.FyStartDate, FyEndDate = fy.FyEndDate, BillType = 1
        };
        var (sql, parameters) = OutstandingSqlBuilder.BuildQuery(request, payable, false);
        var (openingSql, openingParams) = OutstandingSqlBuilder.BuildOpeningQuery(request, payable, false);
        // Both queries run on the year context's own connection, one after the other.
        await using var year = _database.GetActiveYearContext();
        var connection = year.Database.GetDbConnection();
        var invoices = await connection.QueryAsync<OutstandingSqlRow>(new CommandDefinition(sql, parameters, cancellationToken: ct));
        var openings = await connection.QueryAsync<OutstandingSqlRow>(new CommandDefinition(openingSql, openingParams, cancellationToken: ct));
        return invoices.Concat(openings).Where(b => b.OutstandingAmount > 0).ToList();
    }
}
