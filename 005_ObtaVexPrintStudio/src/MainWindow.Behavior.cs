/*
 * Handles the designer's interactive edits: jumping from a validation issue to the control that
 * fixes it, adding and removing bands, elements and table columns, aligning elements, and copying
 * inspector fields back into the layout model. The methods share `_selectedBand` and
 * `_selectedElement` as the current selection, and the `_loading` flag, which is raised while
 * controls are filled from code so that selection and change handlers ignore those updates. Most
 * edits call `PushUndo` before touching the model, then refresh the canvas and inspector and call
 * `SetDirty`. Focus moves are queued on the dispatcher at Input priority, so they run after the
 * refresh work already queued.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public partial class MainWindow
{
    /// <summary>
    /// Manifest codes are handled on the Template tab. Any other issue is resolved through its
    /// slash-separated location to a band, element and optional table column, and the focused
    /// control depends on the issue code.
    /// </summary>
    private void NavigateToValidationIssue(PrintTemplateValidationIssue issue)
    {
        if (issue.Code.StartsWith("manifest.", StringComparison.Ordinal))
        {
            NavigateToManifestIssue(issue);
            return;
        }

        // Without a matching band there is nothing to select, so the Validation tab is shown with
        // the message instead.
        if (!TryFindIssueTarget(issue.Location, out PrintLayoutBand? band, out PrintLayoutElement? element, out PrintTableColumn? tableColumn) || band is null)
        {
            InspectorTabs.SelectedItem = ValidationTab;
            // A null location is reported as "template".
            StatusText.Text = $"{issue.Message} Location: {issue.Location ?? "template"}.";
            return;
        }

        _selectedBand = band;
        _selectedElement = element;
        // Setting `BandsList.SelectedItem` raises `BandsList_SelectionChanged`, which would clear
        // `_selectedElement`. Raising `_loading` keeps the element chosen above.
        _loading = true;
        BandsList.SelectedItem = band;
        _loading = false;
        RefreshCanvas();
        ShowSelectedBand();
        ShowSelectedElement();

        // The issue points at the band itself. Height issues focus the height box, and anything
        // else focuses the band name.
        if (element is null)
        {
            DesignerTabs.SelectedItem = BandsTab;
            FocusLater(issue.Code == "layout.bandHeight" ? BandHeightText : BandNameText);
            return;
        }

        InspectorTabs.SelectedItem = PropertiesTab;
        // The inspector is scrolled back to the top before a control is focused. The table-column
        // cases below then scroll to the end themselves.
        PropertiesScrollViewer.ScrollToVerticalOffset(0);

        switch (issue.Code)
        {
            case "layout.unknownBinding":
                FocusLater(ElementBindingCombo);
                break;
            case "layout.elementOverflow":
                FocusLater(ElementHeightText);
                break;
            case "layout.elementPageOverflow":
                FocusLater(ElementWidthText);
                break;
            case "layout.tableWidth":
                // The last column gets the blame for an over-wide table, and grid column 2 is the
                // same one used for `layout.tableColumnWidth`.
                FocusTableColumn(element.Columns.LastOrDefault(), columnIndex: 2);
                break;
            case "layout.elementBounds":
                FocusLater(FindInvalidBoundsControl(element));
                break;
            case "layout.unknownColumnBinding":
                FocusTableColumn(tableColumn, columnIndex: 1);
                break;
            case "layout.tableColumnWidth":
                FocusTableColumn(tableColumn, columnIndex: 2);
                break;
            case "layout.tableColumns":
                PropertiesScrollViewer.ScrollToEnd();
                FocusLater(TableColumnsGrid);
                break;
            default:
                FocusLater(ElementNameText);
                break;
        }

        // Only visible columns are summed. For example, visible widths 10, 80 and 20 in a 100 mm
        // table read "column widths total 110 mm, but table width is 100 mm".
        StatusText.Text = issue.Code == "layout.tableWidth"
            ? $"Selected item table: column widths total {element.Columns.Where(item => item.Visible).Sum(item => item.WidthMm):0.##} mm, but table width is {element.WidthMm:0.##} mm. Reduce column widths or increase the table width."
            : $"Selected validation error: {issue.Message}";
    }

    private void NavigateToManifestIssue(PrintTemplateValidationIssue issue)
    {
        DesignerTabs.SelectedItem = TemplateTab;
        // For margin issues the message text picks the side, tested in the order top, right,
        // bottom. A message naming none of them, or naming only left, lands on the left margin
        // box.
        Control target = issue.Code switch
        {
            "manifest.name" => TemplateNameText,
            "manifest.templateVersion" => TemplateVersionText,
            "manifest.documentTypes" or "manifest.duplicateDocumentType" or "manifest.unsupportedDocumentType" => DocumentTypeCombo,
            "manifest.customPageSize" => CustomWidthText,
            "manifest.margin" when issue.Message.Contains("top", StringComparison.OrdinalIgnoreCase) => MarginTopText,
            "manifest.margin" when issue.Message.Contains("right", StringComparison.OrdinalIgnoreCase) => MarginRightText,
            "manifest.margin" when issue.Message.Contains("bottom", StringComparison.OrdinalIgnoreCase) => MarginBottomText,
            "manifest.margin" => MarginLeftText,
            _ => TemplateNameText
        };
        FocusLater(target);
        StatusText.Text = $"Selected validation error: {issue.Message}";
    }

    /// <summary>
    /// Returns true once a band matches, even when no element or column does. A false result leaves
    /// all three outputs null.
    /// </summary>
    private bool TryFindIssueTarget(string? location, out PrintLayoutBand? band, out PrintLayoutElement? element, out PrintTableColumn? column)
    {
        band = null;
        element = null;
        column = null;
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        // Names are tried longest first, because names may contain "/". With bands "A" and "A/B",
        // the location "A/B/X" matches both, and the longer one wins.
        band = _layout.Bands
            .OrderByDescending(candidate => candidate.Name.Length)
            .FirstOrDefault(candidate => location.Equals(candidate.Name, StringComparison.Ordinal) ||
                                         location.StartsWith(candidate.Name + "/", StringComparison.Ordinal));
        if (band is null)
        {
            return false;
        }

        // The band name and its "/" are stripped off: "Footer/Total" with band "Footer" leaves
        // "Total". An exact band match leaves an empty remainder.
        string remainder = location.Length == band.Name.Length ? string.Empty : location[(band.Name.Length + 1)..];
        element = band.Elements
            .OrderByDescending(candidate => candidate.Name.Length)
            .FirstOrDefault(candidate => remainder.Equals(candidate.Name, StringComparison.Ordinal) ||
                                         remainder.StartsWith(candidate.Name + "/", StringComparison.Ordinal));
        // A band-level location, or an unknown element name, still counts as found and selects
        // only the band.
        if (element is null)
        {
            return true;
        }

        // For "Items/Item table/Columns/Qty" the header is "Qty". The first column with that exact
        // header is used, and the column stays null if none matches.
        string columnPrefix = element.Name + "/Columns/";
        if (remainder.StartsWith(columnPrefix, StringComparison.Ordinal))
        {
            string header = remainder[columnPrefix.Length..];
            column = element.Columns.FirstOrDefault(candidate => candidate.Header.Equals(header, StringComparison.Ordinal));
        }

        return true;
    }

    /// <summary>
    /// Checks are made in the order left, top, width. Anything else, including a non-positive
    /// height, falls through to the height box.
    /// </summary>
    private Control FindInvalidBoundsControl(PrintLayoutElement element)
    {
        if (element.LeftMm < 0)
        {
            return ElementLeftText;
        }
        if (element.TopMm < 0)
        {
            return ElementTopText;
        }
        if (element.WidthMm <= 0)
        {
            return ElementWidthText;
        }
        return ElementHeightText;
    }

    /// <summary>
    /// When no column is given, the selected element's first column is used. With no column, or a
    /// grid column index out of range, only the grid itself is focused.
    /// </summary>
    private void FocusTableColumn(PrintTableColumn? column, int columnIndex)
    {
        PropertiesScrollViewer.ScrollToEnd();
        column ??= _selectedElement?.Columns.FirstOrDefault();
        if (column is null || columnIndex < 0 || columnIndex >= TableColumnsGrid.Columns.Count)
        {
            FocusLater(TableColumnsGrid);
            return;
        }

        // Queued so that selection, scrolling and `BeginEdit` happen after the inspector has been
        // rebuilt for the newly selected element.
        Dispatcher.BeginInvoke(() =>
        {
            TableColumnsGrid.SelectedItem = column;
            TableColumnsGrid.ScrollIntoView(column);
            TableColumnsGrid.CurrentCell = new DataGridCellInfo(column, TableColumnsGrid.Columns[columnIndex]);
            TableColumnsGrid.Focus();
            TableColumnsGrid.BeginEdit();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Deferred so the control exists and is visible after pending refreshes. Text boxes have their
    /// content selected, so typing replaces the faulty value.
    /// </summary>
    private void FocusLater(Control control)
    {
        Dispatcher.BeginInvoke(() =>
        {
            control.BringIntoView();
            control.Focus();
            Keyboard.Focus(control);
            if (control is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    private void AddBand_Click(object sender, RoutedEventArgs e)
    {
        PushUndo();
        // Picks the first band type, in enum order, that no band uses yet. When every type is
        // taken, `FirstOrDefault` yields `default(PrintBandType)`.
        PrintBandType type = Enum.GetValues<PrintBandType>().FirstOrDefault(candidate => _layout.Bands.All(band => band.Type != candidate));
        // An Items band starts at 60 mm and every other type at 15 mm. The display name comes from
        // `SplitWords` applied to the enum name.
        PrintLayoutBand band = new()
        {
            Name = SplitWords(type.ToString()),
            Type = type,
            HeightMm = type == PrintBandType.Items ? 60m : 15m
        };
        _layout.Bands.Add(band);
        _selectedBand = band;
        _selectedElement = null;
        RefreshAll();
        SetDirty();
    }

    private void RemoveBand_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBand is null)
        {
            return;
        }

        PushUndo();
        _layout.Bands.Remove(_selectedBand);
        // Selection moves to the first remaining band, or to null when the layout has no bands
        // left.
        _selectedBand = _layout.Bands.FirstOrDefault();
        _selectedElement = null;
        RefreshAll();
        SetDirty();
    }

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        AddElement(new PrintLayoutElement
        {
            Name = "Text",
            Type = PrintElementType.Text,
            Text = "Text",
            LeftMm = 2,
            TopMm = 2,
            WidthMm = 40,
            HeightMm = 6
        });
    }

    private void AddRectangle_Click(object sender, RoutedEventArgs e)
    {
        AddElement(new PrintLayoutElement
        {
            Name = "Rectangle",
            Type = PrintElementType.Rectangle,
            LeftMm = 2,
            TopMm = 2,
            WidthMm = 40,
            HeightMm = 12,
            Style = new PrintElementStyle { BorderWidth = 0.3m }
        });
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        AddElement(new PrintLayoutElement
        {
            Name = "Line",
            Type = PrintElementType.Line,
            LeftMm = 2,
            TopMm = 2,
            WidthMm = 40,
            HeightMm = 1,
            Style = new PrintElementStyle { BorderWidth = 0.3m }
        });
    }

    private void AddPageNumber_Click(object sender, RoutedEventArgs e)
    {
        AddElement(new PrintLayoutElement
        {
            Name = "Page number",
            Type = PrintElementType.PageNumber,
            Text = "Page {PageNumber} of {PageCount}",
            LeftMm = Math.Max(0, GetContentWidthMm(_manifest.Page) - 42),
            TopMm = 2,
            WidthMm = 40,
            HeightMm = 6,
            Style = new PrintElementStyle { HorizontalAlignment = "Right" }
        });
    }

    private void AddTable_Click(object sender, RoutedEventArgs e)
    {
        // The table spans the whole content width. The five default columns total 175 mm whatever
        // that width is.
        AddElement(new PrintLayoutElement
        {
            Name = "Item table",
            Type = PrintElementType.Table,
            LeftMm = 0,
            TopMm = 0,
            WidthMm = GetContentWidthMm(_manifest.Page),
            HeightMm = 55,
            Columns =
            [
                TableColumn("Sr", "Line.SerialNumber", 10, "Right"),
                TableColumn("Product", "Line.ProductName", 80, "Left"),
                TableColumn("Qty", "Line.Quantity", 20, "Right", "0.##"),
                TableColumn("Rate", "Line.Rate", 30, "Right", "0.00"),
                TableColumn("Amount", "Line.Amount", 35, "Right", "0.00")
            ]
        });
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Add logo or image",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        // `ShowDialog` returns `bool?`, so a cancelled or closed dialog (false or null) both
        // return here.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        AddImageFile(dialog.FileName, _selectedBand);
    }

    private void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null)
        {
            return;
        }

        PushUndo();
        // Elements hold no link to their band, so every band is searched. The element is removed
        // only from the first band found to contain it.
        PrintLayoutBand? owner = _layout.Bands.FirstOrDefault(band => band.Elements.Contains(_selectedElement));
        owner?.Elements.Remove(_selectedElement);
        _selectedElement = null;
        RefreshCanvas();
        ShowSelectedBand();
        ShowSelectedElement();
        SetDirty();
    }

    private void FieldsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click does nothing unless both a field and a band are selected.
        if (FieldsList.SelectedItem is not PrintFieldDefinition field || _selectedBand is null)
        {
            return;
        }

        PlaceField(field, _selectedBand);
    }

    /// <summary>
    /// Falls back to the first band when none is selected. Passing `recordHistory: false` skips the
    /// undo snapshot for callers that record it themselves.
    /// </summary>
    private void AddElement(PrintLayoutElement element, bool recordHistory = true)
    {
        _selectedBand ??= _layout.Bands.FirstOrDefault();
        if (_selectedBand is null)
        {
            MessageBox.Show("Add or select a band first.", "Print Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (recordHistory)
        {
            PushUndo();
        }
        // The band grows to fit the new element plus 2 mm. For example, a 55 mm table at top 0 in
        // a 15 mm band makes the band 57 mm.
        if (element.TopMm + element.HeightMm > _selectedBand.HeightMm)
        {
            _selectedBand.HeightMm = element.TopMm + element.HeightMm + 2;
        }
        _selectedBand.Elements.Add(element);
        _selectedElement = element;
        RefreshCanvas();
        ShowSelectedBand();
        ShowSelectedElement();
        SetDirty();
    }

    private void BandsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Choosing a band clears the element selection, because the selected element may belong to
        // another band.
        _selectedBand = BandsList.SelectedItem as PrintLayoutBand;
        _selectedElement = null;
        RefreshCanvas();
        ShowSelectedBand();
        ShowSelectedElement();
    }

    /// <summary>
    /// Runs on every editor change event and pushes an undo entry each time. A height that is
    /// unparsable or not positive is ignored, and the band keeps its previous height.
    /// </summary>
    private void BandPropertyChanged(object? sender, EventArgs e)
    {
        if (_loading || _selectedBand is null)
        {
            return;
        }

        PushUndo();
        _selectedBand.Name = BandNameText.Text.Trim();
        if (BandTypeCombo.SelectedItem is PrintBandType type)
        {
            _selectedBand.Type = type;
        }
        if (TryDecimal(BandHeightText.Text, out decimal height) && height > 0)
        {
            _selectedBand.HeightMm = height;
        }
        _selectedBand.RepeatOnEveryPage = BandRepeatCheck.IsChecked == true;
        // `Items.Refresh` makes the list show a renamed band without rebinding.
        BandsList.Items.Refresh();
        RefreshCanvas();
        SetDirty();
    }

    private void ManifestChanged(object? sender, EventArgs e)
    {
        if (_loading)
        {
            return;
        }

        PushUndo();
        SyncManifestFromEditor();
        RefreshCanvas();
        SetDirty();
    }

    private void ElementPropertyChanged(object? sender, EventArgs e)
    {
        if (_loading || _selectedElement is null)
        {
            return;
        }

        PushUndo();
        _selectedElement.Name = ElementNameText.Text.Trim();
        _selectedElement.Text = EmptyToNull(ElementTextText.Text);
        // A binding picked from the list wins. Otherwise whatever was typed into the combo box is
        // used.
        _selectedElement.Binding = EmptyToNull(ElementBindingCombo.SelectedValue as string ?? ElementBindingCombo.Text);
        _selectedElement.Format = EmptyToNull(ElementFormatText.Text);
        // Bad numbers leave the old value in place. Left and top are clamped to 0, while width,
        // height and font size must be positive to be applied.
        if (TryDecimal(ElementLeftText.Text, out decimal left)) _selectedElement.LeftMm = Math.Max(0, left);
        if (TryDecimal(ElementTopText.Text, out decimal top)) _selectedElement.TopMm = Math.Max(0, top);
        if (TryDecimal(ElementWidthText.Text, out decimal width) && width > 0) _selectedElement.WidthMm = width;
        if (TryDecimal(ElementHeightText.Text, out decimal height) && height > 0) _selectedElement.HeightMm = height;
        if (TryDecimal(ElementFontSizeText.Text, out decimal fontSize) && fontSize > 0) _selectedElement.Style.FontSize = fontSize;
        // Blank style fields fall back to Arial, left alignment and black.
        _selectedElement.Style.FontFamily = EmptyToNull(ElementFontFamilyCombo.Text) ?? "Arial";
        _selectedElement.Style.HorizontalAlignment = ElementAlignmentCombo.SelectedItem as string ?? "Left";
        _selectedElement.Style.Foreground = EmptyToNull(ElementForegroundText.Text) ?? "#000000";
        _selectedElement.Style.Bold = ElementBoldCheck.IsChecked == true;
        _selectedElement.Style.Wrap = ElementWrapCheck.IsChecked == true;
        _selectedElement.Style.HideWhenEmpty = ElementHideEmptyCheck.IsChecked == true;
        RefreshCanvas();
        SetDirty();
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e) => AlignSelected(0);
    private void AlignCenter_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null)
        {
            return;
        }
        // With a 190 mm content width, a 40 mm element gets a left of (190 − 40) / 2 = 75 mm.
        // Elements wider than the content width are clamped to 0.
        AlignSelected(Math.Max(0, (GetContentWidthMm(_manifest.Page) - _selectedElement.WidthMm) / 2m));
    }

    private void AlignRight_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null)
        {
            return;
        }
        AlignSelected(Math.Max(0, GetContentWidthMm(_manifest.Page) - _selectedElement.WidthMm));
    }

    /// <summary>
    /// The value passes through `Snap` first. `ShowSelectedElement` runs afterwards so the Left box
    /// shows the snapped position.
    /// </summary>
    private void AlignSelected(decimal left)
    {
        if (_selectedElement is null)
        {
            return;
        }

        PushUndo();
        _selectedElement.LeftMm = Snap(left);
        RefreshCanvas();
        ShowSelectedElement();
        SetDirty();
    }

    private void AddTableColumn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement?.Type != PrintElementType.Table)
        {
            return;
        }

        PushUndo();
        // New columns are 20 mm wide and bound to `Line.ProductName` until edited.
        _selectedElement.Columns.Add(new PrintTableColumn { Header = "Column", Binding = "Line.ProductName", WidthMm = 20 });
        RefreshTableColumns();
        RefreshCanvas();
        SetDirty();
    }

    private void RemoveTableColumn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement?.Type != PrintElementType.Table || TableColumnsGrid.SelectedItem is not PrintTableColumn column)
        {
            return;
        }

        PushUndo();
        _selectedElement.Columns.Remove(column);
        RefreshTableColumns();
        RefreshCanvas();
        SetDirty();
    }

    private void MoveTableColumnUp_Click(object sender, RoutedEventArgs e) => MoveTableColumn(-1);
    private void MoveTableColumnDown_Click(object sender, RoutedEventArgs e) => MoveTableColumn(1);

    /// <summary>
    /// Offset −1 moves the selected column up and +1 moves it down. A move past either end is
    /// ignored, and no undo entry is pushed for it.
    /// </summary>
    private void MoveTableColumn(int offset)
    {
        if (_selectedElement?.Type != PrintElementType.Table || TableColumnsGrid.SelectedItem is not PrintTableColumn column)
        {
            return;
        }

        int index = _selectedElement.Columns.IndexOf(column);
        int target = index + offset;
        if (target < 0 || target >= _selectedElement.Columns.Count)
        {
            return;
        }

        PushUndo();
        // Removing first and then inserting at `index + offset` swaps the column with its
        // neighbour, because only one step is taken.
        _selectedElement.Columns.RemoveAt(index);
        _selectedElement.Columns.Insert(target, column);
        RefreshTableColumns();
        // The column is selected again after the refresh, so repeated clicks keep moving the same
        // column.
        TableColumnsGrid.SelectedItem = column;
        RefreshCanvas();
        SetDirty();
    }

    private void TableColumnsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        ShowSelectedColumn();
    }

    /// <summary>
    /// Fills the column style panel from the selected column, falling back to the element's style
    /// where the column leaves a value unset. The panel is hidden when no column is selected.
    /// </summary>
    private void ShowSelectedColumn()
    {
        if (TableColumnsGrid.SelectedItem is not PrintTableColumn column)
        {
            ColumnStylePanel.Visibility = Visibility.Collapsed;
            return;
        }

        ColumnStylePanel.Visibility = Visibility.Visible;
        // `_loading` stays raised while the controls are filled so their change handlers do not
        // write back. The `finally` block lowers it even if a setter throws.
        _loading = true;
        try
        {
            ColumnFontFamilyCombo.Text = string.IsNullOrWhiteSpace(column.FontFamily) ? _selectedElement?.Style.FontFamily ?? "Arial" : column.FontFamily;
            // A column font size of 0 or less shows the element's font size, or 8 if there is no
            // element, formatted invariantly (for example "8" or "7.5").
            ColumnFontSizeText.Text = (column.FontSize > 0 ? column.FontSize : _selectedElement?.Style.FontSize ?? 8).ToString("0.##", CultureInfo.InvariantCulture);
            ColumnAlignmentCombo.SelectedItem = string.IsNullOrWhiteSpace(column.HorizontalAlignment) ? "Left" : column.HorizontalAlignment;
            // A negative `DecimalPlaces` is shown as an empty box.
            ColumnDecimalText.Text = column.DecimalPlaces >= 0 ? column.DecimalPlaces.ToString(CultureInfo.InvariantCulture) : string.Empty;
            ColumnBlankIfZeroCheck.IsChecked = column.BlankIfZero;
        }
        finally
        {
            _loading = false;
        }
    }

}
