// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// Measures and wraps the text of a text object with PDFsharp fonts, for Prepare (growing bands) and for
// the PDF export (drawing); fonts come from the system font folders.
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace FastReport;

internal sealed record TextLines(XFont Font, IReadOnlyList<string> Lines, double LineHeightPt);

internal static class TextLayout
{
    /// <summary>Inner padding of a text object, in pixels.</summary>
    internal const float PaddingPx = 2f;
    internal const double PtPerPx = 0.75;

    private static readonly object Gate = new();
    private static XGraphics? _measure;

    internal static TextLines Layout(TextObject obj, string text, float widthPx)
    {
        lock (Gate)
        {
            SystemFontResolver.EnsureInstalled();
            _measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            double widthPt = Math.Max(1, (widthPx - 2 * PaddingPx) * PtPerPx);
            double size = obj.FontSizePt;
            XFont font = CreateFont(obj, size);
            if (obj.AutoShrink == AutoShrinkMode.FontWidth && text.Length > 0)
            {
                // The widest piece that cannot be broken (a word when wrapping, else a whole line)
                // sets how far the font shrinks, down to AutoShrinkMinSize of its size.
                IEnumerable<string> pieces = obj.WordWrap
                    ? text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    : text.Split('\n');
                double widest = pieces.Select(p => _measure.MeasureString(p, font).Width).DefaultIfEmpty(0).Max();
                if (widest > widthPt)
                {
                    double scale = Math.Max(obj.AutoShrinkMinSize, widthPt / widest);
                    font = CreateFont(obj, size * scale);
                }
            }

            List<string> lines = [];
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (!obj.WordWrap)
                {
                    lines.Add(paragraph);
                    continue;
                }

                Wrap(paragraph, font, widthPt, lines);
            }

            return new TextLines(font, lines, font.GetHeight());
        }
    }

    /// <summary>Height in pixels the text needs inside the object, padding included.</summary>
    internal static float MeasureHeightPx(TextObject obj, string text, float widthPx)
    {
        if (text.Length == 0)
        {
            return 0f;
        }

        TextLines layout = Layout(obj, text, widthPx);
        return (float)(layout.Lines.Count * layout.LineHeightPt / PtPerPx) + 2 * PaddingPx;
    }

    private static void Wrap(string paragraph, XFont font, double widthPt, List<string> lines)
    {
        string current = string.Empty;
        foreach (string word in paragraph.Split(' '))
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && _measure!.MeasureString(candidate, font).Width > widthPt)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        lines.Add(current);
    }

    private static XFont CreateFont(TextObject obj, double sizePt)
    {
        XFontStyleEx style = obj.FontBold
            ? (obj.FontItalic ? XFontStyleEx.BoldItalic : XFontStyleEx.Bold)
            : (obj.FontItalic ? XFontStyleEx.Italic : XFontStyleEx.Regular);
        return new XFont(obj.FontFamily, sizePt, style);
    }
}

/// <summary>
/// Finds TrueType files in the system font folders: the file named after the family when there is one
/// (e.g. "arial.ttf", "arialbd.ttf"), else a common sans-serif face that is installed.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string[] FallbackRegular = ["segoeui", "arial", "dejavusans", "liberationsans-regular", "notosans-regular", "freesans"];
    private static readonly string[] FallbackBold = ["segoeuib", "arialbd", "dejavusans-bold", "liberationsans-bold", "notosans-bold", "freesansbold"];
    private static bool _installed;
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    private SystemFontResolver()
    {
        List<string> folders = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts")];
        foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
            {
                _files.TryAdd(Path.GetFileNameWithoutExtension(file), file);
            }
        }
    }

    /// <summary>Installs the resolver as PDFsharp's fallback unless a program set its own.</summary>
    internal static void EnsureInstalled()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
        {
            GlobalFontSettings.FallbackFontResolver = new SystemFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        string baseName = familyName.Replace(" ", string.Empty).ToLowerInvariant();
        if (isBold && Find([baseName + "bd", baseName + "b", baseName + "-bold"]) is { } boldFace)
        {
            return new FontResolverInfo(boldFace, false, isItalic);
        }

        if (Find([baseName, baseName + "-regular"]) is { } face)
        {
            return new FontResolverInfo(face, isBold, isItalic);
        }

        if (isBold && Find(FallbackBold) is { } fallbackBold)
        {
            return new FontResolverInfo(fallbackBold, false, isItalic);
        }

        return Find(FallbackRegular) is { } fallback ? new FontResolverInfo(fallback, isBold, isItalic) : null;
    }

    public byte[]? GetFont(string faceName) => _files.TryGetValue(faceName, out string? path) ? File.ReadAllBytes(path) : null;

    private string? Find(IEnumerable<string> names) => names.FirstOrDefault(_files.ContainsKey);
}
