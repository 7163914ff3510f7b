/*
 * Date rules for stock reports: idle stock, month end and expiry cut-off, all compared by calendar
 * date only.
 */
namespace ObtaVex.Services.Reporting;

public static class StockReportRules
{
    public const int DefaultIdleDays = 60;

    /// <summary>
    /// A days value of 0 or less falls back to 60, and a product that was never sold counts as
    /// idle.
    /// </summary>
    public static bool IsNotSoldForAtLeast(DateTime? lastSaleDate, DateTime today, int days)
    {
        var threshold = days > 0 ? days : DefaultIdleDays;
        if (lastSaleDate is null)
        {
            return true;
        }

        return (today.Date - lastSaleDate.Value.Date).Days >= threshold;
    }

    public static DateTime EndOfMonth(DateTime today)
    {
        return new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
    }

    public static bool ExpiresOnOrBefore(DateTime? expiryDate, DateTime expiryUpto)
    {
        return expiryDate is { } expiry && expiry.Date <= expiryUpto.Date;
    }
}
