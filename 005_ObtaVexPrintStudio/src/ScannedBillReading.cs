namespace ObtaVex.PrintStudio;

/// <summary>
/// Text read from a bill sample, measured in millimetres.
/// </summary>
public sealed record SampleBillWord(
    string Text,
    decimal Xmm,
    decimal Ymm,
    decimal WidthMm,
    decimal HeightMm,
    decimal FontSize = 8m,
    bool Bold = false);

/// <summary>
/// A printed sample mark used only for initial layout positioning.
/// </summary>
public sealed record SampleBillMark(string Kind, decimal Xmm, decimal Ymm, decimal WidthMm, decimal HeightMm);

/// <summary>
/// A table-column suggestion.
/// </summary>
public sealed record SuggestedBillColumn(
    string Header,
    string Binding,
    decimal WidthMm,
    string Alignment,
    string Format);

/// <summary>
/// Data read from a sample bill.
/// </summary>
public sealed class SampleBillReading
{
    /// <summary>
    /// The rendered sample page.
    /// </summary>
    public byte[] RasterBytes
    {
        // With no initializer this stays null unless a page image is supplied.
        get;
        init;
    }

    /// <summary>
    /// The text found on the sample page.
    /// </summary>
    public IReadOnlyList<SampleBillWord> Words
    {
        // Empty list by default, so callers can enumerate it without checking for null.
        get;
        init;
    } = [];

    /// <summary>
    /// Candidate item-table columns.
    /// </summary>
    public IReadOnlyList<SuggestedBillColumn> Columns
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Printed rectangles and lines found in the sample.
    /// </summary>
    public IReadOnlyList<SampleBillMark> Marks
    {
        get;
        init;
    } = [];

    /// <summary>
    /// PDF page size.
    /// </summary>
    public decimal PageWidthMm
    {
        // Zero unless set; only the initializer gives the page its width.
        get;
        init;
    }

    /// <summary>
    /// PDF page size.
    /// </summary>
    public decimal PageHeightMm
    {
        get;
        init;
    }

    /// <summary>
    /// Notes about the evidence available.
    /// </summary>
    public string Note
    {
        // Empty rather than null when no note is given.
        get;
        init;
    } = string.Empty;
}
