/*
 * Turns bill, report and shared-document details into the text sent over WhatsApp. It builds two
 * kinds of output: positional parameter arrays for approved message templates, and ready-made
 * free-text messages. Each builder replaces blank inputs with fixed wording such as "Sir/Madam" or
 * "Not specified". Each also gets the sender name through ResolveFirmName, so every call reads the
 * firm's print details. Nothing is kept between calls.
 */
using System.Linq;
using System.Text;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

public static class WhatsAppMessageFormatter
{
    /// <summary>
    /// Only position tells the five values apart, so reordering them changes what each template
    /// slot shows. The title and number are trimmed without a null check, so they must not be null.
    /// Under a comma-grouping culture, a net total of 1234.5 becomes "INR 1,234.50".
    /// </summary>
    public static IReadOnlyList<string> BuildSalesBillTemplateParameters(
        IFirmContextService firmContext,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        string customerName,
        decimal netTotal)
        => new[]
        {
            string.IsNullOrWhiteSpace(customerName) ? "Customer" : customerName.Trim(),
            $"{documentTitle.Trim()} {documentNo.Trim()}",
            documentDate.ToString("dd-MM-yyyy"),
            $"INR {netTotal:N2}",
            ResolveFirmName(firmContext)
        };

    /// <summary>
    /// The date and amount share the fifth slot as one phrase, leaving the firm name in the fourth.
    /// </summary>
    public static IReadOnlyList<string> BuildBillTemplateParameters(
        IFirmContextService firmContext,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        string partyName,
        string customerCity,
        decimal netTotal)
    {
        var firmName = ResolveFirmName(firmContext);
        return new[]
        {
            string.IsNullOrWhiteSpace(partyName) ? "Sir/Madam" : partyName.Trim(),
            string.IsNullOrWhiteSpace(customerCity) ? "Not specified" : customerCity.Trim(),
            $"{documentTitle.Trim()} {documentNo.Trim()}",
            firmName,
            $"Date {documentDate:dd-MM-yyyy}, Amount INR {netTotal:N2}"
        };
    }

    /// <summary>
    /// reportTitle is trimmed without a check, so it must not be null. A blank reference becomes
    /// "Business report".
    /// </summary>
    public static IReadOnlyList<string> BuildReportTemplateParameters(
        IFirmContextService firmContext,
        string reportTitle,
        string recipientName,
        string customerCity,
        string reference)
        => new[]
        {
            string.IsNullOrWhiteSpace(recipientName) ? "Sir/Madam" : recipientName.Trim(),
            string.IsNullOrWhiteSpace(customerCity) ? "Not specified" : customerCity.Trim(),
            reportTitle.Trim(),
            ResolveFirmName(firmContext),
            string.IsNullOrWhiteSpace(reference) ? "Business report" : reference.Trim()
        };

    /// <summary>
    /// Builds the eight values that the shared-sender path in WhatsAppOutboundService requires,
    /// since it rejects any other count. Limit caps each text slot at 80 or 100 characters. The
    /// last slot is the item summary.
    /// </summary>
    public static IReadOnlyList<string> BuildSharedDocumentParameters(
        IFirmContextService firmContext,
        string recipientName,
        string recipientCity,
        string documentReference,
        string dateOrPeriod,
        string amountOrReference,
        IReadOnlyList<BillExportLine>? items = null)
    {
        // This read supplies the firm's own city; ResolveFirmName reads the same details again for
        // the name.
        var firm = firmContext.GetPrintDetails();
        return
        [
            Limit(ResolveFirmName(firmContext), 100),
            Limit(City(firm.CityName), 80),
            Limit(string.IsNullOrWhiteSpace(recipientName) ? "Customer" : recipientName.Trim(), 100),
            Limit(City(recipientCity), 80),
            Limit(string.IsNullOrWhiteSpace(documentReference) ? "Business document" : documentReference.Trim(), 100),
            Limit(string.IsNullOrWhiteSpace(dateOrPeriod) ? "As requested" : dateOrPeriod.Trim(), 80),
            Limit(string.IsNullOrWhiteSpace(amountOrReference) ? "See attached PDF" : amountOrReference.Trim(), 100),
            BuildItemPackingSummary(items)
        ];
    }

    /// <summary>
    /// Each entry reads "n) name - pack - Qty q", and entries are joined by "; ". Before adding an
    /// entry, the code tests the joined text with that entry included. Once it would pass 185
    /// characters, it writes "+k more items", where k counts the current line and every later one.
    /// For example, with five lines of which two fit, the third line triggers "+3 more items". With
    /// no lines, it points to the PDF instead.
    /// </summary>
    private static string BuildItemPackingSummary(IReadOnlyList<BillExportLine>? items)
    {
        if (items == null || items.Count == 0)
            return "Refer attached PDF";
        var parts = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            var line = items[i];
            // Line breaks would split the one-line summary, so they become spaces before the name
            // is trimmed and capped at 45.
            var name = string.IsNullOrWhiteSpace(line.ProductName) ? "Item" : line.ProductName.Replace('\r', ' ').Replace('\n', ' ').Trim();
            name = Limit(name, 45);
            var pack = string.IsNullOrWhiteSpace(line.Pack) ? "Packing in PDF" : $"Pack {Limit(line.Pack.Trim(), 25)}";
            var entry = $"{i + 1}) {name} - {pack} - Qty {QtyDecimalPolicy.Format(line.Qty)}";
            if (string.Join("; ", parts.Append(entry)).Length > 185)
            {
                parts.Add($"+{items.Count - i} more items, see attached PDF");
                break;
            }
            parts.Add(entry);
        }
        return string.Join("; ", parts);
    }

    private static string City(string? city) => string.IsNullOrWhiteSpace(city) ? "City not provided" : city.Trim();
    /// <summary>
    /// A cut result has exactly the given length: a 120-character value capped at 100 keeps 99
    /// characters plus one ellipsis character.
    /// </summary>
    private static string Limit(string value, int length) => value.Length <= length ? value : value[..(length - 1)] + "…";

    /// <summary>
    /// The firm name in asterisks shows bold in WhatsApp. Below it come the title, an optional
    /// period line, the greeting, the body or a default PDF line, and a sign-off, separated by
    /// blank lines.
    /// </summary>
    public static string BuildReportMessage(
        IFirmContextService firmContext,
        string reportTitle,
        string? recipientName,
        string? periodSubtitle,
        string? customBody)
    {
        var firmName = ResolveFirmName(firmContext);
        var sb = new StringBuilder();
        sb.Append('*').Append(firmName).AppendLine("*");
        sb.AppendLine(reportTitle.Trim());
        if (!string.IsNullOrWhiteSpace(periodSubtitle))
            sb.AppendLine(periodSubtitle.Trim());
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(recipientName))
            sb.Append("Dear ").Append(recipientName.Trim()).AppendLine(",");
        else
            sb.AppendLine("Dear Sir/Madam,");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(customBody))
            sb.AppendLine(customBody.Trim());
        else
            sb.AppendLine("Please find the attached report PDF.");
        sb.AppendLine();
        sb.AppendLine("Regards,");
        sb.Append(firmName);
        return sb.ToString();
    }

    /// <summary>
    /// Follows the same layout with date and amount lines added. Unlike the template builders, it
    /// shows the amount with the rupee sign instead of "INR".
    /// </summary>
    public static string BuildBillMessage(
        IFirmContextService firmContext,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        string partyName,
        decimal netTotal)
    {
        var firmName = ResolveFirmName(firmContext);
        var sb = new StringBuilder();
        sb.Append('*').Append(firmName).AppendLine("*");
        sb.Append(documentTitle.Trim()).Append(' ').AppendLine(documentNo.Trim());
        sb.Append("Date: ").AppendLine(documentDate.ToString("dd-MM-yyyy"));
        sb.Append("Amount: ₹").AppendLine(netTotal.ToString("N2"));
        sb.AppendLine();
        sb.Append("Dear ").Append(string.IsNullOrWhiteSpace(partyName) ? "Sir/Madam" : partyName.Trim()).AppendLine(",");
        sb.AppendLine();
        sb.Append("Please find your ").Append(documentTitle.Trim()).AppendLine(" PDF.");
        sb.AppendLine();
        sb.AppendLine("Regards,");
        sb.Append(firmName);
        return sb.ToString();
    }

    /// <summary>
    /// Falls back to "ObtaVex" when firm details are not configured or the name is blank.
    /// </summary>
    private static string ResolveFirmName(IFirmContextService firmContext)
    {
        var f = firmContext.GetPrintDetails();
        return f.IsConfigured && !string.IsNullOrWhiteSpace(f.Name)
            ? f.Name.Trim()
            : "ObtaVex";
    }
}
