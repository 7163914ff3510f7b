using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Party ⇌ ledger toggle chrome: native <see cref="Button.Background"/> + fixed width (ToolTip also reflects count).
/// </summary>
public static class TransactionEntryPartyPendingBadgeHelper
{
    public const double IdleWidth = 36;
    public const double WideIdleWidth = 42;
    public const double CountWidth = 52;
    public const double WideCountWidth = 58;
    public const double ButtonHeight = 24;

    private static readonly SolidColorBrush PendingBrush = CreateFrozenBrush(200, 230, 201);
    private static readonly SolidColorBrush IdleBrush = Brushes.Transparent;

    /// <param name="highlightLocalActivity">
    /// For <c>→ Ledger</c>: row shows open balance, but this screen has not synced it yet (remote or local change).
    /// Green chrome instead of idle until the user opens ⇌ Ledger.
    /// </param>
    public static void Apply(
        Button button,
        string baseLabel,
        int pendingCount,
        string idleToolTip,
        bool highlightLocalActivity = false,
        string? localActivityToolTip = null)
    {
        if (button == null)
            return;

        // Labels of three or more characters get the wider sizes; the count adds 16 px in both
        // cases, e.g. 36 to 52 or 42 to 58.
        var wide = baseLabel.Length >= 3;
        var hasPending = pendingCount > 0;

        button.Content = hasPending ? $"{baseLabel} ({pendingCount})" : baseLabel;
        button.Height = ButtonHeight;
        button.FontSize = 10;
        button.Padding = new Thickness(2, 0, 2, 0);
        button.MinWidth = wide ? WideIdleWidth : IdleWidth;
        // A fixed Width keeps the toolbar layout from shifting when the count appears or
        // disappears.
        button.Width = hasPending
            ? (wide ? WideCountWidth : CountWidth)
            : (wide ? WideIdleWidth : IdleWidth);

        // Local activity turns the button green even with a zero count and takes precedence over
        // the normal pending tooltip.
        if (highlightLocalActivity)
        {
            button.Background = PendingBrush;
            // An explicit local-activity tooltip replaces the built text; otherwise the count is
            // appended only when pending.
            button.ToolTip = localActivityToolTip
                ?? (hasPending ? $"{idleToolTip} — {pendingCount} still pending" : idleToolTip);
            return;
        }

        if (hasPending)
        {
            button.Background = PendingBrush;
            button.ToolTip = $"{pendingCount} pending — {idleToolTip}";
        }
        else
        {
            button.Background = IdleBrush;
            button.ToolTip = idleToolTip;
        }
    }

    /// <summary>Clear badge state (e.g. fresh Sales window).</summary>
    public static void Clear(Button button, string baseLabel, string idleToolTip)
    {
        Apply(button, baseLabel, 0, idleToolTip, false, null);
    }

    /// <summary>Native <see cref="SolidColorBrush"/> allows <c>Background = SolidColorBrush</c> without cast.</summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush can be shared across buttons and threads and cannot be changed through
        // one button's Background.
        if (brush.CanFreeze)
            brush.Freeze();
        return brush;
    }
}
