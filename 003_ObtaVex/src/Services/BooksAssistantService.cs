/*
 * Records holding a summary of the books. Insights sit in sections, and a snapshot holds the
 * sections. BuildModelFacts flattens each section's facts into text, keeping within size limits.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed record BooksInsight(
    string Title,
    string Detail,
    string Source,
    string? ActionId = null,
    DashboardReportScope? Scope = null,
    int? AccountId = null)
{
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
}

public sealed record BooksSection(
    string Title,
    string Summary,
    IReadOnlyList<BooksInsight> Insights,
    IReadOnlyList<string> ModelFacts);

public sealed record BooksSnapshot(
    string FinancialYear,
    DateTime AsOf,
    IReadOnlyList<BooksSection> Sections)
{
    public string BuildModelFacts()
    {
        var lines = new List<string>
        {
            $"Books through {AsOf:yyyy-MM-dd} in {FinancialYear}. INR. " +
            "Bill-wise pending is not the same as ledger balance. Bank is book balance, not bank-confirmed."
        };
        for (var i = 0; i < Sections.Count; i++)
        {
            var s = Sections[i];
            // Character budgets by section position are: first 650, second and third 900, fourth
            // 700, and any later section 450.
            var budget = i switch
            {
                0 => 650,
                1 or 2 => 900,
                3 => 700,
                _ => 450
            };
            var used = 0;
            foreach (var f in s.ModelFacts)
            {
                // The cost of a fact is its title plus the fact plus 3 characters for ": " and the
                // newline. A section stops at its first fact that does not fit, even if later
                // facts are shorter.
                var sectionLen = s.Title.Length + f.Length + 3;
                if (used + sectionLen > budget)
                {
                    break;
                }

                // The 3,800-character cap covers the header line and all sections together,
                // measured by joining the lines again for each fact.
                if (string.Join("\n", lines).Length + sectionLen > 3_800)
                {
                    break;
                }

                lines.Add($"{s.Title}: {f}");
                used += sectionLen;
            }
        }

        return string.Join("\n", lines);
    }
}
