/*
 * Applies font and background settings from ThemeService to a window, and notifies every open
 * window whose DataContext implements IRefreshable through OnYearChanged.
 */
using ObtaVex.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace ObtaVex.Services
{
    public static class ThemeExtensions
    {
        public static void ApplyTheme(Window window, ThemeService themeService)
        {
            if (window == null || themeService == null)
                return;

            // Any exception is swallowed. Because font family is set first, an invalid font name
            // also leaves font size and background unchanged.
            try
            {
                var settings = themeService.GetSettings();

                window.FontFamily = new System.Windows.Media.FontFamily(settings.FontFamily);
                window.FontSize = settings.FontSize;

                // An unparseable colour string yields null, and the current background is kept.
                var backgroundBrush = ParseBrush(settings.BackgroundColor);
                if (backgroundBrush != null)
                    window.Background = backgroundBrush;
            }
            catch
            {
            }
        }

        public static void RefreshAllWindows(System.Windows.Application app)
        {
            if (app == null) return;

            foreach (Window window in app.Windows)
            {
                // Windows whose DataContext does not implement IRefreshable are skipped.
                if (window.DataContext is IRefreshable refreshable)
                {
                    refreshable.OnYearChanged();
                }
            }
        }

        private static SolidColorBrush? ParseBrush(string hexColor)
        {
            try
            {
                // ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" or a named colour;
                // anything else, including null, falls to the catch.
                return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor));
            }
            catch
            {
                return null;
            }
        }
    }
}
