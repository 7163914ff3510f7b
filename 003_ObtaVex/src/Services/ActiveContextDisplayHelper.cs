/*
 * Builds the firm and financial-year labels from the active firm and database services, falling
 * back to placeholder text, and never lets an exception escape.
 */
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Status bar and Account Schema labels for the active firm database.</summary>
public static class ActiveContextDisplayHelper
{
    public static (string Firm, string FinancialYear) GetDisplayLabels()
    {
        try
        {
            var firmCtx = AppServiceProvider.Current.GetRequiredService<IFirmContextService>();
            var firm = firmCtx.GetActiveFirm();
            var firmName = string.IsNullOrWhiteSpace(firm?.Name)
                ? "Configure Main Firm Master"
                : firm!.Name;

            var city = firm?.City?.Name?.Trim();
            // The city is appended only if the name does not already contain it, ignoring case:
            // "Main Store" with "Pune" gives "Main Store, Pune", while "Pune Main Store" stays as
            // it is.
            if (!string.IsNullOrWhiteSpace(city) &&
                firmName.IndexOf(city, StringComparison.OrdinalIgnoreCase) < 0)
                firmName += ", " + city;

            var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
            var years = db.GetAvailableYears();
            // Prefers the year matching ActiveFinancialYearId, then any year marked active, then
            // the first one listed.
            var activeYear = years.FirstOrDefault(y => y.FinancialYearId == db.ActiveFinancialYearId)
                             ?? years.FirstOrDefault(y => y.IsActive)
                             ?? years.FirstOrDefault();
            var fyLabel = activeYear?.DisplayName ?? "No financial year";

            return (firmName, fyLabel);
        }
        catch
        {
            // Any failure, such as a service that is not registered, shows a dash for both labels.
            return ("—", "—");
        }
    }
}
