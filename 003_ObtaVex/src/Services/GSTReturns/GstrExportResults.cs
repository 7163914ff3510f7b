/*
 * Result records: one describes a written export file and its summary, and the other reports
 * success, a message and an optional reference for a portal filing.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.GSTReturns;

public sealed class GstrExportResult
{
    public required string FilePath { get; init; }
    public required GstReturnKind ReturnKind { get; init; }
    public required string Format { get; init; }
    public string? Summary { get; init; }
}

public sealed class GstPortalFilingResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? ReferenceId { get; init; }
}
