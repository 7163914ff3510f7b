/*
 * Turns flat report rows into display rows for two report shapes: sales registers and stock
 * statements. BuildSalesRows either sorts rows flat or nests them by company, then division scope,
 * then items and parties in an order set by the layout, adding heading, spacer and total rows.
 * Summary modes emit one line per input row with repeated names blanked, while detail modes group
 * rows per party and item and add totals for each. BuildStockRows instead walks rows already
 * grouped and ordered upstream, restyling headings, relabelling Qty/Amt total pairs and folding
 * amounts into quantity columns. Emitted data rows are CloneRow copies, so input rows are never
 * mutated, though spacers and empty inputs pass through as the same instances.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Adds grouping with headings, blank lines, and sub-totals.</summary>
public static class PharmaTrackReportDisplayBuilder
{
    /// <summary>
    /// Chooses one of five output shapes: flat when no group levels are given, otherwise summary or
    /// detail, each split by whether the layout puts items or parties first.
    /// </summary>
    public static List<ReportDisplayRow> BuildSalesRows(
        List<ReportDisplayRow> flatRows,
        CompanySalesLayout layout,
        ReportDetailMode detailMode,
        IReadOnlyList<ReportGroupLevel>? groupHierarchy = null,
        ReportGroupDisplay groupDisplay = ReportGroupDisplay.Heading,
        ReportGroupDisplay subGroupDisplay = ReportGroupDisplay.Heading)
    {
        // An empty input is returned as the same list instance, not a new one.
        if (flatRows.Count == 0) return flatRows;

        // A null hierarchy is treated exactly like an empty one, so it takes the flat branch
        // below.
        var hierarchy = groupHierarchy ?? Array.Empty<ReportGroupLevel>();

        if (hierarchy.Count == 0)
        {
            // Main Sales Register "None" grouping — flat rows, repeat product/party names.
            return flatRows
                .OrderBy(r => r.CompanyName)
                .ThenBy(r => r.CompanyDivisionName)
                .ThenBy(r => r.ProductName)
                .ThenBy(r => r.PartyName)
                .ThenBy(r => r.DocumentDate)
                .ThenBy(r => r.DocumentNo)
                .Select(r =>
                {
                    // Clones are taken before CompanyName is cleared so the caller's rows keep
                    // their company names.
                    var flat = CloneRow(r);
                    flat.CompanyName = null;
                    return flat;
                })
                .ToList();
        }

        // A Company level also turns on division grouping: company grouping itself always happens
        // in the builders, so this flag only adds the division layer under each company.
        bool groupByDivision = hierarchy.Contains(ReportGroupLevel.Division) || hierarchy.Contains(ReportGroupLevel.Company);
        // Item and Product are interchangeable here; either one enables item grouping, item
        // headings and item totals.
        bool groupByItem = hierarchy.Contains(ReportGroupLevel.Item) || hierarchy.Contains(ReportGroupLevel.Product);
        // Any display value other than Heading suppresses the heading rows; the builders then
        // stamp group names into each line's GroupLabel instead.
        bool showCompanyHeading = groupDisplay == ReportGroupDisplay.Heading;
        bool showSubHeadings = subGroupDisplay == ReportGroupDisplay.Heading;

        // Any mode other than Detail gets the summary layout; the layout only decides whether
        // items or parties come first.
        if (detailMode != ReportDetailMode.Detail)
            return CompanySalesLayoutHelper.IsItemFirst(layout)
                ? BuildSalesSummaryItemParty(flatRows, groupByDivision, groupByItem, showCompanyHeading, showSubHeadings)
                : BuildSalesSummaryPartyItem(flatRows, groupByDivision, groupByItem, showCompanyHeading, showSubHeadings);

        // Only ReportDetailMode.Detail reaches here; every other mode returned the summary shape
        // above.
        return CompanySalesLayoutHelper.IsItemFirst(layout)
            ? BuildSalesDetailItemParty(flatRows, groupByDivision, groupByItem, showCompanyHeading, showSubHeadings)
            : BuildSalesDetailPartyItem(flatRows, groupByDivision, groupByItem, showCompanyHeading, showSubHeadings);
    }

    /// <summary>
    /// Copies an already grouped stock statement into display form, keeping source order. Data rows
    /// may be dropped or adjusted, headings get spacers around them, and each Qty total is paired
    /// with an immediately following Amt total of the same kind. Rows of any other kind, or totals
    /// whose line type is neither Qty nor Amt, are not copied.
    /// </summary>
    public static List<ReportDisplayRow> BuildStockRows(
        List<ReportDisplayRow> source,
        StockSalesStatementOptions stmt)
    {
        // An empty source comes back as the same list instance.
        if (source.Count == 0) return source;

        var result = new List<ReportDisplayRow>();

        // A plain index loop is used because a paired Amt total is consumed by moving i forward
        // inside the body.
        for (int i = 0; i < source.Count; i++)
        {
            var row = source[i];
            // Spacers are passed through without cloning.
            if (row.RowKind == ReportRowKind.BlankSpacer)
            {
                result.Add(row);
                continue;
            }

            if (row.RowKind == ReportRowKind.Data)
            {
                // Amount data lines are dropped entirely when the statement hides them; Qty lines
                // are always kept.
                if (row.StatementLineType == "Amt" && !stmt.ShowAmountLines)
                    continue;

                var detail = CloneRow(row);
                detail.CompanyName = null;
                // Closing value and rate are filled in only when both closing columns and closing
                // value are shown.
                if (string.Equals(detail.StatementLineType, "Qty", StringComparison.OrdinalIgnoreCase) &&
                    stmt.ShowClosingValue && stmt.ShowClosing)
                {
                    // A missing closing amount falls back to the stock value, e.g. ClosingAmount 0
                    // and StockValue 500 gives 500.
                    if (detail.ClosingAmount == 0 && detail.StockValue != 0)
                        detail.ClosingAmount = detail.StockValue;
                    // The rate is derived only when it is zero and the quantity is nonzero, so
                    // there is no division by zero. Continuing the example with ClosingQty 20:
                    // ClosingAmount is now 500, so the rate is 500 / 20 = 25; with both amounts
                    // zero it takes NPR.
                    if (detail.DisplayRate == 0 && detail.ClosingQty != 0)
                        detail.DisplayRate = detail.ClosingAmount != 0
                            ? detail.ClosingAmount / detail.ClosingQty
                            : detail.StockValue != 0 ? detail.StockValue / detail.ClosingQty : detail.NPR;
                }
                if (string.Equals(detail.StatementLineType, "Amt", StringComparison.OrdinalIgnoreCase))
                {
                    // Amount lines show their values in the quantity columns, and when unnamed
                    // they are labelled "Amount".
                    MapAmountRowToDisplayQty(detail);
                    if (string.IsNullOrWhiteSpace(detail.ProductName))
                        detail.ProductName = "Amount";
                }

                result.Add(detail);
                continue;
            }

            // Both heading kinds are rebuilt with a SectionStyle and a label, and each is wrapped
            // in spacers.
            if (row.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading)
            {
                var heading = CloneRow(row);
                // GroupHeading is styled as a company banner and DivisionHeading as a manufacturer
                // banner.
                heading.SectionStyle = row.RowKind == ReportRowKind.GroupHeading ? "company" : "manufacturer";
                if (row.RowKind == ReportRowKind.DivisionHeading)
                {
                    // The count scans the whole source, not just this section, and counts only Qty
                    // data rows, so an item with both Qty and Amt lines is counted once.
                    var itemCount = source.Count(r =>
                        r.RowKind == ReportRowKind.Data
                        && r.StatementLineType == "Qty"
                        && r.CompanyDivisionId == row.CompanyDivisionId);
                    // Example: division 7 named "Cardio" with 12 Qty lines gives "Cardio (7) · 12
                    // items"; an id of 0 or less shows "—" in place of the code.
                    var divCode = row.CompanyDivisionId > 0 ? row.CompanyDivisionId.ToString() : "—";
                    var divName = row.GroupLabel ?? row.CompanyDivisionName ?? row.ProductName ?? string.Empty;
                    heading.GroupLabel = $"{divName} ({divCode}) · {itemCount} items";
                }
                else
                    heading.GroupLabel = row.GroupLabel ?? row.CompanyName ?? string.Empty;
                // ProductName mirrors the label, so the heading text also appears in the product
                // column.
                heading.ProductName = heading.GroupLabel;
                result.Add(BlankSpacer());
                result.Add(heading);
                result.Add(BlankSpacer());
                continue;
            }

            // Qty totals are relabelled and may absorb the Amt total that follows them; the Amt
            // total is emitted right after the Qty total.
            if (row.RowKind is ReportRowKind.SubTotal or ReportRowKind.GrandTotal
                && string.Equals(row.StatementLineType, "Qty", StringComparison.OrdinalIgnoreCase))
            {
                // A grand total gets an extra spacer before it, separating it from the last
                // section.
                bool isGrand = row.RowKind == ReportRowKind.GrandTotal;
                if (isGrand) result.Add(BlankSpacer());
                var t = CloneRow(row);
                var label = t.ProductName ?? t.GroupLabel ?? string.Empty;
                // Labels that already name a division or report grand total are kept as they are.
                bool alreadyLabeled = label.StartsWith("Division Grand Total", StringComparison.OrdinalIgnoreCase)
                                  || label.StartsWith("Report Grand Total", StringComparison.OrdinalIgnoreCase);
                if (!alreadyLabeled)
                {
                    // Example: "Grand Total" becomes "Report Grand Total Qty", "Total" becomes
                    // "Total (Qty)", "Cardio" becomes "Total Qty - " plus the division name, and a
                    // label already containing "Qty" is left unchanged.
                    if (isGrand || label.StartsWith("Grand", StringComparison.OrdinalIgnoreCase))
                        label = "Report Grand Total Qty";
                    else if (!label.Contains("Qty", StringComparison.OrdinalIgnoreCase))
                    {
                        var lead = t.CompanyDivisionName ?? t.CompanyName ?? t.GroupLabel ?? "Group";
                        label = label.StartsWith("Total", StringComparison.OrdinalIgnoreCase)
                            ? $"{label} (Qty)"
                            : $"Total Qty - {lead}";
                    }
                }
                t.GroupLabel = label;
                t.ProductName = label;
                // Attach closing value: pair the following Amt row onto the Qty total.
                int amtIndex = FindFollowingAmountTotal(source, i, row.RowKind);
                // Only a matching Amt total directly after this row, with spacers ignored, counts
                // as the pair.
                bool hasAmtPair = amtIndex >= 0;
                if (hasAmtPair && amtIndex >= 0)
                {
                    // The Qty total takes the paired row's closing amount; the rate is set only
                    // when closing value is shown and the quantity is nonzero, e.g. 1200 / 48 =
                    // 25.
                    t.ClosingAmount = source[amtIndex].ClosingAmount;
                    if (stmt.ShowClosingValue && t.ClosingQty != 0)
                        t.DisplayRate = t.ClosingAmount / t.ClosingQty;
                }
                result.Add(t);

                if (hasAmtPair)
                {
                    // The Amt row is cloned from source, not from the Qty clone, so it keeps its
                    // own amounts.
                    var amtTotal = CloneRow(source[amtIndex]);
                    // Moving i to the Amt row means the loop resumes after it, so this row and any
                    // spacers skipped before it are not processed again.
                    i = amtIndex; // consume paired Amt row

                    var amtLabel = amtTotal.ProductName ?? amtTotal.GroupLabel ?? string.Empty;
                    bool amtAlreadyLabeled = amtLabel.StartsWith("Division Grand Total", StringComparison.OrdinalIgnoreCase)
                                          || amtLabel.StartsWith("Report Grand Total", StringComparison.OrdinalIgnoreCase);
                    if (!amtAlreadyLabeled)
                    {
                        var lead = amtTotal.CompanyDivisionName ?? amtTotal.CompanyName ?? "Group";
                        // A non-grand Amt total is always labelled as a division grand total,
                        // named from its division, then its company, then "Group".
                        amtLabel = isGrand ? "Report Grand Total Amt" : $"Division Grand Total Amt - {lead}";
                    }
                    amtTotal.GroupLabel = amtLabel;
                    amtTotal.ProductName = amtLabel;
                    MapAmountRowToDisplayQty(amtTotal);
                    result.Add(amtTotal);
                }
                // Each total block ends with one spacer whether or not an Amt pair was found.
                result.Add(BlankSpacer());
                continue;
            }

            // Reached only for an Amt total that was not consumed by a preceding Qty total.
            if (row.RowKind is ReportRowKind.SubTotal or ReportRowKind.GrandTotal
                && string.Equals(row.StatementLineType, "Amt", StringComparison.OrdinalIgnoreCase))
            {
                var a = CloneRow(row);
                var label = a.ProductName ?? a.GroupLabel ?? string.Empty;
                bool alreadyLabeled = label.StartsWith("Division Grand Total", StringComparison.OrdinalIgnoreCase)
                                  || label.StartsWith("Report Grand Total", StringComparison.OrdinalIgnoreCase);
                if (!alreadyLabeled)
                {
                    var lead = a.CompanyDivisionName ?? a.CompanyName ?? "Group";
                    label = row.RowKind == ReportRowKind.GrandTotal
                        ? "Report Grand Total Amt"
                        : $"Division Grand Total Amt - {lead}";
                }
                a.GroupLabel = label;
                a.ProductName = label;
                MapAmountRowToDisplayQty(a);
                result.Add(a);
                result.Add(BlankSpacer());
            }
        }

        return result;
    }

    /// <summary>
    /// Summary shape with items first: each input row becomes one line sorted by product and pack,
    /// then party and city, followed by division and company totals. No item or party totals are
    /// added in this shape.
    /// </summary>
    private static List<ReportDisplayRow> BuildSalesSummaryItemParty(
        List<ReportDisplayRow> flatRows,
        bool groupByDivision,
        bool groupByItem,
        bool showCompanyHeading,
        bool showSubHeadings)
    {
        var result = new List<ReportDisplayRow>();

        // Companies are ordered by name; a null company name groups under the empty key and then
        // gets no heading.
        foreach (var companyGroup in flatRows
                     .GroupBy(r => r.CompanyName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            // Every company block starts with a spacer, even when its heading is suppressed.
            AppendCompanyBanner(result, companyGroup.Key, showCompanyHeading);

            // Without division grouping there is one unnamed scope covering the whole company.
            foreach (var divScope in EnumerateDivisionScopes(companyGroup, groupByDivision))
            {
                AppendDivisionScopeHeading(result, divScope, showSubHeadings, groupByDivision);

                var divisionRows = divScope.Rows;
                // Sorting runs per division scope, so blanking of repeated names never spans two
                // divisions.
                var sorted = SortSummaryLines(divisionRows.ToList(), partyFirst: false);
                // prev holds the previous source row rather than its display copy, because the
                // copy may already have blanked names and later comparisons would then fail.
                ReportDisplayRow? prev = null;
                foreach (var row in sorted)
                {
                    var display = CloneRow(row);
                    // Product and pack are blanked only when item grouping is on; a repeated party
                    // is blanked either way.
                    ApplySummaryBlankRepeat(display, row, prev, groupByItem, partyFirst: false);
                    // With headings off, every line carries its division name in GroupLabel so the
                    // grouping stays visible.
                    if (!showSubHeadings && groupByDivision)
                        display.GroupLabel = divScope.Name;
                    display.CompanyName = null;
                    result.Add(display);
                    prev = row;
                }

                // The division total covers all rows of this scope.
                if (groupByDivision)
                    result.Add(DivisionTotalRow(divisionRows.ToList()));
            }

            // The company total sums every row of the company across all its divisions.
            result.Add(CompanyTotalRow(companyGroup.ToList()));
            result.Add(BlankSpacer());
        }

        return result;
    }

    /// <summary>
    /// Same flow as BuildSalesSummaryItemParty but sorted by party and city first, then product and
    /// pack.
    /// </summary>
    private static List<ReportDisplayRow> BuildSalesSummaryPartyItem(
        List<ReportDisplayRow> flatRows,
        bool groupByDivision,
        bool groupByItem,
        bool showCompanyHeading,
        bool showSubHeadings)
    {
        var result = new List<ReportDisplayRow>();

        foreach (var companyGroup in flatRows.GroupBy(r => r.CompanyName ?? string.Empty).OrderBy(g => g.Key))
        {
            AppendCompanyBanner(result, companyGroup.Key, showCompanyHeading);

            foreach (var divScope in EnumerateDivisionScopes(companyGroup, groupByDivision))
            {
                AppendDivisionScopeHeading(result, divScope, showSubHeadings, groupByDivision);

                var divisionRows = divScope.Rows;
                var sorted = SortSummaryLines(divisionRows.ToList(), partyFirst: true);
                ReportDisplayRow? prev = null;
                foreach (var row in sorted)
                {
                    var display = CloneRow(row);
                    ApplySummaryBlankRepeat(display, row, prev, groupByItem, partyFirst: true);
                    if (!showSubHeadings && groupByDivision)
                        display.GroupLabel = divScope.Name;
                    display.CompanyName = null;
                    result.Add(display);
                    prev = row;
                }

                if (groupByDivision)
                    result.Add(DivisionTotalRow(divisionRows.ToList()));
            }

            result.Add(CompanyTotalRow(companyGroup.ToList()));
            result.Add(BlankSpacer());
        }

        return result;
    }

    /// <summary>
    /// Detail shape with items first: within each division scope, rows are grouped per item when
    /// item grouping is on, then per party, listing each document. Totals are added in order:
    /// party, item, division, company.
    /// </summary>
    private static List<ReportDisplayRow> BuildSalesDetailItemParty(
        List<ReportDisplayRow> flatRows,
        bool groupByDivision,
        bool groupByItem,
        bool showCompanyHeading,
        bool showSubHeadings)
    {
        var result = new List<ReportDisplayRow>();

        foreach (var companyGroup in flatRows
                     .GroupBy(r => r.CompanyName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            AppendCompanyBanner(result, companyGroup.Key, showCompanyHeading);

            foreach (var divScope in EnumerateDivisionScopes(companyGroup, groupByDivision))
            {
                AppendDivisionScopeHeading(result, divScope, showSubHeadings, groupByDivision);

                var divisionRows = divScope.Rows;
                // Without item grouping, all scope rows form a single group with an empty key. The
                // scope is never empty because it comes from a GroupBy group, so First() has a
                // group to return.
                var itemGroups = groupByItem
                    ? divisionRows.GroupBy(r => r.ProductName ?? string.Empty).OrderBy(g => g.Key).Cast<IGrouping<string, ReportDisplayRow>>()
                    : new[] { divisionRows.GroupBy(_ => string.Empty).First() };

                foreach (var itemGroup in itemGroups)
                {
                    // The item heading shows the product name, with the first row's pack in
                    // brackets when it has one.
                    if (groupByItem && showSubHeadings)
                        result.Add(ItemHeading(FormatItemHeading(itemGroup)));

                    // Parties are keyed by id but ordered by the name on their first row, so two
                    // parties with the same name stay separate.
                    foreach (var partyGroup in itemGroup
                                 .GroupBy(r => r.PartyId)
                                 .OrderBy(g => g.First().PartyName))
                    {
                        // Tracks the first row of each party group, so the item name label (when
                        // division grouping is off) appears once per party rather than on every
                        // document.
                        bool partyPrinted = false;
                        foreach (var row in partyGroup
                                     .OrderBy(r => r.DocumentDate)
                                     .ThenBy(r => r.DocumentNo))
                        {
                            var d = CloneRow(row);
                            d.CompanyName = null;

                            // With headings off, the group names go into GroupLabel: "Division /
                            // Item", the division alone, or, without division grouping, the item
                            // key on the party's first row only.
                            if (!showSubHeadings && groupByDivision)
                                d.GroupLabel = groupByItem
                                    ? $"{divScope.Name} / {itemGroup.Key}"
                                    : divScope.Name;
                            else if (!showSubHeadings && groupByItem && !partyPrinted)
                                d.GroupLabel = itemGroup.Key;
                            result.Add(d);
                            partyPrinted = true;
                        }

                        // A party total follows each party within an item, so the same party may
                        // get several party totals across items.
                        result.Add(PartyTotalRow(partyGroup.ToList()));
                    }

                    // Item totals appear only when rows were really grouped by item, not for the
                    // single ungrouped bucket.
                    if (groupByItem)
                        result.Add(ItemTotalRow(itemGroup.ToList()));
                }

                if (groupByDivision)
                    result.Add(DivisionTotalRow(divisionRows.ToList()));
            }

            result.Add(CompanyTotalRow(companyGroup.ToList()));
            result.Add(BlankSpacer());
        }

        return result;
    }

    /// <summary>
    /// Detail shape with parties first: within each division scope, rows are grouped per party,
    /// then per item, listing documents. Item totals come before each party's total.
    /// </summary>
    private static List<ReportDisplayRow> BuildSalesDetailPartyItem(
        List<ReportDisplayRow> flatRows,
        bool groupByDivision,
        bool groupByItem,
        bool showCompanyHeading,
        bool showSubHeadings)
    {
        var result = new List<ReportDisplayRow>();

        foreach (var companyGroup in flatRows
                     .GroupBy(r => r.CompanyName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            AppendCompanyBanner(result, companyGroup.Key, showCompanyHeading);

            foreach (var divScope in EnumerateDivisionScopes(companyGroup, groupByDivision))
            {
                AppendDivisionScopeHeading(result, divScope, showSubHeadings, groupByDivision);

                // Parties are grouped by id and ordered by the first row's party name.
                foreach (var partyGroup in divScope.Rows.GroupBy(r => r.PartyId).OrderBy(g => g.First().PartyName))
                {
                    var party = partyGroup.First();
                    // The party heading reuses the item heading style and reads name, three spaces
                    // and city, trimmed so a missing city leaves no trailing gap. It does not
                    // depend on item grouping.
                    if (showSubHeadings)
                        result.Add(ItemHeading($"{party.PartyName}   {party.City}".Trim()));

                    // Without item grouping the party's rows form one group with an empty key.
                    var itemGroups = groupByItem
                        ? partyGroup.GroupBy(r => r.ProductName ?? string.Empty).OrderBy(g => g.Key).Cast<IGrouping<string, ReportDisplayRow>>()
                        : new[] { partyGroup.GroupBy(_ => string.Empty).First() };

                    foreach (var itemGroup in itemGroups)
                    {
                        // prev resets for each item group, so the party name shows again on the
                        // first line of every item.
                        ReportDisplayRow? prev = null;
                        foreach (var row in itemGroup
                                     .OrderBy(r => r.DocumentDate)
                                     .ThenBy(r => r.DocumentNo))
                        {
                            var d = CloneRow(row);
                            d.CompanyName = null;
                            // When a party heading is shown, the party and city columns are nulled
                            // on every line. Otherwise they are blanked only when they repeat the
                            // previous line's party.
                            if (showSubHeadings)
                            {
                                d.PartyName = null;
                                d.City = null;
                            }
                            else if (prev != null && prev.PartyId == row.PartyId &&
                                     string.Equals(prev.PartyName, row.PartyName, StringComparison.OrdinalIgnoreCase))
                            {
                                d.PartyName = string.Empty;
                                d.City = string.Empty;
                            }

                            // Only the division name goes into GroupLabel here; items are not
                            // labelled when headings are off.
                            if (!showSubHeadings && groupByDivision)
                                d.GroupLabel = divScope.Name;
                            result.Add(d);
                            prev = row;
                        }

                        if (groupByItem)
                            result.Add(ItemTotalRow(itemGroup.ToList()));
                    }

                    // The party total covers all of the party's items in this division scope.
                    result.Add(PartyTotalRow(partyGroup.ToList()));
                }

                if (groupByDivision)
                    result.Add(DivisionTotalRow(divScope.Rows.ToList()));
            }

            result.Add(CompanyTotalRow(companyGroup.ToList()));
            result.Add(BlankSpacer());
        }

        return result;
    }

    /// <summary>
    /// Emits a leading spacer, then, if allowed and the name is not blank, the company heading and
    /// a spacer after it.
    /// </summary>
    private static void AppendCompanyBanner(List<ReportDisplayRow> result, string companyName, bool showCompanyHeading)
    {
        result.Add(BlankSpacer());
        if (showCompanyHeading && !string.IsNullOrWhiteSpace(companyName))
        {
            result.Add(CompanyHeading(companyName));
            result.Add(BlankSpacer());
        }
    }

    /// <summary>
    /// Blanks columns that repeat the previous line, comparing case-insensitively. Product and pack
    /// count as a repeat only together and only under item grouping. Party and city count as a
    /// repeat when both the party id and the name match.
    /// </summary>
    private static void ApplySummaryBlankRepeat(
        ReportDisplayRow display,
        ReportDisplayRow row,
        ReportDisplayRow? prev,
        bool groupByItem,
        bool partyFirst)
    {
        // On the first line prev is null, so nothing is blanked there.
        var namesMatch = groupByItem && prev != null
            && string.Equals(prev.ProductName, row.ProductName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(prev.Pack, row.Pack, StringComparison.OrdinalIgnoreCase);

        var partyMatch = prev != null && prev.PartyId == row.PartyId
            && string.Equals(prev.PartyName, row.PartyName, StringComparison.OrdinalIgnoreCase);

        // The two branches change disjoint columns, so both parts can apply to the same line.
        if (partyFirst)
        {
            if (partyMatch)
            {
                display.PartyName = string.Empty;
                display.City = string.Empty;
            }

            if (namesMatch)
            {
                display.ProductName = string.Empty;
                display.Pack = string.Empty;
            }

            return;
        }

        if (namesMatch)
        {
            display.ProductName = string.Empty;
            display.Pack = string.Empty;
        }

        if (partyMatch)
        {
            display.PartyName = string.Empty;
            display.City = string.Empty;
        }
    }

    /// <summary>
    /// Uses the pack of the group's first row only; a blank pack leaves just the product name.
    /// </summary>
    private static string FormatItemHeading(IGrouping<string, ReportDisplayRow> itemGroup)
    {
        var pack = itemGroup.FirstOrDefault()?.Pack?.Trim();
        return string.IsNullOrWhiteSpace(pack) ? itemGroup.Key : $"{itemGroup.Key} ({pack})";
    }

    /// <summary>
    /// A named slice of one company's rows; an empty name marks the single scope used when division
    /// grouping is off.
    /// </summary>
    private readonly record struct DivisionScope(string Name, IEnumerable<ReportDisplayRow> Rows);

    /// <summary>
    /// A lazy iterator: the scopes are built as the caller's foreach asks for them.
    /// </summary>
    private static IEnumerable<DivisionScope> EnumerateDivisionScopes(
        IEnumerable<ReportDisplayRow> companyRows,
        bool groupByDivision)
    {
        // The whole company becomes one scope with an empty name, so AppendDivisionScopeHeading
        // adds nothing for it.
        if (!groupByDivision)
        {
            yield return new DivisionScope(string.Empty, companyRows);
            yield break;
        }

        // Divisions are grouped by id and ordered by the first row's name. A null name sorts as
        // empty, so "(No Division)" scopes come first.
        foreach (var divGroup in companyRows.GroupBy(r => r.CompanyDivisionId).OrderBy(g =>
                     g.First().CompanyDivisionName ?? string.Empty))
        {
            var name = divGroup.First().CompanyDivisionName ?? "(No Division)";
            yield return new DivisionScope(name, divGroup);
        }
    }

    /// <summary>
    /// Adds a division heading wrapped in spacers only when division grouping and headings are both
    /// on and the scope has a name.
    /// </summary>
    private static void AppendDivisionScopeHeading(
        List<ReportDisplayRow> result,
        DivisionScope scope,
        bool useHeadings,
        bool groupByDivision)
    {
        if (!groupByDivision || string.IsNullOrWhiteSpace(scope.Name))
            return;

        if (useHeadings)
        {
            result.Add(BlankSpacer());
            result.Add(DivisionHeading(scope.Name));
            result.Add(BlankSpacer());
        }
    }

    /// <summary>
    /// Orders summary lines case-insensitively, either party and city first or product and pack
    /// first. This keeps repeated names next to each other, so ApplySummaryBlankRepeat can blank
    /// them.
    /// </summary>
    private static List<ReportDisplayRow> SortSummaryLines(
        List<ReportDisplayRow> lines,
        bool partyFirst)
    {
        if (partyFirst)
            return lines
                .OrderBy(r => r.PartyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.City, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.ProductName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Pack, StringComparer.OrdinalIgnoreCase)
                .ToList();

        return lines
            .OrderBy(r => r.ProductName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Pack, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.PartyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.City, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The company banner puts its name in GroupLabel, CompanyName and ProductName, so it shows
    /// whichever column a renderer reads.
    /// </summary>
    private static ReportDisplayRow CompanyHeading(string companyName) =>
        new()
        {
            RowKind = ReportRowKind.GroupHeading,
            SectionStyle = "company",
            GroupLabel = companyName,
            CompanyName = companyName,
            ProductName = companyName,
        };

    /// <summary>
    /// Item and party headings share the DivisionHeading row kind; only SectionStyle "item" tells
    /// them apart from division headings.
    /// </summary>
    private static ReportDisplayRow ItemHeading(string title) =>
        new()
        {
            RowKind = ReportRowKind.DivisionHeading,
            SectionStyle = "item",
            GroupLabel = title,
            ProductName = title,
        };

    /// <summary>
    /// A division heading styled "manufacturer", with the title also set as the division name.
    /// </summary>
    private static ReportDisplayRow DivisionHeading(string title) =>
        new()
        {
            RowKind = ReportRowKind.DivisionHeading,
            SectionStyle = "manufacturer",
            GroupLabel = title,
            CompanyDivisionName = title,
            ProductName = title,
        };

    /// <summary>
    /// Every total row sums only Qty, FreeQty, NetTotal and FreeAmount; all other columns stay at
    /// their defaults.
    /// </summary>
    private static ReportDisplayRow PartyTotalRow(IReadOnlyList<ReportDisplayRow> rows) => new()
    {
        RowKind = ReportRowKind.SubTotal,
        GroupLabel = "Party total",
        ProductName = "Party total",
        Qty = rows.Sum(r => r.Qty),
        FreeQty = rows.Sum(r => r.FreeQty),
        NetTotal = rows.Sum(r => r.NetTotal),
        FreeAmount = rows.Sum(r => r.FreeAmount),
    };

    private static ReportDisplayRow ItemTotalRow(IReadOnlyList<ReportDisplayRow> rows) => new()
    {
        RowKind = ReportRowKind.SubTotal,
        GroupLabel = "Item total",
        ProductName = "Item total",
        Qty = rows.Sum(r => r.Qty),
        FreeQty = rows.Sum(r => r.FreeQty),
        NetTotal = rows.Sum(r => r.NetTotal),
        FreeAmount = rows.Sum(r => r.FreeAmount),
    };

    private static ReportDisplayRow DivisionTotalRow(IReadOnlyList<ReportDisplayRow> rows) => new()
    {
        RowKind = ReportRowKind.SubTotal,
        GroupLabel = "Division total",
        ProductName = "Division total",
        Qty = rows.Sum(r => r.Qty),
        FreeQty = rows.Sum(r => r.FreeQty),
        NetTotal = rows.Sum(r => r.NetTotal),
        FreeAmount = rows.Sum(r => r.FreeAmount),
    };

    /// <summary>
    /// The company total and each of the other totals are labelled by a fixed caption in both
    /// GroupLabel and ProductName.
    /// </summary>
    private static ReportDisplayRow CompanyTotalRow(IReadOnlyList<ReportDisplayRow> rows) => new()
    {
        RowKind = ReportRowKind.SubTotal,
        GroupLabel = "Company total",
        ProductName = "Company total",
        Qty = rows.Sum(r => r.Qty),
        FreeQty = rows.Sum(r => r.FreeQty),
        NetTotal = rows.Sum(r => r.NetTotal),
        FreeAmount = rows.Sum(r => r.FreeAmount),
    };

    /// <summary>
    /// An empty row whose only set field is its kind; it is the sole separator used between blocks.
    /// </summary>
    private static ReportDisplayRow BlankSpacer() => new() { RowKind = ReportRowKind.BlankSpacer };

    /// <summary>
    /// A shallow copy of each listed property. A property not listed here comes out at its default
    /// on every cloned row, so a new column must be added here to survive either builder.
    /// </summary>
    private static ReportDisplayRow CloneRow(ReportDisplayRow row) => new()
    {
        RowKind = row.RowKind,
        Level = row.Level,
        GroupLabel = row.GroupLabel,
        EntryType = row.EntryType,
        DocumentDate = row.DocumentDate,
        DocumentNo = row.DocumentNo,
        DocumentId = row.DocumentId,
        PartyName = row.PartyName,
        PartyId = row.PartyId,
        City = row.City,
        AreaName = row.AreaName,
        SalesmanName = row.SalesmanName,
        CompanyName = row.CompanyName,
        CompanyDivisionId = row.CompanyDivisionId,
        CompanyDivisionName = row.CompanyDivisionName,
        ProductName = row.ProductName,
        Pack = row.Pack,
        Qty = row.Qty,
        SubTotal = row.SubTotal,
        NetTotal = row.NetTotal,
        SaleValue = row.SaleValue,
        FreeQty = row.FreeQty,
        FreeAmount = row.FreeAmount,
        Rate = row.Rate,
        MRP = row.MRP,
        BatchNo = row.BatchNo,
        ExpiryDate = row.ExpiryDate,
        StatementLineType = row.StatementLineType,
        OpeningQty = row.OpeningQty,
        OpeningAmount = row.OpeningAmount,
        OpeningFreeQty = row.OpeningFreeQty,
        ReceivedQty = row.ReceivedQty,
        ReceivedAmount = row.ReceivedAmount,
        ReceivedFreeQty = row.ReceivedFreeQty,
        PurchaseQty = row.PurchaseQty,
        PurchaseFreeQty = row.PurchaseFreeQty,
        DespatchQty = row.DespatchQty,
        DespatchAmount = row.DespatchAmount,
        DespatchFreeQty = row.DespatchFreeQty,
        PurchaseReturnQty = row.PurchaseReturnQty,
        PurchaseReturnFreeQty = row.PurchaseReturnFreeQty,
        SalesQty = row.SalesQty,
        SalesFreeQty = row.SalesFreeQty,
        SalesReturnQty = row.SalesReturnQty,
        SalesReturnFreeQty = row.SalesReturnFreeQty,
        AdjustedQty = row.AdjustedQty,
        AdjustedFreeQty = row.AdjustedFreeQty,
        AdjustedAmount = row.AdjustedAmount,
        ClosingQty = row.ClosingQty,
        ClosingAmount = row.ClosingAmount,
        ClosingFreeQty = row.ClosingFreeQty,
        OrderQty = row.OrderQty,
        OrderAmount = row.OrderAmount,
        StockValue = row.StockValue,
        DisplayRate = row.DisplayRate,
        SectionStyle = row.SectionStyle,
        ProductId = row.ProductId,
    };

    /// <summary>Index of the Amt total row of the same kind that follows a Qty total (skipping blank spacers), or -1.</summary>
    private static int FindFollowingAmountTotal(
        IReadOnlyList<ReportDisplayRow> source,
        int qtyIndex,
        ReportRowKind kind)
    {
        // Starts just after the Qty total and walks forward.
        for (int n = qtyIndex + 1; n < source.Count; n++)
        {
            var cand = source[n];
            if (cand.RowKind == ReportRowKind.BlankSpacer) continue;
            // Only an Amt row of the same total kind qualifies: a SubTotal pairs with a SubTotal,
            // and a GrandTotal with a GrandTotal.
            if (cand.RowKind == kind && string.Equals(cand.StatementLineType, "Amt", StringComparison.OrdinalIgnoreCase))
                return n;
            // Any other row, including a data row or a total of the other kind, ends the search
            // with no pair.
            break;
        }

        return -1;
    }

    /// <summary>
    /// Copies each amount into its quantity column when both the quantity and free quantity are
    /// zero. Example: ClosingAmount 1500 with ClosingQty 0 and ClosingFreeQty 0 sets ClosingQty to
    /// 1500. Changes the row in place, so callers pass clones.
    /// </summary>
    private static void MapAmountRowToDisplayQty(ReportDisplayRow row)
    {
        if (row.OpeningAmount != 0 && row.OpeningQty == 0 && row.OpeningFreeQty == 0)
            row.OpeningQty = row.OpeningAmount;
        if (row.ReceivedAmount != 0 && row.ReceivedQty == 0 && row.ReceivedFreeQty == 0)
            row.ReceivedQty = row.ReceivedAmount;
        if (row.DespatchAmount != 0 && row.DespatchQty == 0 && row.DespatchFreeQty == 0)
            row.DespatchQty = row.DespatchAmount;
        if (row.AdjustedAmount != 0 && row.AdjustedQty == 0 && row.AdjustedFreeQty == 0)
            row.AdjustedQty = row.AdjustedAmount;
        if (row.ClosingAmount != 0 && row.ClosingQty == 0 && row.ClosingFreeQty == 0)
            row.ClosingQty = row.ClosingAmount;
        // The rate is always cleared, because the quantity columns now hold amounts and a per-unit
        // rate would be meaningless.
        row.DisplayRate = 0;
    }
}
