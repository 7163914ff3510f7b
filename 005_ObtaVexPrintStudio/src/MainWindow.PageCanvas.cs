/*
 * Builds and drives the live page preview of the print-template editor. It also handles edits to
 * table columns and zoom, and creates a new starter invoice template. RefreshCanvas first copies
 * the editor controls back into the manifest, then rebuilds every band as a canvas holding one
 * bordered visual per element. Each element visual handles its own click selection, snapped
 * dragging, and band growth when the mouse is released. Edits call PushUndo before changing the
 * model and SetDirty afterwards. The _loading flag is raised while controls are filled in code, so
 * change handlers that check it return early.
 */
using Microsoft.Win32;
using ObtaVex.Printing.Contracts;
using System.Globalization;
using System.IO.Packaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObtaVex.PrintStudio;

public partial class MainWindow
{
    /// <summary>
    /// Copies the column style controls onto the column selected in the grid. It does nothing while
    /// loading, when the selected element is not a table, or when no column is selected.
    /// </summary>
    private void ColumnStyleChanged(object sender, EventArgs e)
    {
        if (_loading || _selectedElement?.Type != PrintElementType.Table || TableColumnsGrid.SelectedItem is not PrintTableColumn column)
        {
            return;
        }

        // The undo snapshot is taken before any column field changes, so one undo restores every
        // style field edited here.
        PushUndo();
        // The ?? fallback keeps FontFamily non-null even when the helper returns null.
        column.FontFamily = EmptyToNull(ColumnFontFamilyCombo.Text) ?? string.Empty;
        // Font size changes only when the text parses to a positive number, so "0" or "abc" leaves
        // the previous size in place.
        if (TryDecimal(ColumnFontSizeText.Text, out var fontSize) && fontSize > 0)
        {
            column.FontSize = fontSize;
        }
        column.HorizontalAlignment = ColumnAlignmentCombo.SelectedItem as string ?? "Left";
        // Values 0 to 6 are stored as given and blank text stores -1. Any other text, such as "7"
        // or "x", leaves the old DecimalPlaces unchanged.
        if (int.TryParse(ColumnDecimalText.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimals) && decimals is >= 0 and <= 6)
        {
            column.DecimalPlaces = decimals;
        }
        else if (string.IsNullOrWhiteSpace(ColumnDecimalText.Text))
        {
            column.DecimalPlaces = -1;
        }
        column.BlankIfZero = ColumnBlankIfZeroCheck.IsChecked == true;
        RefreshCanvas();
        SetDirty(true);
    }

    /// <summary>
    /// WPF raises CellEditEnding before the edited value is committed to the column object. The
    /// redraw is therefore queued on the dispatcher so it runs after the commit and shows the new
    /// value.
    /// </summary>
    private void TableColumnsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (_loading || _selectedElement?.Type != PrintElementType.Table)
        {
            return;
        }

        // The undo snapshot is taken synchronously, before the commit, so it holds the pre-edit
        // cell value.
        PushUndo();
        Dispatcher.BeginInvoke(() =>
        {
            RefreshCanvas();
            SetDirty(true);
        });
    }

    /// <summary>
    /// Leaving the binding combo counts as a property change, so binding text typed by hand is
    /// applied even when no list item was picked.
    /// </summary>
    private void ElementBindingCombo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => ElementPropertyChanged(sender, e);

    /// <summary>
    /// The slider can raise ValueChanged while the window is still being built, so the redraw waits
    /// until the window is loaded.
    /// </summary>
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (IsLoaded)
        {
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Replaces the whole document state with a fresh A4 sales-invoice manifest with 4 mm margins,
    /// the starter layout, no assets and no file paths.
    /// </summary>
    private void CreateNewTemplate()
    {
        _manifest = new PrintTemplateManifest
        {
            TemplateId = Guid.NewGuid(),
            TemplateVersion = 1,
            Name = "New Sales Invoice",
            Description = "Custom ObtaVex bill format.",
            DocumentTypes = [PrintDocumentType.SalesInvoice],
            TradeMode = PrintTradeMode.Retail,
            Author = Environment.UserName,
            Page = new PrintPageDefinition
            {
                Size = PrintPaperSize.A4,
                Portion = PrintPagePortion.FullPage,
                MarginLeftMm = 4,
                MarginTopMm = 4,
                MarginRightMm = 4,
                MarginBottomMm = 4
            }
        };
        _layout = CreateStarterLayout();
        // Asset names are looked up without regard to case.
        _assets = new(StringComparer.OrdinalIgnoreCase);
        _thumbnail = null;
        _openedPath = null;
        _protectedSourcePath = null;
        ClearSampleGuide();
        _selectedBand = _layout.Bands.FirstOrDefault();
        _selectedElement = null;
        // History is cleared after the state is replaced, so undo cannot bring back the previous
        // document.
        ClearHistory();
        LoadEditorFromModel();
        // The document is marked clean only after LoadEditorFromModel, so a brand-new template
        // does not count as unsaved.
        SetDirty(false);
        StatusText.Text = "New template created.";
    }

    /// <summary>
    /// Builds four bands: header, party, items and totals. The table's 202 mm width equals A4's 210
    /// mm less the 4 mm left and right margins set in CreateNewTemplate.
    /// </summary>
    private static PrintTemplateLayout CreateStarterLayout()
    {
        return new PrintTemplateLayout
        {
            Bands =
            [
                new PrintLayoutBand
                {
                    Name = "Document header", Type = PrintBandType.Header, HeightMm = 18,
                    Elements =
                    [
                        FieldElement("Firm name", "Firm.Name", 0, 0, 202, 8, 14, true),
                        FieldElement("Firm address", "Firm.Address", 0, 9, 202, 6, 8)
                    ]
                },
                new PrintLayoutBand
                {
                    Name = "Party", Type = PrintBandType.Party, HeightMm = 18,
                    Elements =
                    [
                        FieldElement("Party name", "Party.Name", 0, 0, 120, 6, 9, true),
                        FieldElement("Invoice number", "Document.Number", 122, 0, 40, 6, 8),
                        FieldElement("Invoice date", "Document.Date", 164, 0, 38, 6, 8, format: "dd-MM-yyyy"),
                        FieldElement("Party address", "Party.Address", 0, 7, 202, 10, 8)
                    ]
                },
                new PrintLayoutBand
                {
                    Name = "Items", Type = PrintBandType.Items, HeightMm = 64,
                    Elements =
                    [
                        new PrintLayoutElement
                        {
                            // The table height equals its band's 64 mm height, so the table fills
                            // the items band.
                            Name = "Item table", Type = PrintElementType.Table, WidthMm = 202, HeightMm = 64,
                            Columns =
                            [
                                TableColumn("Sr", "Line.SerialNumber", 8, "Right"),
                                TableColumn("Product", "Line.ProductName", 72),
                                TableColumn("Pack", "Line.Pack", 16),
                                TableColumn("Batch", "Line.Batch", 19),
                                TableColumn("Exp", "Line.Expiry", 15),
                                TableColumn("Qty", "Line.Quantity", 14, "Right", "0.##"),
                                TableColumn("Rate", "Line.Rate", 25, "Right", "0.00"),
                                TableColumn("Amount", "Line.Amount", 33, "Right", "0.00")
                            ]
                        }
                    ]
                },
                new PrintLayoutBand
                {
                    Name = "Totals", Type = PrintBandType.Totals, HeightMm = 20,
                    Elements =
                    [
                        FieldElement("Amount in words", "Totals.AmountInWords", 0, 0, 135, 14, 8),
                        FieldElement("Net amount", "Totals.Net", 137, 0, 65, 9, 11, true, "N2")
                    ]
                }
            ]
        };
    }

    /// <summary>
    /// Fills every editor control from _manifest and _layout while _loading is set. The finally
    /// block clears the flag even if a control throws.
    /// </summary>
    private void LoadEditorFromModel()
    {
        _loading = true;
        try
        {
            TemplateNameText.Text = _manifest.Name;
            TemplateDescriptionText.Text = _manifest.Description;
            TemplateVersionText.Text = _manifest.TemplateVersion.ToString(CultureInfo.InvariantCulture);
            // Only the first document type is shown; a manifest with none leaves the combo at
            // null.
            DocumentTypeCombo.SelectedItem = _manifest.DocumentTypes.FirstOrDefault();
            TradeModeCombo.SelectedItem = _manifest.TradeMode;
            PaperSizeCombo.SelectedItem = _manifest.Page.Size;
            OrientationCombo.SelectedItem = _manifest.Page.Orientation;
            PagePortionCombo.SelectedItem = _manifest.Page.Portion;
            MarginLeftText.Text = _manifest.Page.MarginLeftMm.ToString("0.##", CultureInfo.InvariantCulture);
            MarginTopText.Text = _manifest.Page.MarginTopMm.ToString("0.##", CultureInfo.InvariantCulture);
            MarginRightText.Text = _manifest.Page.MarginRightMm.ToString("0.##", CultureInfo.InvariantCulture);
            MarginBottomText.Text = _manifest.Page.MarginBottomMm.ToString("0.##", CultureInfo.InvariantCulture);
            // Custom page sizes are nullable and show as empty text when absent.
            CustomWidthText.Text = _manifest.Page.CustomWidthMm?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
            CustomHeightText.Text = _manifest.Page.CustomHeightMm?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
            // Setting ItemsSource to null first forces the list to rebuild, because assigning the
            // same collection instance again would not refresh it.
            BandsList.ItemsSource = null;
            BandsList.ItemsSource = _layout.Bands;
            BandsList.SelectedItem = _selectedBand;
            // Validation results from the previous model are cleared rather than kept.
            ValidationList.ItemsSource = null;
        }
        finally
        {
            _loading = false;
        }
        // The redraw comes after the controls are filled because RefreshCanvas reads them back
        // through SyncManifestFromEditor.
        RefreshCanvas();
        ShowSelectedElement();
        UpdateDocumentStatus();
    }

    /// <summary>
    /// Rebinds the band list under _loading so selection handlers ignore the rebind, then redraws
    /// and refreshes both property panels.
    /// </summary>
    private void RefreshAll()
    {
        _loading = true;
        BandsList.ItemsSource = null;
        BandsList.ItemsSource = _layout.Bands;
        BandsList.SelectedItem = _selectedBand;
        _loading = false;
        RefreshCanvas();
        ShowSelectedBand();
        ShowSelectedElement();
    }

    /// <summary>
    /// Rebuilds the whole preview from scratch on each call; nothing from the previous drawing is
    /// reused.
    /// </summary>
    private void RefreshCanvas()
    {
        if (PageCanvasHost is null) return;
        // Page size and margins typed into the controls reach the manifest before the content
        // width and page height are measured below.
        SyncManifestFromEditor();
        PageCanvasHost.Children.Clear();
        DrawSampleGuide();
        var width = GetContentWidthMm(_manifest.Page);
        // Pixel size is millimetres times Scale. For example, 202 mm at a Scale of 4 gives 808 px.
        PageCanvasHost.Width = (double)width * Scale;
        PageCanvasHost.MinHeight = (double)GetPageHeightMm(_manifest.Page) * Scale;
        foreach (var band in _layout.Bands)
        {
            // Each band is at least 10 px tall, so a zero-height band can still be clicked. While
            // the sample guide shows, the band backgrounds are semi-transparent so the guide stays
            // visible behind them.
            var bandCanvas = new Canvas
            {
                Width = (double)width * Scale,
                Height = Math.Max(10, (double)band.HeightMm * Scale),
                AllowDrop = true,
                Background = SampleGuideIsShowing
                    ? new SolidColorBrush(ReferenceEquals(band, _selectedBand)
                        ? Color.FromArgb(90, 0xE0, 0xEF, 0xFF)
                        : Color.FromArgb(70, 0xFF, 0xFF, 0xFF))
                    : ReferenceEquals(band, _selectedBand) ? new SolidColorBrush(Color.FromRgb(0xF0, 0xF7, 0xFF)) : Brushes.White,
                Tag = band
            };
            bandCanvas.DragOver += BandDragOver;
            // A new band variable is captured on each loop pass, so each drop handler targets its
            // own band.
            bandCanvas.Drop += (_, args) => BandDrop(bandCanvas, band, args);
            // A click on empty band space selects the band and clears the element selection.
            // Clicks on elements never arrive here because their handler marks the event handled.
            bandCanvas.MouseLeftButtonDown += (_, _) =>
            {
                _selectedBand = band;
                _selectedElement = null;
                BandsList.SelectedItem = band;
                ShowSelectedElement();
                RefreshCanvas();
            };
            foreach (var element in band.Elements)
            {
                bandCanvas.Children.Add(CreateElementVisual(band, element));
                if (ReferenceEquals(element, _selectedElement))
                {
                    // A resize handle is added only for the selected element, after it, so it is
                    // placed above it.
                    bandCanvas.Children.Add(CreateResizeHandle(bandCanvas, band, element));
                }
            }
            // The band caption ignores hit tests, so clicks on it fall through to the band canvas.
            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 30, 91, 143)),
                Padding = new Thickness(5, 2, 5, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = $"{band.Name} · {band.Type} · {band.HeightMm:0.##} mm", Foreground = Brushes.White, FontSize = 10 },
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, 0);
            bandCanvas.Children.Add(label);
            PageCanvasHost.Children.Add(new Border
            {
                BorderBrush = ReferenceEquals(band, _selectedBand) ? Brushes.DodgerBlue : Brushes.LightSlateGray,
                BorderThickness = new Thickness(ReferenceEquals(band, _selectedBand) ? 1.5 : .5),
                Child = bandCanvas
            });
        }
    }

    private FrameworkElement CreateElementVisual(PrintLayoutBand band, PrintLayoutElement element)
    {
        // The Image case matches only when the asset image can be created. Otherwise the element
        // falls through to the text preview. That preview shows Text, else "{binding}", else the
        // type name; for example, Binding "Party.Name" with no Text shows "{Party.Name}".
        FrameworkElement content = element.Type switch
        {
            PrintElementType.Rectangle => new Rectangle
            {
                Stroke = Brushes.Black,
                StrokeThickness = Math.Max(1, (double)element.Style.BorderWidth * Scale),
                Fill = Brushes.Transparent
            },
            PrintElementType.Line => new Rectangle
            {
                Fill = Brushes.Black,
                Height = Math.Max(1, (double)element.Style.BorderWidth * Scale),
                VerticalAlignment = VerticalAlignment.Center
            },
            PrintElementType.Image when TryCreateAssetImage(element.Properties.TryGetValue("asset", out var asset) ? asset.GetString() : null, out var image) => image,
            PrintElementType.Table => CreateTablePreview(element),
            _ => new TextBlock
            {
                Text = element.Text ?? (element.Binding is null ? element.Type.ToString() : "{" + element.Binding + "}"),
                FontFamily = new FontFamily(element.Style.FontFamily),
                FontSize = PreviewFontSize(element.Style.FontSize),
                FontWeight = element.Style.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = element.Style.HorizontalAlignment switch
                {
                    "Center" => TextAlignment.Center,
                    "Right" => TextAlignment.Right,
                    _ => TextAlignment.Left
                },
                TextWrapping = element.Style.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Padding = new Thickness(3),
                Foreground = TryBrush(element.Style.Foreground, Brushes.Black)
            }
        };
        // Width is at least 2 px, so a zero-width element stays visible and clickable.
        var border = new Border
        {
            Width = Math.Max(2, (double)element.WidthMm * Scale),
            Height = PreviewElementHeight(band, element),
            BorderBrush = ReferenceEquals(element, _selectedElement) ? Brushes.DodgerBlue : Brushes.SlateGray,
            BorderThickness = new Thickness(ReferenceEquals(element, _selectedElement) ? 2 : .7),
            Background = element.Type == PrintElementType.Rectangle ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(SampleGuideIsShowing ? (byte)150 : (byte)225, 255, 255, 255)),
            Cursor = Cursors.SizeAll,
            Tag = element,
            Child = content
        };
        // Only table visuals accept drops.
        if (element.Type == PrintElementType.Table)
        {
            border.AllowDrop = true;
            border.DragOver += (_, args) => TableDragOver(args);
            border.Drop += (_, args) => TableDrop(band, element, args);
        }
        Canvas.SetLeft(border, (double)element.LeftMm * Scale);
        Canvas.SetTop(border, (double)element.TopMm * Scale);
        // Marking the event handled stops the band canvas handler from clearing this selection.
        // The press records the start point and the original millimetre position, takes one undo
        // snapshot for the whole drag, and captures the mouse so movement outside the border is
        // still tracked.
        border.MouseLeftButtonDown += (_, args) =>
        {
            args.Handled = true;
            _selectedBand = band;
            _selectedElement = element;
            BandsList.SelectedItem = band;
            _dragStart = args.GetPosition(PageCanvasHost);
            _dragLeft = element.LeftMm;
            _dragTop = element.TopMm;
            PushUndo();
            border.CaptureMouse();
            border.BorderBrush = Brushes.DodgerBlue;
            border.BorderThickness = new Thickness(2);
            ShowSelectedElement();
        };
        border.MouseMove += (_, args) =>
        {
            // Moves are ignored unless a drag began on this element and the left button is still
            // held.
            if (_dragStart is null || args.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(_selectedElement, element)) return;
            var point = args.GetPosition(PageCanvasHost);
            var diff = point - _dragStart.Value;
            // The position is computed from the original spot plus the total offset, so Snap
            // rounding does not pile up across moves. For example, at a Scale of 4, a 10 px move
            // adds 2.5 mm before snapping, clamped at 0.
            element.LeftMm = Snap(Math.Max(0, _dragLeft + (decimal)(diff.X / Scale)));
            element.TopMm = Snap(Math.Max(0, _dragTop + (decimal)(diff.Y / Scale)));
            // The existing border is moved instead of calling RefreshCanvas, so the visual that
            // holds mouse capture is not replaced mid-drag.
            Canvas.SetLeft(border, (double)element.LeftMm * Scale);
            Canvas.SetTop(border, (double)element.TopMm * Scale);
            SetDirty(true);
        };
        border.MouseLeftButtonUp += (_, args) =>
        {
            if (!ReferenceEquals(_selectedElement, element)) return;
            border.ReleaseMouseCapture();
            _dragStart = null;
            // If the element now extends past the band, the band grows to the element's bottom
            // plus 2 mm. For example, top 15 and height 6 in an 18 mm band makes the band 23 mm.
            if (element.TopMm + element.HeightMm > band.HeightMm) band.HeightMm = element.TopMm + element.HeightMm + 2;
            ShowSelectedBand();
            ShowSelectedElement();
            // The full redraw after release moves the resize handle and applies any new band
            // height.
            RefreshCanvas();
            args.Handled = true;
        };
        return border;
    }
}
