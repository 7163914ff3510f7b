/*
 * Gathers the firm fields used for printing, plus two read-only views: IsConfigured, which is true
 * only when FirmId is above zero, and FormattedAddress. Empty is one shared instance with FirmId
 * 0, so a change to any of its settable properties is seen by every user of Empty.
 */
namespace ObtaVex.Models.DTOs;

/// <summary>
/// Active firm details printed on bills and report headers.
/// </summary>
public class FirmPrintDetails
{
    public string AddressLine1 { get; set; } = string.Empty;
    public string AddressLine2 { get; set; } = string.Empty;
    public string AddressLine3 { get; set; } = string.Empty;
    public string BankAccountNo { get; set; } = string.Empty;
    public string BankIfsc { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string CityName { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string DlNo1 { get; set; } = string.Empty;
    public string DlNo2 { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int FirmId { get; set; }
    public string FssaiNo { get; set; } = string.Empty;
    public string GstNo { get; set; } = string.Empty;
    /// <summary>
    /// GstStatusLabel and Name start as null, while the other text fields here start as empty
    /// strings.
    /// </summary>
    public string? GstStatusLabel { get; set; }
    public string LogoPath { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string MsmeNo { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Pan { get; set; } = string.Empty;
    public string Phone2 { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;

    /// <summary>
    /// Details used when no firm is configured; IsConfigured is false.
    /// </summary>
    public static FirmPrintDetails Empty { get; } = new();

    public bool IsConfigured => FirmId > 0;

    /// <summary>
    /// Address lines, city, state and PIN joined with commas, skipping blank parts.
    /// </summary>
    public string FormattedAddress
    {
        get
        {
            // City and PIN form one part joined by " - ": "Pune" and "411001" give "Pune -
            // 411001", a blank PIN leaves just "Pune", and two blanks give an empty part that the
            // next filter drops.
            var cityPin = string.Join(" - ", new[] { CityName, Pin }.Where(p => !string.IsNullOrWhiteSpace(p)));
            // Blank parts are dropped before trimming. For example, " 12 Main Rd ", two blank
            // lines, "Pune - 411001" and "Maharashtra" give "12 Main Rd, Pune - 411001,
            // Maharashtra".
            return string.Join(", ", new[] { AddressLine1, AddressLine2, AddressLine3, cityPin, StateName }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim()));
        }
    }
}
