/*
 * Restyles a WPF element tree with the theme font. Apply reads the family name and size from a new
 * ThemeService and builds one FontFamily. ApplyRecursive then visits the root and each visual
 * child depth-first. An else-if chain matches each node to at most one branch. That branch sets
 * the family, bold weight and font size and, for fields, buttons and grids, minimum heights
 * derived from that size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObtaVex.Services;

public static class UiThemeApplicator
{
    // Reference font size the control heights below are scaled from.
    private const double BaselineFontSize = 12.0;

    private static readonly Brush ContentForeground =
        new SolidColorBrush(Color.FromRgb(30, 41, 59));   // Slate 800

    public static void Apply(DependencyObject root)
    {
        var theme = new ThemeService();
        var family = new FontFamily(theme.FontFamily);
        ApplyRecursive(root, family, theme.FontSize);
    }

    /// <summary>
    /// The heights are recomputed for each node from size. At 12 they are 28, 26, 30 and 32; at 16
    /// they are 30, 28, 32 and 34, so the fixed floors only apply to small fonts.
    /// </summary>
    private static void ApplyRecursive(DependencyObject node, FontFamily family, double size)
    {
        // Minimum heights grow with the chosen font size so larger text
        // is not clipped at the top/bottom edge of fixed-height controls.
        double FieldHeight = Math.Max(28.0, size + 14.0);  // TextBox/ComboBox; button + 2
        double ButtonHeight = Math.Max(26.0, size + BaselineFontSize);
        double GridRowHeight = Math.Max(30.0, size + 16.0);
        double GridHeaderHeight = Math.Max(32.0, size + 18.0);

        // With size 16, a TextBlock at 12 or 14 becomes 16, one at 15 is kept because it is within
        // one point and above 14, and a 24 heading is kept.
        if (node is TextBlock tb)
        {
            tb.FontFamily = family;
            tb.FontWeight = FontWeights.Bold;
            // Only grow text that's clearly below the baseline — leave
            // genuinely larger text (headings, big totals) alone.
            if (tb.FontSize < size - 1.0 || tb.FontSize <= 14.0)
                tb.FontSize = size;
        }
        else if (node is TextBox tbox)
        {
            tbox.FontFamily = family;
            tbox.FontWeight = FontWeights.Bold;
            tbox.FontSize = size;
            tbox.Foreground = ContentForeground;
            tbox.MinHeight = FieldHeight;       // taller than raw text, a comfortable box
            // Height is NaN when auto-sized and NaN fails the > 0 test, so only an explicit fixed
            // height is touched.
            if (tbox.Height > 0 && tbox.Height < FieldHeight)
                tbox.Height = FieldHeight;      // an explicit fixed height also grows
            if (tbox.Padding.Top < 2)
                tbox.Padding = new Thickness(4, 2, 4, 2);
        }
        else if (node is ComboBox cb)
        {
            cb.FontFamily = family;
            cb.FontWeight = FontWeights.Bold;
            cb.FontSize = size;
            cb.Foreground = ContentForeground;
            cb.MinHeight = FieldHeight;
            if (cb.Height > 0 && cb.Height < FieldHeight)
                cb.Height = FieldHeight;
        }
        else if (node is Button btn)
        {
            btn.FontFamily = family;
            btn.FontWeight = FontWeights.Bold;
            // Buttons, labels and check boxes only raise their font, so a larger size already set
            // on them survives.
            if (btn.FontSize < size) btn.FontSize = size;
            btn.MinHeight = ButtonHeight;
            if (btn.Height > 0 && btn.Height < ButtonHeight)
                btn.Height = ButtonHeight;
        }
        else if (node is Label lbl)
        {
            lbl.FontFamily = family;
            lbl.FontWeight = FontWeights.Bold;
            if (lbl.FontSize < size)
                lbl.FontSize = size;
        }
        else if (node is CheckBox chk)
        {
            chk.FontFamily = family;
            chk.FontWeight = FontWeights.Bold;
            if (chk.FontSize < size)
                chk.FontSize = size;
        }
        else if (node is DataGrid dg)
        {
            dg.FontFamily = family;
            dg.FontWeight = FontWeights.Bold;
            dg.FontSize = size;
            dg.Foreground = ContentForeground;
            dg.RowHeight = GridRowHeight;
            dg.ColumnHeaderHeight = GridHeaderHeight;
            dg.MinRowHeight = GridRowHeight;
        }
        else if (node is Control ctrl)
        {
            // All the types tested above derive from Control, so this catch-all must stay last or
            // they would only get its generic styling.
            ctrl.FontFamily = family;
            ctrl.FontWeight = FontWeights.Bold;
            if (ctrl.FontSize < size && ctrl is not DataGrid)
                ctrl.FontSize = size;
        }

        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
            ApplyRecursive(VisualTreeHelper.GetChild(node, i), family, size);
    }
}
