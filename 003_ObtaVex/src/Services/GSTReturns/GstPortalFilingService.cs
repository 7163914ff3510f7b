namespace ObtaVex.Services.GSTReturns;

/// <summary>
/// API-based GST return filing. This install holds no GST Suvidha Provider (GSP) account or
/// credentials, so the service reports itself unconfigured and every filing call returns a failed
/// result that says so; returns are prepared through the export/workpaper path instead.
/// </summary>
public sealed class GstPortalFilingService : IGstPortalFilingService
{
    public bool IsConfigured => false;

    public string ConfigurationHint =>
        "Direct GST portal filing needs a GST Suvidha Provider (GSP) API account, which is not set up. " +
        "Export the return file and upload it on the GST portal instead.";

    public Task<GstPortalFilingResult> FileGstr1Async(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default)
        => Task.FromResult(NotConfigured("GSTR-1", fromDate, toDate));

    public Task<GstPortalFilingResult> FileGstr3BAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default)
        => Task.FromResult(NotConfigured("GSTR-3B", fromDate, toDate));

    private GstPortalFilingResult NotConfigured(string returnName, DateTime fromDate, DateTime toDate) => new()
    {
        Success = false,
        Message = $"{returnName} for {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy} was not filed. {ConfigurationHint}"
    };
}
