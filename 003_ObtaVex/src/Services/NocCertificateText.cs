/*
 * Builds the text of a no-objection certificate. It formats document numbers as NOC/year/sequence
 * and finds the next free sequence for a year from numbers already issued. It fills three fixed
 * paragraphs with a name, a division and pronouns, and assembles a plain-text email body with
 * heading, date and signature. The methods share no state.
 */
namespace ObtaVex.Services;

public static class NocCertificateText
{
    public static string FormatDocNo(int year, int sequence)
    {
        // The 000 format pads to at least three digits: sequence 7 gives 007, while 1234 stays
        // 1234.
        return $"NOC/{year}/{sequence:000}";
    }

    public static int NextSequence(IEnumerable<string> docNos, int year)
    {
        var prefix = $"NOC/{year}/";
        var max = 0;
        foreach (var no in docNos)
        {
            // The prefix match ignores case, and blank or foreign numbers are skipped; if nothing
            // matches, max stays 0 and the result is 1.
            if (string.IsNullOrWhiteSpace(no) || !no.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the text after the prefix is parsed, and non-numeric tails are skipped: with
            // year 5, NOC/5/012 and noc/5/9 give 13.
            if (int.TryParse(no[prefix.Length..], out var n))
            {
                max = Math.Max(max, n);
            }
        }

        return max + 1;
    }

    public static IReadOnlyList<string> Paragraphs(string mrName, string divisionName, bool feminine)
    {
        // When feminine is true, her is used for both the possessive and the object; otherwise his
        // and him.
        var pronounHerHim = feminine ? "her" : "his";
        var pronounHim = feminine ? "her" : "him";
        var mr = (mrName ?? "").Trim();
        var division = (divisionName ?? "").Trim();

        return new[]
        {
            $"This is to certify that {mr} has been serving in {division} as a Medical Representative, during {pronounHerHim} service we found {pronounHim} sincere, honest and hard working.",
            $"This is No Objection Certificate that we have no due with {mr}",
            $"We are thankful to {pronounHim} for giving good co-operation during {pronounHerHim} association with {division} and our best wishes are always with {pronounHim}.",
        };
    }

    public static string EmailBody(string docNo, DateTime docDate, string firmName, IReadOnlyList<string> paragraphs)
    {
        var lines = new List<string>
        {
            $"Doc No: {docNo}",
            $"Date: {docDate:dd/MM/yyyy}",
            "",
            "TO WHOM SOEVER IT MAY CONCERN",
            "",
        };
        lines.AddRange(paragraphs);
        lines.Add("");
        lines.Add("Yours Faithfully,");
        lines.Add("");
        lines.Add(firmName);
        return string.Join(Environment.NewLine, lines);
    }
}
