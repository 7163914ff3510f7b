// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// Report objects are measured in screen pixels at 96 dpi; Units gives the size of one unit in pixels.
namespace FastReport.Utils;

public static class Units
{
    /// <summary>Pixels per millimetre (96 dpi).</summary>
    public const float Millimeters = 96f / 25.4f;
}
