/*
 * Turns typed date text into a DateTime and a dd/MM/yyyy string. TryParse sends all-digit input to
 * TryParseCompactDigits. Other input has its separators rewritten to '/' and is tried against the
 * exact day-first formats, then against a general parse with a day-first invariant format.
 * TryParseOptional wraps TryParse so that a blank field counts as valid with no date.
 * ToDisplayString writes dates back in the same dd/MM/yyyy form.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObtaVex.Services
{
    /// <summary>
    /// Shared date-entry normalisation with tolerant typed-date handling.
    /// All displayed dates remain dd/MM/yyyy.
    /// </summary>
    public static class DateEntryService
    {
        private static readonly string[] SeparatedFormats =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy",
            "dd-MM-yyyy", "d-M-yyyy", "dd-MM-yy", "d-M-yy",
            "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy"
        };

        /// <summary>
        /// Built once; the general fallback parse in TryParse reads ambiguous numeric dates
        /// day-first through it.
        /// </summary>
        private static readonly DateTimeFormatInfo DayFirstFormat = CreateDayFirstFormat();

        private static DateTimeFormatInfo CreateDayFirstFormat()
        {
            // The invariant culture's format object is read-only, so it is cloned before its short
            // date pattern is changed.
            var format = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
            format.ShortDatePattern = "dd/MM/yyyy";
            return format;
        }

        /// <summary>
        /// Accepts ddMM / ddMMyy / ddMMyyyy digit entry. Separators are also accepted.
        /// Two-digit compact years stay in the 2000s.
        /// </summary>
        public static bool TryParse(string input, out DateTime result, out string normalized)
        {
            result = default;
            normalized = string.Empty;
            // Null, empty or whitespace input fails, leaving result at default and normalized
            // empty.
            if (string.IsNullOrWhiteSpace(input)) return false;

            var text = input.Trim();
            // Pure digit strings never reach the format list; for example "150324" goes to the
            // compact path and comes out as 15/03/2024.
            if (Regex.IsMatch(text, @"^\d+$"))
                return TryParseCompactDigits(text, out result, out normalized);

            // After this rewrite only the slash patterns in SeparatedFormats can match, so
            // "5-3-2024" is tried as "5/3/2024". Two-digit years here follow the invariant
            // calendar's century window, not the fixed 2000 offset used for compact entry.
            text = text.Replace('-', '/').Replace('.', '/').Replace('\\', '/');
            if (DateTime.TryParseExact(text, SeparatedFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                normalized = result.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                return true;
            }

            // Invariant-culture fallback for text the exact formats miss, e.g. month names; its
            // field order is dd/MM.
            if (DateTime.TryParse(text, DayFirstFormat, DateTimeStyles.None, out result))
            {
                normalized = result.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        public static string ToDisplayString(DateTime? date)
            => date.HasValue ? date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty;

        public static bool TryParseOptional(string input, out DateTime? result, out string normalized)
        {
            result = null;
            normalized = string.Empty;
            // An empty optional field is accepted: the method returns true with a null result.
            if (string.IsNullOrWhiteSpace(input)) return true;
            if (TryParse(input, out var parsed, out normalized))
            {
                result = parsed;
                return true;
            }
            // Text that is present but cannot be parsed returns false with a null result.
            return false;
        }

        private static bool TryParseCompactDigits(string digits, out DateTime result, out string normalized)
        {
            result = default;
            normalized = string.Empty;
            int day, month, year;

            // Only 4, 6 or 8 digits are accepted; any other length, such as 5 or 7, fails.
            switch (digits.Length)
            {
                case 4:
                    day = int.Parse(digits.Substring(0, 2), CultureInfo.InvariantCulture);
                    month = int.Parse(digits[2..], CultureInfo.InvariantCulture);
                    // ddMM entry takes the current year, so "0203" is 2 March of this year.
                    year = DateTime.Today.Year;
                    break;
                case 6:
                    day = int.Parse(digits.Substring(0, 2), CultureInfo.InvariantCulture);
                    month = int.Parse(digits.Substring(2, 2), CultureInfo.InvariantCulture);
                    // Six digits map into 2000–2099, so "010199" becomes 01/01/2099.
                    year = 2000 + int.Parse(digits[4..], CultureInfo.InvariantCulture);
                    break;
                case 8:
                    day = int.Parse(digits.Substring(0, 2), CultureInfo.InvariantCulture);
                    month = int.Parse(digits.Substring(2, 2), CultureInfo.InvariantCulture);
                    year = int.Parse(digits[4..], CultureInfo.InvariantCulture);
                    break;
                default:
                    return false;
            }

            // Range check before construction, since the DateTime constructor would throw.
            // "31022024" fails because that February has 29 days. Year 0 from "01010000" is
            // rejected before DaysInMonth sees it.
            if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return false;

            result = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
            normalized = result.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return true;
        }
    }
}
