/*
 * Lets the user tune, preview, save and print an envelope address layout. It keeps two separate
 * layouts, To only and To and From, inside one settings object that is loaded at start. Every edit
 * to a text box is parsed by ReadBoxes, which feeds EnvelopePrintComposer to rebuild the preview.
 * Switching format first validates the visible layout and writes it back into the settings, then
 * loads the other layout into the boxes. The _suspend flag silences the change handlers while code
 * itself sets radios or text. Printing reads the boxes again, checks paper fit and orientation,
 * and sends the composed visual to a PrintDialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class EnvelopePrintWindow : Window
{
    private readonly IReadOnlyList<string> _toLines;
    private readonly IReadOnlyList<string> _fromLines;
    private readonly bool _firmConfigured;
    /// <summary>
    /// Holds both format layouts in memory; edits in the boxes reach it only through StoreActive,
    /// and it is written to disk only by SaveLayout_Click.
    /// </summary>
    private EnvelopePrintLayoutSettings _settings;
    /// <summary>
    /// Selects the active format and which layout in _settings the boxes show; it starts false to
    /// match ToOnlyRadio being checked in the constructor.
    /// </summary>
    private bool _includeFrom;
    /// <summary>
    /// Mirrors the orientation radios for the active layout; ReadBoxes copies it into each layout
    /// it builds.
    /// </summary>
    private bool _landscape;
    /// <summary>
    /// While true, the radio and text handlers return at once, so code-driven changes neither
    /// rebuild the preview nor recurse into mode switching.
    /// </summary>
    private bool _suspend;

    public EnvelopePrintWindow(
        string partyName,
        IReadOnlyList<string> toLines,
        IReadOnlyList<string> fromLines,
        bool firmConfigured)
    {
        InitializeComponent();
        AppBrandingService.ApplyWindowIcon(this);

        _toLines = toLines;
        _fromLines = fromLines;
        _firmConfigured = firmConfigured;
        _settings = EnvelopePrintLayoutService.Load();

        PartyLabel.Text = partyName;
        ToPreview.Text = string.Join(Environment.NewLine, toLines);
        FromPreview.Text = string.Join(Environment.NewLine, fromLines);
        // Checking ToOnlyRadio may raise Mode_Changed, but it returns because _includeFrom is
        // already false.
        ToOnlyRadio.IsChecked = true;
        LoadBoxes(_settings.ToOnly);

        // Handlers are attached only after LoadBoxes has filled the boxes, so the initial fill
        // does not trigger ten preview rebuilds.
        foreach (var box in new[] { PageW, PageH, FontPt, LineMm, ToX, ToY, ToWidth, FromX, FromY, FromWidth })
        {
            box.TextChanged += Preview_Changed;
        }

        ApplyMode();
        UpdatePreview();
    }

    public static void Show(
        string partyName,
        IReadOnlyList<string> toLines,
        IReadOnlyList<string> fromLines,
        bool firmConfigured)
    {
        var window = new EnvelopePrintWindow(partyName, toLines, fromLines, firmConfigured);
        // An owner is set only when a visible main window exists; otherwise the dialog opens
        // without one.
        if (Application.Current?.MainWindow is { IsVisible: true } parent)
        {
            window.Owner = parent;
        }

        window.ShowDialog();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The null checks cover radio events that XAML raises during InitializeComponent, before
        // the named controls are assigned.
        if (_suspend || PageW is null || ToOnlyRadio is null)
        {
            return;
        }

        var includeFrom = ToAndFromRadio.IsChecked == true;
        // Both radios raise this handler on one switch; comparing with _includeFrom makes the
        // switch run only once.
        if (includeFrom == _includeFrom)
        {
            return;
        }

        try
        {
            // An invalid layout throws here. The radio is then put back under _suspend, so the
            // revert does not re-enter this handler and the boxes keep the user's text.
            StoreActive();
        }
        catch (InvalidOperationException ex)
        {
            _suspend = true;
            if (_includeFrom)
            {
                ToAndFromRadio.IsChecked = true;
            }
            else
            {
                ToOnlyRadio.IsChecked = true;
            }

            _suspend = false;
            PreviewStatus.Text = ex.Message;
            return;
        }

        _includeFrom = includeFrom;
        LoadBoxes(_includeFrom ? _settings.ToAndFrom : _settings.ToOnly);
        ApplyMode();
        UpdatePreview();
    }

    private void ApplyMode()
    {
        FromAlignment.Visibility = _includeFrom ? Visibility.Visible : Visibility.Collapsed;
        FromPreviewPanel.Visibility = _includeFrom ? Visibility.Visible : Visibility.Collapsed;
        // A zero-width column removes the From preview's space entirely instead of leaving an
        // empty gap.
        FromColumn.Width = _includeFrom ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        ModeHint.Text = _includeFrom
            ? "To is at the top left and From is at the bottom right. Each format keeps its own alignment and paper direction."
            : "To only prints the party. Each format keeps its own alignment and paper direction.";
        ModeHint.Text += _landscape
            ? " Landscape turns the printer page so a wide envelope can fit."
            : " Portrait height is only the envelope's short side.";

        if (_includeFrom && !_firmConfigured)
        {
            ModeHint.Text += " Set the firm in Main Firm before printing From.";
        }
    }

    private void Orientation_Changed(object sender, RoutedEventArgs e)
    {
        if (_suspend || PageW is null || LandscapeRadio is null)
        {
            return;
        }

        var landscape = LandscapeRadio.IsChecked == true;
        if (landscape == _landscape)
        {
            return;
        }

        // Only the flag changes here; the boxes are not reloaded, and the new orientation reaches
        // the layout through ReadBoxes.
        _landscape = landscape;
        ApplyMode();
        UpdatePreview();
    }

    private void Preview_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suspend || PageW is null)
        {
            return;
        }

        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Parse or the composer can throw InvalidOperationException; the preview is then cleared
        // and the message is shown instead of the canvas.
        try
        {
            var layout = ReadBoxes();
            PreviewCanvasHost.Content = EnvelopePrintComposer.Build(layout, _toLines, _fromLines, _includeFrom);
            PreviewStatus.Text = FitStatus(layout);

            if (_includeFrom && !_firmConfigured)
            {
                // This message replaces the fit status, so a missing firm takes priority over
                // paper-fit advice.
                PreviewStatus.Text = "From is empty. Set the firm in Main Firm, then open the envelope again.";
            }
        }
        catch (InvalidOperationException ex)
        {
            PreviewCanvasHost.Content = null;
            PreviewStatus.Text = ex.Message;
        }
    }

    private void LoadBoxes(EnvelopeFormatLayout layout)
    {
        // Suspending stops each Text or IsChecked assignment below from firing a handler;
        // _landscape is set directly because Orientation_Changed is silenced.
        _suspend = true;
        _landscape = layout.Landscape;
        PortraitRadio.IsChecked = !layout.Landscape;
        LandscapeRadio.IsChecked = layout.Landscape;
        // Invariant formatting ensures the first, invariant-culture attempt in Parse reads the
        // value back unchanged.
        PageW.Text = layout.PageWidthMm.ToString(CultureInfo.InvariantCulture);
        PageH.Text = layout.PageHeightMm.ToString(CultureInfo.InvariantCulture);
        FontPt.Text = layout.FontSizePt.ToString(CultureInfo.InvariantCulture);
        LineMm.Text = layout.LineSpacingMm.ToString(CultureInfo.InvariantCulture);
        ToX.Text = layout.ToXMm.ToString(CultureInfo.InvariantCulture);
        ToY.Text = layout.ToYMm.ToString(CultureInfo.InvariantCulture);
        ToWidth.Text = layout.ToWidthMm.ToString(CultureInfo.InvariantCulture);
        FromX.Text = layout.FromXMm.ToString(CultureInfo.InvariantCulture);
        FromY.Text = layout.FromYMm.ToString(CultureInfo.InvariantCulture);
        FromWidth.Text = layout.FromWidthMm.ToString(CultureInfo.InvariantCulture);
        _suspend = false;
    }

    private EnvelopeFormatLayout ReadBoxes()
    {
        // The fallback layout is used only as the example number in Parse's error message, not as
        // a substitute value; range checks happen later in EnsureValid.
        var fallback = _includeFrom ? _settings.ToAndFrom : _settings.ToOnly;
        return new EnvelopeFormatLayout
        {
            PageWidthMm = Parse(PageW.Text, fallback.PageWidthMm),
            PageHeightMm = Parse(PageH.Text, fallback.PageHeightMm),
            FontSizePt = Parse(FontPt.Text, fallback.FontSizePt),
            LineSpacingMm = Parse(LineMm.Text, fallback.LineSpacingMm),
            ToXMm = Parse(ToX.Text, fallback.ToXMm),
            ToYMm = Parse(ToY.Text, fallback.ToYMm),
            ToWidthMm = Parse(ToWidth.Text, fallback.ToWidthMm),
            FromXMm = Parse(FromX.Text, fallback.FromXMm),
            FromYMm = Parse(FromY.Text, fallback.FromYMm),
            FromWidthMm = Parse(FromWidth.Text, fallback.FromWidthMm),
            Landscape = _landscape
        };
    }

    private static string FitStatus(EnvelopeFormatLayout layout)
    {
        // Landscape skips the fit check, since that check exists only to catch envelopes too wide
        // for a portrait insert.
        if (layout.Landscape)
        {
            return "Landscape preview. The printer turns the page so this wide envelope can fit the long side of the paper. "
                + "Check it on plain paper, then print.";
        }

        if (!EnvelopePaperFit.Fits(layout))
        {
            return "Portrait height is only the envelope's short side, and this envelope is wider than a portrait paper insert. "
                + "Choose Landscape to print it.";
        }

        return "Portrait preview. The address stays inside the envelope's short height. Check it on plain paper, then print.";
    }

    private void StoreActive()
    {
        var layout = ReadBoxes();
        // Validation happens before assignment, so an invalid layout never replaces the stored
        // one.
        EnvelopeFormatLayout.EnsureValid(layout, _includeFrom);
        if (_includeFrom)
        {
            _settings.ToAndFrom = layout;
        }
        else
        {
            _settings.ToOnly = layout;
        }
    }

    private void SaveLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StoreActive();
            // Both formats are saved; the inactive one holds whatever was last stored or loaded
            // for it.
            EnvelopePrintLayoutService.Save(_settings);
            MessageBox.Show(
                "Alignment saved for this computer.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_includeFrom && !_firmConfigured)
            {
                MessageBox.Show(
                    "Set the firm name and address in Main Firm before printing From.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var layout = ReadBoxes();
            // Yes switches to landscape, No prints portrait anyway, and Cancel stops.
            if (!layout.Landscape && !EnvelopePaperFit.Fits(layout))
            {
                var choice = MessageBox.Show(
                    "This envelope is wider than a portrait paper insert. Portrait printing only has the envelope's short side as its height. Print in Landscape instead?",
                    Title,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);
                if (choice == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (choice == MessageBoxResult.Yes)
                {
                    // The radio is set under _suspend, and the layout is read again so its
                    // Landscape flag becomes true before the visual is built.
                    _landscape = true;
                    _suspend = true;
                    LandscapeRadio.IsChecked = true;
                    _suspend = false;
                    layout = ReadBoxes();
                    ApplyMode();
                    UpdatePreview();
                }
            }

            // The visual is composed after any orientation switch, so it matches the layout
            // actually printed.
            var visual = EnvelopePrintComposer.Build(layout, _toLines, _fromLines, _includeFrom);

            var dialog = new PrintDialog();
            try
            {
                dialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();
            }
            catch
            {
                // Printer list still opens when the default queue is unavailable.
            }

            // The orientation is set before the dialog opens so that the dialog shows it
            // preselected.
            ApplyPaperDirection(dialog, layout.Landscape);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The chosen printer may reset the paper direction.
            ApplyPaperDirection(dialog, layout.Landscape);

            // The composed visual's size is compared directly with the printer's printable area; a
            // larger visual may be cut off at the edges.
            if (visual.Width > dialog.PrintableAreaWidth || visual.Height > dialog.PrintableAreaHeight)
            {
                var continuePrint = MessageBox.Show(
                    "The selected printer's imageable area is smaller than the envelope. The print could be clipped. "
                    + "Continue only after a plain-paper alignment test?",
                    Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (continuePrint != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The visual is not hosted in any window, so it is measured and arranged by hand to
            // its own size before PrintVisual renders it.
            visual.Measure(new Size(visual.Width, visual.Height));
            visual.Arrange(new Rect(0, 0, visual.Width, visual.Height));
            visual.UpdateLayout();
            dialog.PrintVisual(visual, "Envelope " + PartyLabel.Text);
            PreviewStatus.Text = "Envelope sent to the printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void ApplyPaperDirection(System.Windows.Controls.PrintDialog dialog, bool landscape)
    {
        try
        {
            // A new ticket is created only when the dialog has none, so existing ticket settings
            // are kept.
            dialog.PrintTicket ??= new System.Printing.PrintTicket();
            dialog.PrintTicket.PageOrientation = landscape
                ? System.Printing.PageOrientation.Landscape
                : System.Printing.PageOrientation.Portrait;
        }
        catch
        {
            // A printer driver without orientation support leaves the paper alone.
        }
    }

    private static double Parse(string text, double fallback)
    {
        // Invariant culture is tried first so "12.5" works in any locale. In a comma locale,
        // "12,5" fails here because Float does not allow group separators, then the
        // current-culture attempt below reads it as 12.5.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value))
        {
            return value;
        }

        // NumberStyles.Any also accepts group separators and currency symbols in the current
        // culture; infinity and NaN are rejected by both attempts.
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
        {
            return value;
        }

        // With fallback 110 and text "abc", the message reads "Enter a number in millimetres (for
        // example 110)."; the same message appears for the font size box.
        throw new InvalidOperationException(
            "Enter a number in millimetres (for example " + fallback.ToString(CultureInfo.InvariantCulture) + ").");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
