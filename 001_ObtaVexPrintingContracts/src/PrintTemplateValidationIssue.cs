namespace ObtaVex.Printing.Contracts;

/// <summary>
/// A package-validation finding for authoring UI and persisted diagnostics.
/// </summary>
public sealed record PrintTemplateValidationIssue(
    PrintTemplateIssueSeverity Severity,
    string Code,
    string Message,
    string? Location = null
);
