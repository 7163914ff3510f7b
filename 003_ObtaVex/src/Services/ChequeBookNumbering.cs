/*
 * Formats, recognises and allocates cheque numbers for a book that has a prefix, a fixed digit
 * width and a first-to-last range. TryMatch is the gate for printed numbers: Availability and
 * TakeNext count only numbers that pass it as used. Availability reports the first unused number
 * after the unbroken run from the start of the book. TakeNext fills every gap in order.
 * TryContinue needs no book and takes its prefix and width from a sample number.
 */
using System.Globalization;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ChequeBookNumbering
{
    /// <summary>
    /// With prefix "CHQ" and width 6, number 42 becomes "CHQ000042". A number wider than the width
    /// is written in full, not cut.
    /// </summary>
    public static string Format(ChequeBook book, long number) =>
        book.Prefix + number.ToString("D" + book.NumberWidth, CultureInfo.InvariantCulture);

    public static bool TryMatch(ChequeBook book, string? chequeNo, out long number)
    {
        number = 0;
        chequeNo = chequeNo?.Trim();
        // The prefix is compared case-insensitively, so "chq000042" matches a "CHQ" book. The
        // digits after it must fill exactly the book's width, so "CHQ42" fails.
        if (chequeNo is null || !chequeNo.StartsWith(book.Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var digits = chequeNo[book.Prefix.Length..];
        return digits.Length == book.NumberWidth
            && digits.All(c => c is >= '0' and <= '9')
            && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number)
            && number >= book.FirstNumber && number <= book.LastNumber;
    }

    public static (int Used, string? NextNumber) Availability(ChequeBook book, IEnumerable<string> printedNumbers)
    {
        var used = new HashSet<long>();
        foreach (var no in printedNumbers)
            if (TryMatch(book, no, out var n)) used.Add(n);

        // Walks the sorted used numbers from FirstNumber until the first gap. With first 1 and
        // used {1, 2, 4}, next ends at 3 and Used is 3.
        var next = book.FirstNumber;
        foreach (var n in used.OrderBy(x => x))
        {
            if (n == next) next++;
            else if (n > next) break;
        }

        // No next number is given for a closed book or once the run passes LastNumber.
        return (used.Count, book.IsClosed || next > book.LastNumber ? null : Format(book, next));
    }

    public static IReadOnlyList<string> TakeNext(ChequeBook book, IEnumerable<string> printedNumbers, int count)
    {
        if (book.IsClosed || count < 1) return Array.Empty<string>();
        var used = new HashSet<long>();
        foreach (var no in printedNumbers)
            if (TryMatch(book, no, out var n)) used.Add(n);

        var result = new List<string>();
        // Scans from FirstNumber and skips used numbers, so gaps come first. It returns fewer than
        // count when the book runs out.
        for (long n = book.FirstNumber; n <= book.LastNumber && result.Count < count; n++)
            if (!used.Contains(n)) result.Add(Format(book, n));
        return result;
    }

    public static bool TryContinue(string firstChequeNo, int count, out IReadOnlyList<string> numbers)
    {
        numbers = Array.Empty<string>();
        firstChequeNo = firstChequeNo.Trim().ToUpperInvariant();
        if (count < 1 || firstChequeNo.Length == 0) return false;

        // Steps back over the trailing digits. For "AB0098" with count 3, the prefix is "AB", the
        // width is 4, and the result is AB0098, AB0099, AB0100.
        var digitStart = firstChequeNo.Length;
        while (digitStart > 0 && firstChequeNo[digitStart - 1] is >= '0' and <= '9') digitStart--;
        if (digitStart == firstChequeNo.Length || !long.TryParse(firstChequeNo[digitStart..], NumberStyles.None, CultureInfo.InvariantCulture, out var firstNumber))
        {
            // With no trailing digits, or too many to parse, only a single cheque is allowed, and
            // it is the input upper-cased.
            if (count != 1) return false;
            numbers = [firstChequeNo];
            return true;
        }

        var width = firstChequeNo.Length - digitStart;
        var prefix = firstChequeNo[..digitStart];
        var result = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            var number = firstNumber + i;
            // Fails if a number outgrows the width: "A99" with count 2 would need 100, which has
            // three digits.
            if (number.ToString(CultureInfo.InvariantCulture).Length > width) return false;
            result.Add(prefix + number.ToString("D" + width, CultureInfo.InvariantCulture));
        }
        numbers = result;
        return true;
    }
}
