namespace ObtaVex.Services.Interfaces;

/// <summary>
/// One word read by OCR with its bounding box.
/// </summary>
public class PurchaseBillOcrWord
{
    public double Bottom { get; set; }
    public double Left { get; set; }
    public double Right { get; set; }
    public string Text { get; set; } = string.Empty;
    public double Top { get; set; }
}
