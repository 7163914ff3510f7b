using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using Dapper;
using Npgsql;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Services.Reporting;

public sealed partial class DapperReportExecutor
{
    public async IAsyncEnumerable<ReportDisplayRow> StreamStockSummaryAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The SQL and its parameters are built together so placeholders and values stay paired.
        // Rows are mapped one at a time as they arrive, and cancellation stops the stream between
        // rows.
        var (sql, queryParameters) = StockSummarySqlBuilder.BuildQuery(parameters);
        await foreach (StockSummarySqlRow row in StreamQueryAsync<StockSummarySqlRow>(sql, queryParameters, cancellationToken))
        {
            yield return MapStockRow(row);
        }
    }

    public async IAsyncEnumerable<ReportDisplayRow> StreamStockValuationAsync(
        ReportQueryParameters parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (sql, queryParameters) = StockReportSqlBuilder.BuildStockValuationQuery(parameters);
        await foreach (StockReportSqlRow row in StreamQueryAsync<StockReportSqlRow>(sql, queryParameters, cancellationToken))
        {
            yield return MapStockReportRow(row);
        }
    }
}

public sealed class LedgerOpeningInfo
{
    public string PartyName { get; init; } = string.Empty;
    public decimal OpeningNet { get; init; }
}

/// <summary>
/// Which drug classes a material row carries. The marks are kept separately even when a
/// drug is several classes at once.
/// </summary>
public readonly record struct DrugScheduleMarks(
    bool ScheduleH,
    bool ScheduleH1,
    bool ScheduleX,
    bool Narcotic,
    bool TbDrug);

/// <summary>
/// H, H1, X, NRx and TB are five registers. A drug is often two classes at once (an
/// anti-TB drug that is also Schedule H1 sits in the H1 register and in the TB register),
/// but a drug that is H1 or X is not then counted as plain H: the rule book gives H1 its
/// own register, and Schedule X its own register too.
///
/// Two sources:
///
/// 1. The schedule name. Every company writes this differently, so the name is read
///    token by token. Tokens are matched on a boundary, so "H1" does not count as "H",
///    and "X" does not sit inside another word.
/// 2. The schedule marks. There they are booleans, one per register.
/// </summary>
public static class DepartmentalDrugClassification
{
    private const string ScheduleNameUpper =
        "upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", ''))";

    public static bool Matches(
        DepartmentalDrugKind kind,
        DrugScheduleMarks marks,
        string? scheduleText)
    {
        // Null schedule text is read as empty. Upper-casing with the invariant culture keeps
        // matching independent of the machine's locale.
        string upper = (scheduleText ?? string.Empty).ToUpperInvariant();
        // The schedule mark and the name are alternatives; either one alone places the drug in the
        // register, so an unticked mark never removes a drug whose name names the class.
        bool tokensH1 = marks.ScheduleH1
                        || Token(upper, "H1");
        // "SCHEDULE X" is also caught by the X token test; the substring check adds nothing beyond
        // it but keeps this test in step with the SQL form.
        bool tokensX = marks.ScheduleX
                       || Token(upper, "X")
                       || upper.Contains("SCHEDULE X", StringComparison.Ordinal);
        // Narcotic terms are plain substrings, not tokens, so any name containing NRX, NARCOTIC or
        // NDPS anywhere counts.
        bool narcotic = marks.Narcotic
                        || upper.Contains("NRX", StringComparison.Ordinal)
                        || upper.Contains("NARCOTIC", StringComparison.Ordinal)
                        || upper.Contains("NDPS", StringComparison.Ordinal);
        bool tb = marks.TbDrug
                  || Token(upper, "TB")
                  || upper.Contains("TUBERCUL", StringComparison.Ordinal);
        // H1 and X take precedence over plain H: a name like "SCHEDULE H1" or a ticked H1 mark
        // keeps the drug off the H register even when the ScheduleH mark is also set.
        bool plainH = !tokensH1 && !tokensX && (marks.ScheduleH || Token(upper, "H"));
        return kind switch
        {
            DepartmentalDrugKind.ScheduleH => plainH,
            DepartmentalDrugKind.ScheduleH1 => tokensH1,
            DepartmentalDrugKind.ScheduleX => tokensX,
            DepartmentalDrugKind.Nrx => narcotic,
            DepartmentalDrugKind.Tb => tb,
            _ => false
        };
    }

    /// <summary>
    /// The same test as it is written in SQL, over the product alias pr and the
    /// schedule alias sch.
    /// </summary>
    public static string SqlPredicate(DepartmentalDrugKind kind)
    {
        // Each SQL condition must stay equivalent to the matching branch of Matches, so a screen
        // filtered in the database and a row tested in memory agree. The regex boundary classes
        // mirror Token, and upper() mirrors ToUpperInvariant.
        const string isH1 =
            "(pr.\"ScheduleH1\" = TRUE OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) ~ '(^|[^A-Z0-9])H1([^A-Z0-9]|$)')";
        const string isX =
            "(pr.\"ScheduleX\" = TRUE OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) ~ '(^|[^A-Z0-9])X([^A-Z0-9]|$)' OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) LIKE '%SCHEDULE X%')";
        const string isNarcotic =
            "(pr.\"Narcotic\" = TRUE OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) LIKE '%NRX%' OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) LIKE '%NARCOTIC%' OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) LIKE '%NDPS%')";
        const string isTb =
            "(pr.\"TbDrug\" = TRUE OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) ~ '(^|[^A-Z0-9])TB([^A-Z0-9]|$)' OR upper(coalesce(sch.\"Code\", '') || ' ' || coalesce(sch.\"Name\", '')) LIKE '%TUBERCUL%')";
        // Plain H is built from the H1 and X conditions, so editing either of those also changes
        // which drugs reach the H register.
        const string isH =
            $"(NOT {isH1} AND NOT {isX} AND (pr.\"ScheduleH\" = TRUE OR {ScheduleNameUpper} ~ '(^|[^A-Z0-9])H([^A-Z0-9]|$)'))";
        // An unknown kind yields FALSE, so the query returns no rows rather than all of them, as
        // Matches returns false.
        return kind switch
        {
            DepartmentalDrugKind.ScheduleH => isH,
            DepartmentalDrugKind.ScheduleH1 => isH1,
            DepartmentalDrugKind.ScheduleX => isX,
            DepartmentalDrugKind.Nrx => isNarcotic,
            DepartmentalDrugKind.Tb => isTb,
            _ => "FALSE"
        };
    }

    /// <summary>
    /// What a register contains and which data it draws on, for the register screen.
    /// </summary>
    public static string Summary(DepartmentalDrugKind kind, DepartmentalDrugSide side)
    {
        string classification = kind switch
        {
            DepartmentalDrugKind.ScheduleH => "Schedule H prescription drugs. Schedule H1 and Schedule X stay on their own registers.",
            DepartmentalDrugKind.ScheduleH1 => "Schedule H1 register. The sale register adds the doctor. An anti-TB H1 item is also on the TB register.",
            DepartmentalDrugKind.ScheduleX => "Schedule X register. NRx is a separate narcotic label and stays on the NRx register.",
            DepartmentalDrugKind.Nrx => "NRx narcotic and psychotropic drugs. The item is included when NRx is ticked, or the drug schedule name says NRX, NARCOTIC or NDPS. An NRx item can also be Schedule H.",
            DepartmentalDrugKind.Tb => "TB drugs. The item is included when TB is ticked, or the drug schedule name says TB. There is no separate TB schedule in the Drugs and Cosmetics Rules.",
            _ => string.Empty
        };
        string parties = side switch
        {
            DepartmentalDrugSide.Sale => ClientBusinessProfileService.IsRetail
                ? " Patient name, place and mobile come from the retail bill."
                : " Customer name, place and mobile come from the party.",
            DepartmentalDrugSide.Purchase =>
                " Supplier name, place and mobile come from the supplier account.",
            _ => string.Empty
        };
        // The stock side lists no party text; sale and purchase sides append the party sentence
        // ahead of the shared notes on returns and challans.
        string source = side == DepartmentalDrugSide.Stock
            ? " Current primary stock. The date range does not change it. Zero-quantity batches are left out."
            : parties + " Sale and purchase returns are negative quantities. Uninvoiced challans are left out. This register does not post stock or accounts.";
        return classification + source;
    }

    /// <summary>
    /// Whole-token match in upper case text: "H1" is not "H", and "X" does not sit
    /// inside "EXTRA" or "DEX".
    /// </summary>
    private static bool Token(string upperText, string token)
    {
        // Empty text matches nothing, so a missing schedule name leaves only the boolean marks to
        // decide. The token is escaped so it is matched literally inside the pattern.
        return upperText.Length > 0
               && System.Text.RegularExpressions.Regex.IsMatch(
                   upperText,
                   "(^|[^A-Z0-9])" + System.Text.RegularExpressions.Regex.Escape(token) + "([^A-Z0-9]|$)",
                   System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
