/*
 * Holds init-only firm, financial year, user, app version, client code and machine identifiers,
 * each defaulting to an empty string.
 */
namespace ObtaVex.Windows;

public sealed class SupportReportContext
{
    public string FirmName { get; init; } = string.Empty;
    public string FinancialYear { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string ClientCode { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
}
