/*
 * Builds a cheque image on a white canvas sized in millimetres, shows it as a live preview and
 * sends the same canvas to the printer. Field positions are loaded into text boxes from
 * ChequePrintLayoutService, parsed and checked again on every edit, and can be saved back. The
 * window holds a list of cheques and an index into it. Current reads the cheque at that index,
 * LoadLeaf fills the preview fields from it, and each successful print moves the index on. Full
 * mode requires the printed name, date and amount to equal the stored cheque, while blank mode
 * prints the name plus whichever optional fields are ticked.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Prints one or more cheques on pre-printed cheque leaves. A fed queue always starts with the first
/// cheque, then automatically moves to the next leaf after each printed page.
/// </summary>
public partial class ChequePrintWindow : Window
{
    /// <summary>
    /// Null entries are dropped. The list may be empty, in which case the user types the whole
    /// cheque and no stored values are compared.
    /// </summary>
    private readonly List<ChequeInstrument> _queue;
    /// <summary>
    /// Position in _queue. It only moves forward, one step after each successful print, and stays
    /// on the last leaf once reached.
    /// </summary>
    private int _index;
    private const string AcPayeeOnlyText = "A/c Payee Only";

    public ChequePrintWindow(ChequeInstrument? instrument, bool blank,
        IReadOnlyList<ChequeInstrument>? queue)
    {
        InitializeComponent();
        AppBrandingService.ApplyWindowIcon(this);
        // A non-empty queue wins over the single instrument, which is only used when the queue is
        // null or holds no cheques.
        _queue = queue?.Where(c => c != null).ToList() ?? new List<ChequeInstrument>();
        if (_queue.Count == 0 && instrument != null) _queue.Add(instrument);

        // Checking a radio raises Mode_Changed. While PageW has no text, that handler applies the
        // mode but skips drawing, so the preview waits until the layout is loaded.
        FullChequeRadio.IsChecked = !blank;
        BlankChequeRadio.IsChecked = blank;
        Title = blank ? "Blank Cheque" : "Print Cheque";
        // ApplyMode must run before LoadLeaf because IsBlank decides whether the amount and words
        // are filled. LoadLayout must also come first so ReadLayout finds numbers in every box.
        ApplyMode();
        LoadLayout();
        LoadLeaf(resetAmount: true);

        // Any edit redraws the preview, so the live preview equals the printed output.
        foreach (var box in new[] { PageW, PageH, DateX, DateY, PayeeX, PayeeY,
            AmtWordsX, AmtWordsY, AmtFigX, AmtFigY, AcPayeeX, AcPayeeY,
            PreviewDate, PreviewPayee, PreviewAmount })
        {
            box.TextChanged += Preview_Changed;
        }
        // Text set above went in before these handlers were attached, so the first preview has to
        // be drawn explicitly.
        UpdatePreview();
    }

    public static void ShowPrint(ChequeInstrument? instrument = null)
    {
        // A null instrument gives full mode with an empty queue. Blank mode is chosen only for
        // cheques whose purpose is BlankSecurity.
        var blank = instrument?.Purpose == ChequePurpose.BlankSecurity;
        ShowQueue(instrument != null ? new[] { instrument } : Array.Empty<ChequeInstrument>(), blank);
    }

    public static void ShowQueue(IReadOnlyList<ChequeInstrument> cheques, bool blank)
    {
        // The first cheque is passed as the single instrument too. With an empty list it is null
        // and the window opens for free entry.
        var window = new ChequePrintWindow(cheques.FirstOrDefault(), blank, cheques)
        {
            Owner = Application.Current?.MainWindow
        };
        // Modal: blocks until the user closes the window.
        window.ShowDialog();
    }

    /// <summary>
    /// Clamp keeps the lookup in range even if _index ran past the end. With three cheques and
    /// _index 0 this returns the first.
    /// </summary>
    private ChequeInstrument? Current => _queue.Count == 0 ? null : _queue[Math.Clamp(_index, 0, _queue.Count - 1)];
    private bool IsBlank => BlankChequeRadio.IsChecked == true;
    /// <summary>
    /// In full mode the date and amount always print. In blank mode each depends on its tick box,
    /// and the A/c Payee line depends only on its own tick.
    /// </summary>
    private bool PrintsDate => !IsBlank || PrintDateCheck.IsChecked == true;
    private bool PrintsAmount => !IsBlank || PrintAmountCheck.IsChecked == true;
    private bool PrintsAcPayeeOnly => PrintAcPayeeOnlyCheck.IsChecked == true;

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The radios raise Checked while InitializeComponent wires events in XAML order. If the
        // option checkboxes or the layout text boxes do not exist yet, skip this first constructor pass.
        if (PrintDateCheck == null || PageW == null) return;
        ApplyMode();
        if (!string.IsNullOrWhiteSpace(PageW.Text)) UpdatePreview();
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // Skips redraws raised before LoadLayout has filled the boxes, since ReadLayout would
        // throw on empty text.
        if (PageW == null || string.IsNullOrWhiteSpace(PageW.Text)) return;
        UpdatePreview();
    }

    private void ApplyMode()
    {
        var blank = IsBlank;
        PrintDateCheck.IsEnabled = blank;
        PrintAmountCheck.IsEnabled = blank;
        // Every mode switch resets the A/c Payee tick: on for full, off for blank. Any earlier
        // manual choice is discarded.
        if (PrintAcPayeeOnlyCheck != null) PrintAcPayeeOnlyCheck.IsChecked = !blank;
        Title = blank ? "Blank Cheque" : "Print Cheque";
        ModeHint.Text = blank
            ? "A blank cheque prints the name only. Tick Print date, Print amount, or A/c Payee Only when that leaf needs them."
            : "A full cheque prints the date, the name, A/c Payee Only, the amount in words, and the figures.";
        UpdateLeafLabel();
    }

    private void UpdateLeafLabel()
    {
        if (LeafLabel == null) return;
        var instrument = Current;
        // A single cheque shows its number. An empty queue shows an entry prompt instead of a leaf
        // counter.
        if (_queue.Count <= 1)
        {
            LeafLabel.Text = instrument == null
                ? "Type the cheque, then print one leaf."
                : $"Cheque {instrument.ChequeNo}";
            return;
        }
        // With _index 1 and three cheques this reads "Leaf 2 of 3 ·" followed by the cheque
        // number.
        LeafLabel.Text = $"Leaf {_index + 1} of {_queue.Count} · {instrument?.ChequeNo}";
    }

    private void LoadLayout()
    {
        var layout = ChequePrintLayoutService.Load();
        // Invariant culture writes 12.5 as "12.5", which is the only form Parse reads back,
        // whatever the user's regional settings.
        DateX.Text = layout.DateXMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DateY.Text = layout.DateYMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PayeeX.Text = layout.PayeeXMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PayeeY.Text = layout.PayeeYMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AmtWordsX.Text = layout.AmountWordsXMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AmtWordsY.Text = layout.AmountWordsYMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AmtFigX.Text = layout.AmountFiguresXMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AmtFigY.Text = layout.AmountFiguresYMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AcPayeeX.Text = layout.AcPayeeOnlyXMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AcPayeeY.Text = layout.AcPayeeOnlyYMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PageW.Text = layout.PageWidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PageH.Text = layout.PageHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LoadLeaf(bool resetAmount)
    {
        var instrument = Current;
        if (instrument == null)
        {
            // With no cheque, the fields are cleared only on a reset, so typed entries survive
            // other calls.
            if (resetAmount) { PreviewPayee.Text = ""; PreviewAmount.Text = ""; PreviewDate.Text = ""; PreviewWords.Text = ""; }
            UpdateLeafLabel();
            return;
        }
        // Payee and date are always reloaded, while the amount and words are only replaced when
        // resetAmount is true.
        PreviewPayee.Text = RecordedPayee(instrument);
        PreviewDate.Text = instrument.ChequeDate.ToString("dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
        if (resetAmount)
        {
            // "N2" uses the current culture, so 1234.5 may show as "1,234.50". The parsers here
            // use CurrentCulture with NumberStyles.Number, which accepts those group separators,
            // so the text parses back to the same value.
            PreviewAmount.Text = IsBlank || instrument.Amount <= 0
                ? ""
                : instrument.Amount.ToString("N2");
            PreviewWords.Text = IsBlank || instrument.Amount <= 0
                ? ""
                : AmountToWords.Convert(instrument.Amount);
        }
        UpdateLeafLabel();
    }

    /// <summary>
    /// FavouringName takes priority over PartyName. When both are missing the result is an empty
    /// string, which Print_Click treats as nothing to compare.
    /// </summary>
    private static string RecordedPayee(ChequeInstrument instrument)
        => !string.IsNullOrWhiteSpace(instrument.FavouringName)
            ? instrument.FavouringName
            : instrument.PartyName ?? "";

    private void Amount_Changed(object sender, TextChangedEventArgs e)
    {
        // Guards against TextChanged firing during InitializeComponent before PreviewWords exists.
        if (PreviewWords == null) return;
        // Unparsable, zero or negative amounts clear the words rather than leaving stale text.
        PreviewWords.Text = decimal.TryParse(PreviewAmount.Text,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture,
            out var value) && value > 0
                ? AmountToWords.Convert(value) : "";
    }

    private void Preview_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// Only InvalidOperationException is caught. Parse, the layout check and AddText's fit check
    /// all report problems that way, so the preview is removed and the message shown in its place.
    /// </summary>
    private void UpdatePreview()
    {
        try
        {
            var layout = ReadLayout();
            if (!IsValidLayout(layout))
                throw new InvalidOperationException("Check the leaf dimensions and field positions.");
            PreviewCanvasHost.Content = BuildPrintVisual(layout);
            PreviewStatus.Text = IsBlank
                ? "Blank cheque: only the ticked fields are printed. Feed one leaf at a time."
                : "Full cheque: check the date, name and amount, then print this leaf.";
        }
        catch (InvalidOperationException ex)
        {
            PreviewCanvasHost.Content = null;
            PreviewStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// Starts from the stored settings so values without a text box, such as FontSizePt, keep their
    /// saved values. Each box then overrides its field, and Parse throws on bad text instead of
    /// falling back.
    /// </summary>
    private ChequePrintLayoutSettings ReadLayout()
    {
        var layout = ChequePrintLayoutService.Load();
        layout.DateXMm = Parse(DateX.Text, layout.DateXMm);
        layout.DateYMm = Parse(DateY.Text, layout.DateYMm);
        layout.PayeeXMm = Parse(PayeeX.Text, layout.PayeeXMm);
        layout.PayeeYMm = Parse(PayeeY.Text, layout.PayeeYMm);
        layout.AmountWordsXMm = Parse(AmtWordsX.Text, layout.AmountWordsXMm);
        layout.AmountWordsYMm = Parse(AmtWordsY.Text, layout.AmountWordsYMm);
        layout.AmountFiguresXMm = Parse(AmtFigX.Text, layout.AmountFiguresXMm);
        layout.AmountFiguresYMm = Parse(AmtFigY.Text, layout.AmountFiguresYMm);
        layout.AcPayeeOnlyXMm = Parse(AcPayeeX.Text, layout.AcPayeeOnlyXMm);
        layout.AcPayeeOnlyYMm = Parse(AcPayeeY.Text, layout.AcPayeeOnlyYMm);
        layout.PageWidthMm = Parse(PageW.Text, layout.PageWidthMm);
        layout.PageHeightMm = Parse(PageH.Text, layout.PageHeightMm);
        return layout;
    }

    private void SaveLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var layout = ReadLayout();
            // The same bounds used for the preview are enforced before anything is written.
            if (!IsValidLayout(layout))
                throw new InvalidOperationException(
                    "Leaf size or a field position is outside the printable cheque area.");
            ChequePrintLayoutService.Save(layout);
            MessageBox.Show("Alignment saved for this computer.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Checks run in order: layout, name, date, amount, stored-cheque match. Only then is the
    /// printer dialog shown, so a bad leaf never reaches the printer.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var layout = ReadLayout();
            if (!IsValidLayout(layout))
            {
                MessageBox.Show("Check leaf size and field positions (millimetres from top-left).", Title);
                return;
            }
            if (string.IsNullOrWhiteSpace(PreviewPayee.Text))
            {
                MessageBox.Show("Enter the name to print on the cheque.", Title);
                return;
            }
            // The date format is enforced only when the date will actually print.
            if (PrintsDate && !DateTime.TryParseExact(PreviewDate.Text, "dd/MM/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
            {
                MessageBox.Show("Enter the date as dd/MM/yyyy, or leave Print date unticked.", Title);
                return;
            }
            // Stays 0 when the amount is not printed. The stored-amount comparison below runs only
            // in full mode, where PrintsAmount is true, so value has always been parsed there.
            decimal value = 0;
            if (PrintsAmount && (!decimal.TryParse(PreviewAmount.Text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out value) || value <= 0))
            {
                MessageBox.Show("Enter the amount, or leave Print amount unticked.", Title);
                return;
            }
            var instrument = Current;
            if (instrument != null)
            {
                // The name check applies in both modes. It ignores case and surrounding spaces and
                // is skipped when the stored cheque has no name.
                var expected = RecordedPayee(instrument);
                if (!string.IsNullOrWhiteSpace(expected) &&
                    !string.Equals(PreviewPayee.Text.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The name differs from the saved cheque. Update the register first.");
                // Decimal equality ignores scale, so a typed "1,500.00" matches a stored 1500. The
                // date, however, must match the dd/MM/yyyy string exactly.
                if (!IsBlank && (PreviewDate.Text.Trim() != instrument.ChequeDate.ToString("dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture)
                    || value != instrument.Amount))
                    throw new InvalidOperationException(
                        "A full cheque must match the saved date and amount. Update the register first, " +
                        "or choose Blank cheque when this leaf should show the name only.");
            }

            // The visual is built before the printer dialog so fit errors from AddText surface
            // first; the catch below shows them.
            var printVisual = BuildPrintVisual(layout);
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            // Canvas sizes and PrintableArea are both in 1/96-inch units. For example, a 203 mm
            // leaf is about 767.2 units wide.
            if (printVisual.Width > dialog.PrintableAreaWidth ||
                printVisual.Height > dialog.PrintableAreaHeight)
            {
                var proceed = MessageBox.Show(
                    "The selected printer's imageable area is smaller than the configured leaf. " +
                    "The print could be clipped. Continue only after a plain-paper alignment test?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (proceed != MessageBoxResult.Yes) return;
            }
            // The canvas is not hosted in any window, so it must be measured and arranged by hand
            // or it would print with no layout.
            printVisual.Measure(new Size(printVisual.Width, printVisual.Height));
            printVisual.Arrange(new Rect(0, 0, printVisual.Width, printVisual.Height));
            printVisual.UpdateLayout();
            dialog.PrintVisual(printVisual, "Cheque " + instrument?.ChequeNo);

            // Only cheques with a positive Id are counted. Typed-in cheques and unsaved ones are
            // skipped.
            if (instrument != null && instrument.Id > 0)
            {
                ObtaVex.Services.DocumentPrintCountService.TryIncrement(
                    nameof(ChequeInstrument), instrument.Id, instrument.ChequeNo);
            }

            // Advances to the next leaf after a print. On the last leaf the index stays put, so
            // pressing Print again reprints the same cheque.
            if (_index < _queue.Count - 1)
            {
                _index++;
                // resetAmount false reloads the payee and date for the next cheque but keeps the
                // amount and words already in the boxes.
                LoadLeaf(resetAmount: false);
                UpdatePreview();
                PreviewStatus.Text = "Leaf printed. Put the next cheque in the printer, then print this leaf.";
            }
            else if (_queue.Count > 1)
            {
                PreviewStatus.Text = "Last leaf printed.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Allowed ranges: page width 100–300 mm, height 50–200 mm, font 6–20 pt, and each field's
    /// top-left corner inside the page. How far the text runs is checked later in AddText.
    /// </summary>
    private static bool IsValidLayout(ChequePrintLayoutSettings layout)
    {
        static bool ValidX(double value, double pageWidth) => double.IsFinite(value)
            && value >= 0 && value < pageWidth;
        static bool ValidY(double value, double pageHeight) => double.IsFinite(value)
            && value >= 0 && value < pageHeight;
        return layout.PageWidthMm is >= 100 and <= 300
            && layout.PageHeightMm is >= 50 and <= 200
            && layout.FontSizePt is >= 6 and <= 20
            && new[]
            {
                layout.DateXMm, layout.PayeeXMm, layout.AmountWordsXMm,
                layout.AmountFiguresXMm, layout.AcPayeeOnlyXMm
            }.All(x => ValidX(x, layout.PageWidthMm))
            && new[]
            {
                layout.DateYMm, layout.PayeeYMm, layout.AmountWordsYMm,
                layout.AmountFiguresYMm, layout.AcPayeeOnlyYMm
            }.All(y => ValidY(y, layout.PageHeightMm));
    }

    private Canvas BuildPrintVisual(ChequePrintLayoutSettings layout)
    {
        Canvas canvas = new()
        {
            Width = MillimetresToDevice(layout.PageWidthMm),
            Height = MillimetresToDevice(layout.PageHeightMm),
            Background = System.Windows.Media.Brushes.White
        };

        if (PrintsDate)
            AddText(canvas, PreviewDate.Text.Trim(), layout.DateXMm, layout.DateYMm, layout);
        AddText(canvas, PreviewPayee.Text.Trim(), layout.PayeeXMm, layout.PayeeYMm, layout);
        if (PrintsAcPayeeOnly)
            AddText(canvas, AcPayeeOnlyText, layout.AcPayeeOnlyXMm, layout.AcPayeeOnlyYMm, layout);
        if (PrintsAmount)
        {
            // Words run up to 5 mm short of the figures field, or of the page edge when the
            // figures are left of the words. For example, words at 20 mm and figures at 150 mm
            // leave 125 mm.
            var wordsWidth = layout.AmountFiguresXMm > layout.AmountWordsXMm
                ? layout.AmountFiguresXMm - layout.AmountWordsXMm - 5
                : layout.PageWidthMm - layout.AmountWordsXMm - 5;
            // A space of 10 mm or less is rejected as too narrow to hold the words.
            if (wordsWidth <= 10)
                throw new InvalidOperationException(
                    "Move the amount-in-words field away from the figures field.");
            AddText(canvas, PreviewWords.Text, layout.AmountWordsXMm, layout.AmountWordsYMm, layout, wordsWidth);
            // The figures are reformatted from the parsed amount, so the printed text is
            // consistent even if the box held extra spaces.
            if (decimal.TryParse(PreviewAmount.Text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var amount) && amount > 0)
                AddText(canvas, amount.ToString("N2"),
                    layout.AmountFiguresXMm, layout.AmountFiguresYMm, layout);
        }
        return canvas;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float means a comma decimal such as "12,5" fails. NaN
    /// and infinity are also rejected, and fallback appears only in the error message.
    /// </summary>
    private static double Parse(string text, double fallback)
    {
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value))
        {
            throw new InvalidOperationException(
                $"Enter a valid millimetre position (for example {fallback.ToString(System.Globalization.CultureInfo.InvariantCulture)}).");
        }
        return value;
    }

    /// <summary>
    /// There are 96 units per inch and 25.4 mm per inch, so 25.4 mm becomes 96 units.
    /// </summary>
    internal static double MillimetresToDevice(double mm) => mm * 96.0 / 25.4;

    private static void AddText(Canvas canvas, string text, double xMm, double yMm,
        ChequePrintLayoutSettings layout, double? widthMm = null)
    {
        // Empty fields are left off the canvas without failing, so an unfilled preview still
        // draws.
        if (string.IsNullOrWhiteSpace(text)) return;
        // Points convert at 96/72, so 12 pt becomes 16 units.
        TextBlock block = new()
        {
            Text = text,
            FontSize = layout.FontSizePt * 96.0 / 72.0,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            TextWrapping = widthMm.HasValue
                ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        if (widthMm.HasValue) block.Width = MillimetresToDevice(widthMm.Value);
        // Width is constrained only for the wrapped amount-in-words block, so its measured height
        // reflects the wrapping.
        block.Measure(new System.Windows.Size(widthMm.HasValue
            ? MillimetresToDevice(widthMm.Value) : double.PositiveInfinity,
            double.PositiveInfinity));
        // Text may overshoot the page by at most half a unit. Wrapped words taller than three
        // times the font size are rejected as too many lines for the field.
        if (MillimetresToDevice(xMm) + block.DesiredSize.Width > canvas.Width + 0.5
            || MillimetresToDevice(yMm) + block.DesiredSize.Height > canvas.Height + 0.5
            || (widthMm.HasValue && block.DesiredSize.Height > block.FontSize * 3))
        {
            throw new InvalidOperationException(
                $"'{text}' does not fit on the leaf at the current layout/font size.");
        }
        Canvas.SetLeft(block, MillimetresToDevice(xMm));
        Canvas.SetTop(block, MillimetresToDevice(yMm));
        canvas.Children.Add(block);
    }

    /// <summary>
    /// Closing ends the modal ShowDialog call in ShowQueue.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
