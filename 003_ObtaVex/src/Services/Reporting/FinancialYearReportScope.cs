/*
 * Turns the database manager's list of financial years into one report scope with April-to-March
 * date bounds, and offers helpers that fit report date ranges inside those bounds. Resolve picks
 * the year and FromInfo builds the immutable scope. The instance methods then derive every range
 * from FyStartDate and FyEndDate. TryResolve and GetDefaultDateRangeOrCalendar turn any resolution
 * failure into a fallback, ending at an April-to-March year worked out from today's calendar date.
 */
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Resolved data-year and report-date bounds for invoice/register reports.
/// </summary>
public sealed class FinancialYearReportScope
{
    public int FinancialYearId { get; init; }
    public int StartYear { get; init; }
    public int EndYear { get; init; }
    public DateTime FyStartDate { get; init; }
    public DateTime FyEndDate { get; init; }
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Active year from <see cref="IDatabaseManager"/>.
    /// </summary>
    public static FinancialYearReportScope Resolve(IDatabaseManager databaseManager)
    {
        // An empty list throws here, so the final First() below always has at least one year to
        // pick.
        var years = databaseManager.GetAvailableYears();
        if (years.Count == 0)
            throw new InvalidOperationException("No financial year is configured.");

        var activeId = databaseManager.ActiveFinancialYearId;
        // Selection order: the manager's active id when it is positive and present in the list,
        // then the first year flagged IsActive, then the latest year by StartYear and then
        // EndYear.
        var active = activeId > 0
            ? years.FirstOrDefault(y => y.FinancialYearId == activeId)
            : null;
        active ??= years.FirstOrDefault(y => y.IsActive);
        active ??= years
            .OrderByDescending(y => y.StartYear)
            .ThenByDescending(y => y.EndYear)
            .First();

        return FromInfo(active);
    }

    /// <summary>
    /// Non-throwing resolve.
    /// Returns null when no year is configured or DI is unavailable.
    /// </summary>
    public static FinancialYearReportScope? TryResolve()
    {
        try
        {
            // Any exception becomes null, whether from a missing provider, an unregistered manager
            // or an empty year list.
            return Resolve(AppServiceProvider.Current.GetRequiredService<IDatabaseManager>());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fiscal-year default range, or calendar-current FY when no year is resolved.
    /// </summary>
    public static (DateTime FromDate, DateTime ToDate) GetDefaultDateRangeOrCalendar()
    {
        var scope = TryResolve();
        if (scope is not null)
            return scope.GetDefaultDateRange();

        return GetCalendarDateRange();
    }

    public (DateTime FromDate, DateTime ToDate) GetDefaultDateRange()
    {
        var today = DateTime.Today.Date;

        // If today is past FyEndDate, the range ends at FyEndDate. If today precedes FyStartDate,
        // both ends become FyStartDate, a one-day range.
        var to = today > FyEndDate ? FyEndDate : today;
        if (to < FyStartDate)
            to = FyStartDate;

        return (FyStartDate, to);
    }

    public bool ContainsDate(DateTime date)
    {
        // Time of day is dropped, so a timestamp late on FyEndDate still counts as inside.
        var d = date.Date;
        return d >= FyStartDate && d <= FyEndDate;
    }

    /// <summary>Clamps a user range to the active financial-year bounds.</summary>
    public (DateTime FromDate, DateTime ToDate) ClampDateRange(DateTime fromDate, DateTime toDate)
    {
        var from = fromDate.Date < FyStartDate ? FyStartDate : fromDate.Date;
        var to = toDate.Date > FyEndDate ? FyEndDate : toDate.Date;
        // If the clamped end falls before the clamped start, the end is raised to the start so the
        // returned range is never reversed.
        if (to < from)
            to = from;
        return (from, to);
    }

    /// <summary>
    /// Uses the requested range when both dates lie within the active FY; otherwise defaults to today's FY slice.
    /// </summary>
    public (DateTime FromDate, DateTime ToDate) NormalizeDateRange(DateTime fromDate, DateTime toDate)
    {
        // A single date outside the year discards the whole request rather than clamping it. When
        // both lie inside, ClampDateRange only strips time and repairs a reversed order.
        if (!ContainsDate(fromDate) || !ContainsDate(toDate))
            return GetDefaultDateRange();

        return ClampDateRange(fromDate, toDate);
    }

    /// <summary>
    /// Years N and N+1 give 1 April N to 31 March N+1; EndYear is used as given and not checked
    /// against StartYear.
    /// </summary>
    private static FinancialYearReportScope FromInfo(FinancialYearInfo active)
    {
        return new FinancialYearReportScope
        {
            FinancialYearId = active.FinancialYearId,
            StartYear = active.StartYear,
            EndYear = active.EndYear,
            FyStartDate = new DateTime(active.StartYear, 4, 1),
            FyEndDate = new DateTime(active.EndYear, 3, 31),
            DisplayName = active.DisplayName
        };
    }

    private static (DateTime FromDate, DateTime ToDate) GetCalendarDateRange()
    {
        var today = DateTime.Today;
        // January to March belong to the year that began the previous April; from April on, the
        // year starts this calendar year.
        var fyStart = today.Month < 4
            ? new DateTime(today.Year - 1, 4, 1)
            : new DateTime(today.Year, 4, 1);
        var fyEnd = new DateTime(fyStart.Year + 1, 3, 31);
        var to = today > fyEnd ? fyEnd : today;
        return (fyStart, to);
    }
}
