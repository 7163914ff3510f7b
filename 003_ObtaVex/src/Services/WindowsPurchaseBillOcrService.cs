/*
 * Runs Windows OCR on bill images synchronously and turns the result into lines of words with
 * bounding boxes. Recognize checks the input and whether an engine exists, then blocks on
 * RecognizeCore. RecognizeCore decodes every frame of the image, recognises each one and collects
 * non-empty lines plus a raw text dump with page separators. CreateEngine builds the engine once,
 * on first use, and any exception during recognition becomes a failed result instead of
 * propagating.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Built-in Windows Media OCR.</summary>
public sealed class WindowsPurchaseBillOcrService : IPurchaseBillOcrService
{
    /// <summary>
    /// Lazy defers language probing until IsAvailable or Recognize first needs it; a null result is
    /// cached too, so a failed creation is not retried.
    /// </summary>
    private readonly Lazy<OcrEngine?> _engine = new(CreateEngine);

    public bool IsAvailable => _engine.Value is not null;

    public PurchaseBillOcrResult Recognize(byte[] imageBytes, string mimeType, string fileName)
    {
        // Null or empty input returns early without creating or touching the engine.
        if (imageBytes is null || imageBytes.Length == 0)
        {
            return new PurchaseBillOcrResult
            {
                Success = false,
                Provider = "Windows OCR",
                Message = "Image bytes were empty."
            };
        }

        var engine = _engine.Value;
        if (engine is null)
        {
            return new PurchaseBillOcrResult
            {
                Success = false,
                Provider = "Windows OCR",
                Message = "Windows OCR is not available on this PC (language pack / OS support missing)."
            };
        }

        try
        {
            // Blocks the calling thread until the async work finishes; exceptions from decoding or
            // recognition land in the catch below.
            return RecognizeCore(engine, imageBytes).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return new PurchaseBillOcrResult
            {
                Success = false,
                Provider = "Windows OCR",
                Message = $"OCR failed: {ex.Message}"
            };
        }
    }

    private static async Task<PurchaseBillOcrResult> RecognizeCore(OcrEngine engine, byte[] imageBytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(imageBytes.AsBuffer());
        // Rewinds to the start after writing so the decoder reads the whole image.
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Multi-frame images yield several pages; a reported count of zero still attempts frame 0.
        var frameCount = Math.Max(1u, decoder.FrameCount);
        var lines = new List<PurchaseBillOcrLine>();
        var rawText = new System.Text.StringBuilder();

        for (uint frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            var frame = await decoder.GetFrameAsync(frameIndex);
            var bitmap = await frame.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            try
            {
                var result = await engine.RecognizeAsync(bitmap);
                // The separator goes only between pages that follow earlier text. With three
                // frames that all have text, "--- page 2 ---" precedes page 2's lines and page 1
                // gets none.
                if (frameCount > 1 && rawText.Length > 0)
                    rawText.AppendLine().AppendLine($"--- page {frameIndex + 1} ---");

                foreach (var line in result.Lines)
                {
                    // Word boxes become left/top/right/bottom edges, and words that are blank
                    // after trimming are dropped; a line left with no words is skipped entirely.
                    var words = line.Words
                        .Select(word => new PurchaseBillOcrWord
                        {
                            Text = word.Text?.Trim() ?? string.Empty,
                            Left = word.BoundingRect.X,
                            Top = word.BoundingRect.Y,
                            Right = word.BoundingRect.X + word.BoundingRect.Width,
                            Bottom = word.BoundingRect.Y + word.BoundingRect.Height
                        })
                        .Where(word => word.Text.Length > 0)
                        .ToList();

                    if (words.Count == 0)
                        continue;

                    var lineText = string.Join(" ", words.Select(word => word.Text));
                    // The line box is the union of its word boxes: words spanning X 10–40 and
                    // 50–90 give Left 10 and Right 90.
                    lines.Add(new PurchaseBillOcrLine
                    {
                        Text = lineText,
                        Left = words.Min(word => word.Left),
                        Top = words.Min(word => word.Top),
                        Right = words.Max(word => word.Right),
                        Bottom = words.Max(word => word.Bottom),
                        Words = words
                    });
                    rawText.AppendLine(lineText);
                }
            }
            finally
            {
                // Disposed even when recognition throws, so a failing page doesn't leak its
                // bitmap.
                bitmap.Dispose();
            }
        }

        var text = rawText.ToString().Trim();
        // Success needs at least one line and 10 characters of trimmed text, separators included;
        // a lone line "Total 45" (8 characters) counts as a failure.
        var success = lines.Count > 0 && text.Length >= 10;
        return new PurchaseBillOcrResult
        {
            Success = success,
            Provider = "Windows OCR",
            Message = success
                ? $"Recognised {lines.Count} text line(s)."
                : "OCR returned little or no usable text. Try a clearer photo or enter lines manually.",
            RawText = text,
            Lines = lines
        };
    }

    /// <summary>
    /// Returns null rather than throwing when no engine can be created, which IsAvailable then
    /// reports as false.
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        try
        {
            // Prefer user profile languages, then English / Indian English / Hindi.
            return OcrEngine.TryCreateFromUserProfileLanguages()
                ?? OcrEngine.TryCreateFromLanguage(new Language("en"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("en-IN"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("hi"));
        }
        catch
        {
            return null;
        }
    }
}
