/*
 * Holds a user's report view settings, with density kept as one of the string constants below and
 * turned into a row height factor.
 */
namespace ObtaVex.Services;

public sealed class ReportViewPreferences
{
    public bool FocusMode { get; set; }
    public string PaletteId { get; set; } = "Ocean";
    public string Density { get; set; } = ReportViewDensity.Comfortable;
    public double FontScale { get; set; } = 1;
    public bool ShowSummary { get; set; } = true;
}

public static class ReportViewDensity
{
    public const string Compact = "Compact";
    public const string Comfortable = "Comfortable";
    public const string Spacious = "Spacious";

    /// <summary>
    /// Any density other than Compact or Spacious, null included, leaves row height at 1.0.
    /// </summary>
    public static double RowHeightMultiplier(string density) => density switch
    {
        Compact => 0.86,
        Spacious => 1.18,
        _ => 1.0
    };

    public static readonly string[] All = [Compact, Comfortable, Spacious];
}
