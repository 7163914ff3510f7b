/*
 * Turns a saved date-filter preset into a whole-day range and applies that range to transaction
 * lists. Per-grid settings are kept in one JSON file as a dictionary keyed by grid storage key.
 * ResolveDateRange anchors each preset on today, held inside the financial year when a scope can
 * be resolved, and then clamps the range to that year. The inclusive range it returns feeds either
 * ApplyDateRange for queryable sources or FilterInMemory for loaded collections.
 */
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public static class TransactionListDateFilterService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public static readonly TransactionListDateFilterPreset[] PresetOrder =
        [
            TransactionListDateFilterPreset.Today,
            TransactionListDateFilterPreset.Last10Days,
            TransactionListDateFilterPreset.MonthToDate,
            TransactionListDateFilterPreset.TwoMonths,
            TransactionListDateFilterPreset.YearToDate,
            TransactionListDateFilterPreset.Custom
        ];

        /// <summary>
        /// Enum values not listed here fall back to their member name from ToString.
        /// </summary>
        public static string GetPresetLabel(TransactionListDateFilterPreset preset) => preset switch
        {
            TransactionListDateFilterPreset.Today => "Today",
            TransactionListDateFilterPreset.Last10Days => "Last 10 Days",
            TransactionListDateFilterPreset.MonthToDate => "MTD",
            TransactionListDateFilterPreset.TwoMonths => "2 Months",
            TransactionListDateFilterPreset.YearToDate => "YTD",
            TransactionListDateFilterPreset.Custom => "Custom",
            _ => preset.ToString()
        };

        /// <summary>Loads saved filter for a grid key. Default: Last10Days.</summary>
        public static TransactionListDateFilterSettings LoadSettings(string listStorageKey)
        {
            var all = LoadAllSettings();
            if (all.TryGetValue(listStorageKey, out var settings))
                return settings;

            return new TransactionListDateFilterSettings { Preset = TransactionListDateFilterPreset.Last10Days };
        }

        public static void SaveSettings(string listStorageKey, TransactionListDateFilterSettings settings)
        {
            // Reads, modifies and rewrites the whole file, so other grids' entries survive. If the
            // file is missing or unreadable, the load starts from an empty dictionary, and the
            // saved file then holds only this key.
            var all = LoadAllSettings();
            all[listStorageKey] = settings;
            var path = GetSettingsFilePath();
            // Creates the config folder first, because WriteAllText fails when the directory does
            // not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all, JsonOptions));
        }

        public static (DateTime From, DateTime To) ResolveDateRange(
            TransactionListDateFilterSettings settings,
            IDatabaseManager? databaseManager = null,
            DateTime? referenceDate = null)
        {
            // Stays null when no database manager is passed or when resolving the year throws.
            // Every later step then falls back to plain calendar dates.
            FinancialYearReportScope? fyScope = null;
            try
            {
                if (databaseManager != null)
                    fyScope = FinancialYearReportScope.Resolve(databaseManager);
            }
            catch
            {
            }

            // The anchor stands in for today in every preset. With the anchor on the 15th,
            // Last10Days gives the 6th through the 15th, ten days inclusive. TwoMonths gives the
            // 1st of the previous month through the 15th. Unlisted presets behave like Last10Days.
            var anchor = GetAnchorDate(fyScope, referenceDate);
            var (from, to) = settings.Preset switch
            {
                TransactionListDateFilterPreset.Today => (anchor, anchor),
                TransactionListDateFilterPreset.Last10Days => (anchor.AddDays(-9), anchor),
                TransactionListDateFilterPreset.MonthToDate => (new DateTime(anchor.Year, anchor.Month, 1), anchor),
                TransactionListDateFilterPreset.TwoMonths => (new DateTime(anchor.Year, anchor.Month, 1).AddMonths(-1), anchor),
                TransactionListDateFilterPreset.YearToDate => ResolveYearToDate(anchor, fyScope),
                TransactionListDateFilterPreset.Custom => ResolveCustomRange(settings, anchor, fyScope),
                _ => (anchor.AddDays(-9), anchor)
            };

            // With a financial year known, the range is cut to its bounds, so a preset such as
            // TwoMonths cannot reach before the year start.
            if (fyScope != null)
            {
                var clamped = fyScope.ClampDateRange(from, to);
                from = clamped.FromDate;
                to = clamped.ToDate;
            }

            // Clamping can leave to before from; in that case the range collapses to the single
            // day from.
            if (to < from)
                to = from;

            return (from.Date, to.Date);
        }

        public static DateTime GetAnchorDate(FinancialYearReportScope? fyScope, DateTime? calendarToday = null)
        {
            // Takes calendarToday without its time part, or the real date, and holds it inside the
            // financial year. A date before the start becomes the start, and a date after the end
            // becomes the end.
            var today = (calendarToday ?? DateTime.Today).Date;
            if (fyScope == null)
                return today;

            if (today < fyScope.FyStartDate.Date)
                return fyScope.FyStartDate.Date;
            if (today > fyScope.FyEndDate.Date)
                return fyScope.FyEndDate.Date;
            return today;
        }

        public static IQueryable<T> ApplyDateRange<T>(
            IQueryable<T> source,
            Expression<Func<T, DateTime>> dateSelector,
            DateTime from,
            DateTime to)
        {
            var fromDate = from.Date;
            // The upper bound is midnight after to, so the half-open test keeps any time on the
            // last day. For example, 23:59 on the 15th is below midnight of the 16th, and Date is
            // never called inside the query.
            var toExclusive = to.Date.AddDays(1);

            // Reuses the selector's own parameter and body, so the predicate is a single
            // expression tree that a query provider can translate.
            var param = dateSelector.Parameters[0];
            var body = dateSelector.Body;

            var ge = Expression.GreaterThanOrEqual(body, Expression.Constant(fromDate));
            var lt = Expression.LessThan(body, Expression.Constant(toExclusive));
            var combined = Expression.AndAlso(ge, lt);
            var predicate = Expression.Lambda<Func<T, bool>>(combined, param);

            return source.Where(predicate);
        }

        public static IEnumerable<T> FilterInMemory<T>(
            IEnumerable<T> source,
            Func<T, DateTime> dateSelector,
            DateTime from,
            DateTime to)
        {
            var fromDate = from.Date;
            var toDate = to.Date;
            return source.Where(item =>
            {
                // Compares dates only, so both ends are inclusive, matching the half-open query
                // form above.
                var d = dateSelector(item).Date;
                return d >= fromDate && d <= toDate;
            });
        }

        private static (DateTime From, DateTime To) ResolveYearToDate(DateTime anchorDate, FinancialYearReportScope? fyScope)
        {
            if (fyScope != null)
                return (fyScope.FyStartDate, anchorDate);

            // Without a scope, the year starts on 1 April. An anchor in January through March
            // belongs to the year begun the previous April, so February of year Y gives 1 April of
            // Y-1.
            var fyStartYear = anchorDate.Month < 4 ? anchorDate.Year - 1 : anchorDate.Year;
            return (new DateTime(fyStartYear, 4, 1), anchorDate);
        }

        private static (DateTime From, DateTime To) ResolveCustomRange(
            TransactionListDateFilterSettings settings,
            DateTime anchorDate,
            FinancialYearReportScope? fyScope)
        {
            // Missing custom bounds default to the Last10Days span ending at the anchor. Reversed
            // bounds are swapped rather than rejected.
            var from = settings.CustomFrom?.Date ?? anchorDate.AddDays(-9);
            var to = settings.CustomTo?.Date ?? anchorDate;
            if (to < from)
                (from, to) = (to, from);
            return (from, to);
        }

        private static Dictionary<string, TransactionListDateFilterSettings> LoadAllSettings()
        {
            var path = GetSettingsFilePath();
            if (!File.Exists(path))
                return new Dictionary<string, TransactionListDateFilterSettings>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<Dictionary<string, TransactionListDateFilterSettings>>(json, JsonOptions)
                    ?? new Dictionary<string, TransactionListDateFilterSettings>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Malformed or unreadable JSON is treated like an absent file, so LoadSettings
                // falls back to its default preset.
                return new Dictionary<string, TransactionListDateFilterSettings>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static string GetSettingsFilePath()
        {
            return AppPaths.GetApplicationConfigFile("TransactionListDateFilters.json");
        }
    }
}
