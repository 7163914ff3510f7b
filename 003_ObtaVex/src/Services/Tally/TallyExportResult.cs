namespace ObtaVex.Services.Tally;

/// <summary>
/// Tally XML files and the notes to read before importing them. A file is null when its part was
/// not asked for.
/// </summary>
public sealed class TallyExportResult
{
    public string? MastersXml { get; init; }
    public string? VouchersXml { get; init; }
    public string Notes { get; init; } = string.Empty;
    public int LedgerCount { get; init; }
    public int GroupCount { get; init; }
    public int VoucherCount { get; init; }
    public int SkippedVoucherCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
