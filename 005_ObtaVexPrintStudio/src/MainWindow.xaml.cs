/*
 * Drag-and-drop and sample-import handlers for the print layout designer. Bands in BandsList are
 * reordered by dragging. Fields from FieldsList are dropped onto a band canvas or an item table,
 * and single PNG/JPEG files become image elements. The sample wizard replaces the whole layout and
 * sets up a guide picture or word list behind the page. The handlers share the selected band and
 * element, call PushUndo before changing the model, then refresh the view, mark the layout dirty
 * and write a hint to StatusText.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public partial class MainWindow : Window
{
    // Bands can be dragged between rows to change the section order.
    private Point? _bandDragStart;
    private PrintLayoutBand? _bandDragBand;
    private ImageSource? _sampleGuide;
    private bool _sampleGuideHidden;

    private void BandsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Pressing on empty list space leaves _bandDragBand null, so the move handler never starts
        // a drag.
        _bandDragStart = e.GetPosition(BandsList);
        _bandDragBand = (BandsList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as PrintLayoutBand;
    }

    private void BandsList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Drag state is cleared before DoDragDrop, which blocks until the drop ends, so later
        // mouse moves cannot start a second drag for the same press.
        if (_bandDragStart is null || _bandDragBand is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(BandsList);
        // A drag starts only once the pointer passes the system drag distance on either axis;
        // smaller moves count as a click.
        if (Math.Abs(position.X - _bandDragStart.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _bandDragStart.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var band = _bandDragBand;
        _bandDragStart = null;
        _bandDragBand = null;
        DragDrop.DoDragDrop(BandsList, new DataObject(typeof(PrintLayoutBand), band), DragDropEffects.Move);
    }

    private void BandsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _bandDragStart = null; _bandDragBand = null;
    }

    private void BandsList_DragOver(object sender, DragEventArgs e)
    {
        // Only a dragged PrintLayoutBand gets the Move effect; other data keeps the default
        // effect.
        if (e.Data.GetData(typeof(PrintLayoutBand)) is not PrintLayoutBand) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void BandsList_Drop(object sender, DragEventArgs e)
    {
        // A band that is no longer in the current layout is ignored.
        if (e.Data.GetData(typeof(PrintLayoutBand)) is not PrintLayoutBand band || !_layout.Bands.Contains(band)) return;
        var target = (BandsList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as PrintLayoutBand;
        // Dropping below the last row (no target band) moves the band to the end.
        int targetIndex = target is null ? _layout.Bands.Count - 1 : _layout.Bands.IndexOf(target);
        // Dropping a band onto itself ends the drag without adding an undo entry.
        if (targetIndex < 0 || targetIndex == _layout.Bands.IndexOf(band)) { e.Handled = true; return; }
        PushUndo();
        _layout.Bands.Remove(band);
        // The index is taken before removal, so the band lands after a later target and before an
        // earlier one. With bands A,B,C, dropping A on C gives B,C,A; dropping C on A gives C,A,B.
        // Math.Min keeps the index in range after the list shrinks by one.
        _layout.Bands.Insert(Math.Min(targetIndex, _layout.Bands.Count), band);
        _selectedBand = band; _selectedElement = null;
        RefreshAll();
        SetDirty(true);
        StatusText.Text = $"Moved {band.Name}. Band order on the page updated.";
        e.Handled = true;
    }

    private Point? _fieldDragStart;
    private PrintFieldDefinition? _fieldDragField;
    private string? _lastTemplateFolder;
    private string? _protectedSourcePath;
    private PrintLayoutElement? _selectedElement;
    private PrintLayoutBand? _selectedBand;
    private byte[]? _thumbnail;
    private string? _openedPath;
    private bool _loading;
    private bool _dirty;
    private Point? _dragStart;
    private decimal _dragLeft;
    private decimal _dragTop;
    private decimal _dragWidth;
    private decimal _dragHeight;
    private bool _restoringHistory;

    // Fields are dragged out of the list onto the page.
    private void FieldsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _fieldDragStart = e.GetPosition(FieldsList);
        _fieldDragField = (FieldsList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as PrintFieldDefinition;
    }

    private void FieldsList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_fieldDragStart is null || _fieldDragField is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(FieldsList);
        if (Math.Abs(position.X - _fieldDragStart.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _fieldDragStart.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var field = _fieldDragField;
        _fieldDragStart = null;
        _fieldDragField = null;
        DragDrop.DoDragDrop(FieldsList, new DataObject(typeof(PrintFieldDefinition), field), DragDropEffects.Copy);
    }

    private void FieldsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _fieldDragStart = null;
        _fieldDragField = null;
    }

    private static PrintFieldDefinition? DraggedField(DragEventArgs e) => e.Data.GetData(typeof(PrintFieldDefinition)) as PrintFieldDefinition;

    /// <summary>
    /// Matches only when exactly one file is dropped; several files or non-file data give a null
    /// path and false.
    /// </summary>
    private static bool IsDroppedImage(DragEventArgs e, out string path)
    {
        path = (e.Data.GetData(DataFormats.FileDrop) as string[])?.Length == 1
            ? ((string[])e.Data.GetData(DataFormats.FileDrop)!)[0]
            : null!;
        return path is not null && IsSupportedImageFile(path);
    }

    private static bool IsSupportedImageFile(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg";
    }

    private void BandDragOver(object sender, DragEventArgs e)
    {
        var field = DraggedField(e);
        // Data that is neither a field nor an image file is left unhandled. Item fields are still
        // handled here but get no effect, so the band refuses them.
        if (field is null && !IsDroppedImage(e, out _)) return;

        e.Effects = (field is { IsLineField: false }) || IsDroppedImage(e, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void BandDrop(Canvas canvas, PrintLayoutBand band, DragEventArgs e)
    {
        var field = DraggedField(e);
        if (field is not null)
        {
            // An item field dropped on a band is not placed; the status line points the user to
            // the table.
            if (field.IsLineField)
                StatusText.Text = "Drag an item field onto the TABLE box to add a column.";
            else
                PlaceField(field, band, e.GetPosition(canvas));
            e.Handled = true;
            return;
        }
        if (IsDroppedImage(e, out var path))
        {
            AddImageFile(path, band, e.GetPosition(canvas));
            e.Handled = true;
        }
    }

    private void TableDragOver(DragEventArgs e)
    {
        var field = DraggedField(e);
        // Only item fields are accepted by a table.
        if (field is not { IsLineField: true }) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void TableDrop(PrintLayoutBand band, PrintLayoutElement table, DragEventArgs e)
    {
        var field = DraggedField(e);
        if (field is not { IsLineField: true }) return;
        AddItemTableColumn(band, table, field);
        e.Handled = true;
    }

    private void PlaceField(PrintFieldDefinition field, PrintLayoutBand band, Point? position = null)
    {
        // Item fields go to the selected table, or else to the band's first table; with no table
        // the user is told to add one.
        if (field.IsLineField)
        {
            // An item field belongs in the item table, not as a loose box floating in a band.
            var table = _selectedElement?.Type == PrintElementType.Table
                ? _selectedElement
                : band.Elements.FirstOrDefault(element => element.Type == PrintElementType.Table);
            if (table is not null)
            {
                AddItemTableColumn(band, table, field);
                return;
            }
            MessageBox.Show(this, "Item fields belong in a table. Select an item table, or add one with '+ Table'.",
                "Add item field", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A new field starts at the drop point. Image fields use a larger default box.
        var contentWidth = GetContentWidthMm(_manifest.Page);
        // Image fields get 30 mm and others 55 mm, capped at content width minus 2 mm but never
        // under 10 mm. With content width 40 mm, a text field is min(55, 38) = 38 mm wide.
        decimal width = Math.Min(field.ValueType == PrintFieldValueType.Image ? 30m : 55m, Math.Max(10m, contentWidth - 2m));
        // The drop point is divided by Scale to get millimetres, then clamped so the box stays
        // within the content width and snapped. Without a drop point the box goes 2 mm from the
        // left, below the band's existing elements.
        decimal left = position is null ? 2m : Snap(Math.Clamp((decimal)(position.Value.X / Scale), 0, Math.Max(0, contentWidth - width)));
        decimal top = position is null ? NextElementTop(band) : Snap(Math.Max(0, (decimal)(position.Value.Y / Scale)));
        _selectedBand = band;
        BandsList.SelectedItem = band;
        var element = new PrintLayoutElement
        {
            Name = field.DisplayName,
            Type = field.ValueType == PrintFieldValueType.Image ? PrintElementType.Image : PrintElementType.Field,
            Binding = field.Path,
            LeftMm = left,
            TopMm = top,
            WidthMm = width,
            HeightMm = field.ValueType == PrintFieldValueType.Image ? 20m : 6m,
            Format = field.ValueType == PrintFieldValueType.Decimal ? "0.00" : field.ValueType == PrintFieldValueType.Date ? "dd-MM-yyyy" : null
        };
        AddElement(element);
        StatusText.Text = $"Added {field.DisplayName}. Drag the box to move it; drag the blue corner to resize.";
    }

    // A field dropped on an item table becomes one of its columns. The widest column is
    // made narrower so the new column fits without changing the table's size.
    private void AddItemTableColumn(PrintLayoutBand band, PrintLayoutElement table, PrintFieldDefinition field)
    {
        if (table.Type != PrintElementType.Table) return;
        // Numeric columns start 16 mm wide and others 21 mm. Only visible columns count toward the
        // width in use. Example: table 100 mm, visible columns 40+30+20 = 90, new numeric column
        // 16 gives a shortfall of 6, so the 40 mm column shrinks to 34.
        decimal newWidth = field.ValueType is PrintFieldValueType.Decimal or PrintFieldValueType.Integer ? 16m : 21m;
        decimal currentWidth = table.Columns.Where(column => column.Visible).Sum(column => column.WidthMm);
        decimal shortfall = Math.Max(0, currentWidth + newWidth - table.WidthMm);
        var widest = table.Columns.Where(column => column.Visible).OrderByDescending(column => column.WidthMm).FirstOrDefault();
        // The column is refused if there is a shortfall and no visible column can lose it while
        // staying at least 10 mm wide.
        if (shortfall > 0 && (widest is null || widest.WidthMm - shortfall < 10))
        {
            MessageBox.Show(this, "No room in the item table. Reduce a column width in Properties first.",
                "Add table column", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        PushUndo();
        if (shortfall > 0) widest!.WidthMm -= shortfall;

        string header = field.DisplayName;
        // Headers are made unique without regard to case, hidden columns included: a second "Qty"
        // becomes "Qty 2", then "Qty 3".
        int number = 2;
        while (table.Columns.Any(column => string.Equals(column.Header, header, StringComparison.OrdinalIgnoreCase)))
            header = $"{field.DisplayName} {number++}";
        var column = new PrintTableColumn
        {
            Header = header,
            Binding = field.Path,
            WidthMm = newWidth,
            HorizontalAlignment = field.ValueType is PrintFieldValueType.Decimal or PrintFieldValueType.Integer ? "Right" : "Left",
            Format = field.ValueType == PrintFieldValueType.Decimal ? "0.##" : null
        };
        table.Columns.Add(column);
        _selectedBand = band;
        _selectedElement = table;
        RefreshAll();
        // The new column is selected after RefreshAll, once the grid is rebuilt.
        TableColumnsGrid.SelectedItem = column;
        SetDirty(true);
        StatusText.Text = $"Added {header} to the item table. Adjust column widths in Properties if needed.";
    }

    private void AddImageFile(string path, PrintLayoutBand? band, Point? position = null)
    {
        if (band is null)
        {
            MessageBox.Show(this, "Select a page section first.", "Add image", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            if (!IsSupportedImageFile(path)) throw new InvalidDataException("Choose a PNG or JPEG image.");
            var file = new FileInfo(path);
            // Files over 5 MB (5 × 1024 × 1024 bytes) are rejected before being read.
            if (file.Length > 5 * 1024 * 1024) throw new InvalidDataException("Select an image smaller than 5 MB.");
            byte[] bytes = File.ReadAllBytes(path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            string baseName = MakeSafeFileName(Path.GetFileNameWithoutExtension(path));
            string assetPath = "assets/" + baseName + extension;
            int suffix = 2;
            while (_assets.ContainsKey(assetPath)) assetPath = $"assets/{baseName}-{suffix++}{extension}";

            PushUndo();
            // A new case-insensitive dictionary is built and swapped in, so the previous
            // dictionary object is left unchanged.
            var assets = _assets.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            assets[assetPath] = bytes;
            _assets = assets;
            _selectedBand = band;
            BandsList.SelectedItem = band;
            var element = new PrintLayoutElement
            {
                Name = Path.GetFileNameWithoutExtension(path), Type = PrintElementType.Image, Properties = { ["asset"] = System.Text.Json.JsonSerializer.SerializeToElement(assetPath) },
                LeftMm = position is null ? 2 : Snap(Math.Clamp((decimal)(position.Value.X / Scale), 0, Math.Max(0,GetContentWidthMm(_manifest.Page)-35))),
                TopMm = position is null ? NextElementTop(band) : Snap(Math.Max(0,(decimal)(position.Value.Y / Scale))),
                WidthMm = 35, HeightMm = 20
            };
            // PushUndo was already called above for this change, so the element is added with
            // recordHistory set to false.
            AddElement(element, recordHistory:false);
            StatusText.Text = "Image added. Drag it to move; drag the blue corner to resize.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, "Add image", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The guide counts as showing when not hidden by the user and there is either a picture or a
    /// word list.
    /// </summary>
    private bool SampleGuideIsShowing => !_sampleGuideHidden && (_sampleGuide is not null || _sampleWords.Count > 0);

    private void FromSample_Click(object sender, RoutedEventArgs e)
    {
        OpenSampleWizard(samplePath: null);
    }

    private void OpenSampleWizard(string? samplePath)
    {
        // The wizard replaces the whole layout, so unsaved changes must be confirmed as
        // discardable first.
        if (!ConfirmDiscardChanges()) return;
        var wizard = new SampleBillWindow(IsRetailInstallation(), samplePath) { Owner = this };
        if (wizard.ShowDialog() != true || wizard.Request is null) return;
        var result = SampleBillFormatBuilder.BuildFromReading(wizard.Request, wizard.Reading);

        // A template starts with the name of its origin so nobody has to retype it.
        if (result.PlacedFromSample && !string.IsNullOrWhiteSpace(wizard.SamplePath))
        {
            // The sample's file name has invalid file-name characters removed, is trimmed and cut
            // to 60 characters; an empty result keeps the built name.
            string suggested = new string(Path.GetFileNameWithoutExtension(wizard.SamplePath)
                .Where(character => !Path.GetInvalidFileNameChars().Contains(character)).ToArray()).Trim();
            if (suggested.Length > 60) suggested = suggested[..60];
            if (suggested.Length > 0) result.Manifest.Name = suggested;
        }

        _manifest = result.Manifest;
        _layout = result.Layout;
        // A sample-built template starts with no assets, thumbnail, saved path or protected
        // source, and with its first band selected.
        _assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        _thumbnail = null;
        _openedPath = null;
        _protectedSourcePath = null;
        _selectedBand = _layout.Bands.FirstOrDefault();
        _selectedElement = null;
        _sampleGuide = wizard.Reading?.RasterBytes is { Length: > 0 } sampleBytes ? TryLoadSampleImage(sampleBytes) : null;
        // Words are kept only when no picture loaded, so the guide shows either the image or the
        // word list, never both.
        _sampleWords = _sampleGuide is null ? wizard.Reading?.Words ?? Array.Empty<SampleBillWord>() : Array.Empty<SampleBillWord>();
        _sampleGuideHidden = false;
        // History is cleared so undo cannot return to the layout that was replaced.
        ClearHistory();
        LoadEditorFromModel();
        SetDirty(true);
        string? note = wizard.Reading?.Note;
        StatusText.Text = string.IsNullOrWhiteSpace(note) ? result.Summary : result.Summary + " " + note;
        // Raster bytes that were read but could not be shown still leave a usable format; the
        // status line says so.
        if (wizard.Reading?.RasterBytes is { Length: > 0 } && _sampleGuide is null)
            StatusText.Text += " The picture could not be shown; the format was still created.";

        // A format placed from a sample is shown in the bill preview straight away.
        if (result.PlacedFromSample)
            new SampleBillPreviewWindow(_manifest, _layout) { Owner = this }.ShowDialog();
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The editor's values are copied into the manifest before validation so the check sees
        // current edits; issues are listed whether or not preview opens.
        SyncManifestFromEditor();
        var validation = _packages.Validate(_manifest, _layout, null);
        ValidationList.ItemsSource = validation.Issues;
        if (!validation.IsValid)
        {
            MessageBox.Show(this, "Correct the highlighted item before preview.", "Bill preview", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new SampleBillPreviewWindow(_manifest, _layout) { Owner = this }.ShowDialog();
    }

    private void ToggleSampleGuide_Click(object sender, RoutedEventArgs e)
    {
        // Only the visibility flag flips; the guide data stays and the canvas is redrawn.
        _sampleGuideHidden = !_sampleGuideHidden;
        RefreshCanvas();
    }

    private void ClearSampleGuide()
    {
        // Resets the guide data and visibility without redrawing; callers refresh the canvas
        // themselves.
        _sampleGuide = null;
        _sampleWords = Array.Empty<SampleBillWord>();
        _sampleGuideHidden = false;
    }
}
