/*
 * Hosts a user control inside a bordered panel placed on a Canvas, with a title bar that drags,
 * maximizes or restores, hides and closes it. On load it attaches the content, queues uppercase
 * and theme application to the content's descendants, and fills the canvas once. The maximized
 * flag and the saved normal geometry are shared by the load handler, the maximize toggle,
 * MatchCanvasIfMaximized and ArrangeInCanvas. Dragging starts in the title-bar handler, which
 * captures the mouse; the border's move handler shifts the panel within the canvas bounds, and
 * mouse up or leave ends the drag. Closing goes through RequestClose: it uses the hosted toolbar's
 * close shortcut when the content contains one, otherwise Close removes the panel and raises
 * Closed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// MDI (Multiple Document Interface) Child Window container
    /// Hosts any UserControl as an MDI child with title bar controls
    /// </summary>
    public partial class MDIChildWindow : Border
    {
        /// <summary>
        /// Set by a left press on the title bar and cleared by mouse up or leave; the move handler
        /// repositions the panel only while this is true.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Last pointer position in canvas coordinates; each move applies the delta from here and
        /// then replaces it, so motion accumulates step by step.
        /// </summary>
        private Point _lastMousePosition;
        /// <summary>
        /// Re-entry guard for RequestClose, reset in its finally block.
        /// </summary>
        private bool _closeRequestInProgress;
        private bool _isMaximized = false;
        private bool _initialPlacementDone;
        private double _normalWidth;
        private double _normalHeight;
        private double _normalLeft = 0;
        private double _normalTop = 0;
        /// <summary>
        /// Cached on load; Close falls back to it when Parent is no longer a Canvas.
        /// </summary>
        private Canvas? _parentCanvas;

        /// <summary>
        /// The child UserControl (e.g., ProductListControl, ProductDetailControl)
        /// </summary>
        public UIElement? ChildContent { get; set; }

        /// <summary>
        /// The title shown in the title bar
        /// </summary>
        public string Title { get; set; } = "MDI Child";

        /// <summary>
        /// DataContext is the panel itself so XAML bindings can read Title; the 800x600 size is
        /// what the first load saves as the restore size.
        /// </summary>
        public MDIChildWindow()
        {
            InitializeComponent();
            DataContext = this;
            Width = 800;
            Height = 600;
            Loaded += MDIChildWindow_Loaded;
            KeyDown += MDIChildWindow_KeyDown;
        }

        private void MDIChildWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Read on load rather than in the constructor because Parent is only set once the
            // panel has been added to a canvas.
            _parentCanvas = Parent as Canvas;

            // ChildContent may be assigned after construction, so it is attached here as well.
            AttachChildContentIfNeeded();

            // Apply uppercase and theme to child content (searches entire visual tree)
            if (ChildContent is DependencyObject child)
            {
                // Queued at Loaded priority so the descendant walk runs after this handler
                // returns, once the just-attached content has had a chance to build its visual
                // tree.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ObtaVex.Services.InputService.ApplyUppercaseToDescendants(child);
                    ObtaVex.Services.UiThemeApplicator.Apply(child);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Maximize to fill the canvas on first open (runs only once per instance).
            if (_parentCanvas != null && !_initialPlacementDone)
            {
                // Set first so a later Loaded, for example after the panel is re-added to the
                // tree, does not maximize it again.
                _initialPlacementDone = true;

                // Remember natural geometry for restore.
                _normalWidth = Width;
                _normalHeight = Height;
                // Canvas.GetLeft returns NaN when no left was ever set; restoring that NaN leaves
                // the position unset.
                _normalLeft = Canvas.GetLeft(this);
                _normalTop = Canvas.GetTop(this);

                Canvas.SetLeft(this, 0);
                Canvas.SetTop(this, 0);
                Width = _parentCanvas.ActualWidth;
                Height = _parentCanvas.ActualHeight;
                _isMaximized = true;
                MaximizeBtn.Content = "❐";
            }
        }

        /// <summary>Update Width/Height from live canvas when maximized; never writes _normalWidth/_normalHeight.</summary>
        public void MatchCanvasIfMaximized()
        {
            // Windows that are restored or tiled keep their size.
            if (!_isMaximized || _parentCanvas == null) return;

            double w = _parentCanvas.ActualWidth;
            double h = _parentCanvas.ActualHeight;
            // A canvas that is not yet measured or is collapsed reports about 0, which would
            // shrink the panel to nothing.
            if (w <= 1 || h <= 1) return;

            // Skips the writes when size is within half a pixel and the panel is already at the
            // origin, so repeated calls on an unchanged canvas cause no layout work.
            if (Math.Abs(Width - w) < 0.5 && Math.Abs(Height - h) < 0.5
                && Canvas.GetLeft(this) == 0 && Canvas.GetTop(this) == 0)
                return;

            Canvas.SetLeft(this, 0);
            Canvas.SetTop(this, 0);
            Width = w;
            Height = h;
        }

        /// <summary>MDI-24: Tile-style placement in the canvas; leaves the maximized state.</summary>
        public void ArrangeInCanvas(double left, double top, double width, double height)
        {
            // The saved normal geometry is not touched, so a later maximize toggle saves this
            // tiled placement as the restore target.
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            Width = width;
            Height = height;
            _isMaximized = false;
            MaximizeBtn.Content = "□";
        }

        /// <summary>
        /// Attach the ChildContent to the ContentArea presenter.
        /// </summary>
        public void AttachChildContentIfNeeded()
        {
            // Returns quietly when there is no content to show.
            if (ChildContent == null || ContentArea == null) return;
            // Only assign when the presenter holds something else.
            if (!ReferenceEquals(ContentArea.Content, ChildContent))
                ContentArea.Content = ChildContent;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize and returns, so no drag starts. The first click of
            // the pair has already begun a drag, and mouse up ends it.
            if (e.ClickCount == 2)
            {
                // Double-click to maximize/restore
                Maximize_Click(sender, e);
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isDragging = true;
                // Measured against the canvas, not the panel, because the panel moves during the
                // drag and a panel-relative point would shift with it.
                _lastMousePosition = e.GetPosition(_parentCanvas!);
                CaptureMouse();
            }
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Bring to front on left click
            if (e.ChangedButton == MouseButton.Left && _parentCanvas != null)
            {
                // Left clicks anywhere on the panel, the title bar included, raise it above its
                // siblings.
                BringToFront();
            }
        }

        /// <summary>
        /// Places this child one above the highest z-index among its siblings on the canvas, so
        /// the child brought forward last is on top.
        /// </summary>
        public void BringToFront()
        {
            // Example: siblings at z 0, 3 and 1 give this panel 4; with no siblings,
            // DefaultIfEmpty(0) gives 1. Excluding itself keeps a panel that is already on top at
            // the same value.
            if (Parent is Canvas canvas)
                Panel.SetZIndex(this, canvas.Children.OfType<UIElement>()
                    .Where(c => !ReferenceEquals(c, this)).Select(Panel.GetZIndex).DefaultIfEmpty(0).Max() + 1);
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _parentCanvas != null)
            {
                Point currentPosition = e.GetPosition(_parentCanvas);
                double deltaX = currentPosition.X - _lastMousePosition.X;
                double deltaY = currentPosition.Y - _lastMousePosition.Y;

                // An unset position reads as NaN and is treated as 0.
                double newLeft = (double.IsNaN(Canvas.GetLeft(this)) ? 0 : Canvas.GetLeft(this)) + deltaX;
                double newTop = (double.IsNaN(Canvas.GetTop(this)) ? 0 : Canvas.GetTop(this)) + deltaY;

                // Constrain to parent canvas bounds
                newLeft = Math.Max(0, Math.Min(newLeft, _parentCanvas.ActualWidth - ActualWidth));
                newTop = Math.Max(0, Math.Min(newTop, _parentCanvas.ActualHeight - ActualHeight));

                Canvas.SetLeft(this, newLeft);
                Canvas.SetTop(this, newTop);

                _lastMousePosition = currentPosition;
            }
        }

        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                // Releasing capture lets other elements receive mouse input again.
                _isDragging = false;
                ReleaseMouseCapture();
            }
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Collapsed removes the panel from layout, but it stays in the canvas's children, so
        /// BringToFront still counts its z-index.
        /// </summary>
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // Hide the window
            Visibility = Visibility.Collapsed;
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            // Both branches need the canvas, for its size or for positioning.
            if (_parentCanvas is null) return;

            if (!_isMaximized)
            {
                // Save normal state
                _normalWidth = Width;
                _normalHeight = Height;
                _normalLeft = Canvas.GetLeft(this);
                _normalTop = Canvas.GetTop(this);

                Canvas.SetLeft(this, 0);
                Canvas.SetTop(this, 0);
                Width = _parentCanvas.ActualWidth;
                Height = _parentCanvas.ActualHeight;
                _isMaximized = true;
                MaximizeBtn.Content = "❐"; // Restore icon
            }
            else
            {
                // Restore
                Canvas.SetLeft(this, _normalLeft);
                Canvas.SetTop(this, _normalTop);
                Width = _normalWidth;
                Height = _normalHeight;
                _isMaximized = false;
                MaximizeBtn.Content = "□"; // Maximize icon
            }
        }

        /// <summary>
        /// Event raised when window is closed
        /// </summary>
        public event EventHandler? Closed;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// MSW-48: Same close path as the title-bar × — goes through the hosted toolbar's close shortcut when there is one.
        /// </summary>
        public void RequestClose()
        {
            // A nested call during a close on the same call stack is ignored. The finally block
            // clears the flag, so a later close still works even if the toolbar or Close throws.
            if (_closeRequestInProgress)
                return;

            _closeRequestInProgress = true;
            try
            {
                ToolbarControl? toolbar = null;
                // Depth-first search of the content's visual tree for the first ToolbarControl.
                if (ChildContent != null)
                    toolbar = FindVisualChild<ToolbarControl>(ChildContent);

                if (toolbar != null)
                    toolbar.InvokeCloseShortcut();
                else
                    Close();
            }
            finally
            {
                _closeRequestInProgress = false;
            }
        }

        /// <summary>
        /// Close and remove this window from the parent canvas
        /// </summary>
        public void Close()
        {
            // The live parent is preferred; the cached canvas covers a panel whose Parent has
            // changed. Closed is raised even when no canvas is found.
            var parentCanvas = Parent as Canvas ?? _parentCanvas;
            if (parentCanvas != null)
            {
                parentCanvas.Children.Remove(this);
            }

            Closed?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
        }

        private void MDIChildWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the child unless a modal dialog is open or a nested edit is on top.
            if (e.Key != Key.Escape || e.Handled)
                return;
            // Returns without marking the key handled, so the open dialog can still act on Escape.
            if (MdiNavigationHelper.IsModalDialogOpen())
                return;

            // A disabled panel swallows Escape without closing.
            if (!IsEnabled)
            {
                e.Handled = true;
                return;
            }

            // When another edit is on top, Escape is consumed here and focus moves to the topmost
            // MDI child instead of closing this one.
            if (!MdiNestedEditGuard.IsTopmostEdit(ChildContent ?? this))
            {
                e.Handled = true;
                if (System.Windows.Application.Current?.MainWindow is MainWindow main
                    && main.GetTopMdiChild() is { } topEdit)
                {
                    MdiNestedEditGuard.FocusEdit(topEdit);
                }
                return;
            }

            RequestClose();
            e.Handled = true;
        }

        private static bool IsDataGridEditing(DataGrid dg)
        {
            if (dg.CurrentItem == null || dg.CurrentCell.Column == null) return false;
            try
            {
                return dg.Columns.Any(c =>
                {
                    var cell = c.GetCellContent(dg.CurrentItem)?.Parent as DataGridCell;
                    return cell is { IsEditing: true };
                });
            }
            catch { return false; }
        }

        /// <summary>
        /// Pre-order depth-first walk that returns the first element of type T accepted by the
        /// optional predicate, or null.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent, Func<T, bool>? predicate = null) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    if (predicate == null || predicate(typed))
                        return typed;
                }
                // Searches the child's subtree before moving on to the next sibling.
                var found = FindVisualChild<T>(child, predicate);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
