/*
 * Provides the template designer's editing support: canvas resize handles, preview sizing, the
 * property panels for the selected element and band, keyboard nudging, and undo/redo. Edits flow
 * one way: a drag or key first calls PushUndo, then changes the model in millimetres, then redraws
 * the canvas, refreshes the property panel and marks the document modified. Undo history stores
 * whole snapshots: the manifest and layout as JSON, plus copies of the asset bytes. The _loading
 * and _restoringHistory flags stop panel refreshes and snapshot restores from syncing the manifest
 * or recording new history.
 */
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ObtaVex.Printing.Contracts;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGridCell = System.Windows.Controls.DataGridCell;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;

namespace ObtaVex.PrintStudio;

public partial class MainWindow : Window
{
    private Thumb CreateResizeHandle(Canvas canvas, PrintLayoutBand band, PrintLayoutElement element)
    {
        var handle = new Thumb
        {
            Width = 12,
            Height = 12,
            Background = Brushes.DodgerBlue,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.SizeNWSE,
            ToolTip = "Drag to resize"
        };
        // The 12 px handle is centred on the element's bottom-right corner by subtracting half its
        // size, and kept at least 1 px inside the canvas.
        Canvas.SetLeft(handle, Math.Max(1, PreviewX(element.LeftMm + element.WidthMm) - 6));
        Canvas.SetTop(handle, Math.Max(1, PreviewY(element.TopMm + element.HeightMm) - 6));
        // One snapshot is taken per drag, before the first size change, so a single undo reverts
        // the whole drag.
        handle.DragStarted += (_, _) => PushUndo();
        handle.DragDelta += (_, e) =>
        {
            // The pixel change is turned into millimetres by dividing by Scale, then snapped to
            // half millimetres with a 1 mm floor. For example, 3.3 mm becomes 3.5 mm, and a
            // negative result becomes 1.
            element.WidthMm = Math.Max(1, Snap(element.WidthMm + (decimal)e.HorizontalChange / (decimal)Scale));
            element.HeightMm = Math.Max(1, Snap(element.HeightMm + (decimal)e.VerticalChange / (decimal)Scale));
            RefreshCanvas();
            ShowSelectedElement();
        };
        handle.DragCompleted += (_, _) => SetDirty(true);
        return handle;
    }

    /// <summary>
    /// Converts a template font size into preview units: it scales by Scale and divides by a fixed
    /// constant, with a floor of 1.
    /// </summary>
    private double PreviewFontSize(decimal fontSize) =>
        Math.Max(1, (double)fontSize * Scale / 3.7795275590551185);

    /// <summary>
    /// Text-like elements (fields, text, barcodes) in the header, items, totals and footer bands
    /// are drawn at least 1.35 times their preview font size tall, so short boxes still show their
    /// text. Other elements use their scaled height, with a 2 px minimum.
    /// </summary>
    private double PreviewElementHeight(PrintLayoutBand band, PrintLayoutElement element)
    {
        var height = Math.Max(2, (double)element.HeightMm * Scale);
        if ((element.Type is PrintElementType.Field or PrintElementType.Text or PrintElementType.Barcode)
            && band.Type is PrintBandType.Header or PrintBandType.Items or PrintBandType.Totals or PrintBandType.Footer)
        {
            return Math.Max(height, PreviewFontSize(element.Style.FontSize) * 1.35);
        }

        return height;
    }

    /// <summary>
    /// Only the header row of visible columns is drawn. A column with a font size of zero or less,
    /// or a blank font family, takes the element's style value instead.
    /// </summary>
    private FrameworkElement CreateTablePreview(PrintLayoutElement element)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var column in element.Columns.Where(column => column.Visible))
        {
            var columnFontSize = column.FontSize > 0 ? column.FontSize : element.Style.FontSize;
            var fontFamily = string.IsNullOrWhiteSpace(column.FontFamily) ? element.Style.FontFamily : column.FontFamily;
            panel.Children.Add(new TextBlock
            {
                Text = column.Header,
                Width = Math.Max(8, (double)column.WidthMm * Scale),
                FontFamily = new System.Windows.Media.FontFamily(fontFamily),
                FontSize = PreviewFontSize(columnFontSize),
                FontWeight = FontWeights.Bold,
                TextAlignment = column.HorizontalAlignment switch
                {
                    "Center" => System.Windows.TextAlignment.Center,
                    "Right" => System.Windows.TextAlignment.Right,
                    _ => System.Windows.TextAlignment.Left
                },
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.Black
            });
        }
        // With no visible columns, a placeholder label keeps the element visible and selectable on
        // the canvas.
        if (panel.Children.Count == 0) panel.Children.Add(new TextBlock { Text = "Item table", FontSize = PreviewFontSize(element.Style.FontSize), Margin = new Thickness(3) });
        return panel;
    }

    /// <summary>
    /// Returns false, leaving an empty image, when the path is blank, the asset is missing, or the
    /// bytes cannot be decoded.
    /// </summary>
    private bool TryCreateAssetImage(string assetPath, out System.Windows.Controls.Image image)
    {
        image = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
        if (string.IsNullOrWhiteSpace(assetPath) || !_assets.TryGetValue(assetPath, out var bytes)) return false;
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after the
            // using block disposes the MemoryStream. Freeze then makes it immutable.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses colour text such as a named colour or a hex value. Null, unparsable or non-brush
    /// results all fall back to the given brush.
    /// </summary>
    private static Brush TryBrush(string value, Brush fallback)
    {
        try { return new BrushConverter().ConvertFromString(value ?? string.Empty) as Brush ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// While _loading is set, SyncManifestFromEditor and PushUndo return at once, so filling the
    /// controls here neither rewrites the manifest nor records history.
    /// </summary>
    private void ShowSelectedElement()
    {
        _loading = true;
        try
        {
            bool hasSelection = _selectedElement is not null;
            NoSelectionText.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
            ElementPropertiesPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            // With nothing selected, only the "no selection" text is shown and the remaining
            // fields keep their old values.
            if (!hasSelection) return;
            var element = _selectedElement!;
            ElementNameText.Text = element.Name;
            ElementTypeText.Text = element.Type.ToString();
            ElementBindingCombo.SelectedValue = element.Binding;
            ElementBindingCombo.Text = element.Binding ?? string.Empty;
            ElementTextText.Text = element.Text ?? string.Empty;
            // Invariant culture keeps the decimal point stable, so TryDecimal's first attempt can
            // read the text back. The 0.## format drops trailing zeros, so 12.50 shows as 12.5.
            ElementLeftText.Text = element.LeftMm.ToString("0.##", CultureInfo.InvariantCulture);
            ElementTopText.Text = element.TopMm.ToString("0.##", CultureInfo.InvariantCulture);
            ElementWidthText.Text = element.WidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            ElementHeightText.Text = element.HeightMm.ToString("0.##", CultureInfo.InvariantCulture);
            ElementFormatText.Text = element.Format ?? string.Empty;
            ElementFontSizeText.Text = element.Style.FontSize.ToString("0.##", CultureInfo.InvariantCulture);
            ElementFontFamilyCombo.Text = element.Style.FontFamily;
            ElementAlignmentCombo.SelectedItem = element.Style.HorizontalAlignment;
            ElementForegroundText.Text = element.Style.Foreground;
            ElementBoldCheck.IsChecked = element.Style.Bold;
            ElementWrapCheck.IsChecked = element.Style.Wrap;
            ElementHideEmptyCheck.IsChecked = element.Style.HideWhenEmpty;
            TablePropertiesPanel.Visibility = element.Type == PrintElementType.Table ? Visibility.Visible : Visibility.Collapsed;
            // The columns grid is rebound every time, so it always lists the current element's
            // columns, or nothing when the element is not a table.
            RefreshTableColumns();
            ShowSelectedColumn();
        }
        finally { _loading = false; }
    }

    private void ShowSelectedBand()
    {
        _loading = true;
        try
        {
            BandNameText.Text = _selectedBand?.Name ?? string.Empty;
            BandTypeCombo.SelectedItem = _selectedBand?.Type;
            // Each field is cleared or unchecked when no band is selected.
            BandHeightText.Text = _selectedBand?.HeightMm.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
            BandRepeatCheck.IsChecked = _selectedBand?.RepeatOnEveryPage ?? false;
        }
        finally { _loading = false; }
    }

    private void RefreshTableColumns()
    {
        // The grid can still be null while the window is being built.
        if (TableColumnsGrid is null) return;
        // The grid is reset to null before rebinding, which forces it to reload even when the same
        // collection is assigned again.
        TableColumnsGrid.ItemsSource = null;
        if (_selectedElement?.Type == PrintElementType.Table) TableColumnsGrid.ItemsSource = _selectedElement.Columns;
    }

    private void SyncManifestFromEditor()
    {
        // TemplateNameText being null means the controls are not built yet.
        if (_loading || TemplateNameText is null) return;
        _manifest.Name = TemplateNameText.Text.Trim();
        _manifest.Description = TemplateDescriptionText.Text.Trim();
        // Unparsable or non-positive text leaves the previous value in place. The same rule
        // applies to the combos and the margin fields.
        if (int.TryParse(TemplateVersionText.Text, out var version) && version > 0) _manifest.TemplateVersion = version;
        if (DocumentTypeCombo.SelectedItem is PrintDocumentType documentType) _manifest.DocumentTypes = [documentType];
        if (TradeModeCombo.SelectedItem is PrintTradeMode tradeMode) _manifest.TradeMode = tradeMode;
        if (PaperSizeCombo.SelectedItem is PrintPaperSize size) _manifest.Page.Size = size;
        if (OrientationCombo.SelectedItem is PrintOrientation orientation) _manifest.Page.Orientation = orientation;
        if (PagePortionCombo.SelectedItem is PrintPagePortion portion) _manifest.Page.Portion = portion;
        // Negative margins are clamped to 0 rather than rejected.
        if (TryDecimal(MarginLeftText.Text, out var left)) _manifest.Page.MarginLeftMm = Math.Max(0, left);
        if (TryDecimal(MarginTopText.Text, out var top)) _manifest.Page.MarginTopMm = Math.Max(0, top);
        if (TryDecimal(MarginRightText.Text, out var right)) _manifest.Page.MarginRightMm = Math.Max(0, right);
        if (TryDecimal(MarginBottomText.Text, out var bottom)) _manifest.Page.MarginBottomMm = Math.Max(0, bottom);
        // A blank, invalid or non-positive custom size is stored as null. GetPaperDimensions then
        // falls back to 210 × 297 mm.
        _manifest.Page.CustomWidthMm = TryDecimal(CustomWidthText.Text, out var width) && width > 0 ? width : null;
        _manifest.Page.CustomHeightMm = TryDecimal(CustomHeightText.Text, out var height) && height > 0 ? height : null;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Save, undo and redo are checked before the focus test, so they work even while typing in
        // a text box.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S) { Save_Click(sender, e); e.Handled = true; return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z) { Undo_Click(sender, e); e.Handled = true; return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y) { Redo_Click(sender, e); e.Handled = true; return; }
        // Delete and arrow keys are left to the focused text box, combo box or grid cell, so they
        // are not taken over while the user is typing.
        if (_selectedElement is null || IsEditingInput(Keyboard.FocusedElement)) return;
        if (e.Key == Key.Delete) { DeleteElement_Click(sender, e); e.Handled = true; return; }
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
        PushUndo();
        // Ctrl makes arrow moves finer: 0.1 mm instead of 0.5 mm. Shift turns the move into a
        // resize, so Ctrl+Shift+Right widens the element by 0.1 mm. Unlike dragging, these values
        // are not snapped.
        var increment = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1m : 0.5m;
        var horizontal = e.Key == Key.Left ? -increment : e.Key == Key.Right ? increment : 0;
        var vertical = e.Key == Key.Up ? -increment : e.Key == Key.Down ? increment : 0;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            _selectedElement.WidthMm = Math.Max(1, _selectedElement.WidthMm + horizontal);
            _selectedElement.HeightMm = Math.Max(1, _selectedElement.HeightMm + vertical);
        }
        else
        {
            // The left and top positions are clamped at 0, and width and height at 1 mm.
            _selectedElement.LeftMm = Math.Max(0, _selectedElement.LeftMm + horizontal);
            _selectedElement.TopMm = Math.Max(0, _selectedElement.TopMm + vertical);
        }
        RefreshCanvas();
        ShowSelectedElement();
        SetDirty(true);
        e.Handled = true;
    }

    private static bool IsEditingInput(IInputElement? focused) =>
        focused is TextBoxBase or ComboBox or DataGridCell;

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the redo stack before the older one is restored, so Redo can
        // return to it.
        _redo.Push(CaptureState());
        RestoreState(_undo.Pop());
        StatusText.Text = "Undid the last designer change.";
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_redo.Count == 0) return;
        _undo.Push(CaptureState());
        RestoreState(_redo.Pop());
        StatusText.Text = "Redid the designer change.";
    }

    private void PushUndo()
    {
        // Returns early during panel refreshes and history restores, so those do not add snapshots
        // or clear redo.
        if (_loading || _restoringHistory) return;
        var state = CaptureState();
        // A snapshot equal to the top of the stack is skipped. This keeps a click without a real
        // change from adding an empty undo step.
        if (_undo.Count == 0 || !StatesEqual(_undo.Peek(), state)) _undo.Push(state);
        // The count can exceed 100 by only one. Take(100) enumerates from the newest entry, and
        // Reverse restores oldest-first push order, so the oldest snapshot is the one dropped.
        if (_undo.Count > 100)
        {
            var states = _undo.Take(100).Reverse().ToArray();
            _undo.Clear();
            foreach (var retained in states) _undo.Push(retained);
        }
        // Any new edit invalidates the redo branch.
        _redo.Clear();
    }

    /// <summary>
    /// Serialising to JSON and copying each asset's bytes makes the snapshot independent of later
    /// edits to the live model.
    /// </summary>
    private EditorState CaptureState()
    {
        var options = PrintTemplateJson.CreateOptions(false);
        return new EditorState(
            JsonSerializer.Serialize(_manifest, options),
            JsonSerializer.Serialize(_layout, options),
            _assets.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase),
            _selectedBand?.Id,
            _selectedElement?.Id);
    }

    private void RestoreState(EditorState state)
    {
        _restoringHistory = true;
        try
        {
            var options = PrintTemplateJson.CreateOptions(false);
            _manifest = JsonSerializer.Deserialize<PrintTemplateManifest>(state.ManifestJson, options) ?? new PrintTemplateManifest();
            _layout = JsonSerializer.Deserialize<PrintTemplateLayout>(state.LayoutJson, options) ?? new PrintTemplateLayout();
            // The restored dictionary is copied again, so later edits cannot change the snapshot
            // still held in history.
            _assets = state.Assets.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            // Selection is restored by Id. If the band no longer exists, the first band is
            // selected. If the element no longer exists, nothing is selected.
            _selectedBand = _layout.Bands.FirstOrDefault(band => band.Id == state.SelectedBandId) ?? _layout.Bands.FirstOrDefault();
            _selectedElement = _selectedBand?.Elements.FirstOrDefault(element => element.Id == state.SelectedElementId);
            LoadEditorFromModel();
            // The document is marked modified even if the restored state matches the saved file.
            SetDirty(true);
        }
        finally { _restoringHistory = false; }
    }

    /// <summary>
    /// Compares the assets by count, then key by key and byte by byte. The lookup on the right uses
    /// that dictionary's own comparer, which is ordinal-ignore-case for every snapshot made by
    /// CaptureState.
    /// </summary>
    private static bool StatesEqual(EditorState left, EditorState right) =>
        left.ManifestJson == right.ManifestJson &&
        left.LayoutJson == right.LayoutJson &&
        left.Assets.Count == right.Assets.Count &&
        left.Assets.All(pair => right.Assets.TryGetValue(pair.Key, out var bytes) && pair.Value.AsSpan().SequenceEqual(bytes));

    private void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private void SetDirty(bool dirty = true)
    {
        _dirty = dirty;
        UpdateDocumentStatus();
    }

    private void UpdateDocumentStatus()
    {
        // Only the file name is shown, not the full path.
        var name = string.IsNullOrWhiteSpace(_openedPath) ? "Unsaved template" : System.IO.Path.GetFileName(_openedPath);
        DocumentStatusText.Text = name + (_dirty ? " • Modified" : string.Empty);
    }

    /// <summary>
    /// Returns true without asking when nothing is modified.
    /// </summary>
    private bool ConfirmDiscardChanges() =>
        !_dirty || MessageBox.Show("Discard the unsaved template changes?", "Print Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled when the user declines to discard changes.
        if (!ConfirmDiscardChanges()) e.Cancel = true;
        base.OnClosing(e);
    }

    // ------------------------------------------------------------------
    // Model and geometry helpers.
    // ------------------------------------------------------------------
    private static PrintLayoutElement FieldElement(string name, string binding, decimal left, decimal top, decimal width, decimal height, decimal fontSize = 8, bool bold = false, string? format = null) =>
        new() { Name = name, Type = PrintElementType.Field, Binding = binding, LeftMm = left, TopMm = top, WidthMm = width, HeightMm = height, Format = format, Style = new PrintElementStyle { FontSize = fontSize, Bold = bold } };

    /// <summary>
    /// Alignment is stored as text. CreateTablePreview recognises "Center" and "Right" and treats
    /// any other value as left.
    /// </summary>
    private static PrintTableColumn TableColumn(string header, string binding, decimal width, string alignment = "Left", string? format = null) =>
        new() { Header = header, Binding = binding, WidthMm = width, HorizontalAlignment = alignment, Format = format };

    /// <summary>
    /// Places a new element 1 mm below the lowest bottom edge in the band, snapped to half
    /// millimetres. For example, elements ending at 12.3 mm give 13.3, which snaps to 13.5. An
    /// empty or missing band starts at 2 mm.
    /// </summary>
    private static decimal NextElementTop(PrintLayoutBand? band) => band is null || band.Elements.Count == 0 ? 2 : Snap(band.Elements.Max(element => element.TopMm + element.HeightMm) + 1);

    /// <summary>
    /// For example, A4 landscape with 10 mm left and right margins gives 297 − 20 = 277 mm. Results
    /// below 20 mm are raised to 20.
    /// </summary>
    private static decimal GetContentWidthMm(PrintPageDefinition page)
    {
        var (width, height) = GetPaperDimensions(page);
        if (page.Orientation == PrintOrientation.Landscape) (width, height) = (height, width);
        return Math.Max(20, width - page.MarginLeftMm - page.MarginRightMm);
    }

    private static decimal GetPageHeightMm(PrintPageDefinition page)
    {
        var (width, height) = GetPaperDimensions(page);
        if (page.Orientation == PrintOrientation.Landscape) (width, height) = (height, width);
        // The half-page check runs after the landscape swap. Any A4 half page, portrait or
        // landscape, is therefore 148.5 mm high, and other sizes ignore Portion.
        if (page.Portion == PrintPagePortion.HalfPage && page.Size == PrintPaperSize.A4) return 148.5m;
        return height;
    }

    private static (decimal WidthMm, decimal HeightMm) GetPaperDimensions(PrintPageDefinition page) => page.Size switch
    {
        PrintPaperSize.A4 => (210m, 297m),
        PrintPaperSize.A5 => (148m, 210m),
        PrintPaperSize.Letter => (215.9m, 279.4m),
        PrintPaperSize.Legal => (215.9m, 355.6m),
        PrintPaperSize.Thermal58Mm => (58m, 500m),
        PrintPaperSize.Thermal80Mm => (80m, 500m),
        PrintPaperSize.Custom => (page.CustomWidthMm ?? 210m, page.CustomHeightMm ?? 297m),
        _ => (210m, 297m)
    };

    /// <summary>
    /// Rounds to the nearest 0.5 using banker's rounding. For example, 1.25 doubles to 2.5, rounds
    /// to 2, and gives 1.0, while 1.75 gives 2.0.
    /// </summary>
    private static decimal Snap(decimal value) => Math.Round(value * 2m, 0) / 2m;

    /// <summary>
    /// Invariant culture is tried first, with group separators disallowed. "12.5" parses directly,
    /// while "1,5" fails there and is retried in the current culture, where a comma decimal
    /// separator reads it as 1.5.
    /// </summary>
    private static bool TryDecimal(string value, out decimal result) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) ||
        decimal.TryParse(value, System.Globalization.NumberStyles.Number, CultureInfo.CurrentCulture, out result);
}
