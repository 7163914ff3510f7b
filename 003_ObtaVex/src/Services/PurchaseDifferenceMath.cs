/*
 * Compares one purchase line's received figures with its billed figures to get short and excess
 * quantities, their money value, batch and expiry mismatches, and display text. Evaluate produces
 * that view and ToLetterLine turns it into the strings of one letter line. SplitRecipients divides
 * letter lines between the supplier and the divisions, and Subject and Body build the mail around
 * them. TryParseQty turns grid cell text into the nullable billed quantities the facts carry.
 * Every method is static and keeps no shared state; only Qty, TryParseQty and Body's date depend
 * on the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// The arithmetic of the purchase difference sheet, held apart from the
/// database and the workbook. One line's billed-versus-received comparison
/// decides the batch, expiry, short and excess on the sheet.
public static class PurchaseDifferenceMath
{
    /// <summary>
    /// Quantities are rounded to three places before any subtraction. Example: billed 10 + 2 free,
    /// received 8 + 2 free, rate 12.5 gives short 2, short value 25.00, ShortText "2",
    /// DifferenceText "Short".
    /// </summary>
    public static PurchaseDifferenceView Evaluate(PurchaseDifferenceFacts facts)
    {
        var received = Round3(facts.ReceivedQty);
        var receivedFree = Round3(facts.ReceivedFreeQty);
        // A null billed quantity falls back to the received one, so an unconfirmed line shows no
        // short or excess.
        var billed = Round3(facts.BilledQty ?? received);
        var billedFree = Round3(facts.BilledFreeQty ?? receivedFree);
        var physicalBatch = Clean(facts.PhysicalBatch);
        var billedBatch = Clean(facts.BilledBatch);
        // Batch is judged only when the bill gave one, and case is ignored: "ab1" against "AB1" is
        // no difference.
        var batchDiffers = billedBatch.Length > 0
            && !string.Equals(billedBatch, physicalBatch, StringComparison.OrdinalIgnoreCase);
        // Only year and month are compared, and a bill without an expiry never differs.
        var expiryDiffers = facts.BilledExpiry.HasValue
            && !SameMonth(facts.BilledExpiry, facts.PhysicalExpiry);

        // In each pair at most one side is positive, and both are zero when the figures agree.
        // Example: billed 5, received 7 gives short 0, excess 2.
        var shortQty = Positive(billed - received);
        var excessQty = Positive(received - billed);
        var shortFree = Positive(billedFree - receivedFree);
        var excessFree = Positive(receivedFree - billedFree);
        // A negative rate counts as zero, so values are never negative. Paid and free gaps are
        // valued at the same rate and rounded half away from zero to two places: 0.333 × 1.5 =
        // 0.4995 gives 0.50.
        var rate = facts.Rate < 0 ? 0 : facts.Rate;
        var shortValue = decimal.Round((shortQty + shortFree) * rate, 2, MidpointRounding.AwayFromZero);
        var excessValue = decimal.Round((excessQty + excessFree) * rate, 2, MidpointRounding.AwayFromZero);

        // Short and Excess can both be listed when the paid and free quantities differ in opposite
        // directions.
        var labels = new List<string>();
        if (shortQty > 0 || shortFree > 0) labels.Add("Short");
        if (excessQty > 0 || excessFree > 0) labels.Add("Excess");
        if (batchDiffers) labels.Add("Batch");
        if (expiryDiffers) labels.Add("Expiry");

        var values = new List<string>();
        if (shortValue > 0) values.Add("Short " + IndianNumberFormat.Currency(shortValue, 2));
        if (excessValue > 0) values.Add("Excess " + IndianNumberFormat.Currency(excessValue, 2));

        return new PurchaseDifferenceView
        {
            BilledQty = billed,
            BilledFreeQty = billedFree,
            BilledBatch = batchDiffers ? billedBatch : physicalBatch,
            BilledExpiry = facts.BilledExpiry ?? facts.PhysicalExpiry,
            ReceivedQty = received,
            ReceivedFreeQty = receivedFree,
            PhysicalBatch = physicalBatch,
            PhysicalExpiry = facts.PhysicalExpiry,
            ShortQty = shortQty,
            ExcessQty = excessQty,
            ShortFreeQty = shortFree,
            ExcessFreeQty = excessFree,
            BatchDiffers = batchDiffers,
            ExpiryDiffers = expiryDiffers,
            HasDifference = labels.Count > 0,
            ShortValue = shortValue,
            ExcessValue = excessValue,
            DifferenceText = string.Join(", ", labels),
            ShortText = FormatGap(shortQty, shortFree),
            ExcessText = FormatGap(excessQty, excessFree),
            ValueText = string.Join("  ", values)
        };
    }

    /// <summary>
    /// Null names, pack and emails become empty strings. Quantities go through Qty and expiries
    /// through Expiry.
    /// </summary>
    public static PurchaseDifferenceLetterLine ToLetterLine(
        string? productName,
        string? pack,
        PurchaseDifferenceView view,
        int? divisionId,
        string? divisionName,
        string? divisionEmails)
        => new()
        {
            ProductName = productName ?? "",
            Pack = pack ?? "",
            BilledQty = Qty(view.BilledQty),
            ReceivedQty = Qty(view.ReceivedQty),
            BilledFree = Qty(view.BilledFreeQty),
            ReceivedFree = Qty(view.ReceivedFreeQty),
            ShortText = view.ShortText,
            ExcessText = view.ExcessText,
            BilledBatch = view.BatchDiffers ? view.BilledBatch : view.PhysicalBatch,
            PhysicalBatch = view.PhysicalBatch,
            BilledExpiry = Expiry(view.ExpiryDiffers ? view.BilledExpiry : view.PhysicalExpiry),
            PhysicalExpiry = Expiry(view.PhysicalExpiry),
            ValueText = view.ValueText,
            DivisionId = divisionId,
            DivisionName = divisionName ?? "",
            DivisionEmails = divisionEmails ?? ""
        };

    /// <summary>
    /// An empty line list gives no recipients. Otherwise the supplier comes first with every line,
    /// followed by one recipient per division, ordered by name without regard to case. Lines
    /// without a DivisionId reach only the supplier. A division's name and emails come from the
    /// first line in its group.
    /// </summary>
    public static IReadOnlyList<PurchaseDifferenceRecipient> SplitRecipients(
        string? supplierName,
        string? supplierEmails,
        IReadOnlyList<PurchaseDifferenceLetterLine> lines)
    {
        var recipients = new List<PurchaseDifferenceRecipient>();
        if (lines.Count == 0) return recipients;
        recipients.Add(new PurchaseDifferenceRecipient
        {
            Caption = "Supplier",
            Detail = string.IsNullOrWhiteSpace(supplierName) ? "Supplier" : supplierName!.Trim(),
            Emails = supplierEmails ?? "",
            Send = true,
            IsSupplier = true,
            Lines = lines
        });
        var divisions = lines
            .Where(line => line.DivisionId.HasValue)
            .GroupBy(line => line.DivisionId!.Value)
            .OrderBy(group => group.First().DivisionName, StringComparer.OrdinalIgnoreCase);
        foreach (var group in divisions)
        {
            var divisionLines = group.ToList();
            var divisionEmails = group.First().DivisionEmails ?? "";
            // Lines with no division count against this, so one undivided line keeps the division
            // letter.
            var allForDivision = lines.All(line => line.DivisionId == group.Key);
            // A division that owns every line and has the supplier's exact address list would
            // repeat the supplier letter, so it is skipped.
            if (allForDivision && SameRecipients(divisionEmails, supplierEmails)) continue;
            var divisionName = (group.First().DivisionName ?? "").Trim();
            recipients.Add(new PurchaseDifferenceRecipient
            {
                Caption = "Company division",
                Detail = string.IsNullOrWhiteSpace(divisionName) ? "Division" : divisionName,
                Emails = divisionEmails,
                Send = true,
                IsSupplier = false,
                Lines = divisionLines
            });
        }
        return recipients;
    }

    public static string Subject(string firmName, string invoiceNo, string audience)
        => $"Purchase difference — {firmName} — Bill {invoiceNo} — {audience}";

    /// <summary>
    /// The text is a fixed header, five or six lines per item plus a blank line, and a closing
    /// request, joined with Environment.NewLine. In the bill date format, the slash is replaced by
    /// the current culture's date separator.
    /// </summary>
    public static string Body(
        string firmName,
        string supplierName,
        string invoiceNo,
        System.DateTime invoiceDate,
        string audience,
        IReadOnlyList<PurchaseDifferenceLetterLine> lines)
    {
        var text = new List<string>
        {
            firmName,
            "",
            "Please find the lines where your bill does not match the goods we received.",
            "The purchase recorded in our books is unchanged.",
            "",
            "Supplier: " + supplierName,
            $"Bill No: {invoiceNo}    Date: {invoiceDate:dd/MM/yyyy}",
            "For: " + audience,
            ""
        };
        foreach (var line in lines)
        {
            // Trim removes the trailing gap when the pack is empty.
            text.Add((line.ProductName + "  " + line.Pack).Trim());
            text.Add($"  Billed qty {line.BilledQty}    Received qty {line.ReceivedQty}    Short {line.ShortText}    Excess {line.ExcessText}");
            text.Add("  Billed free " + line.BilledFree + "    Received free " + line.ReceivedFree);
            text.Add("  Billed batch " + line.BilledBatch + "    Physical batch " + line.PhysicalBatch);
            text.Add("  Billed expiry " + line.BilledExpiry + "    Physical expiry " + line.PhysicalExpiry);
            if (!string.IsNullOrWhiteSpace(line.ValueText)) text.Add("  " + line.ValueText);
            text.Add("");
        }
        text.Add("Kindly correct the short, excess, batch or expiry difference.");
        return string.Join(Environment.NewLine, text);
    }

    /// <summary>
    /// Gives up to three decimals and drops trailing zeros: 2.500 prints "2.5" and 10 prints "10".
    /// The separator follows the current culture.
    /// </summary>
    public static string Qty(decimal value)
        => value.ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// The invariant culture keeps the slash literal; null gives an empty string.
    /// </summary>
    public static string Expiry(System.DateTime? value)
        => value.HasValue ? value.Value.ToString("MM/yyyy", CultureInfo.InvariantCulture) : "";

    /// Reads what a grid cell holds. Blank is allowed and means the billed
    /// figure still stands; anything else must be a non-negative quantity.
    public static bool TryParseQty(string? text, out decimal? qty, out string? error)
    {
        qty = null;
        error = null;
        // A blank cell succeeds with qty null, which callers use as the fallback to received.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var t = text.Trim();
        // The current culture is tried first with thousands grouping not allowed. Only if that
        // fails is the invariant culture tried, and there grouping is allowed.
        if (!decimal.TryParse(t, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed)
            && !decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
        {
            error = "Enter a quantity, or leave the cell blank when it matches the purchase.";
            return false;
        }
        // Zero is accepted; on any failure qty stays null.
        if (parsed < 0) { error = "Quantity cannot be negative."; return false; }
        // Rounded to three places, matching the rounding Evaluate applies.
        qty = Round3(parsed);
        return true;
    }

    private static bool SameRecipients(string? left, string? right)
    {
        var l = MultiEmailService.ParseList(left);
        var r = MultiEmailService.ParseList(right);
        // An empty list on either side never matches, so a division without emails is never folded
        // into the supplier. The comparison ignores order and case.
        if (l.Count == 0 || r.Count == 0 || l.Count != r.Count) return false;
        return l.All(email => r.Contains(email, StringComparer.OrdinalIgnoreCase));
    }

    private static bool SameMonth(System.DateTime? left, System.DateTime? right)
    {
        // Two missing dates count as the same month; one missing date counts as a difference.
        if (!left.HasValue && !right.HasValue) return true;
        if (!left.HasValue || !right.HasValue) return false;
        return left.Value.Year == right.Value.Year && left.Value.Month == right.Value.Month;
    }

    /// <summary>
    /// Clamps at zero, turning a signed gap into a one-sided amount.
    /// </summary>
    private static decimal Positive(decimal value) => value > 0 ? value : 0;

    private static decimal Round3(decimal value)
        => decimal.Round(value, 3, MidpointRounding.AwayFromZero);

    private static string Clean(string? value) => (value ?? "").Trim();

    private static string FormatGap(decimal qty, decimal free)
    {
        // Examples: (2, 0) gives "2", (0, 1) gives "1 free", (2, 1) gives "2 + 1 free".
        if (qty == 0 && free == 0) return "";
        if (free == 0) return Qty(qty);
        if (qty == 0) return Qty(free) + " free";
        return Qty(qty) + " + " + Qty(free) + " free";
    }
}

/// The purchase one difference sheet is drawn against, the firm it is sent
/// from, and the lines as booked.
public sealed class PurchaseDifferenceSheet
{
    public int PurchaseInvoiceId { get; init; }
    public int FinancialYearId { get; init; }
    public string InvoiceNo { get; init; } = "";
    public System.DateTime InvoiceDate { get; init; }
    public string SupplierName { get; init; } = "";
    public string SupplierEmail { get; init; } = "";
    public string FirmName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so an unset sheet enumerates no lines.
    /// </summary>
    public IReadOnlyList<PurchaseDifferenceSheetLine> Lines { get; init; }
        = System.Array.Empty<PurchaseDifferenceSheetLine>();
}

/// One line as booked, with the figures needed to judge and value it.
public sealed class PurchaseDifferenceSheetLine
{
    public int PurchaseInvoiceItemId { get; init; }
    public int ProductId { get; init; }
    public int LineNo { get; init; }
    public string ProductName { get; init; } = "";
    public string Pack { get; init; } = "";
    /// What the bill asked for; null until somebody has entered it.
    public decimal? BilledQty { get; init; }
    public decimal? BilledFreeQty { get; init; }
    /// The batch and expiry the bill carried; null where it never gave one.
    public string? BilledBatch { get; init; }
    public System.DateTime? BilledExpiry { get; init; }
    /// What was actually received — the figures the bill is compared against.
    public decimal ReceivedQty { get; init; }
    public decimal ReceivedFreeQty { get; init; }
    public string PhysicalBatch { get; init; } = "";
    public System.DateTime? PhysicalExpiry { get; init; }
    /// <summary>
    /// Evaluate treats a negative rate as zero when valuing gaps.
    /// </summary>
    public decimal Rate { get; init; }
    /// The company division that received the goods, where one was
    /// recorded — the letter is split per division from this.
    public int? DivisionId { get; init; }
    /// <summary>
    /// SplitRecipients reads the name and emails from the first line of each division, so lines of
    /// one division should carry the same values.
    /// </summary>
    public string DivisionName { get; init; } = "";
    public string DivisionEmails { get; init; } = "";
}

/// One edited line, carried back for saving.
public sealed class PurchaseDifferenceSaveLine
{
    public int PurchaseInvoiceItemId { get; init; }
    public int ProductId { get; init; }
    public int LineNo { get; init; }
    /// Physical receive figures.
    public decimal ReceivedQty { get; init; }
    public decimal ReceivedFreeQty { get; init; }
    public System.DateTime? PhysicalExpiry { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, matching the trimmed empty string Evaluate treats as no
    /// batch.
    /// </summary>
    public string PhysicalBatch { get; init; } = "";
    /// Null means not yet confirmed, which resolves to received.
    public decimal? BilledQty { get; init; }
    public decimal? BilledFreeQty { get; init; }
    /// Null or blank means the same as the physical batch.
    public string? BilledBatch { get; init; }
    public System.DateTime? BilledExpiry { get; init; }
    /// <summary>
    /// Carried back alongside the quantities.
    /// </summary>
    public decimal Rate { get; init; }
}
