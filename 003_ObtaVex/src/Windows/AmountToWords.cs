/*
 * Converts a decimal amount into Indian-rupee words, grouping digits in crores, lakhs, thousands
 * and hundreds rather than millions. Convert splits the amount into whole rupees and paise and
 * words each part separately through NumberToWords. NumberToWords recurses through its local Words
 * function for each grouping level.
 */
using System;

namespace ObtaVex.Windows;

/// <summary>
/// Converts an amount to Indian-rupee words using the lakh/crore grouping, e.g.
/// 135000 → "One Lakh Thirty Five Thousand Rupees Only", 42.50 → "Forty Two Rupees and
/// Fifty Paise Only".
/// </summary>
internal static class AmountToWords
{
    // ==================== Public ====================

    public static string Convert(decimal amount)
    {
        // Rounding first means 42.505 becomes 42.51, so the paise computed below always fall
        // between 0 and 99.
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        long whole = (long)Math.Truncate(amount);
        // Abs keeps paise positive for negative amounts: -42.50 gives whole -42 and paise 50,
        // which reads "Minus Forty Two Rupees and Fifty Paise Only".
        int paise = (int)Math.Round(Math.Abs(amount - whole) * 100m, MidpointRounding.AwayFromZero);

        string result = NumberToWords(whole) + " Rupees";
        if (paise > 0)
            result += " and " + NumberToWords(paise) + " Paise";
        result += " Only";
        return result;
    }

    // ==================== Private helpers ====================

    private static string NumberToWords(long n)
    {
        if (n == 0) return "Zero";
        if (n < 0) return "Minus " + NumberToWords(Math.Abs(n));

        string[] units =
        {
            "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
            "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
        };
        string[] tens =
        {
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
        };

        string Words(long num)
        {
            if (num < 20) return units[num];
            if (num < 100) return tens[num / 10] + (num % 10 > 0 ? " " + units[num % 10] : "");
            if (num < 1000) return units[num / 100] + " Hundred" + (num % 100 > 0 ? " " + Words(num % 100) : "");
            if (num < 100000) return Words(num / 1000) + " Thousand" + ((num % 1000) > 0 ? " " + Words(num % 1000) : "");
            // 135000 goes to Words(1) + " Lakh" + Words(35000), which gives "One Lakh Thirty Five
            // Thousand".
            if (num < 10000000) return Words(num / 100000) + " Lakh" + ((num % 100000) > 0 ? " " + Words(num % 100000) : "");
            // When the crore count is 100 or more, the recursive call words it, giving for example
            // "One Hundred Crore".
            return Words(num / 10000000) + " Crore" + ((num % 10000000) > 0 ? " " + Words(num % 10000000) : "");
        }

        return Words(n);
    }
}
