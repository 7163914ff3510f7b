/*
 * Files GST returns through a portal API for a date range. It also reports whether it is
 * configured and provides a configuration hint string.
 */
namespace ObtaVex.Services.GSTReturns;

/// <summary>
/// API-based GST return filing.
/// </summary>
public interface IGstPortalFilingService
{
    bool IsConfigured { get; }
    string ConfigurationHint { get; }

    /// <summary>
    /// Both filing calls take a from date and a to date plus an optional cancellation token, and
    /// return a GstPortalFilingResult.
    /// </summary>
    Task<GstPortalFilingResult> FileGstr1Async(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task<GstPortalFilingResult> FileGstr3BAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
}
