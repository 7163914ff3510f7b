/*
 * Turns book data for a GST return request into a GstReturnWorkspace of named tables, tax lines,
 * headline metrics and guidance text. Build picks a layout from request.Kind: GSTR-1 and GSTR-2
 * are laid out inline, GSTR-3B goes to Add3B, and any request that matches no earlier branch goes
 * to AddAnnualOrComposition, but only when all three data sets are present. Outward gives the
 * signed outward totals, with Sign deciding whether each note adds or subtracts. Review builds
 * placeholder lines with null amounts, so figures that cannot come from books appear blank rather
 * than as zero.
 */
using System;
using System.Linq;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.GSTReturns;

public static class GstReturnWorkspaceBuilder
{
    /// <summary>
    /// Always returns a workspace carrying the request and all three inputs. If no branch fits, it
    /// has no tables or metrics. The chain checks kind and data together, so a Gstr1 request with
    /// g1 null but g2 and g3 set falls through to AddAnnualOrComposition and gets the composition
    /// layout.
    /// </summary>
    public static GstReturnWorkspace Build(GstReturnRequest request, GSTR1Data? g1, GSTR2Data? g2, GSTR3BData? g3)
    {
        var result = new GstReturnWorkspace { Request = request, Gstr1 = g1, Gstr2 = g2, Gstr3B = g3 };
        // Each GSTR-1 list is projected into anonymous rows with its own column set; for example,
        // B2CL keeps only IGST and B2CS has no invoice numbers. The HSN rows gain a Classification
        // column from RegisteredSupply. The metrics come from Outward, so credit and debit notes
        // are netted into the totals.
        if (request.Kind == GstReturnKind.Gstr1 && g1 != null) { result.Add("B2B", g1.B2B.Select(i => new { i.GSTIN, i.PartyName, i.InvoiceNo, i.InvoiceDate, i.GSTRate, i.TaxableAmount, i.CGSTAmount, i.SGSTAmount, i.IGSTAmount, i.InvoiceValue, i.PlaceOfSupply }), ""); result.Add("B2CL", g1.B2CLarge.Select(i => new { i.InvoiceNo, i.InvoiceDate, i.PlaceOfSupply, i.GSTRate, i.TaxableAmount, i.IGSTAmount, i.InvoiceValue }), ""); result.Add("B2CS", g1.B2CSmall.Select(i => new { i.PlaceOfSupply, i.GSTRate, i.TaxableAmount, i.CGSTAmount, i.SGSTAmount, i.IGSTAmount }), ""); result.Add("CDNR", g1.CreditDebitNotes.Select(n => new { n.NoteType, n.GSTIN, n.PartyName, n.NoteNo, n.NoteDate, n.GstRate, n.TaxableAmount, n.CGSTAmount, n.SGSTAmount, n.IGSTAmount, n.NoteValue, n.PlaceOfSupply }), ""); result.Add("HSN", g1.HSNSummary.Select(h => new { h.HSNCode, h.Description, h.UQC, h.TotalQuantity, h.GSTRate, h.TaxableValue, h.CGSTAmount, h.SGSTAmount, h.IGSTAmount, h.TotalTaxAmount, Classification = h.RegisteredSupply ? "B2B" : "B2C" }), ""); result.Add("Docs", g1.DocumentSummary.Select(d => new { d.DocumentType, d.SeriesPrefix, d.FromNumber, d.ToNumber, d.TotalIssued, d.Cancelled, d.NetIssued }), ""); var o = Outward(g1); result.Metrics.AddRange(new[] { new GstReturnMetric("Net outward taxable", o.Taxable), new GstReturnMetric("CGST", o.CGST), new GstReturnMetric("SGST", o.SGST), new GstReturnMetric("IGST", o.IGST) }); result.Guidance = "Outward supplies from books. Credit/debit notes retain their own signs. Check exceptions and validate the export in the matching GST offline utility."; }
        else if (request.Kind == GstReturnKind.Gstr2 && g2 != null) { result.Add("B2B", g2.B2B.Select(i => new { i.SupplierGstin, i.InvoiceNo, i.InvoiceDate, i.PlaceOfSupply, i.GstRate, i.TaxableValue, i.CgstPaid, i.SgstPaid, i.IgstPaid, i.InvoiceValue }), ""); result.Add("CDN", g2.CreditDebitNotes.Select(n => new { n.NoteType, n.SupplierGstin, n.NoteNo, n.NoteDate, n.OriginalInvoiceNo, n.GstRate, n.TaxableValue, n.CgstAmount, n.SgstAmount, n.IgstAmount, n.NoteValue }), ""); result.Add("HSN", (g2.HSNSummary ?? new()).Select(h => new { h.HSNCode, h.Description, h.UQC, h.TotalQuantity, h.GSTRate, h.TaxableValue, h.CGSTAmount, h.SGSTAmount, h.IGSTAmount, h.TotalTaxAmount }), ""); result.Metrics.AddRange(new[] { new GstReturnMetric("Registered inward taxable", g2.B2B.Sum(x => x.TaxableValue)), new GstReturnMetric("CGST on invoices", g2.B2B.Sum(x => x.CgstPaid)), new GstReturnMetric("SGST on invoices", g2.B2B.Sum(x => x.SgstPaid)), new GstReturnMetric("IGST on invoices", g2.B2B.Sum(x => x.IgstPaid)) }); result.Guidance = "GSTR-2 is a legacy inward-supplies workpaper. Use GSTR-2B Reconciliation for current supplier matching and review ITC eligibility separately."; }
        else if (request.Kind == GstReturnKind.Gstr3B && g3 != null) Add3B(result, g3);
        else if (g1 != null && g2 != null && g3 != null) AddAnnualOrComposition(result, g1, g2, g3);
        return result;
    }

    /// <summary>
    /// Returns +1 only when the formatted note type is "D". Every other result, including
    /// unrecognised types, gives -1. For example, a note with taxable 1000 adds 1000 if its type
    /// formats to "D" and subtracts 1000 otherwise.
    /// </summary>
    private static int Sign(string type) => GstReturnFormatting.FormatNoteType(type) == "D" ? 1 : -1;
    /// <summary>
    /// Each tuple member adds B2B, B2C large and B2C small amounts, then the notes multiplied by
    /// Sign. For example, B2B 10000, B2CL 5000, B2CS 2000 and one credit note of 1000 give a
    /// taxable total of 16000. Cess is not part of this tuple.
    /// </summary>
    public static (decimal Taxable, decimal CGST, decimal SGST, decimal IGST) Outward(GSTR1Data d) => (d.B2B.Sum(x => x.TaxableAmount) + d.B2CLarge.Sum(x => x.TaxableAmount) + d.B2CSmall.Sum(x => x.TaxableAmount) + d.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.TaxableAmount), d.B2B.Sum(x => x.CGSTAmount) + d.B2CLarge.Sum(x => x.CGSTAmount) + d.B2CSmall.Sum(x => x.CGSTAmount) + d.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.CGSTAmount), d.B2B.Sum(x => x.SGSTAmount) + d.B2CLarge.Sum(x => x.SGSTAmount) + d.B2CSmall.Sum(x => x.SGSTAmount) + d.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.SGSTAmount), d.B2B.Sum(x => x.IGSTAmount) + d.B2CLarge.Sum(x => x.IGSTAmount) + d.B2CSmall.Sum(x => x.IGSTAmount) + d.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.IGSTAmount));
    /// <summary>
    /// All five amount columns are null, and the source text flags the line for manual completion.
    /// </summary>
    private static GstReturnTaxLine Review(string section, string label) => new(section, label, null, null, null, null, null, "Review / portal data required");

    /// <summary>
    /// Builds the 3.1, 4 and 6.1 tables, each with one book-derived line followed by Review
    /// placeholders. It then adds a text-only review table, the metrics and the guidance.
    /// </summary>
    private static void Add3B(GstReturnWorkspace result, GSTR3BData data)
    {
        var s = data.OutwardTaxableSupplies; var i = data.InputTaxCredit; var p = data.TaxPayable;
        result.Add("3.1 Supplies", new[]
        {
            new GstReturnTaxLine("3.1(a)", "Outward taxable supplies — books", s.TaxableValue, s.CentralTax, s.StateTax, s.IntegratedTax, s.Cess, "Books; verify classifications"),
            Review("3.1(b)", "Zero-rated outward supplies"), Review("3.1(c)", "Nil-rated / exempt outward supplies"), Review("3.1(d)", "Inward supplies liable to reverse charge"), Review("3.1(e)", "Non-GST outward supplies")
        }, "Blank cells are unclassified / unavailable, not confirmed nil values.");
        // The book ITC line leaves taxable value null because only tax amounts are taken from
        // InputTaxCredit.
        result.Add("4 ITC", new[]
        {
            new GstReturnTaxLine("Books", "Purchase input tax before eligibility review", null, i.CGSTAmount, i.SGSTAmount, i.IGSTAmount, i.CessAmount, "Reconcile with GSTR-2B"),
            Review("4(A)", "Eligible ITC availed — confirm category split"), Review("4(B)", "ITC reversals"), Review("4(C)", "Net eligible ITC"), Review("4(D)", "Other ITC details / ineligible credit")
        }, "Tax recorded in purchase books is not automatically eligible or availed ITC.");
        // The estimate line copies TaxPayable as given and does not recompute output less input
        // here.
        result.Add("6.1 Liability", new[]
        {
            new GstReturnTaxLine("Estimate", "Book output less book input tax", null, p.CGSTPayable, p.SGSTPayable, p.IGSTPayable, p.CessPayable, "Estimate; not portal cash payable"), Review("6.1", "Actual payment / credit utilisation"), Review("5.1", "Interest and late fee")
        }, "Confirm credit utilisation rules, balances, reverse charge and actual tax payments on the portal.");
        // The rows are anonymous objects with no amounts; they only list sections that need
        // outside records.
        result.Add("Review", new[] { new { Section = "3.1.1", Item = "Supplies through e-commerce operators, where applicable", Source = "Portal / supporting records" }, new { Section = "3.2", Item = "Inter-state supplies: unregistered, composition and UIN holders", Source = "State-wise classification" }, new { Section = "5", Item = "Exempt, nil-rated and non-GST inward supplies", Source = "Classified purchase records" } }, "");
        // Output and input GST each add the central, state, integrated and cess parts. For
        // example, 900 + 900 + 0 + 0 gives 1800. Net tax uses p.TotalPayable directly rather than
        // the difference of the two metrics.
        result.Metrics.AddRange(new[] { new GstReturnMetric("Outward taxable • books", s.TaxableValue), new GstReturnMetric("Output GST • books", s.CentralTax + s.StateTax + s.IntegratedTax + s.Cess), new GstReturnMetric("Input GST • books", i.CGSTAmount + i.SGSTAmount + i.IGSTAmount + i.CessAmount), new GstReturnMetric("Net tax • estimate", p.TotalPayable) });
        result.Guidance = "GSTR-3B working summary. Book input tax and net tax are estimates; review ITC eligibility, reversals, RCM, classification and portal payments before filing.";
    }

    /// <summary>
    /// GSTR-9 takes the annual branch; every other kind reaching here gets the composition layout.
    /// Both branches then add the same two purchase tables, and only the annual branch also appends
    /// the HSN tables at the end.
    /// </summary>
    private static void AddAnnualOrComposition(GstReturnWorkspace result, GSTR1Data g1, GSTR2Data g2, GSTR3BData g3)
    {
        // o is used only by the annual metrics.
        var o = Outward(g1); bool annual = result.Request.Kind == GstReturnKind.Gstr9;
        if (annual)
        {
            // Table 4 splits outward supplies into registered (B2B), unregistered (B2C large plus
            // small) and signed notes. The three taxable values add up to o.Taxable. Unlike
            // Outward, these lines also carry cess.
            result.Add("4 Outward supplies", new[]
            {
                new GstReturnTaxLine("Books", "Registered supplies", g1.B2B.Sum(x => x.TaxableAmount), g1.B2B.Sum(x => x.CGSTAmount), g1.B2B.Sum(x => x.SGSTAmount), g1.B2B.Sum(x => x.IGSTAmount), g1.B2B.Sum(x => x.CessAmount), "Reconcile classifications with filed returns"),
                new GstReturnTaxLine("Books", "Unregistered supplies", g1.B2CLarge.Sum(x => x.TaxableAmount) + g1.B2CSmall.Sum(x => x.TaxableAmount), g1.B2CLarge.Sum(x => x.CGSTAmount) + g1.B2CSmall.Sum(x => x.CGSTAmount), g1.B2CLarge.Sum(x => x.SGSTAmount) + g1.B2CSmall.Sum(x => x.SGSTAmount), g1.B2CLarge.Sum(x => x.IGSTAmount) + g1.B2CSmall.Sum(x => x.IGSTAmount), g1.B2CLarge.Sum(x => x.CessAmount) + g1.B2CSmall.Sum(x => x.CessAmount), "Books"),
                new GstReturnTaxLine("Books", "Credit / debit note adjustment (signed)", g1.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.TaxableAmount), g1.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.CGSTAmount), g1.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.SGSTAmount), g1.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.IGSTAmount), g1.CreditDebitNotes.Sum(x => Sign(x.NoteType) * x.CessAmount), "Books")
            }, "");
            // The input tax line reads from g3.InputTaxCredit, not from the GSTR-2 invoices, and
            // its taxable value is null.
            result.Add("5–9 Reconciliation", new[]
            {
                Review("5", "Supplies on which tax is not payable — classification required"), new GstReturnTaxLine("6 • Books", "Purchase input tax (not filed ITC)", null, g3.InputTaxCredit.CGSTAmount, g3.InputTaxCredit.SGSTAmount, g3.InputTaxCredit.IGSTAmount, g3.InputTaxCredit.CessAmount, "Compare with ITC availed in filed GSTR-3B"), Review("7", "ITC reversed / ineligible"), Review("8", "Other ITC / portal reconciliation"), Review("9", "Tax paid as declared in filed returns")
            }, "Filed-return values are not inferred from transaction books.");
            result.Add("10–19 Review", new[]
            {
                new { Table = "10–14", Item = "Prior-year transactions reported later and related differential tax", Source = "Filed returns / amendments" }, new { Table = "15", Item = "Demands and refunds", Source = "Portal records" }, new { Table = "16", Item = "Composition purchases, deemed supplies, approval-basis goods", Source = "Supporting schedules" }, new { Table = "19", Item = "Late fee payable / paid", Source = "Portal records" }
            }, "");
            result.Guidance = "GSTR-9 annual books workpaper. Reconcile with filed GSTR-1/3B and portal ITC. Tables requiring filed amounts, reversals, amendments, tax payments or refunds remain marked for review.";
            // These GST metrics leave out cess, unlike the table 4 lines and the 3B metrics. Tax
            // paid is null because it needs portal data.
            result.Metrics.AddRange(new[] { new GstReturnMetric("Net outward taxable", o.Taxable), new GstReturnMetric("Output GST • books", o.CGST + o.SGST + o.IGST), new GstReturnMetric("Input GST • books", g3.InputTaxCredit.CGSTAmount + g3.InputTaxCredit.SGSTAmount + g3.InputTaxCredit.IGSTAmount), new GstReturnMetric("Tax paid • portal", null) });
        }
        else
        {
            // True only for Gstr4Quarterly with To before 1 April 2019. For example, To of 31
            // March 2019 is historical and 1 April 2019 is not. The flag changes only the guidance
            // text.
            bool historicalQuarterly = result.Request.Kind == GstReturnKind.Gstr4Quarterly && result.Request.To < new DateTime(2019,4,1);
            // The Gstr4Annual kind gets the turnover heading; every other non-annual kind gets the
            // quarterly heading.
            string section = result.Request.Kind == GstReturnKind.Gstr4Annual ? "6 Turnover and liability" : "Quarterly statement";
            // Only the outward taxable value is taken from the books. The tax columns stay null
            // because composition liability is not derived from invoice GST.
            result.Add(section, new[]
            {
                new GstReturnTaxLine("Books", "Net outward value from sales books", g3.OutwardTaxableSupplies.TaxableValue, null, null, null, null, "Confirm composition taxable turnover"),
                Review("Liability", "Composition tax — apply applicable rate to eligible turnover"), Review("RCM", "Inward supplies liable to reverse charge"), Review("Payment", "Tax, interest and late fee paid")
            }, "Regular invoice GST / regular-dealer ITC is not used to compute composition liability.");
            result.Add("Annual / quarterly review", new[] { new { Section = "Inward supplies", Item = "Classify registered / unregistered, RCM and imports", Source = "Purchase schedules and supporting records" }, new { Section = "CMP-08", Item = "Reconcile quarter-wise liability and payments", Source = "Filed quarterly CMP-08 statements" }, new { Section = "Annual GSTR-4", Item = "Complete annual liability and payments; confirm composition eligibility", Source = "Books + filed statements" } }, "");
            result.Guidance = historicalQuarterly ? "Historical quarterly GSTR-4 workpaper for periods up to March 2019. Complete remaining classifications in the historical utility." : "Composition workpaper: quarterly CMP-08 and annual GSTR-4 from FY 2019–20 onward. Confirm applicable composition rate, taxable turnover, RCM and filed payments; regular-dealer ITC is not applied.";
            // Composition liability and tax paid are null metrics, so they show as open items
            // rather than as zero.
            result.Metrics.AddRange(new[] { new GstReturnMetric("Net outward value • books", g3.OutwardTaxableSupplies.TaxableValue), new GstReturnMetric("Registered inward taxable", g2.B2B.Sum(x => x.TaxableValue)), new GstReturnMetric("Composition liability", null), new GstReturnMetric("Tax paid • portal", null) });
        }
        // This table and the purchase notes are added after either branch, so they follow the
        // branch's own tables in the workspace.
        result.Add("Registered purchases", g2.B2B.Select(i => new { i.SupplierGstin, i.InvoiceNo, i.InvoiceDate, i.TaxableValue, i.CgstPaid, i.SgstPaid, i.IgstPaid, i.CessPaid }), "Invoice tax is for reconciliation; review credit eligibility separately.");
        result.Add("Purchase notes", g2.CreditDebitNotes.Select(n => new { n.NoteType, n.NoteNo, n.NoteDate, n.SupplierGstin, n.TaxableValue, n.CgstAmount, n.SgstAmount, n.IgstAmount }), "");
        // Only GSTR-9 gets the HSN tables. The summary lists are passed directly without
        // projection, so all of their properties become columns.
        if (annual) { result.Add("17 Outward HSN", g1.HSNSummary, ""); result.Add("18 Inward HSN", g2.HSNSummary, ""); }
    }
}
