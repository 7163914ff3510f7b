/*
 * Reconciles a GSTR-2B JSON file against the purchase books and returns one row per document with
 * a match status. ReconcileAsync walks the JSON with Visit to collect supplier invoices and notes.
 * It then loads purchase invoices, GST expense vouchers, and credit and debit notes not flagged
 * for customers from the active year database. Both sides are keyed by document type, normalized
 * GSTIN and an invoice number reduced to letters and digits. Each portal document claims the
 * oldest books entry with the same key, and differences of at most 1 count as matched. Unclaimed
 * books entries inside the date range become BooksOnly, and the final rows are sorted with
 * StatusOrder.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public sealed class Gstr2BReconciliationService
{
    private readonly IDatabaseManager _databaseManager;

    public Gstr2BReconciliationService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// from and to only limit which unmatched books entries are reported and counted. Portal
    /// documents are used whatever their date, and books entries outside the range can still be
    /// claimed by a portal document.
    /// </summary>
    public async Task<Gstr2BReconciliationResult> ReconcileAsync(
        string jsonPath,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(jsonPath, cancellationToken);
        using var document = JsonDocument.Parse(json);

        var portalInvoices = new List<PortalInvoice>();
        Visit(document.RootElement, portalInvoices);
        // The return period is searched in the root and its nested objects, but not inside arrays,
        // and is null when neither name appears.
        var returnPeriod = FindString(document.RootElement, "rtnprd", "returnPeriod");

        using var masterDb = _databaseManager.GetMasterContext();
        // Party GSTINs are normalized once here so that books keys line up with portal keys.
        var partyGstins = await masterDb.Parties
            .AsNoTracking()
            .Select(x => new { x.Id, GSTIN = x.GSTIN })
            .ToDictionaryAsync(
                x => x.Id,
                x => NormalizeGstin(x.GSTIN),
                cancellationToken);

        using var yearDb = _databaseManager.GetActiveYearContext();
        // The exclusive bound is the day after to's date, so any time on the last day is in range.
        // For example, to at 15:00 still includes a document stamped 23:00 that day.
        var endExclusive = to.Date.AddDays(1);
        // Loads every purchase invoice of the year with no date filter. The supplier's bill number
        // is used when present, and the internal invoice number otherwise.
        var purchaseInvoices = await yearDb.PurchaseInvoices
            .AsNoTracking()
            .Select(x => new
            {
                x.Id,
                x.PartyId,
                InvoiceNo = x.PartyBillNo ?? x.InvoiceNo,
                x.InvoiceDate,
                x.NetTotal,
                x.GSTAmount
            })
            .ToListAsync(cancellationToken);

        // Entries whose party is missing from the map get an empty GSTIN. Visit never produces a
        // blank GSTIN, so these entries cannot match and become BooksOnly when they fall in range.
        var books = purchaseInvoices.Select(x => new BooksInvoice(
            x.Id,
            "Invoice",
            partyGstins.GetValueOrDefault(x.PartyId) ?? string.Empty,
            x.InvoiceNo,
            x.InvoiceDate,
            x.NetTotal,
            x.GSTAmount)).ToList();

        var expenseVouchers = await yearDb.PurchaseExpenseVouchers
            .AsNoTracking()
            .Where(v => v.IsGSTApplicable)
            .Select(v => new
            {
                v.Id,
                v.PartyId,
                v.VoucherNo,
                v.VoucherDate,
                v.NetAmount,
                v.TotalGSTAmount
            })
            .ToListAsync(cancellationToken);
        books.AddRange(expenseVouchers.Select(v => new BooksInvoice(
            v.Id,
            "Invoice",
            partyGstins.GetValueOrDefault(v.PartyId) ?? string.Empty,
            v.VoucherNo,
            v.VoucherDate,
            v.NetAmount,
            v.TotalGSTAmount)));

        var creditNotes = await yearDb.AccountCreditNotes
            .AsNoTracking()
            .Where(n => !n.IsForCustomer && n.IsGSTApplicable)
            .Select(n => new
            {
                n.Id,
                n.PartyId,
                n.NoteNo,
                n.NoteDate,
                n.NetAmount,
                n.TotalGSTAmount
            })
            .ToListAsync(cancellationToken);
        // Credit and debit notes both use type Note, so a portal note can claim either kind when
        // the supplier and number agree.
        books.AddRange(creditNotes.Select(n => new BooksInvoice(
            n.Id,
            "Note",
            partyGstins.GetValueOrDefault(n.PartyId) ?? string.Empty,
            n.NoteNo,
            n.NoteDate,
            n.NetAmount,
            n.TotalGSTAmount)));

        var debitNotes = await yearDb.AccountDebitNotes
            .AsNoTracking()
            .Where(n => !n.IsForCustomer && n.IsGSTApplicable)
            .Select(n => new
            {
                n.Id,
                n.PartyId,
                n.NoteNo,
                n.NoteDate,
                n.NetAmount,
                n.TotalGSTAmount
            })
            .ToListAsync(cancellationToken);
        books.AddRange(debitNotes.Select(n => new BooksInvoice(
            n.Id,
            "Note",
            partyGstins.GetValueOrDefault(n.PartyId) ?? string.Empty,
            n.NoteNo,
            n.NoteDate,
            n.NetAmount,
            n.TotalGSTAmount)));

        // One queue per key, oldest first. For example, two books entries keyed
        // INVOICE|<gstin>|INV24001 and one portal document give the older entry to the portal
        // document and leave the newer one unmatched.
        var unmatched = books
            .GroupBy(x => Key(x.DocumentType, x.Gstin, x.InvoiceNo))
            .ToDictionary(x => x.Key, x => new Queue<BooksInvoice>(x.OrderBy(y => y.Date)));

        var rows = new List<Gstr2BReconciliationRow>();
        // Portal documents are processed by date, then number, so portal documents with the same
        // key also pair in date order.
        foreach (var portal in portalInvoices.OrderBy(x => x.Date).ThenBy(x => x.InvoiceNo))
        {
            var key = Key(portal.DocumentType, portal.Gstin, portal.InvoiceNo);
            BooksInvoice? matchedBook = null;
            if (unmatched.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                matchedBook = queue.Dequeue();
            }

            if (matchedBook == null)
            {
                rows.Add(ToRow("PortalOnly", null, portal, "Supplier reported the document, but it is not present in the purchase register."));
                continue;
            }

            // The tolerance is strictly more than 1: books 1000.00 against portal 1001.00 is
            // matched, while 1001.01 is a value mismatch. Value compares the books net total with
            // the portal val.
            var valueDifference = Math.Abs(matchedBook.Value - portal.Value) > 1m;
            var taxDifference = Math.Abs(matchedBook.Tax - portal.TotalTax) > 1m;
            var status = valueDifference && taxDifference
                ? "ValueAndTaxMismatch"
                : valueDifference
                    ? "ValueMismatch"
                    : taxDifference
                        ? "TaxMismatch"
                        : "Matched";

            rows.Add(ToRow(status, matchedBook, portal, status == "Matched" ? string.Empty : "Review supplier invoice value/tax against books."));
        }

        // Only leftovers dated inside the range are reported; unmatched entries outside it are
        // dropped without a row.
        foreach (var leftover in unmatched.Values.SelectMany(x => x).Where(x => x.Date >= from.Date && x.Date < endExclusive))
        {
            rows.Add(ToRow("BooksOnly", leftover, null, "Purchase exists in books but is not present in the imported GSTR-2B."));
        }

        var orderedRows = rows
            .OrderBy(x => StatusOrder(x.Status))
            .ThenBy(x => x.SupplierGstin)
            .ThenBy(x => x.InvoiceNo)
            .ToList();

        // Counts every books entry in range, whether matched or not.
        int booksCountInRange = books.Count(x => x.Date >= from.Date && x.Date < endExclusive);

        return new Gstr2BReconciliationResult(orderedRows, portalInvoices.Count, booksCountInRange, returnPeriod);
    }

    /// <summary>
    /// Type, GSTIN and number come from the portal side when present, and from books otherwise.
    /// Dates and amounts keep each side separate and are null when that side is absent. ITC
    /// availability comes only from the portal side.
    /// </summary>
    private static Gstr2BReconciliationRow ToRow(
        string status,
        BooksInvoice? book,
        PortalInvoice? portal,
        string reason)
        => new()
        {
            Status = status,
            DocumentType = portal?.DocumentType ?? book?.DocumentType ?? "Invoice",
            SupplierGstin = portal?.Gstin ?? book?.Gstin ?? string.Empty,
            InvoiceNo = portal?.InvoiceNo ?? book?.InvoiceNo ?? string.Empty,
            BooksDate = book?.Date,
            PortalDate = portal?.Date,
            BooksValue = book?.Value,
            PortalValue = portal?.Value,
            BooksTax = book?.Tax,
            PortalTax = portal?.TotalTax,
            ItcAvailability = portal?.ItcAvailability ?? string.Empty,
            Reason = reason
        };

    /// <summary>
    /// Walks the whole JSON tree depth-first. Arrays pass the inherited GSTIN on to their items.
    /// Each object looks up its own GSTIN, falling back to the inherited one, and when that GSTIN
    /// is not blank reads its invoice array and note array. It then recurses into every property
    /// with that GSTIN.
    /// </summary>
    private static void Visit(JsonElement element, ICollection<PortalInvoice> output, string? inheritedGstin = null)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                Visit(child, output, inheritedGstin);
            }

            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // FindString also searches nested objects, so an object without its own ctin can take one
        // from a descendant object before the inherited value is used.
        var gstin = FindString(element, "ctin", "supplierGstin", "gstin") ?? inheritedGstin;
        if (!string.IsNullOrWhiteSpace(gstin) &&
            TryGet(element, "inv", out var invoices) &&
            invoices.ValueKind == JsonValueKind.Array)
        {
            foreach (var invoice in invoices.EnumerateArray())
            {
                var invoiceNo = FindString(invoice, "inum", "invnum", "invoiceNo");
                // An invoice is skipped when its number is blank or its date matches none of the
                // three formats.
                var date = ParseDate(FindString(invoice, "dt", "idt", "invoiceDate"));
                if (string.IsNullOrWhiteSpace(invoiceNo) || !date.HasValue)
                {
                    continue;
                }

                var tax = SumInvoiceTax(invoice);
                output.Add(new PortalInvoice(
                    "Invoice",
                    NormalizeGstin(gstin),
                    invoiceNo.Trim(),
                    date.Value,
                    FindDecimal(invoice, "val", "invoiceValue"),
                    tax,
                    FindString(invoice, "itcavl", "itcAvailable") ?? string.Empty));
            }
        }

        // Only the first of nt, notes and cdnr that exists is used. If that one is not an array,
        // no notes are read from this object.
        if (!string.IsNullOrWhiteSpace(gstin) &&
            (TryGet(element, "nt", out var notes) ||
             TryGet(element, "notes", out notes) ||
             TryGet(element, "cdnr", out notes)) &&
            notes.ValueKind == JsonValueKind.Array)
        {
            foreach (var note in notes.EnumerateArray())
            {
                // Note number and date fall back to the invoice-style property names when the note
                // names are absent.
                var noteNo = FindString(note, "nt_num", "ntnum", "noteNo", "inum", "invoiceNo");
                var noteDate = ParseDate(FindString(note, "nt_dt", "ntdt", "noteDate", "dt", "idt"));
                if (string.IsNullOrWhiteSpace(noteNo) || !noteDate.HasValue)
                {
                    continue;
                }

                var tax = SumInvoiceTax(note);
                output.Add(new PortalInvoice(
                    "Note",
                    NormalizeGstin(gstin),
                    noteNo.Trim(),
                    noteDate.Value,
                    FindDecimal(note, "val", "invoiceValue", "noteValue"),
                    tax,
                    FindString(note, "itcavl", "itcAvailable") ?? string.Empty));
            }
        }

        // The recursion also enters the invoice and note arrays just read, carrying the GSTIN
        // down.
        foreach (var property in element.EnumerateObject())
        {
            Visit(property.Value, output, gstin);
        }
    }

    /// <summary>
    /// Without an items or itms property, the four tax heads are read directly from the document.
    /// Otherwise they are summed per item, using itm_det when the item has one. For each head the
    /// first name present wins, for example igst before iamt.
    /// </summary>
    private static decimal SumInvoiceTax(JsonElement invoice)
    {
        if (!TryGet(invoice, "items", out var items) &&
            !TryGet(invoice, "itms", out items))
        {
            return FindDecimal(invoice, "igst", "iamt") +
                   FindDecimal(invoice, "cgst", "camt") +
                   FindDecimal(invoice, "sgst", "samt") +
                   FindDecimal(invoice, "cess", "csamt");
        }

        decimal total = 0;
        foreach (var item in items.EnumerateArray())
        {
            var details = TryGet(item, "itm_det", out var itemDetails) ? itemDetails : item;
            total += FindDecimal(details, "igst", "iamt") +
                     FindDecimal(details, "cgst", "camt") +
                     FindDecimal(details, "sgst", "samt") +
                     FindDecimal(details, "cess", "csamt");
        }

        // Only the item sum is rounded, with midpoints going away from zero: 4.505 becomes 4.51.
        return Math.Round(total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Example key: "INVOICE|&lt;GSTIN&gt;|INV24001", built from the trimmed, upper-cased type, the
    /// normalized GSTIN and the cleaned number.
    /// </summary>
    private static string Key(string documentType, string gstin, string invoiceNo)
        => $"{documentType.Trim().ToUpperInvariant()}|{NormalizeGstin(gstin)}|{NormalizeInvoiceNo(invoiceNo)}";

    private static string NormalizeGstin(string? value)
        => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "inv/24-001" becomes "INV24001" and
    /// differences in punctuation do not block a match.
    /// </summary>
    private static string NormalizeInvoiceNo(string? value)
        => new((value ?? string.Empty)
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

    /// <summary>
    /// Accepts only these exact formats in the invariant culture; null or any other text gives
    /// null.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        var formats = new[] { "dd-MM-yyyy", "dd/MM/yyyy", "yyyy-MM-dd" };
        return DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Reads only direct properties. A JSON number or numeric text is returned; NumberStyles.Any
    /// lets "1,234.50" parse as 1234.50. A name whose value can't be parsed falls through to the
    /// next name, and when nothing is found the result is 0.
    /// </summary>
    private static decimal FindDecimal(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGet(element, name, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                {
                    return number;
                }

                if (decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
            }
        }

        return 0m;
    }

    /// <summary>
    /// Direct properties are tried first and returned as they are, even when empty; values that are
    /// not strings return their raw JSON text. Failing that, nested object values are searched
    /// depth-first and the first non-blank result wins. Arrays are not searched.
    /// </summary>
    private static string? FindString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGet(element, name, out var value))
            {
                return value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : value.ToString();
            }
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in element.EnumerateObject())
            {
                var value = FindString(child.Value, names);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Compares names case-insensitively and returns the first matching property; any element that
    /// is not an object yields false.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Mismatches sort first, then PortalOnly, BooksOnly, unknown codes (8), and Matched last.
    /// </summary>
    private static int StatusOrder(string status) => status switch
    {
        "ValueAndTaxMismatch" => 1,
        "ValueMismatch" => 2,
        "TaxMismatch" => 3,
        "PortalOnly" => 4,
        "BooksOnly" => 5,
        "Matched" => 9,
        _ => 8
    };

    private sealed record PortalInvoice(
        string DocumentType,
        string Gstin,
        string InvoiceNo,
        DateTime Date,
        decimal Value,
        decimal TotalTax,
        string ItcAvailability);

    private sealed record BooksInvoice(
        int Id,
        string DocumentType,
        string Gstin,
        string InvoiceNo,
        DateTime Date,
        decimal Value,
        decimal Tax);
}
