namespace ObtaVex.Services;

/// <summary>
/// One column of a purchase bill layout: the printed heading, the import field it feeds
/// ("Ignore" for none), and its left and right edges as fractions of the page width.
/// </summary>
public sealed class PurchaseBillFormatColumn
{
    public string Header { get; set; } = string.Empty;

    public string Field { get; set; } = string.Empty;

    public double Left { get; set; }

    public double Right { get; set; }
}
