/*
 * Previews a report either one rendered page at a time or, on request, in a scrolling FlowDocument
 * viewer, and prints through the same paginator. In paged mode the first page appears once the
 * window has rendered. The navigation buttons call ShowPage, which clamps the index and updates
 * the buttons and label. It then queues the GetPage call on the dispatcher, behind a flag that
 * allows only one queued render at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObtaVex.Windows;

public partial class ReportPrintPreviewWindow : Window
{
    /// <summary>
    /// Serves both paged preview and printing; in flow-viewer mode only Print_Click uses it.
    /// </summary>
    private readonly DocumentPaginator _paginator;
    private readonly string _title;
    private readonly ReportWpfPrintService _printService;
    private readonly bool _useFlowDocumentViewer;
    /// <summary>
    /// Zero-based page shown, kept in 0..PageCount-1 by ShowPage.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// True while a render is queued; reset in finally so a throwing GetPage cannot block later
    /// renders.
    /// </summary>
    private bool _isRenderingPage;

    public ReportPrintPreviewWindow(
        FlowDocument document,
        DocumentPaginator paginator,
        string title,
        bool useFlowDocumentViewer = false)
    {
        _paginator = paginator;
        _title = title;
        _useFlowDocumentViewer = useFlowDocumentViewer;
        _printService = App.Services.GetRequiredService<ReportWpfPrintService>();
        InitializeComponent();
        Title = $"Print Preview — {title}";
        TitleText.Text = title;
        string orientationLabel = paginator.PageSize.Width > paginator.PageSize.Height ? "Landscape" : "Portrait";
        // FontSize is in 1/96-inch units, and multiplying by 72/96 gives points, so 16 becomes 12
        // pt.
        LayoutInfoText.Text = $"A4 {orientationLabel} · Body text {document.FontSize * 72.0 / 96.0:0.#} pt · Firm header on every page";

        if (_useFlowDocumentViewer)
        {
            ConfigureFlowDocumentViewer(document);
        }
        else
        {
            // Drawing waits for ContentRendered so the window is shown before the first
            // pagination.
            ContentRendered += (_, _) => ShowPage(0);
        }
    }

    public ReportPrintPreviewWindow(FlowDocument document, string title, bool useFlowDocumentViewer)
        : this(document, ((IDocumentPaginatorSource)document).DocumentPaginator, title, useFlowDocumentViewer)
    {
    }

    /// <summary>
    /// Hides the paged controls so the buttons can no longer reach ShowPage, then shows the whole
    /// document in the viewer.
    /// </summary>
    private void ConfigureFlowDocumentViewer(FlowDocument document)
    {
        PageHost.Visibility = Visibility.Collapsed;
        PrevPageButton.Visibility = Visibility.Collapsed;
        NextPageButton.Visibility = Visibility.Collapsed;
        PageInfoText.Text = "Scroll to preview";

        PreviewViewer.Document = document;
        PreviewViewer.Visibility = Visibility.Visible;
    }

    private void ShowPage(int pageIndex)
    {
        if (_useFlowDocumentViewer)
            return;

        // Computes the count now so PageCount is final before clamping.
        if (!_paginator.IsPageCountValid)
            _paginator.ComputePageCount();

        if (_paginator.PageCount == 0)
        {
            PageInfoText.Text = "No pages";
            PageHost.Child = null;
            PrevPageButton.IsEnabled = false;
            NextPageButton.IsEnabled = false;
            return;
        }

        // For 3 pages, index 5 becomes 2 and -1 becomes 0.
        _currentPage = Math.Clamp(pageIndex, 0, _paginator.PageCount - 1);
        PrevPageButton.IsEnabled = _currentPage > 0;
        NextPageButton.IsEnabled = _currentPage < _paginator.PageCount - 1;
        PageInfoText.Text = $"Page {_currentPage + 1} of {_paginator.PageCount}";

        // A click during a pending render only moves _currentPage. The queued work reads that
        // value when it runs, so it draws the latest page.
        if (_isRenderingPage)
            return;

        _isRenderingPage = true;
        // Loaded priority lets layout and the label update run before the page is fetched.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            try
            {
                DocumentPage page = _paginator.GetPage(_currentPage);
                PageHost.Child = CreatePageVisual(page);
            }
            finally
            {
                _isRenderingPage = false;
            }
        }));
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e) => ShowPage(_currentPage - 1);

    private void NextPage_Click(object sender, RoutedEventArgs e) => ShowPage(_currentPage + 1);

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        ReportPrintResult result = _printService.Print(_paginator, _title, _paginator.PageSize);
        // A cancelled print is not treated as an error; only other failures show a message.
        if (!result.Success && !result.Cancelled)
        {
            MessageBox.Show(result.Message ?? "Print failed.", "Print",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Paints the page visual through a VisualBrush inside a fixed-size white bordered box, instead
    /// of adding the visual itself as a child.
    /// </summary>
    private static UIElement CreatePageVisual(DocumentPage page)
    {
        // Floored at 1 so an empty page size still gives a non-zero box.
        double width = Math.Max(1, page.Size.Width);
        double height = Math.Max(1, page.Size.Height);
        Visual source = page.Visual;

        // Force layout for visuals that should expose FrameworkElement sizing.
        if (source is FrameworkElement rendered)
        {
            rendered.Measure(new Size(width, height));
            rendered.Arrange(new Rect(new Size(width, height)));
            rendered.UpdateLayout();
        }
        else if (source is UIElement renderedElement)
        {
            // Only UIElements that are not FrameworkElements get here; plain Visuals skip layout.
            renderedElement.Measure(new Size(width, height));
            renderedElement.Arrange(new Rect(new Size(width, height)));
            renderedElement.UpdateLayout();
        }

        // Render into the preview with the source page box intact. Some WPF paginators
        // report visual bounds outside 0..width/0..height, so avoid clipping here.
        var host = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.White,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1)
        };

        // No stretch and top-left alignment keep the page at natural scale, anchored at its
        // corner.
        var brushHost = new Rectangle
        {
            Width = width,
            Height = height,
            Fill = new VisualBrush(source)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            }
        };

        host.Child = brushHost;

        return host;
    }
}
