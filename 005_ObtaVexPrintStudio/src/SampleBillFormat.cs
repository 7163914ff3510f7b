using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

/// <summary>
/// The stationery the bill is printed on.
/// </summary>
public enum SampleBillPaper
{
    /// <summary>Blank paper: the firm's name, address and licences are printed too.</summary>
    PlainPaper,
    /// <summary>The firm's letterhead is printed at the top already.</summary>
    Letterhead,
    /// <summary>A pre-printed form that already carries the headings and column titles.</summary>
    FullForm
}

/// <summary>
/// Parameters driving the generated sample-bill format.
/// </summary>
/// <param name="HalfPage">Use a half-page layout.</param>
/// <param name="Landscape">Orient the page landscape instead of portrait.</param>
/// <param name="Retail">Use the retail sample instead of the stockist sample.</param>
/// <param name="Paper">Target paper the page is adapted to.</param>
/// <param name="BlankTopMm">Margin left blank at the top of the printable area, in millimetres.</param>
/// <param name="TitleAlreadyPrinted">The title block is pre-printed.</param>
/// <param name="BankAlreadyPrinted">The bank block is pre-printed.</param>
/// <param name="SignatureAlreadyPrinted">The signature block is pre-printed.</param>
public sealed record SampleBillFormatRequest(
    bool HalfPage,
    bool Landscape,
    bool Retail,
    SampleBillPaper Paper,
    decimal BlankTopMm,
    bool TitleAlreadyPrinted,
    bool BankAlreadyPrinted,
    bool SignatureAlreadyPrinted);

/// <summary>The generated layout and whether it was placed from the imported sample.</summary>
public sealed record SampleBillBuildResult(
    PrintTemplateManifest Manifest,
    PrintTemplateLayout Layout,
    string Summary,
    bool PlacedFromSample = false);
