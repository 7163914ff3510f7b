/*
 * Applies a levy either before GST or after GST.
 */
namespace ObtaVex.Models.Enums;

public enum LevyEffect
{
    BeforeGst = 0,
    AfterGst = 1
}
