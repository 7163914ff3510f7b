namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Validation outcome for a template package. Warnings do not make the result invalid;
/// errors do.
/// </summary>
public sealed class PrintTemplateValidationResult
{
    public List<PrintTemplateValidationIssue> Issues { get; } = [];

    /// <summary>
    /// An empty issue list counts as valid, and any number of warnings still leaves the result
    /// valid.
    /// </summary>
    public bool IsValid =>
        Issues.All(issue => issue.Severity != PrintTemplateIssueSeverity.Error);

    /// <summary>
    /// Issues keep insertion order, so diagnostics list findings in the order validation found
    /// them.
    /// </summary>
    public void AddError(string code, string message, string? location = null) =>
        Issues.Add(new PrintTemplateValidationIssue(
            PrintTemplateIssueSeverity.Error,
            code,
            message,
            location));

    public void AddWarning(string code, string message, string? location = null) =>
        Issues.Add(new PrintTemplateValidationIssue(
            PrintTemplateIssueSeverity.Warning,
            code,
            message,
            location));
}
