using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Resolves monthly / weekly statement periods from <see cref="CompanyDivision.Cycle"/>
/// (day of month 1–31), <see cref="CompanyDivision.StatementFrequency"/>, and
/// <see cref="CompanyDivision.WeeklyCollectionDay"/>.
/// </summary>
public static class StatementCycleService
{
    /// <summary>
    /// Monthly: Cycle=1 → 1st–end of month; Cycle=15 → 15th–14th (rolling month).
    /// Weekly: weeks end on <see cref="CompanyDivision.WeeklyCollectionDay"/> after Cycle day alignment.
    /// </summary>
    public static (DateTime From, DateTime To) GetCurrentPeriod(
        CompanyDivision division,
        DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        // Out-of-range cycle days are clamped, never rejected.
        var cycle = NormalizeCycleDay(division.Cycle);

        if (division.StatementFrequency == StatementFrequency.Weekly)
            return GetWeeklyPeriod(cycle, ResolveWeeklyDay(division.WeeklyCollectionDay), date);

        return GetMonthlyPeriod(cycle, date);
    }

    /// <summary>
    /// <paramref name="cycleDay"/> = <see cref="CompanyDivision.Cycle"/>: 1 = calendar month;
    /// 15 = 15th of the previous month … 14th of the reference month.
    /// </summary>
    public static (DateTime From, DateTime To) GetMonthlyPeriod(int cycleDay, DateTime referenceMonth)
    {
        var cycle = NormalizeCycleDay(cycleDay);
        var monthStart = new DateTime(referenceMonth.Year, referenceMonth.Month, 1);

        // Cycle 1 is the plain calendar month, e.g. March gives the 1st to the 31st.
        if (cycle == 1)
            return (monthStart, monthStart.AddMonths(1).AddDays(-1));

        // Both ends are clamped to the month length. Cycle 31 with reference March gives Feb 28
        // (29 in a leap year) to Mar 30.
        var previousMonth = monthStart.AddMonths(-1);
        var startDay = Math.Min(cycle, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month));
        var from = new DateTime(previousMonth.Year, previousMonth.Month, startDay);

        var toDay = Math.Min(cycle - 1, DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
        var to = new DateTime(monthStart.Year, monthStart.Month, toDay);

        return (from, to);
    }

    /// <summary>
    /// <paramref name="cycleDay"/> = <see cref="CompanyDivision.Cycle"/> anchor; statements end on
    /// the next or same <paramref name="weeklyDay"/>.
    /// </summary>
    public static (DateTime From, DateTime To) GetWeeklyPeriod(
        int cycleDay,
        DayOfWeek weeklyDay,
        DateTime referenceDate)
    {
        var cycle = NormalizeCycleDay(cycleDay);
        var anchor = AlignToCycleDay(cycle, referenceDate);
        // The cycle day is still ahead in this month, so the period started in the previous month.
        if (anchor > referenceDate.Date)
            anchor = AlignToCycleDay(cycle, referenceDate.AddMonths(-1));

        var from = anchor;
        // When the anchor was clamped, this steps back to the cycle day in the prior month if that
        // month has one (cycle 31 in February goes to Jan 31). Otherwise the clamped day is
        // restored below.
        while (from.Day != cycle && from.Month == anchor.Month)
            from = from.AddDays(-1);

        if (from.Day != cycle)
            from = new DateTime(anchor.Year, anchor.Month, Math.Min(cycle, DateTime.DaysInMonth(anchor.Year, anchor.Month)));

        // The first week ends on the first weeklyDay on or after from. For example, from on a
        // Wednesday with Saturday gives three days later.
        var weekEnd = NextOrSameWeekday(from, weeklyDay);
        if (weekEnd < from)
            weekEnd = from.AddDays(7);

        // Rolls forward a week at a time until the week contains the reference date. Each new week
        // starts the day after the previous end.
        while (weekEnd < referenceDate.Date)
        {
            from = weekEnd.AddDays(1);
            weekEnd = weekEnd.AddDays(7);
        }

        return (from, weekEnd);
    }

    public static string DescribePeriod(CompanyDivision division, DateTime? asOf = null)
    {
        var (from, to) = GetCurrentPeriod(division, asOf);
        var freq = division.StatementFrequency == StatementFrequency.Weekly ? "Weekly" : "Monthly";
        return $"{freq} statement: {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy} (cycle day {NormalizeCycleDay(division.Cycle)})";
    }

    /// <summary>
    /// Cycle-to-date range for customer statements: from the latest period start anchor up to <paramref name="asOf"/>.
    /// Monthly: Cycle=20 on Jun 2 → May 20–Jun 2. Weekly: start of the current weekly period through today.
    /// </summary>
    public static (DateTime From, DateTime To) GetStatementDateRangeToToday(
        CompanyDivision division,
        DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var cycle = NormalizeCycleDay(division.Cycle);

        if (division.StatementFrequency == StatementFrequency.Weekly)
        {
            var weeklyDay = ResolveWeeklyDay(division.WeeklyCollectionDay);
            var weekly = GetWeeklyPeriod(cycle, weeklyDay, today);
            return (weekly.From, today);
        }

        if (cycle == 1)
            return (new DateTime(today.Year, today.Month, 1), today);

        // The cycle day has already occurred this month, and since Day >= cycle no clamping is
        // needed.
        if (today.Day >= cycle)
            return (new DateTime(today.Year, today.Month, cycle), today);

        // Otherwise the range starts on the previous month's cycle day, clamped: cycle 31 on Mar 5
        // starts Feb 28 (29 in a leap year).
        var previousMonth = today.AddMonths(-1);
        var startDay = Math.Min(cycle, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month));
        return (new DateTime(previousMonth.Year, previousMonth.Month, startDay), today);
    }

    /// <summary>
    /// Statement period for list/report generation.
    /// </summary>
    public static (DateTime From, DateTime To) GetReportStatementPeriod(
        CompanyDivision division,
        DateTime? asOf = null)
        => GetCurrentPeriod(division, asOf);

    /// <summary>
    /// True when no cycle day is given or the division's cycle day matches it.
    /// </summary>
    public static bool MatchesCycleDay(CompanyDivision division, int? cycleDay)
    {
        if (cycleDay is null)
            return true;

        // Both sides are clamped first, so 0 matches 1 and 40 matches 31.
        return NormalizeCycleDay(division.Cycle) == NormalizeCycleDay(cycleDay.Value);
    }

    public static int NormalizeCycleDay(int cycle)
    {
        // For example, 0 or a negative value becomes 1 (calendar month), and 40 becomes 31.
        if (cycle < 1)
            return 1;
        if (cycle > 31)
            return 31;
        return cycle;
    }

    private static DayOfWeek ResolveWeeklyDay(int? weeklyCollectionDay)
    {
        // Values follow DayOfWeek (0 = Sunday). Null or anything outside 0–6 means Saturday.
        if (weeklyCollectionDay is >= 0 and <= 6)
            return (DayOfWeek)weeklyCollectionDay.Value;
        return DayOfWeek.Saturday;
    }

    private static DateTime AlignToCycleDay(int cycle, DateTime reference)
    {
        var day = Math.Min(cycle, DateTime.DaysInMonth(reference.Year, reference.Month));
        return new DateTime(reference.Year, reference.Month, day);
    }

    private static DateTime NextOrSameWeekday(DateTime from, DayOfWeek target)
    {
        // Adding 7 keeps the left operand non-negative, since C# % keeps the sign. Wednesday to
        // Saturday gives (6 - 3 + 7) % 7 = 3, and the same day gives 0.
        var diff = ((int)target - (int)from.DayOfWeek + 7) % 7;
        return from.AddDays(diff);
    }
}
