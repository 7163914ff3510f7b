/*
 * Immutable result of building e-invoice JSON, with errors and warnings.
 */
namespace ObtaVex.Services;

public sealed record EInvoiceJsonBuildResult(
    bool IsValid,
    string Json,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string DocumentNumber);
