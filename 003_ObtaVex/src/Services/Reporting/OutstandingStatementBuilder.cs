using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;


/// <summary>
/// Builds the outstanding-bill statement from a flat list of bill rows.
/// Output is a list of <see cref="ReportDisplayRow"/> ready for display.
/// </summary>
public static class OutstandingStatementBuilder
{
    private const string DottedLine =
        "..............................................................................................";

    /// <summary>
    /// Build the display rows according to the chosen grouping and party order.
    /// </summary>
    /// <param name="dataRows">Flat list of bills, one row per bill (or per settlement entry in split mode).</param>
    /// <param name="options">Run options (party order, group hierarchy, grand total).</param>
    public static List<ReportDisplayRow> Build(List<ReportDisplayRow> dataRows, ReportRunOptions options)
    {
        var output = new List<ReportDisplayRow>();
        if (dataRows == null || dataRows.Count == 0)
            return output;

        // Every non-party level in the grouping banner becomes its own nested
        // grouping level above the Party group (e.g. Area then Route gives an
        // Area > Route > Party tree). With no such level the output is a
        // single block of party statements.
        var outerLevels = (options.GroupHierarchy ?? new List<ReportGroupLevel>())
            .Where(l => l != ReportGroupLevel.None &&
                        l != ReportGroupLevel.Party)
            .Distinct()
            .ToList();

        // Decide once up-front whether Route is part of the grouping. When it
        // is, the per-party header line shows the Route instead of the Area.
        bool routewise = outerLevels.Contains(ReportGroupLevel.Route);

        BuildGroups(output, dataRows, outerLevels, levelIndex: 0, options, routewise);

        // Grand-total row.
        if (options.ShowGrandTotal)
        {
            // The grand total is summed from the input rows, not the output, so headings and
            // separators never enter it.
            output.Add(BuildTotalRow(dataRows, "Grand Total",
                ReportRowKind.GrandTotal, level: 0));
        }

        return output;
    }

    /// <summary>
    /// Recursive group walk. Groups <paramref name="rows"/> by the
    /// <paramref name="levelIndex"/>-th outer level, emits a heading row per
    /// group, then either recurses for the next outer level or calls the
    /// innermost Party statement builder at the base case.
    /// </summary>
    private static void BuildGroups(List<ReportDisplayRow> output,
                                    List<ReportDisplayRow> rows,
                                    List<ReportGroupLevel> outerLevels,
                                    int levelIndex,
                                    ReportRunOptions options,
                                    bool routewise)
    {
        // Base case: with no outer levels left, including an empty hierarchy, rows go straight to
        // party statements at level equal to the outer-level count.
        if (levelIndex >= outerLevels.Count)
        {
            // Innermost level — emit per-party statements and stop recursion.
            BuildPartyStatements(output, rows, outerLevels,
                partyLevel: outerLevels.Count, options, routewise);
            return;
        }

        var level = outerLevels[levelIndex];
        // Group keys are already trimmed with a placeholder for blanks, so blank names gather
        // under one "(No …)" heading sorted with the rest.
        var groups = rows
            .GroupBy(r => GetGroupKey(r, level))
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);

        foreach (var group in groups)
        {
            output.Add(new ReportDisplayRow
            {
                RowKind    = ReportRowKind.GroupHeading,
                Level      = levelIndex,
                GroupLabel = "==> " + group.Key
            });

            // Each group's heading uses its depth as Level, and children recurse one level deeper.
            BuildGroups(output, group.ToList(), outerLevels,
                levelIndex + 1, options, routewise);
        }
    }

    // ----------------------------------------------------------------------- Party statements
    private static void BuildPartyStatements(List<ReportDisplayRow> output,
                                             List<ReportDisplayRow> rows,
                                             IReadOnlyList<ReportGroupLevel> outerLevels,
                                             int partyLevel,
                                             ReportRunOptions options,
                                             bool routewise)
    {
        // In name order every key is 0, so ThenBy on name decides alone; in custom order, ties and
        // unordered parties fall back to name.
        var partyGroups = rows
            .GroupBy(r => r.PartyId)
            .OrderBy(g => options.OutstandingPartyOrder == OutstandingPartyOrder.PartyNameAZ
                            ? 0
                            : ResolveCustomOrder(g.First(), outerLevels))
            .ThenBy(g => g.First().PartyName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        for (int i = 0; i < partyGroups.Count; i++)
        {
            // Bills without a date sort first, and settled entries precede unsettled ones, so the
            // running balance reads in posting order.
            var bills = partyGroups[i].OrderBy(r => r.BillDate ?? DateTime.MinValue)
                                       .ThenBy(r => r.IsUnsettledEntry)  // settled before unsettled
                                       .ThenBy(r => r.BillNo, StringComparer.CurrentCultureIgnoreCase)
                                       .ToList();
            // Safe to index because GroupBy never yields an empty group.
            var first = bills[0];

            var header = BuildPartyHeader(first, routewise);
            output.Add(new ReportDisplayRow
            {
                RowKind     = ReportRowKind.GroupHeading,
                Level       = partyLevel,
                PartyId     = first.PartyId,
                PartyName   = first.PartyName,
                GroupLabel  = header
            });

            // The running balance restarts at zero for each party, so CumulativeAmount on a
            // party's last bill equals that party's total outstanding.
            decimal running = 0;
            foreach (var bill in bills)
            {
                running += bill.OutstandingAmount;
                // This mutates the caller's row objects in place; calling Build twice on the same
                // list overwrites the earlier balance and level.
                bill.CumulativeAmount = running;
                // Bills sit one level below their party heading so indentation nests under it.
                bill.Level = partyLevel + 1;
                output.Add(bill);
            }

            // Dotted separator after each party except the last
            if (i < partyGroups.Count - 1)
            {
                output.Add(new ReportDisplayRow
                {
                    RowKind    = ReportRowKind.BlankSpacer,
                    Level      = partyLevel,
                    GroupLabel = DottedLine
                });
            }
        }
    }

    /// <summary>
    /// "==&gt; Name, City, Area, Phone +Mobile" (Area mode) or
    /// "==&gt; Name, City, Route, Phone +Mobile" (Route mode). When the
    /// preferred field is blank, the other one is shown instead.
    /// </summary>
    private static string BuildPartyHeader(ReportDisplayRow row, bool routewise)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.PartyName)) parts.Add(row.PartyName.Trim());
        if (!string.IsNullOrWhiteSpace(row.City))      parts.Add(row.City.Trim());

        // Routewise pivots the trailing field to Route and falls back to Area
        // when the party has no route assigned; otherwise Area is shown with
        // Route as the fallback.
        string? third = routewise ? row.RouteName : row.AreaName;
        // Example: routewise with an empty route but area "North" still shows "North".
        if (string.IsNullOrWhiteSpace(third))
            third = routewise ? row.AreaName : row.RouteName;   // fall back to the other
        if (!string.IsNullOrWhiteSpace(third)) parts.Add(third.Trim());

        if (!string.IsNullOrWhiteSpace(row.PhoneAll)) parts.Add(row.PhoneAll.Trim());

        return "==> " + string.Join(", ", parts);
    }

    // ----------------------------------------------------------------------- Totals helpers
    private static ReportDisplayRow BuildTotalRow(IReadOnlyCollection<ReportDisplayRow> bills,
                                                   string label,
                                                   ReportRowKind kind,
                                                   int level)
    {
        // CumulativeAmount mirrors OutstandingAmount here because for the whole set the final
        // running balance equals the plain sum.
        return new ReportDisplayRow
        {
            RowKind           = kind,
            Level             = level,
            GroupLabel        = label,
            BillNo            = label,
            BillAmount        = bills.Sum(b => b.BillAmount),
            PaidAmount        = bills.Sum(b => b.PaidAmount),
            OutstandingAmount = bills.Sum(b => b.OutstandingAmount),
            CumulativeAmount  = bills.Sum(b => b.OutstandingAmount)
        };
    }

    /// <summary>
    /// Unknown levels fall back to the party name.
    /// </summary>
    private static string GetGroupKey(ReportDisplayRow row, ReportGroupLevel level)
    {
        return level switch
        {
            ReportGroupLevel.Area     => Blank(row.AreaName, "(No Area)"),
            ReportGroupLevel.City     => Blank(row.City, "(No City)"),
            ReportGroupLevel.Route    => Blank(row.RouteName, "(No Route)"),
            ReportGroupLevel.Salesman => Blank(row.SalesmanName, "(No Salesman)"),
            _                         => Blank(row.PartyName, "(No Party)")
        };
    }

    private static string Blank(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Only area, city and route count; a salesman level is ignored, and with none of the three the
    /// party's own display order is used.
    /// </summary>
    private static int ResolveCustomOrder(ReportDisplayRow row, IReadOnlyList<ReportGroupLevel> levels)
    {
        // Pick the LAST outer level that's an area / city / route — that's the
        // finest grain the user picked, so its per-row order value is the most
        // specific.
        var lastAreaRouteLevel = levels.LastOrDefault(level =>
            level is ReportGroupLevel.Area or ReportGroupLevel.City or ReportGroupLevel.Route);

        // LastOrDefault returns the enum default when nothing matches, which lands in the discard
        // arm.
        int order = lastAreaRouteLevel switch
        {
            ReportGroupLevel.Area
                => row.AreaPartyOrder,
            ReportGroupLevel.Route
                => row.RoutePartyOrder,
            ReportGroupLevel.City
                => row.CityPartyOrder,
            _   => row.PartyDisplayOrder
        };
        // Parties without a custom order get int.MaxValue so they always
        // land at the bottom of the list.
        return order > 0 ? order : int.MaxValue;
    }
}
