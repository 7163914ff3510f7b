/*
 * Reads a bank statement export into reconciliation lines. The first row is the header, and each
 * field is located by trying a list of likely column names. Every later row becomes one line, but
 * only if its date can be read; rows with unreadable dates are dropped without notice. Cells are
 * split by a quote-aware splitter that treats comma, tab and semicolon alike as separators. A
 * blank or unparseable amount becomes 0, while a missing balance stays null.
 */
using System.Globalization;
using System.IO;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class BankStatementCsvImporter
{
    public static List<BankReconStatementLine> ParseCsv(string filePath)
    {
        var lines = File.ReadAllLines(filePath);
        if (lines.Length == 0) return [];

        var header = SplitCsv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Names are tried in the order given, and each one first needs an exact header match, then
        // a substring match. The first name that finds any column wins, so for a header "txn date"
        // the name "date" is found by substring. Returns -1 when nothing matches.
        int Col(params string[] names)
        {
            foreach (var n in names)
            {
                var idx = header.IndexOf(n);
                if (idx < 0) idx = header.FindIndex(h => h.Contains(n));
                if (idx >= 0) return idx;
            }
            return -1;
        }

        var iDate = Col("date", "txn date", "value date");
        var iNar = Col("narration", "description", "particulars", "remarks");
        var iChq = Col("cheque", "chq", "instrument");
        var iDebit = Col("debit", "withdrawal", "dr");
        var iCredit = Col("credit", "deposit", "cr");
        var iBal = Col("balance");

        var result = new List<BankReconStatementLine>();
        for (var r = 1; r < lines.Length; r++)
        {
            if (string.IsNullOrWhiteSpace(lines[r])) continue;
            var cols = SplitCsv(lines[r]);
            // A missing column (-1) or a short row yields an empty string, so absent fields become
            // empty text and amounts of 0 instead of throwing.
            string At(int i) => i < 0 || i >= cols.Count ? "" : cols[i].Trim();

            // Rows without a readable date, such as blank-date totals or footer text, are skipped
            // here.
            if (!TryParseDate(At(iDate), out var date)) continue;
            result.Add(new BankReconStatementLine
            {
                StatementDate = date,
                Narration = At(iNar),
                ChequeNo = At(iChq),
                DebitAmount = ParseDec(At(iDebit)),
                CreditAmount = ParseDec(At(iCredit)),
                Balance = iBal >= 0 && !string.IsNullOrWhiteSpace(At(iBal)) ? ParseDec(At(iBal)) : null
            });
        }
        return result;
    }

    private static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;
        foreach (var ch in line)
        {
            // Quotes only toggle the in-quote state and are never kept, so "1,250.00" stays a
            // single cell, 1,250.00. A doubled quote toggles twice and vanishes.
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if ((ch == ',' || ch == '\t' || ch == ';') && !inQuotes)
            {
                result.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            sb.Append(ch);
        }
        // The last field is always added, so a trailing separator gives a final empty cell.
        result.Add(sb.ToString());
        return result;
    }

    private static bool TryParseDate(string value, out DateTime date)
    {
        // The Indian culture is tried first, so 03/04/2024 reads as 3 April whatever the machine's
        // locale, before any invariant or exact format is tried.
        if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.None, out date)) return true;
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        string[] formats = ["dd/MM/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "d/M/yyyy"];
        return DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    private static decimal ParseDec(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        // Grouping commas are stripped before parsing, so 1,25,000.50 becomes 125000.50.
        // NumberStyles.Any also accepts a currency symbol or parentheses.
        value = value.Replace(",", "").Replace("\"", "").Trim();
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
        // Falls back to the machine's culture, and then to 0 when neither culture can read the
        // value.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out d) ? d : 0;
    }
}
