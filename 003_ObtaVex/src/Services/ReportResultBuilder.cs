/*
 * Turns a flat list of report rows into a displayable sequence. Data rows are nested into group
 * headings and subtotals following the configured hierarchy, then day, month and grand totals are
 * added. For the Ledger report, bill-adjustment rows are re-attached after the invoice row they
 * followed. ApplyDisplayOptions hands ReportDisplayRow lists to ApplyHierarchyToDisplayRows, which
 * calls BuildGroup recursively and then AppendDateAndGrandTotals, which in turn calls
 * AppendMonthTotals. Every total row comes from CreateTotalRow summing only the rows it is given,
 * and BuildGroup sets Level and GroupLabel on the input rows themselves.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static class ReportResultBuilder
{
    public static System.Collections.IList ApplyDisplayOptions(System.Collections.IList source, ReportRunOptions options)
    {
        if (source.Count == 0)
            return source;

        // Only the first element decides the row type; any other list type is returned untouched.
        if (source[0] is ReportDisplayRow)
        {
            return ApplyHierarchyToDisplayRows(source.Cast<ReportDisplayRow>().ToList(), options);
        }

        return source;
    }

    public static List<ReportDisplayRow> ApplyHierarchyToDisplayRows(List<ReportDisplayRow> rows, ReportRunOptions options)
    {
        var dataRows = rows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        // With no Data rows the input comes back unchanged, non-data rows included.
        if (dataRows.Count == 0)
            return rows;

        var levels = options.GroupHierarchy.Where(l => l != ReportGroupLevel.None).ToList();
        List<ReportDisplayRow> result;
        // Only Data rows go forward from here, so headings, totals and adjustment rows in the
        // input are dropped and all totals are rebuilt from data.
        if (levels.Count == 0)
            result = new List<ReportDisplayRow>(dataRows);
        else
        {
            result = new List<ReportDisplayRow>();
            BuildGroup(result, dataRows, levels, 0, options);
        }

        var resultWithTotals = AppendDateAndGrandTotals(result, options);

        if (!string.Equals(options.ReportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
            return resultWithTotals;

        // For the Ledger report, each BillAdjustment row in the original input is attached to the
        // nearest Data row before it; adjustments before any Data row are skipped. Example: Data
        // A, Adj 1, Data B, Adj 2, Adj 3 gives A with [1] and B with [2, 3].
        var settlements = new Dictionary<ReportDisplayRow, List<ReportDisplayRow>>();
        ReportDisplayRow? lastInvoice = null;
        foreach (var row in rows)
        {
            if (row.RowKind == ReportRowKind.Data)
            {
                lastInvoice = row;
                continue;
            }

            if (lastInvoice != null && row.RowKind == ReportRowKind.BillAdjustment)
            {
                if (!settlements.TryGetValue(lastInvoice, out var items))
                    settlements[lastInvoice] = items = new List<ReportDisplayRow>();
                items.Add(row);
            }
        }

        if (settlements.Count == 0)
            return resultWithTotals;

        // Adjustments are reinserted directly after their invoice row in the grouped and totalled
        // output; the lookup works because the grouping and total passes carry the input Data row
        // objects through rather than copying them.
        var merged = new List<ReportDisplayRow>();
        foreach (var row in resultWithTotals)
        {
            merged.Add(row);
            if (settlements.TryGetValue(row, out var sub))
                merged.AddRange(sub);
        }

        return merged;
    }

    private static List<ReportDisplayRow> AppendMonthTotals(List<ReportDisplayRow> rows, ReportRunOptions options)
    {
        // Runs only when month totals are enabled and at least one Data row exists.
        if (rows.Where(r => r.RowKind == ReportRowKind.Data).ToList().Count == 0 || !options.ShowMonthTotals)
            return rows;

        var withMonthTotals = new List<ReportDisplayRow>();
        string? currentMonth = null;
        var monthBuffer = new List<ReportDisplayRow>();

        // Emits the buffered rows followed by one SubTotal for the month, summing only Data rows
        // so buffered day totals are not counted twice; two days of 100 and 50 with their day
        // totals give 150, not 300.
        void FlushMonth()
        {
            if (monthBuffer.Count == 0)
                return;

            withMonthTotals.AddRange(monthBuffer);
            withMonthTotals.Add(CreateTotalRow(ReportRowKind.SubTotal, $"Total for {currentMonth}", monthBuffer.Where(r => r.RowKind == ReportRowKind.Data)));
            monthBuffer.Clear();
        }

        foreach (var row in rows)
        {
            // A day total stays in the buffer of the month whose rows it followed, so it is
            // written before that month's total.
            if (row.RowKind == ReportRowKind.DateTotal)
            {
                monthBuffer.Add(row);
                continue;
            }

            // Any other non-data row closes the month buffer; because currentMonth is not reset, a
            // month split by a group boundary gets a separate total with the same label on each
            // side.
            if (row.RowKind != ReportRowKind.Data)
            {
                FlushMonth();
                withMonthTotals.Add(row);
                continue;
            }

            // Undated rows share the empty key and are totalled together while adjacent.
            var month = row.DocumentDate?.ToString("MMM-yyyy") ?? "";
            if (currentMonth != month)
            {
                FlushMonth();
                currentMonth = month;
            }

            monthBuffer.Add(row);
        }

        FlushMonth();
        return withMonthTotals;
    }

    /// <summary>
    /// Recursively writes one hierarchy level: for each group an optional heading, then the nested
    /// levels or the leaf rows, then a subtotal. Totals at every level sum the group's Data rows,
    /// never the headings or subtotals written beneath them.
    /// </summary>
    private static void BuildGroup(
        List<ReportDisplayRow> output,
        List<ReportDisplayRow> rows,
        List<ReportGroupLevel> levels,
        int levelIndex,
        ReportRunOptions options)
    {
        // Guard for an index past the last level; leaf rows are normally written by the last-level
        // branch below.
        if (levelIndex >= levels.Count)
        {
            output.AddRange(rows);
            return;
        }

        var level = levels[levelIndex];
        var display = GetDisplayForLevel(options, levelIndex);
        var groups = rows.GroupBy(r => GetGroupKey(r, level));

        // Date and month groups are ordered by their earliest date, so months run chronologically
        // rather than alphabetically, and undated groups sort first through DateTime.MinValue;
        // other levels sort by key text.
        foreach (var grp in level == ReportGroupLevel.Date || level == ReportGroupLevel.Month
            ? groups.OrderBy(g => g.Min(r => r.DocumentDate?.Date ?? DateTime.MinValue))
            : groups.OrderBy(g => g.Key))
        {
            if (display == ReportGroupDisplay.Heading)
            {
                // Nested headings get a blank spacer before them; top-level headings do not.
                if (levelIndex > 0)
                    output.Add(CreateBlankSpacer());

                var heading = CreateTotalRow(ReportRowKind.GroupHeading, grp.Key, grp);
                heading.Level = levelIndex;
                heading.SectionStyle = levelIndex == 0 ? "company" : "item";
                output.Add(heading);
            }

            var groupRows = grp.ToList();
            // At the last level rows sit one Level deeper than their group, and Inline display
            // writes the group key into each row instead of relying on a heading.
            if (levelIndex == levels.Count - 1)
            {
                foreach (var row in groupRows)
                {
                    row.Level = levelIndex + 1;
                    if (display == ReportGroupDisplay.Inline)
                        row.GroupLabel = grp.Key;
                }

                output.AddRange(groupRows);
            }
            else
            {
                BuildGroup(output, groupRows, levels, levelIndex + 1, options);
            }

            // The subtotal closes each group at the group's own level, after all of its nested
            // output.
            var subTotal = CreateTotalRow(ReportRowKind.SubTotal, $"{grp.Key} Total", grp);
            subTotal.Level = levelIndex;
            output.Add(subTotal);
        }
    }

    /// <summary>
    /// Only the top level uses GroupDisplay; every deeper level shares SubGroupDisplay.
    /// </summary>
    private static ReportGroupDisplay GetDisplayForLevel(ReportRunOptions options, int levelIndex) =>
        levelIndex > 0 ? options.SubGroupDisplay : options.GroupDisplay;

    private static ReportDisplayRow CreateBlankSpacer() => new()
    {
        RowKind = ReportRowKind.BlankSpacer,
        GroupLabel = string.Empty
    };

    private static List<ReportDisplayRow> AppendDateAndGrandTotals(List<ReportDisplayRow> rows, ReportRunOptions options)
    {
        var dataRows = rows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        if (dataRows.Count == 0)
            return rows;

        // Working on a copy keeps the grand total added below out of the list passed in.
        var output = new List<ReportDisplayRow>(rows);
        // Day totals are skipped when there are more than 8,000 Data rows.
        if (options.ShowDateTotals && dataRows.Count <= 8_000)
        {
            var withDateTotals = new List<ReportDisplayRow>();
            DateTime? currentDate = null;
            var dayBuffer = new List<ReportDisplayRow>();

            void FlushDay()
            {
                if (dayBuffer.Count == 0)
                    return;

                withDateTotals.AddRange(dayBuffer);
                withDateTotals.Add(CreateTotalRow(ReportRowKind.DateTotal, $"Total for {currentDate:dd-MM-yyyy}", dayBuffer));
                dayBuffer.Clear();
            }

            // Days are runs of consecutive rows with the same date, so a date gets one total only
            // when its rows are adjacent; any non-data row, such as a group subtotal, ends the
            // run, and an undated run is labelled "Total for " with no date.
            foreach (var row in output)
            {
                if (row.RowKind != ReportRowKind.Data)
                {
                    FlushDay();
                    withDateTotals.Add(row);
                    continue;
                }

                var rowDate = row.DocumentDate?.Date;
                if (currentDate != rowDate)
                {
                    FlushDay();
                    currentDate = rowDate;
                }

                dayBuffer.Add(row);
            }

            FlushDay();
            output = withDateTotals;
        }

        // Month totals run after day totals so the DateTotal rows land in the month buffers.
        output = AppendMonthTotals(output, options);

        // The grand total is built from the Data rows alone.
        if (options.ShowGrandTotal)
            output.Add(ReportNumericTotalHelper.BuildReportDisplayGrandTotal(dataRows));

        return output;
    }

    private static ReportDisplayRow CreateTotalRow(
        ReportRowKind kind,
        string label,
        IEnumerable<ReportDisplayRow> source)
    {
        // Reuses the source when it is already a list, otherwise materializes it once so the many
        // sums below do not enumerate a lazy sequence repeatedly.
        var rows = source as IList<ReportDisplayRow> ?? source.ToList();
        // Profit percent is recomputed from the summed sale and gross profit rather than averaged,
        // rounded to two places away from zero: sale 200 and gross 30 give 15.00, and zero sale
        // gives 0 instead of dividing by zero.
        var totalSale = rows.Sum(r => r.SaleValue);
        var totalGross = rows.Sum(r => r.GrossProfit);

        // The label is copied into every text column so it shows in whichever of them a report
        // displays; EntryType reads "Total" except on headings.
        return new ReportDisplayRow
        {
            RowKind = kind,
            GroupLabel = label,
            CompanyName = label,
            PartyName = label,
            ProductName = label,
            DocumentNo = label,
            EntryType = kind == ReportRowKind.GroupHeading ? label : "Total",
            NetTotal = rows.Sum(r => r.NetTotal),
            BillAmount = rows.Sum(r => r.BillAmount),
            PaidAmount = rows.Sum(r => r.PaidAmount),
            OutstandingAmount = rows.Sum(r => r.OutstandingAmount),
            ReceivedAmount = rows.Sum(r => r.ReceivedAmount),
            SubTotal = rows.Sum(r => r.SubTotal),
            GSTAmount = rows.Sum(r => r.GSTAmount),
            CGSTAmount = rows.Sum(r => r.CGSTAmount),
            SGSTAmount = rows.Sum(r => r.SGSTAmount),
            IGSTAmount = rows.Sum(r => r.IGSTAmount),
            DebitAmount = rows.Sum(r => r.DebitAmount),
            CreditAmount = rows.Sum(r => r.CreditAmount),
            Qty = rows.Sum(r => r.Qty),
            FreeQty = rows.Sum(r => r.FreeQty),
            SaleValue = totalSale,
            NPRValue = rows.Sum(r => r.NPRValue),
            EPRValue = rows.Sum(r => r.EPRValue),
            PRValue = rows.Sum(r => r.PRValue),
            CostValue = rows.Sum(r => r.CostValue),
            GrossProfit = totalGross,
            ProfitPercent = totalSale == 0
                ? 0
                : decimal.Round(totalGross / totalSale * 100, 2, MidpointRounding.AwayFromZero),
            FreeAmount = rows.Sum(r => r.FreeAmount)
        };
    }

    /// <summary>
    /// Null fields map to placeholder labels so such rows form their own group; Product and Item
    /// both group by product name, and any other level gives an empty key that puts every row in
    /// one group.
    /// </summary>
    private static string GetGroupKey(ReportDisplayRow row, ReportGroupLevel level) => level switch
    {
        ReportGroupLevel.Date => row.DocumentDate?.ToString("dd-MM-yyyy") ?? "",
        ReportGroupLevel.Month => row.DocumentDate?.ToString("MMM-yyyy") ?? "",
        ReportGroupLevel.Company => row.CompanyName ?? "(No Company)",
        ReportGroupLevel.Division => row.CompanyDivisionName ?? "(No Division)",
        ReportGroupLevel.Party => row.PartyName ?? "(No Party)",
        ReportGroupLevel.Product or ReportGroupLevel.Item => row.ProductName ?? "(No Product)",
        ReportGroupLevel.Area => row.AreaName ?? "(No Area)",
        ReportGroupLevel.City => row.City ?? "(No City)",
        ReportGroupLevel.Route => row.RouteName ?? "(No Route)",
        ReportGroupLevel.Salesman => row.SalesmanName ?? "(No Salesman)",
        ReportGroupLevel.ItemGroup => row.ItemGroup ?? "(No Item Group)",
        ReportGroupLevel.ItemCategory => row.ItemCategory ?? "(No Item Category)",
        ReportGroupLevel.AccountGroup => row.AccountGroup ?? "(No Account Head)",
        ReportGroupLevel.Category => row.Category ?? "(No Category)",
        _ => ""
    };
}
