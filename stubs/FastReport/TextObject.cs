// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// A text object prints its Text inside Bounds; "[Source.Column]" in the text is replaced by the value of
// the current data row when the report is prepared.
using System.Drawing;

namespace FastReport;

public enum HorzAlign { Left, Center, Right }

public enum VertAlign { Top, Center }

public enum AutoShrinkMode { None, FontWidth }

[Flags]
public enum BorderLines { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8, All = Left | Right | Top | Bottom }

public class Border
{
    public BorderLines Lines { get; set; }
    public Color Color { get; set; } = Color.Black;
}

public class SolidFill
{
    public SolidFill(Color color) => Color = color;
    public Color Color { get; set; }
}

public class TextObject
{
    public RectangleF Bounds { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>The font the caller sets; null prints in Arial 10 pt.</summary>
    public Font? Font { get; set; }
    public HorzAlign HorzAlign { get; set; }
    public VertAlign VertAlign { get; set; }
    public Border Border { get; set; } = new();
    public SolidFill? Fill { get; set; }
    public bool WordWrap { get; set; } = true;
    public bool CanGrow { get; set; }
    public bool GrowToBottom { get; set; }
    public bool Clip { get; set; } = true;
    public AutoShrinkMode AutoShrink { get; set; }
    /// <summary>For FontWidth, the smallest share of the font size the text may shrink to.</summary>
    public float AutoShrinkMinSize { get; set; }

    internal string FontFamily => Font?.Name ?? "Arial";
    internal double FontSizePt => Font?.SizeInPoints ?? 10f;
    internal bool FontBold => Font?.Bold ?? false;
    internal bool FontItalic => Font?.Italic ?? false;
}
