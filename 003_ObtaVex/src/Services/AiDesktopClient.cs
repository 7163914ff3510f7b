/*
 * Sends shop questions, report summaries, order text or media and purchase bills to AI endpoints
 * on the license portal, and turns the JSON replies into display text or parsed results. Each
 * public method snapshots the signed-in session, checks the per-PC opt-in file and the user's
 * role, bounds its payload, and then hands it to SendAsync or SendRequestAsync. Those methods
 * check the online license and the HTTPS endpoint, run a verify callback from the caller, and post
 * with the license key as bearer token. They run the same callback again after the reply is
 * parsed, so the checks are repeated against the live state once the answer is in. Report
 * questions first generate the named report through IReportEngine and condense its totals into a
 * facts string of at most 4000 characters, so only aggregates and a few top rows are sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;

namespace ObtaVex.Services;

/// <summary>Calls the shop's licensed AI endpoint on the license portal.</summary>
public sealed partial class AiDesktopClient
{
    /// <summary>
    /// Every request shares this client. SendAsync and the purchase-bill image path add a 75-second
    /// linked cancellation, which fires before this 90-second limit. ProposeOrderMediaAsync passes
    /// the caller's token straight to SendRequestAsync, so only this limit and the caller bound
    /// that call.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(90) };
    private readonly ILicenseManagementService _license;
    private readonly LicenseServerOptions _server;
    private readonly IReportEngine _reports;
    public AiDesktopClient(ILicenseManagementService license, LicenseServerOptions server, IReportEngine reports)
    { _license = license; _server = server; _reports = reports; }

    /// <summary>
    /// Returns the reply's answer text, followed by any non-blank entries of a "sources" array. For
    /// example, sources ["Billing &gt; Print", "", "Stock"] appends "Help locations: Billing &gt;
    /// Print; Stock". The verify callback re-checks the session and the Auto Help opt-in both
    /// before the post and after the reply is parsed.
    /// </summary>
    public async Task<string> AskHelpAsync(string question, CancellationToken ct = default)
    {
        // The snapshot is taken before any await. The verify callbacks later pass it, together
        // with the live user id and session token, to EnsureCurrent.
        var session = CaptureSession();
        EnsureShopOptIn(x => x.HelpEnabled, "Auto Help");
        using var document = await SendAsync("v1/ai/help", new { question }, ct,
            _ => VerifyFeatureAccessAsync(session, x => x.HelpEnabled, "Auto Help"));
        var answer = ReadAnswer(document.RootElement);
        if (document.RootElement.TryGetProperty("sources", out var sources)
            && sources.ValueKind == JsonValueKind.Array)
        {
            var references = sources.EnumerateArray().Select(source => source.GetString()).Where(source => !string.IsNullOrWhiteSpace(source)).ToArray();
            if (references.Length > 0)
                answer += "\n\nHelp locations: " + string.Join("; ", references);
        }
        return answer;
    }
    /// <summary>
    /// Checks run in a fixed order: opt-in, report role, date span, active financial year,
    /// permission and context, year bounds, and then the today/yesterday wording. The report is
    /// generated only after all of them pass. Access is verified again after generation and twice
    /// more around the AI call, so each check sees the state as it is after the preceding await.
    /// </summary>
    public async Task<string> AskReportAsync(string reportKey, DateTime from, DateTime to, string question, CancellationToken ct = default)
    {
        var session = CaptureSession();
        EnsureShopOptIn(x => x.ReportEnabled, "Ask Reports");
        if (!UserAuthorization.CanViewReports) throw new UnauthorizedAccessException("Your role cannot view reports.");
        var (askingFirm, _) = ActiveContextDisplayHelper.GetDisplayLabels();
        // Only the exact, case-sensitive key "Auto" is resolved from the question. The resolved
        // key must still match one of the switch cases below, or the default case throws.
        if (string.Equals(reportKey, "Auto", StringComparison.Ordinal))
            reportKey = AiReportIntent.Resolve(question);
        // Rejects a reversed range and any range spanning more than 366 days. For example, 1 Apr
        // 2024 to 31 Mar 2025 is 364 days and passes, while 1 Jan 2024 to 2 Jan 2025 is 367 days
        // and throws.
        if (to.Date < from.Date || (to.Date - from.Date).TotalDays > 366) throw new ArgumentException("Choose a date range of no more than one year.");
        var db = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        // The active year must appear in the list from GetAvailableYears; otherwise the question
        // is refused before any report runs.
        var activeYear = db.GetAvailableYears().FirstOrDefault(y => y.FinancialYearId == db.ActiveFinancialYearId)
            ?? throw new InvalidOperationException("Select an active financial year before asking a report question.");
        // Records the session, year id and firm label at the start, so EnsureReportContext can
        // later pass the live values to this guard's EnsureCurrent check.
        var reportScope = new AiReportContextGuard(session, activeYear.FinancialYearId, askingFirm);
        // The year runs from 1 April of StartYear to 31 March of EndYear; for example, StartYear
        // 2024 and EndYear 2025 give 01/04/2024–31/03/2025. Access is verified before these bounds
        // are checked, so a refused user gets the permission error first.
        await VerifyReportAccessAsync(reportKey, db, session, reportScope, ct); var years = new DateTime(activeYear.StartYear, 4, 1); var yeare = new DateTime(activeYear.EndYear, 3, 31);
        if (from.Date < years || to.Date > yeare) throw new ArgumentException($"Selected dates must be inside the active financial year ({years:dd/MM/yyyy}–{yeare:dd/MM/yyyy}).");
        // These are case-insensitive substring tests, so any question containing "yesterday" or
        // "today" (for example "todays sales") must use a single-day range on that date.
        // "yesterday" does not contain "today", so the two tests do not overlap.
        if (question.Contains("yesterday", StringComparison.OrdinalIgnoreCase) && (from.Date != DateTime.Today.AddDays(-1) || to.Date != DateTime.Today.AddDays(-1)))
            throw new ArgumentException("Set both dates to yesterday for a 'yesterday' question.");
        if (question.Contains("today", StringComparison.OrdinalIgnoreCase) && (from.Date != DateTime.Today || to.Date != DateTime.Today))
            throw new ArgumentException("Set both dates to today for a 'today' question.");
        // Each case fills facts with invariant-culture numbers, so the decimal separator is always
        // ".". Each case adds at most a handful of top rows, never the raw entries.
        string facts;
        switch (reportKey) {
        case "SalesRegister":
            var sales = await _reports.GenerateSalesRegister(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Invoices: {sales.Entries.Count}; taxable: {sales.TotalAmount:0.00}; GST: {sales.TotalGST:0.00}; net: {sales.TotalNet:0.00} INR.");
            // Rows are grouped by party id and name together, so two parties that share a name
            // stay separate. Each group's NetTotal is summed, and the five largest are listed.
            if (WantsPartyRanking(question))
                facts += "\nTop parties by net invoices: " + string.Join("; ", sales.Entries.GroupBy(x => new { x.PartyId, x.PartyName }).Select(x => new { x.Key.PartyName, Net = x.Sum(row => row.NetTotal) }).OrderByDescending(x => x.Net).Take(5).Select(x => FormattableString.Invariant($"{x.PartyName}: {x.Net:0.00} INR"))) + ".";
            break;
        case "PurchaseRegister":
            var purchases = await _reports.GeneratePurchaseRegister(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Purchase bills: {purchases.Entries.Count}; subtotal: {purchases.TotalAmount:0.00}; GST: {purchases.TotalGST:0.00}; net purchase: {purchases.TotalNet:0.00} INR.");
            // Uses the same ranking as sales, summing NetTotal per supplier id and name over the
            // purchase bills.
            if (WantsPartyRanking(question)) facts += "\nTop suppliers by net bills: " + string.Join("; ", purchases.Entries.GroupBy(x => new { x.PartyId, x.PartyName }).Select(x => new { x.Key.PartyName, Net = x.Sum(row => row.NetTotal) }).OrderByDescending(x => x.Net).Take(5).Select(x => FormattableString.Invariant($"{x.PartyName}: {x.Net:0.00} INR"))) + ".";
            break;
        case "SalesReturnRegister":
            var returns = await _reports.GenerateSalesReturnRegister(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Sales return documents: {returns.Entries.Count}; amount: {returns.TotalAmount:0.00}; GST: {returns.TotalGST:0.00}; net return: {returns.TotalNet:0.00} INR. Returns are not sales invoices."); break;
        case "PurchaseReturnRegister":
            var purchaseReturns = await _reports.GeneratePurchaseReturnRegister(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Purchase return documents: {purchaseReturns.Entries.Count}; amount: {purchaseReturns.TotalAmount:0.00}; GST: {purchaseReturns.TotalGST:0.00}; net return: {purchaseReturns.TotalNet:0.00} INR. Returns are not purchase bills."); break;
        case "StockSummary":
            // This report takes no date filter and reflects current stock, so it is allowed only
            // while today lies inside the active year.
            if (DateTime.Today < years || DateTime.Today > yeare) throw new ArgumentException("Current stock questions require the current active financial year.");
            var stock = await _reports.GenerateStockSummary();
            facts = FormattableString.Invariant($"Current stock products: {stock.Count}; NPR valuation: {stock.Sum(x => x.NPRValue):0.00} INR. Quantities from different products use different units and cannot be added as one meaningful total.");
            // A product matches when its code (at least 3 characters) appears as a whole token not
            // touching a letter or digit, or when its name (at least 5 characters) appears
            // anywhere in the question; both tests ignore case, and at most 8 products are kept.
            // The code is escaped so its characters match literally. For example, code "AB12"
            // matches "how many ab12?" but not "xab12".
            var requested = stock.Where(x => x.ProductCode.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch(question, "(?<![\\p{L}\\p{Nd}])" + System.Text.RegularExpressions.Regex.Escape(x.ProductCode) + "(?![\\p{L}\\p{Nd}])", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || (x.ProductName.Length >= 5 && question.Contains(x.ProductName, StringComparison.OrdinalIgnoreCase))).Take(8).ToArray();
            if (requested.Length > 0)
                facts += "\nRequested products: " + string.Join("; ", requested.Select(x => FormattableString.Invariant($"{x.ProductName} [{x.ProductCode}], pack {x.Pack}, quantity {x.ClosingQty:0.###}, NPR value {x.NPRValue:0.00} INR"))) + ".";
            else if (question.Contains("low stock", StringComparison.OrdinalIgnoreCase) || question.Contains("shortage", StringComparison.OrdinalIgnoreCase) || question.Contains("reorder", StringComparison.OrdinalIgnoreCase))
                facts += "\nBelow minimum: " + string.Join("; ", stock.Where(x => x.ClosingQty < x.MinStock).OrderBy(x => x.ClosingQty - x.MinStock).Take(8).Select(x => FormattableString.Invariant($"{x.ProductName} [{x.ProductCode}], quantity {x.ClosingQty:0.###}, minimum {x.MinStock:0.###}"))) + ".";
            // The period is reset to today, so the request and the footer show the date this
            // current snapshot describes rather than the dates the user picked.
            to = from = DateTime.Today; break;
        case "StockValuation":
            // Valuation uses NPR as its basis and is taken only as of the end date. from is then
            // set to that same date, so the period shown is a single day.
            var valuation = await _reports.GenerateStockValuation(new ReportRunOptions { ReportKey = "StockValuation", Filter = new ReportFilter { FromDate = to.Date, ToDate = to.Date }, StockValueBasis = ReportValuationBasis.Npr });
            facts = FormattableString.Invariant($"Stock valuation as of {to:yyyy-MM-dd}: {valuation.Count} rows; NPR/cost value: {valuation.Sum(x => x.CostValue):0.00}; sale value: {valuation.Sum(x => x.SaleValue):0.00}; MRP value: {valuation.Sum(x => x.MRPValue):0.00} INR. Do not add physical quantities across different product units.");
            from = to; break;
        case "Outstanding":
            var outstanding = await _reports.GenerateOutstanding(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            // The bucket totals are sent exactly as the report computes them. The optional ranking
            // below sums OutstandingAmount per party id and name and keeps the top five.
            facts = FormattableString.Invariant($"Report type: {outstanding.Type}; bill rows: {outstanding.Entries.Count}; total outstanding: {outstanding.TotalOutstanding:0.00} INR; 0–30: {outstanding.Total0To30:0.00}; 31–60: {outstanding.Total31To60:0.00}; 61–90: {outstanding.Total61To90:0.00}; 90+: {outstanding.TotalOver90:0.00} INR.");
            if (WantsPartyRanking(question))
                facts += "\nTop parties by pending amount: " + string.Join("; ", outstanding.Entries.GroupBy(x => new { x.PartyId, x.PartyName }).Select(x => new { x.Key.PartyName, Balance = x.Sum(row => row.OutstandingAmount) }).OrderByDescending(x => x.Balance).Take(5).Select(x => FormattableString.Invariant($"{x.PartyName}: {x.Balance:0.00} INR"))) + ".";
            break;
        case "DayBook":
            // Day Book questions have a tighter 90-day cap on top of the one-year limit.
            if ((to.Date - from.Date).TotalDays > 90) throw new ArgumentException("Choose no more than 90 days for a Day Book question.");
            var dayBook = await _reports.GenerateDayBook(from.Date, to.Date);
            facts = FormattableString.Invariant($"Day Book voucher groups: {dayBook.Groups.Count}; posting rows: {dayBook.Groups.Sum(x => x.Entries.Count)}; total debit: {dayBook.TotalDebit:0.00}; total credit: {dayBook.TotalCredit:0.00} INR.");
            // Groups are ranked by the larger of their absolute debit and absolute credit, six at
            // most. For example, a group with debit 500 and credit −900 ranks by 900.
            facts += "\nLargest voucher groups: " + string.Join("; ", dayBook.Groups.OrderByDescending(x => Math.Max(Math.Abs(x.GroupDebit), Math.Abs(x.GroupCredit))).Take(6).Select(x => FormattableString.Invariant($"{x.VoucherType}: {x.Entries.Count} entries, debit {x.GroupDebit:0.00}, credit {x.GroupCredit:0.00} INR"))) + "."; break;
        case "TrialBalance":
            // All accounts are included, not only active ones, and closing stock is left out; the
            // facts text states that exclusion.
            var trial = await _reports.GenerateTrialBalance(new ReportRunOptions { ReportKey = "TrialBalance", Filter = new ReportFilter { FromDate = from.Date, ToDate = to.Date }, ActiveOnly = false, IncludeClosingStock = false });
            facts = FormattableString.Invariant($"Trial Balance: opening debit {trial.TotalOpeningDebit:0.00}, opening credit {trial.TotalOpeningCredit:0.00}; period debit {trial.TotalPeriodDebit:0.00}, period credit {trial.TotalPeriodCredit:0.00}; closing debit {trial.TotalClosingDebit:0.00}, closing credit {trial.TotalClosingCredit:0.00}; closing difference {trial.ClosingDifference:0.00} INR; reconciliation issues {trial.ReconciliationIssueCount}. Closing stock excluded by this AI report option."); break;
        case "ProfitLoss":
            var profit = await _reports.GenerateProfitLoss(from.Date, to.Date);
            facts = FormattableString.Invariant($"Profit & Loss report: total income {profit.TotalIncome:0.00}, total expenses {profit.TotalExpenses:0.00}; gross profit/loss {profit.GrossProfitOrLoss:0.00}; net profit/loss {profit.NetProfitOrLoss:0.00}; opening stock value {profit.OpeningStockValue:0.00}; closing stock value {profit.ClosingStockValue:0.00} INR. Closing stock basis: {profit.ClosingStockBasis}. These are existing report values, not a tax determination."); break;
        case "PartyWiseSales":
            var party = await _reports.GeneratePartyWiseSales(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Party-wise sales: {party.Entries.Count} parties; grand total net sales {party.GrandTotal:0.00} INR.");
            facts += "\nTop five parties only: " + string.Join("; ", party.Entries.OrderByDescending(x => x.TotalNet).Take(5).Select(x => FormattableString.Invariant($"{x.PartyName}: {x.InvoiceCount} invoices, net {x.TotalNet:0.00} INR"))) + "."; break;
        case "ProductWiseSales":
            var product = await _reports.GenerateProductWiseSales(new ReportFilter { FromDate = from.Date, ToDate = to.Date });
            facts = FormattableString.Invariant($"Product-wise sales: {product.Entries.Count} products; grand total line amount {product.GrandTotal:0.00} INR. Product quantities use different units and are not summed.");
            facts += "\nTop eight products only: " + string.Join("; ", product.Entries.OrderByDescending(x => x.TotalAmount).Take(8).Select(x => FormattableString.Invariant($"{x.ProductName} [{x.Pack}]: qty {x.TotalQty:0.###} + free {x.TotalFreeQty:0.###}, line amount {x.TotalAmount:0.00} INR"))) + "."; break;
        // Any other key, including a key from AiReportIntent that is not listed here, ends the
        // request before anything is sent.
        default: throw new ArgumentException("Choose a supported report.");
        }
        // Verified again because report generation awaited, so the checks see the state after it.
        await VerifyReportAccessAsync(reportKey, db, session, reportScope, ct);
        // Oversized facts stop the request instead of being truncated, so a partial summary is
        // never sent.
        if (facts.Length > 4000) throw new InvalidOperationException("Report evidence is too large; use the full report instead.");
        var asOfUtc = DateTime.UtcNow;
        // The firm label goes in the financialYear field. The same report verification runs before
        // the post and after the reply, using the linked timeout token.
        using var document = await SendAsync("v1/ai/report", new { reportKey, financialYear = askingFirm, from = from.Date, to = to.Date, asOfUtc, facts, question }, ct,
            token => VerifyReportAccessAsync(reportKey, db, session, reportScope, token));
        var answer = ReadAnswer(document.RootElement);
        // The footer uses from and to as adjusted above, so the stock reports show a single date.
        // asOfUtc is taken once, and the same value is both sent and shown.
        return $"{answer}\n\nSource: {reportKey}; firm: {askingFirm}; period: {from:yyyy-MM-dd}–{to:yyyy-MM-dd}; generated: {asOfUtc:yyyy-MM-dd HH:mm} UTC. Confirm against the full report before acting.";
    }

    /// <summary>
    /// Reads "answer", then "text", then "message", stopping at the first one that is a JSON
    /// string. A blank "answer" returns the fallback instead of falling through: {"answer":"
    /// ","text":"Hi"} returns "No answer available.".
    /// </summary>
    private static string ReadAnswer(JsonElement root)
    {
        if (root.TryGetProperty("answer", out var answer) && answer.ValueKind == JsonValueKind.String)
            return string.IsNullOrWhiteSpace(answer.GetString()) ? "No answer available." : answer.GetString()!;
        if (root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
            return string.IsNullOrWhiteSpace(text.GetString()) ? "No answer available." : text.GetString()!;
        return root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
            ? message.GetString() ?? "No answer available." : "No answer available.";
    }
    /// <summary>
    /// True only when the question contains both a ranking word and a party word, as
    /// case-insensitive substrings. For example, "top customers in May" is true, while "top
    /// products" is false.
    /// </summary>
    private static bool WantsPartyRanking(string question)
        => (question.Contains("top", StringComparison.OrdinalIgnoreCase) || question.Contains("highest", StringComparison.OrdinalIgnoreCase)
                || question.Contains("largest", StringComparison.OrdinalIgnoreCase) || question.Contains("most", StringComparison.OrdinalIgnoreCase))
            && (question.Contains("party", StringComparison.OrdinalIgnoreCase) || question.Contains("customer", StringComparison.OrdinalIgnoreCase)
                || question.Contains("supplier", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only an explicit row with Allowed false refuses the request. A missing row maps to null and
    /// passes, as does true. The master context is disposed when the method returns.
    /// </summary>
    private static async Task EnsureReportPermissionAsync(IDatabaseManager db,int userId,string reportKey,CancellationToken ct)
    {
        var permission=AiReportKeys.ReadPermissionFor(reportKey);
        using var master=db.GetMasterContext();
        var restricted=await master.UserPermissions.AsNoTracking().Where(x=>x.UserId==userId&&x.PermissionCode==permission).Select(x=>(bool?)x.Allowed).FirstOrDefaultAsync(ct);
        if(restricted==false) throw new UnauthorizedAccessException("Your account has an explicit restriction on this report family.");
    }
    /// <summary>
    /// Fetches the live session each time and runs three checks: the session guard, the Ask Reports
    /// opt-in, and the report scope against the live user, token, report right, active year id and
    /// firm label.
    /// </summary>
    private static void EnsureReportContext(AiReportContextGuard reportScope,IDatabaseManager db)
    {
        var session=AppServiceProvider.Current?.GetService<UserSessionContext>();reportScope.Session.EnsureCurrent(session?.CurrentUser?.Id,session?.SessionToken);
        EnsureShopOptIn(x=>x.ReportEnabled,"Ask Reports");
        reportScope.EnsureCurrent(session?.CurrentUser?.Id,session?.SessionToken,UserAuthorization.CanViewReports,db.ActiveFinancialYearId,ActiveContextDisplayHelper.GetDisplayLabels().Firm);
    }
    /// <summary>
    /// Rewrites the on-screen intelligence lines into a paragraph. Blank lines are dropped before
    /// the 24-line cap, so they do not use up slots. Any line over 400 characters, or joined text
    /// over 4000, refuses the request, while an over-long period is cut to 120 characters instead.
    /// </summary>
    public async Task<string> ExplainShopBriefAsync(string period,IReadOnlyList<string> lines,CancellationToken ct=default)
    {
        var session=CaptureSession();
        EnsureShopOptIn(x=>x.ReportEnabled,"Ask Reports");
        if(!UserAuthorization.CanViewReports)throw new UnauthorizedAccessException("Your role cannot view reports.");
        var clean=lines.Where(line=>!string.IsNullOrWhiteSpace(line)).Select(line=>line.Trim()).Take(24).ToArray();
        if(clean.Length==0)throw new ArgumentException("Refresh the intelligence list before asking AI to rewrite it.");
        if(clean.Any(line=>line.Length>400)||string.Join("\n",clean).Length>4000)throw new ArgumentException("The intelligence list is too long to send.");
        if(period.Length>120)period=period[..120];
        await VerifyShopBriefAsync(session,ct);
        using var document=await SendAsync("v1/ai/shop-brief",new{period,lines=clean},ct,token=>VerifyShopBriefAsync(session,token));
        return ReadAnswer(document.RootElement)+"\n\nThis paragraph only restates the intelligence lines already on screen. Confirm those lines before acting.";
    }
    /// <summary>
    /// Sends an aggregate of the books built by the snapshot. The snapshot must be dated today and
    /// its facts must be between 1 and 4000 characters long. Access requires each of the three
    /// report families checked in VerifyBooksAccessAsync.
    /// </summary>
    public async Task<string> AnalyzeBooksAsync(BooksSnapshot snapshot,CancellationToken ct=default)
    {
        var session=CaptureSession();
        EnsureShopOptIn(x=>x.ReportEnabled,"Books AI analysis");
        if(!UserAuthorization.CanViewReports)throw new UnauthorizedAccessException("Your role cannot view reports.");
        var db=AppServiceProvider.Current.GetRequiredService<IDatabaseManager>();
        var firm=ActiveContextDisplayHelper.GetDisplayLabels().Firm;
        var context=new AiReportContextGuard(session,db.ActiveFinancialYearId,firm);
        // Only the snapshot's date is compared with today's date; the time of day is ignored.
        if (snapshot.AsOf.Date != DateTime.Today.Date) throw new InvalidOperationException("Whole-book AI analysis requires today's active financial year.");
        var facts = snapshot.BuildModelFacts();
        if (facts.Length is < 1 or > 4000) throw new InvalidOperationException("The book summary could not be bounded safely.");
        await VerifyBooksAccessAsync(session,db,context,ct);
        using var document=await SendAsync("v1/ai/books-analysis",new{ financialYear=snapshot.FinancialYear, asOf=snapshot.AsOf.Date, facts },ct,token=>VerifyBooksAccessAsync(session,db,context,token));
        return ReadAnswer(document.RootElement)+"\n\nAI analyzed an anonymous aggregate, not raw books. C/S/P/E IDs correspond to the local cards. Verify amounts and source reports before deciding any action.";
    }
    /// <summary>
    /// Sends free text only after explicit consent and returns the reply's "proposed" element as
    /// indented JSON. GetProperty throws KeyNotFoundException if the reply lacks that element.
    /// Serialization happens before the document is disposed at the end of the method.
    /// </summary>
    public async Task<string> ProposeOrderAsync(string text,bool consentToSend,CancellationToken ct=default)
    {
        var session=CaptureSession();
        EnsureShopOptIn(x=>x.OrderEnabled,"Order by AI");
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        if(!consentToSend)throw new UnauthorizedAccessException("Confirm that this text may be sent to the AI provider.");
        using var document=await SendAsync("v1/ai/order-text",new{text},ct,
            token=>VerifyFeatureAccessAsync(session,x=>x.OrderEnabled,"Order by AI",requireCreate:true));
        return JsonSerializer.Serialize(document.RootElement.GetProperty("proposed"),new JsonSerializerOptions{WriteIndented=true});
    }
    /// <summary>
    /// Accepts .wav for voice and .jpg, .jpeg or .png for photos, judged by extension alone. Sizes
    /// may range from 44 bytes up to 4,000,000 for voice and 2,000,000 for photos. Returns the
    /// proposal, an optional transcript and the SHA-256 hex of the exact bytes uploaded.
    /// </summary>
    public async Task<AiMediaProposal> ProposeOrderMediaAsync(string path,bool voice,bool consentToSend,CancellationToken ct=default)
    {
        var session=CaptureSession();
        EnsureShopOptIn(x=>x.OrderEnabled,"Order by AI");
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        if(!consentToSend)throw new UnauthorizedAccessException("Confirm that this recording or photo may be sent to the AI provider.");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (voice ? extension != ".wav" : extension is not (".jpg" or ".jpeg" or ".png")) throw new ArgumentException(voice ? "Choose a WAV recording." : "Choose a JPEG or PNG photo.");
        var file = new FileInfo(path); if (!file.Exists || file.Length < 44 || file.Length > 4000000 || !voice && file.Length > 2000000) throw new ArgumentException(voice ? "Choose a WAV recording smaller than 4 MB." : "Choose a photo smaller than 2 MB.");
        // The length is checked again on the bytes actually read, because the file can change
        // between the FileInfo check and the read. Both the upload and the hash use this array.
        using var content = new MultipartFormDataContent(); byte[] bytes = await File.ReadAllBytesAsync(path, ct); if (bytes.Length < 44 || bytes.Length > 4000000 || !voice && bytes.Length > 2000000) throw new ArgumentException("The selected file changed size. Choose it again.");
        using var media = new ByteArrayContent(bytes);
        // The media type comes from the extension alone: .png becomes image/png, and any other
        // accepted photo becomes image/jpeg.
        media.Headers.ContentType = new MediaTypeHeaderValue(voice ? "audio/wav" : extension == ".png" ? "image/png" : "image/jpeg");
        content.Add(media, "file", file.Name);
        // Called directly rather than through SendAsync, so no 75-second cap is added here.
        using var response=await SendRequestAsync(voice?"v1/ai/order-voice":"v1/ai/order-photo",content,ct,
            token=>VerifyFeatureAccessAsync(session,x=>x.OrderEnabled,"Order by AI",requireCreate:true));
        var proposed=JsonSerializer.Serialize(response.RootElement.GetProperty("proposed"),new JsonSerializerOptions{WriteIndented=true});
        // A missing or non-string transcript gives null.
        string? transcript=response.RootElement.TryGetProperty("transcript",out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
        return new AiMediaProposal(proposed,transcript,Convert.ToHexString(SHA256.HashData(bytes)));
    }
    /// <summary>Sends one capped purchase-bill image, or sends extracted PDF/CSV text.</summary>
    public async Task<PurchaseBillExtractionResult> ExtractPurchaseBillAsync(byte[] source,string fileName,string? preparedText,CancellationToken ct=default)
    {
        // JPEG and PNG files go as multipart to the image endpoint; every other extension is
        // treated as text. The opt-in passes when any one of the help, report or order flags is
        // on.
        var session=CaptureSession();
        EnsureShopOptIn(x=>x.HelpEnabled||x.ReportEnabled||x.OrderEnabled,"Purchase bill AI");
        UserAuthorization.EnsureCanCreateTransactions("purchase bills");
        var extension=Path.GetExtension(fileName).ToLowerInvariant();
        if(extension is ".jpg" or ".jpeg" or ".png")
        {
            // JPEG/PNG are images; PDF/CSV AI uses the typed text endpoint below, never an image body.
            if(source.Length<44||source.Length>2_000_000)throw new ArgumentException("AI can read a JPEG or PNG purchase bill up to 2 MB. Use a smaller image, or import the PDF/CSV.");
            using var content=new MultipartFormDataContent();
            using var media=new ByteArrayContent(source);
            media.Headers.ContentType=new MediaTypeHeaderValue(extension==".png"?"image/png":"image/jpeg");
            content.Add(media,"file",Path.GetFileName(fileName));
            // Linked to the caller's token with a 75-second cap, the same as SendAsync, because
            // this multipart path does not go through SendAsync.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(75));
            using var imageDocument=await SendRequestAsync("v1/ai/purchase-bill-image",content,timeout.Token,_=>VerifyPurchaseBillAsync(session));
            return PurchaseBillAiMapper.Read(imageDocument.RootElement.GetProperty("bill"));
        }
        // Prepared text wins when it has non-whitespace content; otherwise the raw bytes are
        // decoded as UTF-8. Text over 12,000 characters is cut without notice, and text under 20
        // characters after trimming is refused.
        var sourceText=string.IsNullOrWhiteSpace(preparedText)?Encoding.UTF8.GetString(source):preparedText!;
        sourceText=sourceText.Length>12000?sourceText[..12000]:sourceText;
        if(sourceText.Trim().Length<20)throw new InvalidOperationException("This file has too little text for AI. A scanned PDF should be imported as a JPEG or PNG.");
        using var document=await SendAsync("v1/ai/purchase-bill",new{fileName,text=sourceText},ct,_=>VerifyPurchaseBillAsync(session));
        var result=PurchaseBillAiMapper.Read(document.RootElement.GetProperty("bill"));
        // RawText receives preparedText, not the decoded text, so it keeps whatever the caller
        // passed even when the bytes were decoded.
        result.RawText=preparedText;return result;
    }
    /// <summary>
    /// The token is unused. All checks are synchronous and throw on failure, and returning a
    /// completed task lets this method serve as a verify callback.
    /// </summary>
    private static Task VerifyPurchaseBillAsync(AiSessionGuard session)
    {
        EnsureCurrentSession(session);
        EnsureShopOptIn(x=>x.HelpEnabled||x.ReportEnabled||x.OrderEnabled,"Purchase bill AI");
        UserAuthorization.EnsureCanCreateTransactions("purchase bills");return Task.CompletedTask;
    }
    /// <summary>
    /// If no service provider or session is registered, a null id and null token are captured.
    /// </summary>
    private static AiSessionGuard CaptureSession()
    {var session=AppServiceProvider.Current?.GetService<UserSessionContext>();return AiSessionGuard.Capture(session?.CurrentUser?.Id,session?.SessionToken);}
    private static void EnsureCurrentSession(AiSessionGuard session)
    {var current=AppServiceProvider.Current?.GetService<UserSessionContext>();session.EnsureCurrent(current?.CurrentUser?.Id,current?.SessionToken);}
    /// <summary>
    /// When requireCreate is set, the create check always names sales orders, which matches the
    /// only callers that set it.
    /// </summary>
    private static Task VerifyFeatureAccessAsync(AiSessionGuard session,Func<AiPilotSettings,bool> enabled,string feature,bool requireCreate=false)
    {
        EnsureCurrentSession(session);EnsureShopOptIn(enabled,feature);
        if(requireCreate)UserAuthorization.EnsureCanCreateTransactions("sales orders");
        return Task.CompletedTask;
    }
    private static Task VerifyShopBriefAsync(AiSessionGuard session,CancellationToken token)
    {
        EnsureCurrentSession(session);EnsureShopOptIn(x=>x.ReportEnabled,"Ask Reports");
        if(!UserAuthorization.CanViewReports)throw new UnauthorizedAccessException("Your role cannot view reports.");
        return Task.CompletedTask;
    }
    /// <summary>
    /// The context is checked on both sides of the awaited permission query, so EnsureCurrent runs
    /// against the live state both before and after the query.
    /// </summary>
    private static async Task VerifyReportAccessAsync(string reportKey,IDatabaseManager db,AiSessionGuard session,AiReportContextGuard context,CancellationToken token)
    {
        EnsureReportContext(context,db);
        await EnsureReportPermissionAsync(db,session.UserId,reportKey,token);
        EnsureReportContext(context,db);
    }
    private static async Task VerifyBooksAccessAsync(AiSessionGuard session,IDatabaseManager db,AiReportContextGuard context,CancellationToken token)
    {
        EnsureReportContext(context,db);
        // Whole-book analysis requires that none of these three report families is explicitly
        // denied.
        foreach(var permission in new[]{"SalesRegister","PurchaseRegister","ProfitLoss"})
            await EnsureReportPermissionAsync(db,session.UserId,permission,token);
        EnsureReportContext(context,db);
    }
    /// <summary>
    /// Re-reads the file on every call, so edits apply at once. A missing file, or JSON that
    /// deserializes to null, allows the feature, while malformed JSON refuses it with
    /// InvalidOperationException. Property names match case-insensitively. Only a loaded settings
    /// object whose flag is false refuses the feature.
    /// </summary>
    private static void EnsureShopOptIn(Func<AiPilotSettings, bool> enabled, string feature)
    {
        var settingsPath = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "AiSettings.json");
        AiPilotSettings? settings = null;
        if (File.Exists(settingsPath))
            try { settings = JsonSerializer.Deserialize<AiPilotSettings>(File.ReadAllText(settingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { throw new InvalidOperationException("Config/AiSettings.json is invalid."); }
        if (settings is not null && !enabled(settings))
            throw new UnauthorizedAccessException(feature + " is turned off on this PC in Config/AiSettings.json.");
    }
    /// <summary>
    /// Serializes the body as JSON and caps the call at 75 seconds through a linked token, so the
    /// caller's cancellation still applies.
    /// </summary>
    private async Task<JsonDocument> SendAsync(string path,object body,CancellationToken ct,Func<CancellationToken,Task> verifyCurrent)
    {
        using var content=JsonContent.Create(body);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(75));
        return await SendRequestAsync(path,content,timeout.Token,verifyCurrent);
    }
    private async Task<JsonDocument> SendRequestAsync(string path,HttpContent content,CancellationToken ct,Func<CancellationToken,Task> verifyCurrent)
    {
        var status = await _license.GetLicenseStatusAsync();
        if (!status.IsValid || !status.IsOnlineActivation) throw new UnauthorizedAccessException("AI requires an active online shop license.");
        var settings = await _license.GetLicenseSettingsAsync();
        if (string.IsNullOrWhiteSpace(settings.LicenseKey)) throw new UnauthorizedAccessException("Refresh your online license to use AI.");
        if (!Uri.TryCreate(_server.EndpointUrl, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Configure an HTTPS license portal URL before using AI.");
        await verifyCurrent(ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.LicenseKey);
        request.Content = content;
        using var response = await _http.SendAsync(request, ct);
        // 403 and 401 get fixed messages. 429 gets the rate-limit text even though the body is
        // read. Other failures show the server's cleaned message, or a generic message with the
        // status code.
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("This AI feature is not enabled for your shop.");
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Your online license needs renewal or refresh.");
        if (!response.IsSuccessStatusCode) { var message = await ReadSafeServerMessageAsync(response, ct); throw new InvalidOperationException(response.StatusCode == HttpStatusCode.TooManyRequests ? "AI is temporarily rate-limited. Try again in a minute." : message ?? $"AI could not answer (HTTP {(int)response.StatusCode}). Normal billing is unaffected."); }
        await using var stream=await response.Content.ReadAsStreamAsync(ct);
        var parsed=await JsonDocument.ParseAsync(stream,cancellationToken:ct);
        // Verified again after parsing; if that check throws, the parsed document is disposed
        // before the exception is rethrown. On success, the caller owns the document and must
        // dispose it.
        try {await verifyCurrent(ct);return parsed;} catch {parsed.Dispose();throw;}
    }
    /// <summary>
    /// The "message" (or "error") text of a failed reply, without control characters and cut to
    /// 300 characters; null when the body carries no such text.
    /// </summary>
    private static async Task<string?> ReadSafeServerMessageAsync(HttpResponseMessage response,CancellationToken ct)
    {
        // Only JsonException is caught, so a body that is not JSON gives null, while read failures
        // such as cancellation propagate.
        try
        {
            var body=await response.Content.ReadAsStringAsync(ct);
            using var document=JsonDocument.Parse(body);
            if(document.RootElement.ValueKind!=JsonValueKind.Object)return null;
            foreach(var name in new[]{"message","error"})
            {
                if(!document.RootElement.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.String)continue;
                // Control characters are removed before trimming, and a "message" left empty by
                // this falls through to "error".
                var text=new string((value.GetString()??string.Empty).Where(c=>!char.IsControl(c)).ToArray()).Trim();
                if(text.Length>0)return text.Length>300?text[..300]:text;
            }
        }
        catch(JsonException){}
        return null;
    }
}
