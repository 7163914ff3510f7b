using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Portrait envelope printing feeds the envelope across the printer's paper path, so its width
/// must not exceed the widest portrait insert (A4 portrait, 210 mm). Landscape has no such limit.
/// </summary>
public static class EnvelopePaperFit
{
    private const double PortraitInsertWidthMm = 210;

    public static bool Fits(EnvelopeFormatLayout layout) => layout.PageWidthMm <= PortraitInsertWidthMm;
}
