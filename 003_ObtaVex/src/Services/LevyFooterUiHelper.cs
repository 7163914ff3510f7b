using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>Convenience list for UIs that expose a <see cref="LevySign"/> picker.</summary>
public static class LevyFooterUiHelper
{
    /// <summary>
    /// The order here sets the order shown in pickers. Add comes first, as the default.
    /// </summary>
    public static IReadOnlyList<LevySign> SignOptions { get; } = new[]
    {
        LevySign.Add,
        LevySign.Subtract
    };

    /// <summary>
    /// Any value other than Subtract is shown as Add.
    /// </summary>
    public static string FormatSign(LevySign sign) => sign == LevySign.Subtract
        ? "Subtract (−)"
        : "Add (+)";
}
