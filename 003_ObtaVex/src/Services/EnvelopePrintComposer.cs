/*
 * Lays out an envelope as a white WPF Canvas sized to the page, with a wrapped text block for the
 * To address and, optionally, one for the From address. Positions and sizes come from the layout
 * in millimetres and are converted to device-independent units. A block that is empty or overruns
 * the page throws InvalidOperationException with a message naming the block.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class EnvelopePrintComposer
{
    /// <summary>
    /// 96 units per inch over 25.4 mm per inch, so 25.4 mm becomes 96.
    /// </summary>
    private static double Mm(double mm) => mm * 96d / 25.4d;

    public static Canvas Build
    (
        EnvelopeFormatLayout layout
        , IReadOnlyList<string> toLines
        , IReadOnlyList<string> fromLines
        , bool includeFrom
    )
    {
        EnvelopeFormatLayout.EnsureValid(layout, includeFrom);
        var canvas = new Canvas
        {
            Width = Mm(layout.PageWidthMm)
            , Height = Mm(layout.PageHeightMm)
            , Background = Brushes.White
        };

        Place(canvas, layout, toLines, layout.ToXMm, layout.ToYMm, layout.ToWidthMm, "To");
        if (includeFrom)
        {
            Place(canvas, layout, fromLines, layout.FromXMm, layout.FromYMm, layout.FromWidthMm, "From");
        }

        return canvas;
    }

    private static void Place
    (
        Canvas canvas
        , EnvelopeFormatLayout layout
        , IReadOnlyList<string> lines
        , double xMm
        , double yMm
        , double widthMm
        , string role
    )
    {
        if (lines.Count == 0)
        {
            throw new InvalidOperationException($"{role} has nothing to print.");
        }

        // Points convert at 96/72, so a 12 pt font becomes 16 units, and the line height is fixed
        // at the layout spacing regardless of font.
        var text = new TextBlock
        {
            Text = string.Join(Environment.NewLine, lines)
            , FontFamily = new FontFamily("Segoe UI")
            , FontSize = layout.FontSizePt * 96d / 72d
            , LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            , LineHeight = Mm(layout.LineSpacingMm)
            , TextWrapping = TextWrapping.Wrap
            , Width = Mm(widthMm)
            , Foreground = Brushes.Black
        };
        // Measuring at the block's width with unbounded height gives the wrapped height used in
        // the fit check.
        text.Measure(new Size(Mm(widthMm), double.PositiveInfinity));
        // Half a unit of overrun is tolerated; the portrait hint is added only when the layout is
        // not landscape.
        if (Mm(xMm) + text.DesiredSize.Width > canvas.Width + 0.5
            || Mm(yMm) + text.DesiredSize.Height > canvas.Height + 0.5)
        {
            var note = layout.Landscape
                ? string.Empty
                : " Portrait uses only the envelope's short side as its height.";
            throw new InvalidOperationException($"{role} does not fit on the envelope.{note} Move it, narrow the text, or reduce the font or line spacing.");
        }

        Canvas.SetLeft(text, Mm(xMm));
        Canvas.SetTop(text, Mm(yMm));
        canvas.Children.Add(text);
    }
}
