using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// No Objection Certificate issued to an MR for a company division.
/// </summary>
public class NocCertificate
{
    public int Id { get; set; }

    /// <summary>
    /// The MR, division and firm names are copied as text at issue time, so later master edits do
    /// not change issued certificates.
    /// </summary>
    [MaxLength(30)] public string DocNo { get; set; } = string.Empty;
    public DateTime DocDate { get; set; }

    /// <summary>True when the selected MR is a woman — drives the report's "She / His" wording.</summary>
    public bool UseFemininePronouns { get; set; }

    [MaxLength(200)] public string MrName { get; set; } = string.Empty;

    /// <summary>
    /// CompanyDivisionId is kept alongside the stored DivisionName copy.
    /// </summary>
    public int CompanyDivisionId { get; set; }
    [MaxLength(200)] public string DivisionName { get; set; } = string.Empty;

    [MaxLength(200)] public string FirmName { get; set; } = string.Empty;

    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
