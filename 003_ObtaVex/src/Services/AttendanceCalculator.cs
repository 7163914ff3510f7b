using System;

namespace ObtaVex.Services;

/// <summary>
/// Pure attendance math shared by Attendance screens and Payroll.
/// A month mask is a bitset, day N = 1 &lt;&lt; (N-1).
/// </summary>
public static class AttendanceCalculator
{
    public static bool HasDay(int mask, int day)
    {
        // Days outside 1..31 read as absent rather than shifting by a negative or oversized count.
        // Day 31 uses the sign bit, so a full mask is negative.
        return day >= 1 && day <= 31 && (mask & (1 << (day - 1))) != 0;
    }

    public static int SetDay(int mask, int day, bool on)
    {
        // Out-of-range days leave the mask unchanged instead of throwing.
        if (day < 1 || day > 31)
            return mask;
        var bit = 1 << (day - 1);
        return on ? (mask | bit) : (mask & ~bit);
    }

    /// <summary>Keeps only the day bits that exist in (year, month).</summary>
    public static int ClipToMonth(int mask, int year, int month)
    {
        var days = DateTime.DaysInMonth(year, month);
        // For 30 days, (1 << 30) - 1 keeps bits 0..29. For 31 days, 1 << 31 is int.MinValue, and
        // subtracting 1 wraps to int.MaxValue in unchecked code, which keeps all 31 day bits.
        var valid = (1 << days) - 1;
        return mask & valid;
    }

    /// <summary>Removes every Sunday bit from the mask.</summary>
    public static int WithoutSundays(int mask, int year, int month)
    {
        var days = DateTime.DaysInMonth(year, month);
        for (var day = 1; day <= days; day++)
        {
            if (IsSunday(year, month, day))
                mask = SetDay(mask, day, false);
        }

        return mask;
    }

    public static bool IsSunday(int year, int month, int day)
    {
        // This throws ArgumentOutOfRangeException for a day that is not in the month, so callers
        // loop only up to DaysInMonth.
        return new DateTime(year, month, day).DayOfWeek == DayOfWeek.Sunday;
    }

    /// <summary>Sunday is always a holiday, plus any explicit day in the holiday mask.</summary>
    public static bool IsHoliday(int year, int month, int day, int holidayMask)
    {
        return IsSunday(year, month, day) || HasDay(holidayMask, day);
    }

    /// <summary>True when the date falls inside the employee working span.</summary>
    public static bool InSpan(DateTime joinDate, DateTime? leftDate, int year, int month, int day)
    {
        // Only the date parts are compared, so join or leave times never exclude the day itself.
        // Both ends are inclusive.
        var d = new DateTime(year, month, day);
        if (d < joinDate.Date)
            return false;
        if (leftDate.HasValue && d > leftDate.Value.Date)
            return false;
        return true;
    }

    /// <summary>
    /// Default attendance for a new month: all non-holiday days inside the span are present.
    /// </summary>
    public static int DefaultPresentMask(DateTime joinDate, DateTime? leftDate, int year, int month, int holidayMask)
    {
        var mask = 0;
        var days = DateTime.DaysInMonth(year, month);
        for (var day = 1; day <= days; day++)
        {
            if (!InSpan(joinDate, leftDate, year, month, day))
                continue;
            if (IsHoliday(year, month, day, holidayMask))
                continue;
            mask = SetDay(mask, day, true);
        }

        return mask;
    }

    /// <summary>
    /// Counts used by payroll.
    /// PaidDays     = present bits inside the span.
    /// WorkingDays  = days of the month that are not holidays.
    /// SpanDays     = every day from join to leave (or month end).
    /// </summary>
    public static Count Tally(DateTime joinDate, DateTime? leftDate, int year, int month, int holidayMask, int presentMask)
    {
        var paid = 0;
        var working = 0;
        var span = 0;
        var days = DateTime.DaysInMonth(year, month);
        for (var day = 1; day <= days; day++)
        {
            if (!IsHoliday(year, month, day, holidayMask))
                working++;
            if (!InSpan(joinDate, leftDate, year, month, day))
                continue;
            span++;
            // Present bits count even on holidays, so PaidDays can exceed WorkingDays. Present
            // bits outside the span are ignored.
            if (HasDay(presentMask, day))
                paid++;
        }

        return new Count(paid, working, span);
    }

    /// <summary>Days per month used to build the per-day wage for the month.</summary>
    public static int PayDivisor(Count count)
    {
        // If the month has no working days, the span length is used instead, and never less than
        // 1 to avoid dividing by zero.
        return count.WorkingDays > 0 ? count.WorkingDays : Math.Max(count.SpanDays, 1);
    }

    public readonly record struct Count(int PaidDays, int WorkingDays, int SpanDays);
}
