/*
 * Draws one chart's points onto ChartCanvas and turns clicks on its shapes or title into
 * ChartAction events. Bind fills in the header. For null or empty charts it shows the empty state;
 * otherwise it calls Render, which scales the values and hands off to DrawBars or DrawLine. Those
 * methods add shapes and record a hit rectangle per point in _hits, which Canvas_Click searches on
 * mouse input. Render always clears _hits together with the canvas, so the hit list matches what
 * is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ObtaVex.Services;

namespace ObtaVex.Views.Dashboard;

/// <summary>
/// Renders one dashboard chart as bars or a line on a small Canvas. Each bar/point and the
/// title carry an ActionId that bubbles up as a <see cref="ChartActionEvent"/>.
/// </summary>
public partial class DashboardChartPanel : UserControl
{
    /// <summary>
    /// Bubble routing lets any ancestor handle a chart click without subscribing to each panel.
    /// </summary>
    public static readonly RoutedEvent ChartActionEvent = EventManager.RegisterRoutedEvent(
        nameof(ChartAction), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DashboardChartPanel));

    public event RoutedEventHandler ChartAction
    {
        add => AddHandler(ChartActionEvent, value);
        remove => RemoveHandler(ChartActionEvent, value);
    }

    /// <summary>
    /// Kept so the SizeChanged handler can redraw the last bound chart at the new width.
    /// </summary>
    private DashboardChart? _chart;
    /// <summary>
    /// Hit rectangles in ChartCanvas coordinates, in drawing order; Canvas_Click uses the first one
    /// containing the click that has a non-blank ActionId.
    /// </summary>
    private readonly List<(Rect Bounds, string ActionId)> _hits = new();

    public DashboardChartPanel()
    {
        InitializeComponent();
        // Redraws on resize because Render derives the canvas width from ActualWidth.
        SizeChanged += delegate { if (_chart != null) Render(_chart); };
    }

    public void Bind(DashboardChart? chart)
    {
        _chart = chart;
        // Null and empty charts share this path: title falls back to "Chart", the canvas shrinks
        // to 320x40, and hits are cleared so old rectangles cannot raise events.
        if (chart == null || chart.IsEmpty)
        {
            TitleButton.Content = chart?.Title ?? "Chart";
            TitleButton.Tag = chart?.ActionId;
            TitleButton.IsHitTestVisible = chart?.HasAction == true;
            DescriptionText.Text = chart?.Description ?? string.Empty;
            EmptyText.Visibility = Visibility.Visible;
            ChartCanvas.Children.Clear();
            _hits.Clear();
            ChartCanvas.Width = 320;
            ChartCanvas.Height = 40;
            return;
        }

        TitleButton.Content = chart.Title;
        TitleButton.Tag = chart.ActionId;
        TitleButton.IsHitTestVisible = chart.HasAction;
        DescriptionText.Text = chart.Description;
        EmptyText.Visibility = Visibility.Collapsed;
        Render(chart);
    }

    private void Render(DashboardChart chart)
    {
        ChartCanvas.Children.Clear();
        _hits.Clear();

        // Only the first 16 points are drawn.
        var points = chart.Points.Take(16).ToList();
        if (points.Count == 0) return;

        // ActualWidth 500 gives 460; a width of 40 or less (for example 0 before layout) gives
        // 640; the result is never below 320.
        var width = Math.Max(320, ActualWidth > 40 ? ActualWidth - 40 : 640);
        ChartCanvas.Width = width;
        ChartCanvas.Height = 160;

        // Max and min are pinned to include zero so the zero baseline is always inside the plot.
        // The range is at least 1, which avoids dividing by zero when all values are equal to
        // zero.
        var maxValue = Math.Max(0m, points.Max(x => x.Value));
        var minValue = Math.Min(0m, points.Min(x => x.Value));
        var range = Math.Max(1m, maxValue - minValue);
        const double left = 8;
        const double bottom = 132;
        const double top = 12;
        var plotHeight = bottom - top;
        // Per-point horizontal space, at least 18. A width of 460 with 10 points gives 44.4.
        var slot = Math.Max(18, (width - 16) / points.Count);

        // Maps a value to a Y coordinate, with larger values higher. With max 5, min -3 (range 8)
        // and plotHeight 120, the value 0 maps to 12 + 5/8*120 = 87.
        double Position(decimal value) => top + (double)((maxValue - value) / range) * plotHeight;

        var zeroY = Position(0m);
        if (chart.Kind == DashboardChartKind.Line)
            DrawLine(points, Position, left, bottom, slot);
        else
            DrawBars(points, Position, zeroY, left, bottom, slot);

        if (minValue < 0)
        {
            var zeroLine = new Line
            {
                X1 = left,
                X2 = width - left,
                Y1 = zeroY,
                Y2 = zeroY,
                Stroke = new SolidColorBrush(Color.FromRgb(160, 174, 187)),
                StrokeThickness = 1
            };
            // Inserted at index 0 so the zero line sits beneath bars, dots and the line path.
            ChartCanvas.Children.Insert(0, zeroLine);
        }
    }

    private void DrawBars(
        IReadOnlyList<DashboardChartPoint> points,
        Func<decimal, double> position,
        double zeroY,
        double left,
        double bottom,
        double slot)
    {
        // A bar fills 55% of its slot, with a minimum width of 8.
        var barWidth = Math.Max(8, slot * 0.55);
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            var itemY = position(point.Value);
            // A minimum height of 2 keeps zero-valued bars visible and clickable.
            var height = Math.Max(2, Math.Abs(itemY - zeroY));
            var x = left + (i * slot) + ((slot - barWidth) / 2);
            // Negative bars start at the zero line and hang downward; positive bars end at it.
            var y = point.Value < 0 ? zeroY : zeroY - height;

            var rect = new Rectangle
            {
                Width = barWidth,
                Height = height,
                Fill = point.Value < 0
                    ? new SolidColorBrush(Color.FromRgb(192, 57, 43))
                    : new SolidColorBrush(Color.FromRgb(40, 116, 166)),
                RadiusX = 2,
                RadiusY = 2,
                Cursor = point.HasAction ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                ToolTip = point.Name + ": " + Format(point.Value)
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            ChartCanvas.Children.Add(rect);
            // The hit rectangle equals the bar's drawn bounds.
            _hits.Add((new Rect(x, y, barWidth, height), point.ActionId));

            var label = new TextBlock
            {
                Text = Truncate(point.Name, 6),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(86, 101, 115)),
                Width = slot,
                TextAlignment = TextAlignment.Center,
                ToolTip = point.Name
            };
            // Labels span the whole slot and sit 4 below the plot bottom, centered under the bar
            // or dot.
            Canvas.SetLeft(label, left + (i * slot));
            Canvas.SetTop(label, bottom + 4);
            ChartCanvas.Children.Add(label);
        }
    }

    private void DrawLine(
        IReadOnlyList<DashboardChartPoint> points,
        Func<decimal, double> position,
        double left,
        double bottom,
        double slot)
    {
        var geometry = new PathGeometry();
        var figure = new PathFigure { IsClosed = false };
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // Points sit at the center of their slot, matching the bar centers.
            var x = left + (i * slot) + (slot / 2);
            var y = position(point.Value);
            var pt = new System.Windows.Point(x, y);
            if (i == 0)
                figure.StartPoint = pt;
            else
                figure.Segments.Add(new LineSegment(pt, true));

            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = new SolidColorBrush(Color.FromRgb(39, 174, 96)),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                Cursor = point.HasAction ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                ToolTip = point.Name + ": " + Format(point.Value)
            };
            Canvas.SetLeft(dot, x - 3.5);
            Canvas.SetTop(dot, y - 3.5);
            ChartCanvas.Children.Add(dot);
            // The hit area is 16x16, larger than the 7px dot, so small markers are easier to
            // click.
            _hits.Add((new Rect(x - 8, y - 8, 16, 16), point.ActionId));

            var label = new TextBlock
            {
                Text = Truncate(point.Name, 6),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(86, 101, 115)),
                Width = slot,
                TextAlignment = TextAlignment.Center,
                ToolTip = point.Name
            };
            Canvas.SetLeft(label, left + (i * slot));
            Canvas.SetTop(label, bottom + 4);
            ChartCanvas.Children.Add(label);
        }
        geometry.Figures.Add(figure);

        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Stroke = new SolidColorBrush(Color.FromRgb(39, 174, 96)),
            StrokeThickness = 2.2,
            StrokeLineJoin = PenLineJoin.Round
        };
        // Inserted first so the dots added in the loop render on top of the line.
        ChartCanvas.Children.Insert(0, path);
    }

    private void Title_Click(object sender, RoutedEventArgs e)
    {
        // Only a non-blank string Tag raises the event; Bind sets Tag from the chart's ActionId.
        if (TitleButton.Tag is string actionId && !string.IsNullOrWhiteSpace(actionId))
            RaiseEvent(new DashboardChartActionEventArgs(ChartActionEvent, actionId));
    }

    private void Canvas_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var position = e.GetPosition(ChartCanvas);
        foreach (var hit in _hits)
        {
            // Rectangles with blank ActionIds are skipped, so an overlapping later rectangle can
            // still match. The event is marked handled only when an action is raised.
            if (hit.Bounds.Contains(position) && !string.IsNullOrWhiteSpace(hit.ActionId))
            {
                RaiseEvent(new DashboardChartActionEventArgs(ChartActionEvent, hit.ActionId));
                e.Handled = true;
                return;
            }
        }
    }

    private static string Truncate(string value, int max)
        => string.IsNullOrEmpty(value) || value.Length <= max ? value : value[..max];

    /// <summary>
    /// Whole numbers show no decimals and others show two. "N" formatting uses the current
    /// culture's separators, so 1234 shows as "1,234" and 2.5 as "2.50" in en-US.
    /// </summary>
    private static string Format(decimal value)
        => value == decimal.Truncate(value) ? value.ToString("N0") : value.ToString("N2");
}
