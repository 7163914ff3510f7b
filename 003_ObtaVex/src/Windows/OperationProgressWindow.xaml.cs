/*
 * Shows a modeless progress card whose title comes from the caller. SetDetail accepts text from
 * any thread by re-invoking itself on the window's dispatcher. Messages shaped like "3/10 —
 * Copying" drive a determinate bar, here at 3 of a maximum of 10, while any other text turns the
 * bar indeterminate.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace ObtaVex.Windows;

/// <summary>
/// A small modeless progress card for long-running commands.
/// </summary>
public partial class OperationProgressWindow : Window
{
    /// <summary>
    /// The groups capture the current count, the total and the text after either a hyphen or an em
    /// dash.
    /// </summary>
    private static readonly Regex CounterPattern = new(
        @"^(\d+)/(\d+)\s*[—\-]\s*(.*)$",
        RegexOptions.CultureInvariant);

    public OperationProgressWindow(string title, Window? owner)
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
        // An owner that is not loaded yet is ignored, and the window opens unowned at the default
        // position.
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    public void SetDetail(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetDetail(message));
            return;
        }

        message ??= string.Empty;
        var match = CounterPattern.Match(message);
        // A total of zero, as in "0/0 — x", and counts too large for int fall back to the
        // indeterminate display.
        if (match.Success
            && int.TryParse(match.Groups[1].Value, out var current)
            && int.TryParse(match.Groups[2].Value, out var total)
            && total > 0)
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Maximum = total;
            // The value is capped at the total, so "12/10 — x" shows a full bar while the text
            // still reads 12 / 10.
            ProgressBar.Value = Math.Min(current, total);
            DetailText.Text = $"{current:N0} / {total:N0} — {match.Groups[3].Value}";
            return;
        }

        ProgressBar.IsIndeterminate = true;
        DetailText.Text = message;
    }
}
