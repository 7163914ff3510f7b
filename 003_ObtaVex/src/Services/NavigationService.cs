using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Keeps the older entry point and forwards every call to KeyboardService.
/// </summary>
public static class NavigationService
{
    /// <summary>Arrow / Enter navigation between fields inside the focused document.</summary>
    public static void HandleNavigationKey(KeyEventArgs e, UIElement currentElement) =>
        KeyboardService.HandleNavigationKey(e, currentElement);

    /// <summary>Wire preview-level key handling on a document root.</summary>
    public static void AttachNavigationHandler(UIElement element) =>
        KeyboardService.AttachNavigationHandler(element);
}
