/*
 * Gives report grids one entry point for column sizing, passing the grid, its column options and
 * its rows unchanged to the sizing service's best-fit routine.
 */
using ObtaVex.Models.DTOs;
using System.Windows.Controls;

namespace ObtaVex.Services.Reporting;

public static class ReportGridColumnAutoFit
{
    /// <summary>
    /// Delegates to <see cref="ReportColumnSizingService.ApplyBestFitToGrid"/>.
    /// </summary>
    public static void Apply(
        DataGrid grid,
        IReadOnlyList<ReportColumnOption> columns,
        IEnumerable<object>? rows)
        => ReportColumnSizingService.ApplyBestFitToGrid(grid, columns, rows);
}
