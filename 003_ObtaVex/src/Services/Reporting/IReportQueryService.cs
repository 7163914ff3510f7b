using System.Threading;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Runs report queries. SupportsStreaming tells whether StreamAsync can be used in place of
/// LoadAsync.
/// </summary>
public interface IReportQueryService
{
    bool SupportsStreaming(string reportKey);

    /// <summary>
    /// Yields rows as they are read so that large reports can fill in as they come. Cancellation
    /// stops the enumeration.
    /// </summary>
    IAsyncEnumerable<ReportDisplayRow> StreamAsync(
        string reportKey,
        ReportRunOptions options,
        CancellationToken cancellationToken = default);

    Task<List<ReportDisplayRow>> LoadAsync(
        string reportKey,
        ReportRunOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Summary totals are built from rows that were already loaded, so pass the same options that
    /// were used to load them.
    /// </summary>
    Task<IReadOnlyList<ReportSummaryLine>> BuildSummaryAsync(
        string reportKey,
        ReportRunOptions options,
        IReadOnlyList<ReportDisplayRow> rows,
        CancellationToken cancellationToken = default);

    /// <summary>True for reports that use the dedicated daily date summary layout.</summary>
    bool IsDailyDateSummary(string reportKey);

    /// <summary>
    /// Optional office-style summary rows (e.g. daily sales by date).
    /// Rows are oldest → newest; adjacent days that are identical are merged into ranges.
    /// </summary>
    Task<List<DailySalesSummaryRow>> LoadDailyDateSummaryAsync(
        string reportKey,
        ReportRunOptions options,
        CancellationToken cancellationToken = default);
}
