/*
 * Turns a party's address and phone fields into display text, and defines the data shapes that
 * make up a party status snapshot. The two string helpers read a Party and return formatted text,
 * empty when nothing is set. Document and voucher lines carry one posted item each, and compute
 * only their age in days. The snapshot class holds balances, sales and purchase totals,
 * outstanding figures, contact details and recent-item lists as init-only values, with no logic of
 * its own.
 */
using ObtaVex.Models;

namespace ObtaVex.Services;

internal static class PartyStatusFormatting
{
    public static string BuildFullAddress(Party party)
    {
        // Joins every line from BuildAddressLines, including the locality and state lines, with ",
        // ".
        var lines = BuildAddressLines(party);
        return lines.Count == 0 ? string.Empty : string.Join(", ", lines);
    }

    /// <summary>
    /// Lines go in a fixed order: trimmed AddressLine1 to AddressLine3, then the free-text
    /// fallback, then one locality line, then the state. For example, Address "12 Main St, Block
    /// B", City "Pune" and PinCode "411001" give ["12 Main St", "Block B", "Pune - 411001"].
    /// </summary>
    public static List<string> BuildAddressLines(Party party)
    {
        var lines = new List<string>();

        if (!string.IsNullOrWhiteSpace(party.AddressLine1))
            lines.Add(party.AddressLine1.Trim());
        if (!string.IsNullOrWhiteSpace(party.AddressLine2))
            lines.Add(party.AddressLine2.Trim());
        if (!string.IsNullOrWhiteSpace(party.AddressLine3))
            lines.Add(party.AddressLine3.Trim());

        // The comma-separated Address is used only when all three structured lines are blank, so
        // the street part never comes from both sources.
        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(party.Address))
        {
            foreach (var part in party.Address.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                lines.Add(part);
        }

        // Area, city and PIN code share one line, joined with " - ". Each part is skipped when
        // blank, and these values are added untrimmed.
        var locality = new List<string>();
        if (!string.IsNullOrWhiteSpace(party.Area?.Name))
            locality.Add(party.Area.Name!);
        if (!string.IsNullOrWhiteSpace(party.City?.Name))
            locality.Add(party.City.Name!);
        if (!string.IsNullOrWhiteSpace(party.PinCode))
            locality.Add(party.PinCode!);
        if (locality.Count > 0)
            lines.Add(string.Join(" - ", locality));

        if (!string.IsNullOrWhiteSpace(party.State?.Name))
            lines.Add(party.State!.Name);

        return lines;
    }

    public static string FormatPhone(Party party)
    {
        // Numbers are kept in the order Phone, Mobile, Phone1, Phone2. Distinct drops only exact
        // string repeats, so "98765" and " 98765" both stay.
        var phone = new[] { party.Phone, party.Mobile, party.Phone1, party.Phone2 }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct()
            .ToList();

        return phone.Count == 0 ? string.Empty : string.Join(" / ", phone);
    }
}

public sealed class PartyStatusDocumentLine
{
    public required PartyStatusDocumentKind Kind { get; init; }
    public required int DocumentId { get; init; }
    public string DocNo { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public DateTime DocDate { get; init; }
    public decimal Amount { get; init; }
    public bool IsPendingChallan { get; init; }
    public string Tag { get; init; } = string.Empty;

    /// <summary>
    /// Counts whole calendar days from the document date to today's local date, ignoring the time
    /// of day. A future-dated document gives 0, not a negative number.
    /// </summary>
    public int Days => Math.Max(0, (DateTime.Today - DocDate.Date).Days);
}

public sealed class PartyStatusVoucherLine
{
    public required PartyStatusDocumentKind Kind { get; init; }
    public required int DocumentId { get; init; }
    public string VoucherType { get; init; } = string.Empty;
    public string DocNo { get; init; } = string.Empty;
    public DateTime DocDate { get; init; }
    public decimal Amount { get; init; }

    public int Days => Math.Max(0, (DateTime.Today - DocDate.Date).Days);
}

public sealed class PartyStatusSnapshot
{
    public int PartyId { get; init; }
    public int FinancialYearId { get; init; }
    public string PartyCode { get; init; } = string.Empty;
    public string PartyName { get; init; } = string.Empty;
    public string? PrintName { get; init; }
    public string AccountGroupName { get; init; } = string.Empty;

    public decimal ClosingBalance { get; init; }

    public decimal TotalSales { get; init; }
    public decimal TotalPurchase { get; init; }

    public decimal SalesToday { get; init; }
    public decimal SalesMtd { get; init; }
    public decimal SalesYtd { get; init; }
    public decimal PurchaseToday { get; init; }
    public decimal PurchaseMtd { get; init; }
    public decimal PurchaseYtd { get; init; }

    public decimal OutstandingAmount { get; init; }
    public bool OutstandingIsPayable { get; init; }
    public int OutstandingBillCount { get; init; }

    public List<string> AddressLines { get; init; } = [];
    public string? AddressText { get; init; }
    public string? AreaName { get; init; }
    public string? CityName { get; init; }
    public string? StateName { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? Gstin { get; init; }
    public string? DrugLicenseDisplay { get; init; }
    public string? SalesmanName { get; init; }
    public string? ContactPerson { get; init; }
    public decimal CreditLimit { get; init; }
    public int CreditDays { get; init; }
    public string BalanceTypeLabel { get; init; } = string.Empty;

    public List<PartyStatusVoucherLine> RecentVouchers { get; init; } = [];
    public List<PartyStatusDocumentLine> RecentSales { get; init; } = [];
    public List<PartyStatusDocumentLine> RecentSalesReturns { get; init; } = [];
    public List<PartyStatusDocumentLine> RecentPurchases { get; init; } = [];
    public List<PartyStatusDocumentLine> RecentPurchaseReturns { get; init; } = [];
    public List<OutstandingBillEntry> OutstandingBills { get; init; } = [];
}
