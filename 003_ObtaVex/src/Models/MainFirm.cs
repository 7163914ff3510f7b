/*
 * Profile of a firm, holding the details a business document would show. These cover address
 * lines, city and state, contact details, registration and licence numbers, bank details, a GST
 * status and a logo path.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class MainFirm
{
    public int Id { get; set; }
    /// <summary>
    /// The code is capped at 20 characters, which is shorter than the 50 used for the legacy code.
    /// </summary>
    [Required, MaxLength(20)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [MaxLength(200)] public string? AddressLine1 { get; set; }
    [MaxLength(200)] public string? AddressLine2 { get; set; }
    [MaxLength(200)] public string? AddressLine3 { get; set; }
    /// <summary>
    /// CityId and StateId are optional keys that pair with the City and State navigation properties
    /// at the bottom of the class.
    /// </summary>
    public int? CityId { get; set; }
    [MaxLength(10)] public string? Pin { get; set; }
    public int? StateId { get; set; }
    [MaxLength(50)] public string? Mobile { get; set; }
    [MaxLength(50)] public string? Phone2 { get; set; }
    [MaxLength(100)] public string? Email { get; set; }
    /// <summary>
    /// GSTNo is limited to 15 characters and PAN to 10, the lengths of an Indian GSTIN and PAN.
    /// </summary>
    [MaxLength(15)] public string? GSTNo { get; set; }
    [MaxLength(10)] public string? PAN { get; set; }
    /// <summary>
    /// DLNo1 and DLNo2 allow two licence numbers side by side, each up to 30 characters.
    /// </summary>
    [MaxLength(30)] public string? DLNo1 { get; set; }
    [MaxLength(30)] public string? DLNo2 { get; set; }
    [MaxLength(30)] public string? FSSAINo { get; set; }
    [MaxLength(30)] public string? MSMENo { get; set; }
    [MaxLength(50)] public string? RegistrationNo { get; set; }
    [MaxLength(100)] public string? BankName { get; set; }
    [MaxLength(30)] public string? BankAccountNo { get; set; }
    [MaxLength(20)] public string? BankIFSC { get; set; }
    [MaxLength(100)] public string? BankBranch { get; set; }
    /// <summary>
    /// GstStatus is a non-nullable enum, so an unset value is the enum's zero member.
    /// </summary>
    public GstStatus GstStatus { get; set; }
    /// <summary>
    /// Stores only a path to the logo, up to 500 characters, not the image itself.
    /// </summary>
    [MaxLength(500)] public string? LogoPath { get; set; }

    /// <summary>
    /// Either navigation is null when its matching ID is null.
    /// </summary>
    public virtual City? City { get; set; }
    public virtual State? State { get; set; }
}
