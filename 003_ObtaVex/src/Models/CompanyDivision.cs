using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// Company division (manufacturer division) under a main company, with its statement cycle.
/// </summary>
public class CompanyDivision
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    public int MainCompanyId { get; set; }
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(100)] public string? ShortName { get; set; }
    [MaxLength(20)] public string? Phone { get; set; }
    [MaxLength(20)] public string? Mobile { get; set; }
    /// <summary>
    /// One or more e-mail addresses for statements, as entered.
    /// </summary>
    [MaxLength(1000)] public string? MultipleEmails { get; set; }
    [MaxLength(50)] public string? Rack { get; set; }
    [MaxLength(50)] public string? Shelf { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    /// <summary>
    /// Statement day of the month; 1 unless set.
    /// </summary>
    public int Cycle { get; set; } = 1;
    public StatementFrequency StatementFrequency { get; set; }
    /// <summary>
    /// DayOfWeek as an integer, used only for weekly statements.
    /// </summary>
    public int? WeeklyCollectionDay { get; set; }
    public bool WhatsAppOptIn { get; set; }
    public DateTime? WhatsAppOptInUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual MainCompany? MainCompany { get; set; }
}
