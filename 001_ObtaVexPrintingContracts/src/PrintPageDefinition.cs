namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Page geometry authored with the template. Margins and custom sizes are in millimetres.
/// </summary>
public sealed class PrintPageDefinition
{
    public PrintPaperSize Size { get; set; }

    public PrintOrientation Orientation { get; set; }

    public PrintPagePortion Portion { get; set; }

    /// <summary>
    /// Every margin defaults to 5 mm, which applies when the manifest omits it.
    /// </summary>
    public decimal MarginLeftMm { get; set; } = 5m;

    public decimal MarginTopMm { get; set; } = 5m;

    public decimal MarginRightMm { get; set; } = 5m;

    public decimal MarginBottomMm { get; set; } = 5m;

    /// <summary>
    /// Custom dimensions are nullable, so a package can leave them unset when a standard size is
    /// used.
    /// </summary>
    public decimal? CustomWidthMm { get; set; }

    public decimal? CustomHeightMm { get; set; }
}
