/*
 * Works out which April-to-March financial year the application is in, using the FinancialYears
 * table of the master database, and keeps it in memory. On the first read, CurrentYear creates a
 * row for today's year if the table is empty, re-dates the legacy seed row, then takes the active
 * row or, if there is none, activates the row that ends latest. Later reads return the cached year
 * until SetCurrentYear replaces it, and the date checks compare dates against that cached year.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    public class FinancialYearService
    {
        private readonly MasterDbContext _context;
        /// <summary>
        /// Cached result of CurrentYear, null until the first read and not refreshed from the
        /// database afterwards.
        /// </summary>
        private FinancialYear? _currentYear;

        public FinancialYearService(MasterDbContext context)
        {
            _context = context;
        }

        public FinancialYear CurrentYear
        {
            get
            {
                if (_currentYear != null)
                    return _currentYear;

                // An empty table gets a row for today's year before the legacy upgrade and the
                // active-row lookup run.
                if (!_context.FinancialYears.Any())
                {
                    PromoteCurrentYearRuleToDatabase();
                }

                // Re-dates the legacy "Default FY" seed (Jan 2000 - Dec 31 2099) to the
                // current FY. Keeps its Id so historic transaction rows remain linked.
                UpgradeLegacyDefaultYearIfNeeded();

                _currentYear = _context.FinancialYears.AsNoTracking().FirstOrDefault(f => f.IsActive);
                if (_currentYear == null)
                {
                    // No row is active, so this row with the latest end date is loaded with
                    // tracking; setting IsActive and saving therefore writes the change back.
                    var fallback = _context.FinancialYears.OrderByDescending(f => f.EndDate).FirstOrDefault();
                    if (fallback != null)
                    {
                        fallback.IsActive = true;
                        _context.SaveChanges();
                        _currentYear = fallback;
                    }
                    else
                    {
                        // Reached only when the table has no rows at all, because otherwise the
                        // fallback query would have found one.
                        PromoteCurrentYearRuleToDatabase();
                        _currentYear = _context.FinancialYears.AsNoTracking().FirstOrDefault(f => f.IsActive);
                    }
                }

                return _currentYear
                    ?? throw new InvalidOperationException("Unable to determine current financial year.");
            }
        }

        /// <summary>
        /// Creates and activates the current FY (Apr 1 – Mar 31) row.
        /// </summary>
        private void PromoteCurrentYearRuleToDatabase()
        {
            var today = DateTime.Today;
            // April to December belong to the year that starts in this calendar year, and January
            // to March belong to the one that started the year before. With today in February of
            // year Y, the span runs from 1 April of Y-1 to 31 March of Y, and the name is the two
            // four-digit years joined by a hyphen.
            var fyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
            var start = new DateTime(fyStartYear, 4, 1);
            // Adding a year and stepping back one day always lands on 31 March.
            var end = start.AddYears(1).AddDays(-1);
            var name = $"{start:yyyy}-{end:yyyy}";
            var endY = end.Year;

            // The file name uses the start year and the last two digits of the end year,
            // zero-padded, so an end year ending in 05 gives _05.
            var current = new FinancialYear
            {
                Name = name,
                StartDate = start,
                EndDate = end,
                StartYear = fyStartYear,
                EndYear = endY,
                DatabaseFileName = $"pharma_{fyStartYear}_{(endY % 100):D2}.db",
                IsActive = true
            };

            _context.FinancialYears.Add(current);
            _context.SaveChanges();
        }

        /// <summary>
        /// The master DB's seed ships a legacy "Default FY" covering 2000-2099. That row is
        /// changed to reflect the current fiscal year instead of holding the wide legacy span.
        /// Id is preserved so historic transactions linked to it remain valid.
        /// </summary>
        private void UpgradeLegacyDefaultYearIfNeeded()
        {
            var legacyStart = new DateTime(2000, 1, 1);
            var legacyEnd = new DateTime(2099, 12, 31);

            // The row must match the name and both exact legacy bounds, so once it is re-dated it
            // no longer matches and the upgrade runs only once.
            var legacy = _context.FinancialYears.FirstOrDefault(f =>
                f.Name == "Default FY" && f.StartDate == legacyStart && f.EndDate == legacyEnd);

            if (legacy == null)
                return;

            var today = DateTime.Today;
            var fyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
            var start = new DateTime(fyStartYear, 4, 1);
            var end = start.AddYears(1).AddDays(-1);
            var endY = end.Year;

            legacy.Name = $"{start:yyyy}-{end:yyyy}";
            legacy.StartDate = start;
            legacy.EndDate = end;
            legacy.StartYear = fyStartYear;
            legacy.EndYear = endY;
            legacy.DatabaseFileName = $"pharma_{fyStartYear}_{(endY % 100):D2}.db";
            legacy.IsActive = true;

            _context.SaveChanges();
        }

        public void SetCurrentYear(FinancialYear year)
        {
            // Replaces only the in-memory year and leaves the IsActive flags in the database
            // unchanged.
            _currentYear = year;
        }

        public bool IsDateInCurrentYear(DateTime date)
        {
            var current = CurrentYear;
            // Compares date parts only, with both ends inclusive, so any time on the last day
            // still counts.
            return date.Date >= current.StartDate.Date && date.Date <= current.EndDate.Date;
        }

        public void EnsureDateInCurrentYear(DateTime date, string fieldName)
        {
            if (!IsDateInCurrentYear(date))
            {
                var current = CurrentYear;
                throw new InvalidOperationException(
                    $"{fieldName} ({date:dd-MMM-yyyy}) is outside the selected financial year {current.Name} " +
                    $"[{current.StartDate:dd-MMM-yyyy} - {current.EndDate:dd-MMM-yyyy}].");
            }
        }
    }
}
