/*
 * Holds one alert's message, icon glyph and background brush for display, defaulting to a warning
 * glyph on white.
 */
using System.Windows.Media;

namespace ObtaVex.Windows
{
    public class AlertDisplayItem
    {
        public string Message { get; set; } = string.Empty;
        public string Icon { get; set; } = "⚠";
        public SolidColorBrush BackgroundColor { get; set; } = new SolidColorBrush(System.Windows.Media.Colors.White);
    }
}
