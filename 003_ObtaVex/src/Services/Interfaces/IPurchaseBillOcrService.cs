namespace ObtaVex.Services.Interfaces;

/// <summary>Local OCR for scanned purchase bills.</summary>
public interface IPurchaseBillOcrService
{
    /// <summary>
    /// Check IsAvailable before calling Recognize.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Runs OCR and returns the recognition result.
    /// </summary>
    PurchaseBillOcrResult Recognize(byte[] imageBytes, string mimeType, string fileName);
}
