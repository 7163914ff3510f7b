/*
 * Master row describing one levy. It gives the levy's effect, its sign and its calculation mode,
 * which documents it applies to, its default rate and GST rate, and an optional linked party.
 * Display order and the default-visibility flag control how it appears on entry screens.
 */
using System.ComponentModel.DataAnnotations;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>Extra charge/discount master.</summary>
public class LevyType
{
    public int Id { get; set; }
    [Required, MaxLength(20)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(100)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    public LevyEffect Effect { get; set; }
    public LevySign Sign { get; set; }
    public LevyCalculationMode CalculationMode { get; set; }
    /// <summary>
    /// Defaults to LevyDocumentScope.Both when no scope is chosen.
    /// </summary>
    public LevyDocumentScope AppliesTo { get; set; } = LevyDocumentScope.Both;
    public bool GstApplicable { get; set; }
    /// <summary>
    /// Kept next to GstApplicable; this class does not check one against the other.
    /// </summary>
    public decimal DefaultGstRate { get; set; }
    public decimal DefaultRate { get; set; }
    /// <summary>
    /// Optional party link; null means the levy has no party.
    /// </summary>
    public int? PartyId { get; set; }
    public int DisplayOrder { get; set; }
    public bool ShowOnEntryByDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
