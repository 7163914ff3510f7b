/*
 * Builds a pivot-style trade report. It queries line-level facts from each selected sales,
 * purchase, return and challan table inside one transaction, optionally keeps only facts matching
 * a search text, and spreads them into a DataTable. That table has nested group rows, row fields,
 * one column per period and measure, and subtotals and totals. Sources decides which tables are
 * read and with what sign, BuildQuery turns each source into a signed SELECT, and BuildGrid pivots
 * the combined list. Value, Identity and RowKey give display text and grouping keys, while Measure
 * and PeriodStart map a fact to a number and a column bucket.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class DynamicTradeReportBuilder
{
    /// <summary>
    /// Throws InvalidOperationException with a user-facing message at the first failed rule. Both
    /// BuildAsync and BuildGrid call it, so a grid is never laid out from unchecked options.
    /// Enum.IsDefined rejects integers cast to an enum without a matching member.
    /// </summary>
    public static void Validate(DynamicTradeReportOptions o)
    {
        if (o.Groups == null || o.Rows == null || o.Measures == null) throw new InvalidOperationException("Choose groups, row fields and measures.");
        if (o.Groups.Count > 4 || o.Groups.Any(x => x == TradeField.None || !Enum.IsDefined(x)) || o.Rows.Count == 0 || o.Rows.Any(x => x == TradeField.None || !Enum.IsDefined(x))) throw new InvalidOperationException("Choose up to four groups and at least one row field.");
        // A field repeated inside one list is caught here too. For example, Groups [Party] and
        // Rows [Party, Product] give 2 distinct fields against a count of 3, so the call throws.
        if (o.Groups.Concat(o.Rows).Distinct().Count() != o.Groups.Count + o.Rows.Count) throw new InvalidOperationException("Use each field once across group headers and row fields.");
        if (o.Measures.Count == 0 || o.Measures.Any(x => !Enum.IsDefined(x)) || o.Measures.Distinct().Count() != o.Measures.Count) throw new InvalidOperationException("Select at least one distinct data measure.");
        if (!Enum.IsDefined(o.Period) || !Enum.IsDefined(o.Documents)) throw new InvalidOperationException("Choose a valid column period and document scope.");
        // TopRows 0 means no top-N cut; BuildGrid only ranks when the value is above zero.
        if (o.TopRows < 0 || o.TopRows > 500) throw new InvalidOperationException("Top rows must be from 0 (all rows) to 500.");
        if (!Enum.IsDefined(o.RankBy)) throw new InvalidOperationException("Choose a valid measure to rank the top rows.");
    }

    /// <summary>
    /// The order of steps is: check options and transaction types, build filter parameters, query
    /// every source, apply the text filter, then pivot.
    /// </summary>
    public async Task<ReportScreenResult> BuildAsync(ReportRunOptions options, FinancialYearReportScope scope)
    {
        var o = options.DynamicTrade;
        Validate(o);
        if (!options.IncludeSales && !options.IncludeSalesReturn && !options.IncludePurchase && !options.IncludePurchaseReturn) throw new InvalidOperationException("Select at least one transaction type.");
        var p = ReportFilterBuilder.Build(options, scope);
        var facts = new List<DynamicTradeFact>();
        await using var connection = new DapperReportConnectionFactory().CreateConnection();
        // Uses the ambient report session's token when there is one, so cancelling the screen
        // aborts the open, each query and the commit.
        var token = ReportQuerySession.Current?.Token ?? CancellationToken.None;
        await connection.OpenAsync(token);
        // All per-source queries run in one repeatable-read transaction, so each of them reads the
        // same snapshot and a document saved mid-run cannot appear in only some sources.
        var tx = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, token);
        try
        {
            foreach (var source in Sources(options))
            {
                var query = BuildQuery(source, p, o.Documents == TradeDocuments.BillsAndPendingChallans);
                // Each command is buffered and gets a 120-second timeout.
                facts.AddRange(await Dapper.SqlMapper.QueryAsync<DynamicTradeFact>(connection, new Dapper.CommandDefinition(query.sql, query.args, tx, 120, flags: Dapper.CommandFlags.Buffered, cancellationToken: token)));
                token.ThrowIfCancellationRequested();
                // Checked after every source, so the total across sources is capped. A single
                // source returning its LIMIT of 250001 rows also trips this check, and the method
                // throws rather than returning a partial list.
                if (facts.Count > 250000) throw new InvalidOperationException("This selection exceeds 250,000 transaction lines. Narrow the dates or party/item filters; no partial report was produced.");
            }
            await tx.CommitAsync(token);
        }
        finally { await tx.DisposeAsync(); }
        // Keeps a fact when the display text of any field contains the trimmed search, ignoring
        // case. This runs after the row cap, so the cap counts unfiltered lines, while the count
        // in the summary is taken after filtering.
        if (!string.IsNullOrWhiteSpace(o.Contains)) facts = facts.Where(f => Enum.GetValues<TradeField>().Where(x => x != TradeField.None).Any(x => Value(f, x).Contains(o.Contains.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        // The filter dates, not the fact dates, decide the first and last period columns.
        var grid = BuildGrid(facts, o, p.FromDate, p.ToDate);
        return new ReportScreenResult { Items = grid.DefaultView, ExportData = grid, ExportSheetName = "Dynamic Trade", DrillHint = "Esc: change design • F9: Excel • F7: preview • F8: PDF. Amounts use saved line rates; free value is not billed revenue.", Summary = new List<ReportSummaryLine> { new() { Text = $"{p.FromDate:dd MMM yyyy} – {p.ToDate:dd MMM yyyy} • {facts.Count:N0} source lines • {o.Period} columns • {o.Documents}" }, new() { Text = "Qty and Free are primary units. Qty amount and Free amount = primary qty × the line rate (same as entered qty × entered rate). MRP, PTR and PTS values use the saved primary rates. Discount, taxable, GST and line net are saved line amounts; header rounding and charges are excluded." }, new() { Text = "MRP/PTS snapshots are unavailable on some return types: those valuation contributions are zero. Use saved taxable or line net amounts for return-inclusive financial values." }, new() { Text = "Returns subtract when their matching sale/purchase type is selected; return-only reports show positive returns. Sales invoice return lines retain their negative sign. Week starts Monday; quarters are Apr–Jun (Q1) to Jan–Mar (Q4)." }, new() { Text = o.Documents == TradeDocuments.BillsAndPendingChallans ? "Includes billed lines plus only unconverted challan quantities. Pending free quantities and values are prorated by pending paid quantity; challans are operational values, not posted turnover." : o.Documents == TradeDocuments.ChallansOnly ? "Challans only: full document quantities, including converted challans; invoices and notes are excluded." : "Bills and return notes only, including lines converted from challans." } } };
    }

    /// <summary>
    /// Describes one document type. Table is the header table, Items is the line table, and
    /// ForeignKey is the line column that points to the header. Date and Number are header columns,
    /// and Label becomes EntryType. Sign multiplies every signed value, and the flags switch SQL
    /// variants. The unnamed bool arguments fill Challan, Return and NoFree in that order.
    /// </summary>
    internal sealed record Source(string Table, string Items, string ForeignKey, string Date, string Number, string Label, int Sign, bool Challan = false, bool Return = false, bool NoFree = false, bool SalesInvoice = false, bool HasDiscount = true, bool HasMrp = true, bool HasPurchaseRate = true);

    /// <summary>
    /// Yields sales, sale returns, purchases and purchase returns in that order. Bill tables are
    /// read unless the scope is ChallansOnly, and challan tables are read unless it is Bills.
    /// </summary>
    internal static IEnumerable<Source> Sources(ReportRunOptions o)
    {
        bool bills = o.DynamicTrade.Documents != TradeDocuments.ChallansOnly, challans = o.DynamicTrade.Documents != TradeDocuments.Bills;
        if (o.IncludeSales)
        {
            // Sign 1 is ignored here, because the SalesInvoice flag makes BuildQuery take the sign
            // from each line's IsReturnLine.
            if (bills) yield return new Source("SalesInvoices", "SalesInvoiceItems", "SalesInvoiceId", "InvoiceDate", "InvoiceNo", "Sale", 1, SalesInvoice: true);
            if (challans) yield return new Source("SalesChallans", "SalesChallanItems", "SalesChallanId", "ChallanDate", "ChallanNo", "Sale challan", 1, true);
        }
        if (o.IncludeSalesReturn)
        {
            // Returns subtract only when their matching forward type is also selected, so a
            // returns-only report shows positive quantities and amounts.
            int sign = o.IncludeSales ? -1 : 1;
            if (bills) yield return new Source("CreditNotes", "CreditNoteItems", "CreditNoteId", "NoteDate", "NoteNo", "Sale return", sign, Return: true, HasPurchaseRate: false);
            if (challans) yield return new Source("SalesReturnChallans", "SalesReturnChallanItems", "SalesReturnChallanId", "ChallanDate", "ChallanNo", "Sale return challan", sign, true, true);
        }
        if (o.IncludePurchase)
        {
            if (bills) yield return new Source("PurchaseInvoices", "PurchaseInvoiceItems", "PurchaseInvoiceId", "InvoiceDate", "InvoiceNo", "Purchase", 1);
            if (challans) yield return new Source("PurchaseChallans", "PurchaseChallanItems", "PurchaseChallanId", "ChallanDate", "ChallanNo", "Purchase challan", 1, true);
        }
        if (o.IncludePurchaseReturn)
        {
            int sign = o.IncludePurchase ? -1 : 1;
            if (bills) yield return new Source("DebitNotes", "DebitNoteItems", "DebitNoteId", "NoteDate", "NoteNo", "Purchase return", sign, Return: true, HasMrp: false, HasPurchaseRate: false);
            // The three positional trues set Challan, Return and NoFree, so free quantity,
            // discount, MRP and purchase rate all read as zero for this source.
            if (challans) yield return new Source("PurchaseReturnChallans", "PurchaseReturnChallanItems", "PurchaseReturnChallanId", "ChallanDate", "ChallanNo", "Purchase return challan", sign, true, true, true, HasDiscount: false, HasMrp: false, HasPurchaseRate: false);
        }
    }

    /// <summary>
    /// Table and column names come from the Source record and are spliced into the text, while
    /// every filter value is passed as a Dapper parameter.
    /// </summary>
    internal static (string sql, Dapper.DynamicParameters args) BuildQuery(Source s, ReportQueryParameters p, bool pending)
    {
        // Until is the day after ToDate, and the range below is half-open, so a ToDate carrying a
        // time of day still includes that whole day.
        var args = new Dapper.DynamicParameters(); args.Add("FromDate", p.FromDate); args.Add("Until", p.ToDate.Date.AddDays(1)); args.Add("FinancialYearId", p.FinancialYearId); args.Add("EntryType", s.Label);
        var where = new System.Text.StringBuilder($" WHERE h.\"{s.Date}\" >= @FromDate AND h.\"{s.Date}\" < @Until");
        // An empty id list adds no condition, and a non-empty one becomes an array parameter
        // matched with ANY.
        void Filter(string column, string parameter, IReadOnlyList<int> ids) { if (ids.Count > 0) { where.Append($" AND {column} = ANY(@{parameter})"); args.Add(parameter, ids.ToArray()); } }
        // Return notes skip the financial-year condition and are limited by date range and by the
        // return flag on the next line instead.
        if (!s.Return || s.Challan) where.Append(" AND h.\"FinancialYearId\" = @FinancialYearId");
        if (s.Return && !s.Challan) where.Append(s.Table == "CreditNotes" ? " AND h.\"IsSalesReturn\" = TRUE" : " AND h.\"IsPurchaseReturn\" = TRUE");
        SeriesDocumentChoice.AppendInvoice(where, "h.\"DocumentSeriesId\"", p.SeriesChoice);
        // A single positive PartyId takes precedence over the PartyIds list.
        var parties = p.PartyId is > 0 ? [p.PartyId.Value] : p.PartyIds.ToArray();
        Filter("p.\"Id\"", "Parties", parties); Filter("pr.\"Id\"", "Products", p.ProductIds); Filter("cd.\"Id\"", "Divisions", p.CompanyIds); Filter("a.\"Id\"", "Areas", p.AreaIds); Filter("c.\"Id\"", "Cities", p.CityIds); Filter("rt.\"Id\"", "Routes", p.RootIds); Filter("sm.\"Id\"", "Salesmen", p.SalesmanIds);
        // baseSign is SQL text, not a number; it prefixes every signed column in the SELECT.
        var baseSign = s.SalesInvoice ? "(CASE WHEN li.\"IsReturnLine\" = 1 THEN -1 ELSE 1 END)" : s.Sign.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // In the pending-challan scope, only lines with quantity still pending are read. Each
        // signed column is multiplied by PendingQty over Qty, capped at 1 by LEAST, so 4 pending
        // out of 10 scales quantities and amounts by 4/10; a line with Qty 0 contributes 0.
        if (s.Challan && pending)
        {
            where.Append(" AND li.\"PendingQty\" > 0");
            baseSign += " * (CASE WHEN li.\"Qty\" <> 0 THEN LEAST(li.\"PendingQty\", li.\"Qty\") / li.\"Qty\" ELSE 0 END)";
        }
        // Free quantity is converted to primary units, with a zero or null ConversionFactor
        // treated as 1. For example, FreeQty 2 with factor 10 gives 20.
        var free = s.NoFree ? "0" : "(" + baseSign + ") * li.\"FreeQty\" * COALESCE(NULLIF(li.\"ConversionFactor\", 0), 1)";
        var discount = s.HasDiscount ? $"({baseSign}) * li.\"Discount\"" : "0";
        // MRP and purchase rate are left unsigned per-unit prices; Measure multiplies them by the
        // already signed Qty.
        var mrp = s.HasMrp ? "li.\"Mrp\"" : "0";
        var ptr = s.HasPurchaseRate ? "li.\"PurchaseRate\"" : "0";
        // Return note lines keep taxable Amount and NetAmount (a saved zero falls back to Amount +
        // GSTAmount); bill and challan line Amounts already include their GST.
        var net = s.Return && !s.Challan ? "COALESCE(NULLIF(li.\"NetAmount\", 0), li.\"Amount\" + li.\"GSTAmount\")" : "li.\"Amount\"";
        // Return note Amount is already taxable, while bill and challan Amounts include GST, so
        // GST is subtracted from them.
        var taxable = s.Return && !s.Challan ? "li.\"Amount\"" : "(li.\"Amount\" - li.\"GSTAmount\")";
        const string master = "master", tx = "transactions";
        // Rate is divided by the conversion factor so it is per primary unit, like Qty. For
        // example, 2 packs of 10 at rate 50 become Qty 20 at Rate 5, and QtyAmount is still 100.
        // The inner joins drop lines whose party or product row is missing, and the left-joined
        // masters return 0 and '' when absent. LIMIT 250001 is one over the cap so BuildAsync can
        // detect overflow.
        return ($@"SELECT h.""{s.Date}"" AS Date, h.""Id"" AS DocumentId, h.""{s.Number}"" AS Document, @EntryType AS EntryType,
    p.""Id"" AS PartyId, p.""Name"" AS Party, p.""Code"" AS PartyCode, COALESCE(p.""GSTIN"", '') AS GSTIN,
    pr.""Id"" AS ProductId, pr.""ItemName"" AS Product, pr.""Code"" AS ProductCode, COALESCE(pr.""Pack"", '') AS Pack,
    COALESCE(cd.""Id"", 0) AS DivisionId, COALESCE(cd.""Name"", '') AS Division,
    COALESCE(mc.""Id"", 0) AS MainCompanyId, COALESCE(mc.""Name"", '') AS MainCompany,
    COALESCE(a.""Id"", 0) AS AreaId, COALESCE(a.""Name"", '') AS Area,
    COALESCE(c.""Id"", 0) AS CityId, COALESCE(c.""Name"", '') AS City,
    COALESCE(rt.""Id"", 0) AS RouteId, COALESCE(rt.""Name"", '') AS Route,
    COALESCE(sm.""Id"", 0) AS SalesmanId, COALESCE(sm.""Name"", '') AS Salesman,
    COALESCE(ig.""Id"", 0) AS ItemGroupId, COALESCE(ig.""Name"", '') AS ItemGroup,
    COALESCE(ic.""Id"", 0) AS ItemCategoryId, COALESCE(ic.""Name"", '') AS ItemCategory,
    COALESCE(li.""BatchNo"", '') AS Batch, COALESCE(TO_CHAR(li.""ExpiryDate"", 'YYYY-MM-DD'), '') AS Expiry,
    COALESCE(li.""HSNCode"", '') AS HSN, (li.""Rate"" / {"COALESCE(NULLIF(li.\"ConversionFactor\", 0), 1)"}) AS Rate,
    {mrp} AS Mrp, li.""Ptr"" AS Ptr, {ptr} AS PurchaseRate,
    ({baseSign}) * li.""Qty"" * {"COALESCE(NULLIF(li.\"ConversionFactor\", 0), 1)"} AS Qty, {free} AS Free, {discount} AS Discount,
    ({baseSign}) * {taxable} AS Taxable, ({baseSign}) * li.""GSTAmount"" AS Gst, ({baseSign}) * {net} AS Net
FROM {tx}.""{s.Items}"" li
INNER JOIN {tx}.""{s.Table}"" h ON h.""Id"" = li.""{s.ForeignKey}""
INNER JOIN {master}.""Parties"" p ON p.""Id"" = h.""PartyId""
INNER JOIN {master}.""Products"" pr ON pr.""Id"" = li.""ProductId""
LEFT JOIN {master}.""CompanyDivisions"" cd ON cd.""Id"" = pr.""CompanyDivisionId""
LEFT JOIN {master}.""MainCompanies"" mc ON mc.""Id"" = cd.""MainCompanyId""
LEFT JOIN {master}.""ItemGroups"" ig ON ig.""Id"" = pr.""ItemGroupId""
LEFT JOIN {master}.""ItemCategories"" ic ON ic.""Id"" = pr.""ItemCategoryId""
LEFT JOIN {master}.""Areas"" a ON a.""Id"" = p.""AreaId""
LEFT JOIN {master}.""Cities"" c ON c.""Id"" = p.""CityId""
LEFT JOIN {master}.""Roots"" rt ON rt.""Id"" = p.""RootId""
LEFT JOIN {master}.""Salesmen"" sm ON sm.""Id"" = p.""SalesmanId""
{where}
LIMIT 250001", args);
    }

    /// <summary>
    /// Provides display text used for cells, the search filter, sort order and identity fallback.
    /// Dates are ISO, and Rate is invariant with up to four decimals. Other fields are read by
    /// reflection from the property named like the enum member, so a name with no matching
    /// property, or a null value, yields "".
    /// </summary>
    public static string Value(DynamicTradeFact f, TradeField field) => field switch { TradeField.DocumentDate => f.Date.ToString("yyyy-MM-dd"), TradeField.Rate => f.Rate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), TradeField.None => "", _ => typeof(DynamicTradeFact).GetProperty(field.ToString())?.GetValue(f)?.ToString() ?? "" };
    /// <summary>
    /// Master fields are keyed by id, so two parties sharing a name stay in separate rows. Document
    /// prefixes the id with EntryType because ids from different tables can repeat.
    /// </summary>
    static string Identity(DynamicTradeFact f, TradeField field) => field switch { TradeField.Party => f.PartyId.ToString(), TradeField.Product => f.ProductId.ToString(), TradeField.Division => f.DivisionId.ToString(), TradeField.MainCompany => f.MainCompanyId.ToString(), TradeField.Area => f.AreaId.ToString(), TradeField.City => f.CityId.ToString(), TradeField.Route => f.RouteId.ToString(), TradeField.Salesman => f.SalesmanId.ToString(), TradeField.ItemGroup => f.ItemGroupId.ToString(), TradeField.ItemCategory => f.ItemCategoryId.ToString(), TradeField.Document => $"{f.EntryType}:{f.DocumentId}", _ => Value(f, field) };
    /// <summary>
    /// Serialising the identities as a JSON array keeps keys unambiguous even when values contain
    /// separators, giving for example ["12","Sale:7"].
    /// </summary>
    internal static string RowKey(DynamicTradeFact fact, IReadOnlyList<TradeField> fields) => System.Text.Json.JsonSerializer.Serialize(fields.Select(x => Identity(fact, x)).ToArray(), (System.Text.Json.JsonSerializerOptions?)null);
    internal static string DisplayValue(DynamicTradeFact fact, TradeField field) { var v = Value(fact, field); return v.Length != 0 ? v : "(Unspecified)"; }
    /// <summary>
    /// Quantity-based amounts multiply the signed Qty or Free by a per-unit price. For example, a
    /// subtracted return with Qty -5 and Mrp 20 gives MrpAmount -100. Discount, taxable, GST and
    /// net already carry their sign from SQL, and an unknown measure gives 0.
    /// </summary>
    public static decimal Measure(DynamicTradeFact f, TradeMeasure m) => m switch { TradeMeasure.Qty => f.Qty, TradeMeasure.Free => f.Free, TradeMeasure.QtyPlusFree => f.Qty + f.Free, TradeMeasure.QtyAmount => f.Qty * f.Rate, TradeMeasure.FreeAmount => f.Free * f.Rate, TradeMeasure.QtyPlusFreeAmount => (f.Qty + f.Free) * f.Rate, TradeMeasure.DiscountAmount => f.Discount, TradeMeasure.TaxableAmount => f.Taxable, TradeMeasure.GstAmount => f.Gst, TradeMeasure.NetAmount => f.Net, TradeMeasure.MrpAmount => f.Qty * f.Mrp, TradeMeasure.PtrAmount => f.Qty * f.Ptr, TradeMeasure.PtsAmount => f.Qty * f.PurchaseRate, _ => 0 };
    /// <summary>
    /// Week: (DayOfWeek + 6) % 7 is the number of days since Monday, so Sunday (0) steps back 6 and
    /// Monday steps back 0. Quarter: month 5 gives (4/3)*3+1 = 4, so the bucket starts in April.
    /// Total returns MinValue, which puts every fact and the single column into one bucket.
    /// </summary>
    public static DateTime PeriodStart(DateTime d, TradePeriod period) => period switch { TradePeriod.Date => d.Date, TradePeriod.Week => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)), TradePeriod.Month => new DateTime(d.Year, d.Month, 1), TradePeriod.Quarter => new DateTime(d.Year, ((d.Month - 1) / 3) * 3 + 1, 1), _ => DateTime.MinValue };
    /// <summary>
    /// Quarter starts from PeriodStart fall in Jan, Apr, Jul or Oct, and this maps them to
    /// April-based financial quarters. July gives (7+8)%12/3+1 = Q2 in the same year; January gives
    /// 9/3+1 = Q4, labelled with the previous year.
    /// </summary>
    static string PeriodLabel(DateTime d, TradePeriod p) => p switch { TradePeriod.Total => "Total", TradePeriod.Date => d.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), TradePeriod.Week => "Wk " + d.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), TradePeriod.Month => d.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), _ => $"FY {(d.Month < 4 ? d.Year - 1 : d.Year)} Q{((d.Month + 8) % 12 / 3) + 1}" };

    public static System.Data.DataTable BuildGrid(IReadOnlyList<DynamicTradeFact> facts, DynamicTradeReportOptions o, DateTime from, DateTime to)
    {
        // Validated again because BuildGrid is public and can be called without BuildAsync.
        Validate(o);
        // Buckets run from the period containing from to the period containing to, stepping one
        // bucket at a time. For example, monthly buckets for mid-January to early March are the
        // 1st of January, February and March. Total stops after its single bucket.
        var buckets = new List<DateTime>(); for (var start = PeriodStart(from, o.Period); start <= PeriodStart(to, o.Period); start = o.Period == TradePeriod.Date ? start.AddDays(1) : o.Period == TradePeriod.Week ? start.AddDays(7) : o.Period == TradePeriod.Month ? start.AddMonths(1) : start.AddMonths(3))
        { buckets.Add(start); if (buckets.Count > 1100) throw new InvalidOperationException("Too many period columns. Use week, month or quarter columns, or narrow the dates."); if (o.Period == TradePeriod.Total) break; }
        // RowKind records whether a row is Data, Heading, Subtotal or Grand.
        var table = new System.Data.DataTable("DynamicTrade"); table.Columns.Add("Name", typeof(string)); table.Columns.Add("RowKind", typeof(string));
        // With group headings on, group values appear in heading rows, so only row fields get
        // columns; otherwise every data row repeats its group values too.
        var detailFields = o.GroupHeadings ? o.Rows.ToList() : o.Groups.Concat(o.Rows).Distinct().ToList();
        foreach (var f in detailFields) table.Columns.Add(TradeLabels.Field(f), typeof(string));
        var numeric = new List<(string Label, DateTime? Start, TradeMeasure Measure)>();
        // Columns go bucket by bucket, with each measure inside a bucket, and each entry keeps its
        // bucket start so Add can find the sum for that cell.
        foreach (var start in buckets) foreach (var m in o.Measures) numeric.Add((PeriodLabel(start, o.Period) + " • " + TradeLabels.Measure(m), start, m));
        // A null Start marks a total column, which Add fills from the sums over all buckets; it is
        // skipped for Total, whose single column is already the total.
        if (o.RowTotals && o.Period != TradePeriod.Total) foreach (var m in o.Measures) numeric.Add(("Total • " + TradeLabels.Measure(m), null, m));
        if (numeric.Count > 1200) throw new InvalidOperationException("More than 1,200 data columns selected. Choose fewer measures or a wider period bucket.");
        foreach (var c in numeric) table.Columns.Add(c.Label, typeof(decimal));
        var rows = facts.ToList();
        // Ranks row-field combinations, ignoring groups, by the sum of RankBy over every period
        // and keeps the top N facts. Subtotals and the grand total then cover only the kept rows.
        // RankBy need not be one of the shown measures.
        if (o.TopRows > 0)
        {
            var rank = o.RankBy;
            var keep = rows.GroupBy(f => RowKey(f, o.Rows))
                .OrderByDescending(g => g.Sum(f => Measure(f, rank)))
                .Take(o.TopRows)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.Ordinal);
            rows = rows.Where(f => keep.Contains(RowKey(f, o.Rows))).ToList();
        }
        // Checks for cancellation every 256 rows and enforces the cell cap, counting the row about
        // to be added. A data row copies every detail field from its first fact. A heading or
        // total row puts its trimmed label in the first detail column.
        void Add(string label, IReadOnlyList<DynamicTradeFact> rows, bool totals, string kind, bool heading = false) { if ((table.Rows.Count & 255) == 0) ReportQuerySession.ThrowIfCancellationRequested(); if ((long)(table.Rows.Count + 1) * table.Columns.Count > 2_000_000L) throw new InvalidOperationException("The report exceeds two million cells. Narrow filters or use fewer row fields/columns."); var r = table.NewRow(); r["Name"] = label; r["RowKind"] = kind; if (!totals && rows.Count > 0) foreach (var f in detailFields) r[TradeLabels.Field(f)] = Value(rows[0], f); else if (detailFields.Count > 0) r[TradeLabels.Field(detailFields[0])] = label.Trim();
            // Heading rows get no numbers, so their cells stay DBNull. Returning before Rows.Add
            // drops an all-zero data row. Zero totals are kept, so a subtotal can sum rows that
            // were hidden.
            if (!heading) { var values = new Dictionary<(DateTime, TradeMeasure), decimal>(); var sums = o.Measures.ToDictionary(m => m, _ => 0m); foreach (var f in rows) foreach (var m in o.Measures) { var key = (PeriodStart(f.Date, o.Period), m); var value = Measure(f, m); values[key] = values.GetValueOrDefault(key) + value; sums[m] += value; } foreach (var c in numeric) r[c.Item1] = c.Start.HasValue ? values.GetValueOrDefault((c.Start.Value, c.Measure)) : sums[c.Measure]; if (!totals && o.HideZeroRows && numeric.All(c => (decimal)r[c.Label] == 0)) return; } table.Rows.Add(r); }
        // Groups by identity key but sorts by joined display text, ignoring case in the current
        // culture. Two parties with the same name therefore stay separate yet adjacent.
        IEnumerable<IGrouping<string, DynamicTradeFact>> Orders(IEnumerable<DynamicTradeFact> rows, IReadOnlyList<TradeField> fields) => o.Descending ? rows.GroupBy(f => RowKey(f, fields)).OrderByDescending(g => string.Join(" / ", fields.Select(x => Value(g.First(), x))), StringComparer.CurrentCultureIgnoreCase) : rows.GroupBy(f => RowKey(f, fields)).OrderBy(g => string.Join(" / ", fields.Select(x => Value(g.First(), x))), StringComparer.CurrentCultureIgnoreCase);
        // Recurses one group level at a time, emitting an optional heading, the nested rows, then
        // an optional subtotal. At depth Groups.Count it emits data rows, which is where it starts
        // when no groups are chosen.
        void Level(IReadOnlyList<DynamicTradeFact> rows, int level)
        {
            if (level == o.Groups.Count) { foreach (var g in Orders(rows, o.Rows)) { var list = g.ToList(); Add(string.Join(" · ", detailFields.Select(f => DisplayValue(list[0], f))), list, false, "Data"); } return; }
            foreach (var g in Orders(rows, new[] { o.Groups[level] }))
            {
                var list = g.ToList();
                // The label is indented three spaces per level, then shows the field label and its
                // value.
                var label = new string(' ', level * 3) + TradeLabels.Field(o.Groups[level]) + ": " + DisplayValue(list[0], o.Groups[level]);
                if (o.GroupHeadings) Add(label, list, true, "Heading", true);
                Level(list, level + 1);
                if (o.Subtotals) Add(label + " — subtotal", list, true, "Subtotal");
            }
        }
        Level(rows, 0);
        // Uses the same fact list as the levels, so after a top-N cut the grand total covers only
        // the kept rows.
        if (o.GrandTotal) Add("GRAND TOTAL", rows, true, "Grand");
        return table;
    }
}
