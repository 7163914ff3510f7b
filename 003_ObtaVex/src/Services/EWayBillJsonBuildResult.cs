/*
 * Immutable record bundling generated JSON text, a validity flag, error and warning lists, and a
 * document number.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ObtaVex.Services;

public sealed record EWayBillJsonBuildResult(
    bool IsValid,
    string Json,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string DocumentNumber);
