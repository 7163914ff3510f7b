/*
 * Reports whether a mouse event's source element lies inside a ScrollBar by walking up the WPF
 * visual tree from it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObtaVex.Utilities;

internal static class DataGridInputHelper
{
    public static bool IsClickOnScrollBar(object? originalSource)
    {
        // Sources that are not dependency objects, including null, count as not on a scroll bar.
        if (originalSource is not DependencyObject dependencyObject)
        {
            return false;
        }

        for (var current = dependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollBar)
            {
                return true;
            }
        }

        return false;
    }
}
