/*
 * Describes one report as a set of values fixed at creation: its key, title and category, the kind
 * of filter it takes, its columns, and the drill-down hint, which defaults to double-clicking a
 * row.
 */
using System.Collections.Generic;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed class ReportDefinition
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public ReportFilterKind FilterKind { get; init; } = ReportFilterKind.DateRange;
    public IReadOnlyList<ReportColumnDefinition> Columns { get; init; } = System.Array.Empty<ReportColumnDefinition>();
    public string DrillHint { get; init; } = "Double-click a row to drill down to ledger or entry.";
}
