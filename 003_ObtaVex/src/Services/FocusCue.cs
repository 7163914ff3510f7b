/*
 * Paints a focus cue on whichever element receives keyboard focus, using class handlers that see
 * focus changes on every UIElement. OnFocus sends the newly focused element down one of three
 * paths: dropdown hosts (ComboBox or DatePicker) get their template borders and inner text boxes
 * filled, editors inside a DataGridCell get the editor and the cell painted, and other eligible
 * controls get an adorner. OnLost undoes this. Grid and dropdown clearing is deferred through the
 * dispatcher, so the decision is made once focus has landed somewhere new. Each painted element is
 * tagged with CueOwned, so clearing only touches values this class set. A dropdown host's own
 * local values are kept in CueSaved and put back afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Traveling-focus cue: whichever control holds keyboard focus gets a visible
/// light teal fill + teal ring. UI-only — no business logic.
///
/// Register once at app startup.
///   - ComboBox/DatePicker hosts: focusing the host or any element inside it
///     paints the host's panel; inner elements are marked HostedInDropdown.
///   - Editors inside a DataGridCell: the editor and the cell are painted.
///   - Other eligible controls (combobox/datepicker/checkbox/radio/button) get an adorner ring.
/// </summary>
public static class FocusCue
{
    /// <summary>
    /// Set on elements focused inside a dropdown host (never on the host itself) and cleared again
    /// when such an element loses focus.
    /// </summary>
    public static readonly DependencyProperty HostedInDropdownProperty =
        DependencyProperty.RegisterAttached(
            "HostedInDropdown", typeof(bool), typeof(FocusCue),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// A null element reads as false instead of throwing.
    /// </summary>
    public static bool GetHostedInDropdown(DependencyObject element)
        => element != null && (bool)element.GetValue(HostedInDropdownProperty);

    public static void SetHostedInDropdown(DependencyObject element, bool value)
        => element.SetValue(HostedInDropdownProperty, value);

    /// <summary>
    /// Frozen, so one instance can be assigned to many elements without being changed through any
    /// of them.
    /// </summary>
    private static readonly SolidColorBrush FocusFill =
        CreateFrozen(Color.FromRgb(0xD9, 0xF6, 0xF3));
    private static readonly SolidColorBrush FocusRing =
        CreateFrozen(Color.FromRgb(0x0F, 0x9D, 0x96));

    /// <summary>
    /// Marks every element this class painted. Elements without it read the default false, so
    /// clearing code leaves them alone.
    /// </summary>
    private static readonly DependencyProperty CueOwnedProperty =
        DependencyProperty.RegisterAttached(
            "CueOwned", typeof(bool), typeof(FocusCue),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Private store for a dropdown host's own local background, border brush and border thickness,
    /// restored when its cue is cleared.
    /// </summary>
    private static readonly DependencyProperty CueSavedProperty =
        DependencyProperty.RegisterAttached(
            "CueSaved", typeof(object[]), typeof(FocusCue),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Class handlers run for every UIElement before its instance handlers, so no control needs its
    /// own wiring.
    /// </summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(UIElement),
            UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnFocus));
        EventManager.RegisterClassHandler(typeof(UIElement),
            UIElement.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnLost));
    }

    private static void OnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Keyboard focus events bubble, so ancestors of the focused element also get this call.
        // Only the element that actually received focus is processed.
        if (sender != e.NewFocus || sender is not FrameworkElement element)
            return;

        // Dropdown hosts are checked first. A TextBox inside an editable ComboBox that sits in a
        // grid cell is therefore treated as part of the dropdown, not as a grid editor.
        if (TryGetDropdownHost(element, out var host))
        {
            if (!ReferenceEquals(host, element))
                SetHostedInDropdown(element, true);
            PaintDropdown(host, true);
            return;
        }

        // FindAncestor tests the start element too, so a focused DataGridCell takes this path with
        // the cell serving as both editor and cell.
        if (element is Control control
            && FindAncestor<DataGridCell>(element) is { } cell)
        {
            PaintGridEditor(control, cell, true);
            // Re-check after rendering whether focus is still inside this cell
            // and repaint the element that actually holds it.
            var capturedCell = cell;
            // At Render priority, Keyboard.FocusedElement is read again. If focus has moved to
            // another control in the same cell by then, that control is painted as well; if focus
            // has left the cell, nothing happens here.
            cell.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (capturedCell.IsKeyboardFocusWithin
                    && Keyboard.FocusedElement is Control fc
                    && FindAncestor<DataGridCell>(fc) is { } fcCell
                    && ReferenceEquals(fcCell, capturedCell))
                {
                    PaintGridEditor(fc, capturedCell, true);
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
            return;
        }

        // TextBox, PasswordBox and DataGridCell get no adorner.
        if (element is TextBox or PasswordBox or DataGridCell)
            return;

        // Reached only by controls that are neither in a dropdown nor in a grid cell.
        if (!ShouldCue(element))
            return;

        // AddAdorner does nothing when the element has no adorner layer or already carries a cue
        // adorner.
        AddAdorner(element);
    }

    private static void OnLost(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Same filter as OnFocus, but checked against the element that is losing focus.
        if (sender != e.OldFocus || sender is not FrameworkElement element)
            return;

        if (GetHostedInDropdown(element))
            SetHostedInDropdown(element, false);

        // Runs unconditionally. For elements that never had an adorner it finds none and does
        // nothing.
        RemoveAdorner(element);

        // Once rendering catches up: if focus left the cell, clear the editor's cue;
        // if focus moved to another editor in the same cell, paint that one.
        if (element is Control editor
            && !TryGetDropdownHost(element, out _)
            && FindAncestor<DataGridCell>(element) is { } lostCell)
        {
            var capturedEditor = editor;
            var capturedCell = lostCell;
            // Deferred so the check sees where focus ended up rather than the in-between state of
            // the change. Leaving the cell clears the cue; moving within the cell repaints the new
            // holder.
            lostCell.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!capturedCell.IsKeyboardFocusWithin)
                {
                    // Only values marked CueOwned are cleared, so editors and cells that were
                    // never painted keep their own styling.
                    PaintGridEditor(capturedEditor, capturedCell, false);
                    return;
                }
                if (Keyboard.FocusedElement is Control focusedControl
                    && FindAncestor<DataGridCell>(focusedControl) is { } focusedCell
                    && ReferenceEquals(focusedCell, capturedCell))
                {
                    PaintGridEditor(focusedControl, capturedCell, true);
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        if (!TryGetDropdownHost(element, out var host))
            return;

        // Moving focus between parts of the same ComboBox or DatePicker keeps
        // IsKeyboardFocusWithin true, so the host stays painted.
        host.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (!host.IsKeyboardFocusWithin)
                PaintDropdown(host, false);
        }));
    }

    /// <summary>
    /// Any other element type gets no adorner.
    /// </summary>
    private static bool ShouldCue(FrameworkElement element) =>
        element is TextBox
            or PasswordBox
            or ComboBox
            or DatePicker
            or CheckBox
            or RadioButton
            or DataGridCell
            or Button;

    private static SolidColorBrush CreateFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// value comes from ReadLocalValue. UnsetValue means there was no local value, so the property
    /// is cleared. A binding expression is rebuilt from its binding rather than stored as a plain
    /// value. Anything else is set back as it was.
    /// </summary>
    private static void RestoreLocal(DependencyObject target, DependencyProperty property, object value)
    {
        if (value == DependencyProperty.UnsetValue)
            target.ClearValue(property);
        else if (value is BindingExpressionBase expr)
            BindingOperations.SetBinding(target, property, expr.ParentBindingBase);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Paints three layers in turn: inner text boxes, template borders outside those text boxes,
    /// and the host control itself. ApplyTemplate comes first so the template children exist before
    /// the search.
    /// </summary>
    private static void PaintDropdown(FrameworkElement host, bool active, bool allowRetry = true)
    {
        host.ApplyTemplate();

        // Inner text boxes get the fill with no border, so the only ring drawn is the one on the
        // outer border.
        foreach (var inner in VisualDescendants<TextBox>(host))
        {
            if (active)
            {
                inner.Background = FocusFill;
                inner.BorderBrush = Brushes.Transparent;
                inner.BorderThickness = new Thickness(0);
                inner.SetValue(CueOwnedProperty, true);
            }
            else if ((bool)inner.GetValue(CueOwnedProperty))
            {
                inner.ClearValue(Control.BackgroundProperty);
                inner.ClearValue(Control.BorderBrushProperty);
                inner.ClearValue(Control.BorderThicknessProperty);
                inner.ClearValue(CueOwnedProperty);
            }
        }

        // Picks the border with the largest rendered area to carry the ring. Example: borders of
        // 100×24 (2400) and 20×24 (480) give the ring to the first. Ties keep the earlier border,
        // and before first layout all areas are 0, so the first border found wins.
        Border? best = null;
        double bestArea = 0;
        var nonOwnerBorders = new List<Border>();
        foreach (var b in VisualDescendants<Border>(host))
        {
            if (HasAncestor<TextBox>(b, host))
                continue;
            nonOwnerBorders.Add(b);
            var area = b.RenderSize.Width * b.RenderSize.Height;
            if (best == null || area > bestArea)
            {
                best = b;
                bestArea = area;
            }
        }

        foreach (var b in nonOwnerBorders)
        {
            if (active)
            {
                b.Background = FocusFill;
                b.BorderBrush = ReferenceEquals(b, best) ? FocusRing : Brushes.Transparent;
                b.BorderThickness = ReferenceEquals(b, best)
                    ? new Thickness(1)
                    : new Thickness(0);
                b.SetValue(CueOwnedProperty, true);
            }
            else if ((bool)b.GetValue(CueOwnedProperty))
            {
                b.ClearValue(Border.BackgroundProperty);
                b.ClearValue(Border.BorderBrushProperty);
                b.ClearValue(Border.BorderThicknessProperty);
                b.ClearValue(CueOwnedProperty);
            }
        }

        if (host is Control hostControl)
        {
            if (active)
            {
                // Saves only on the first activation. Saving again while already owned would
                // capture the cue's own brushes and restore those later.
                if (!(bool)hostControl.GetValue(CueOwnedProperty))
                    hostControl.SetValue(CueSavedProperty, new[]
                    {
                        hostControl.ReadLocalValue(Control.BackgroundProperty),
                        hostControl.ReadLocalValue(Control.BorderBrushProperty),
                        hostControl.ReadLocalValue(Control.BorderThicknessProperty)
                    });
                hostControl.Background = FocusFill;
                hostControl.BorderBrush = FocusRing;
                // If template borders exist, the largest of them carries the ring and the host's
                // own border is set to zero. Otherwise the host draws the 1px ring itself.
                hostControl.BorderThickness = nonOwnerBorders.Count == 0
                    ? new Thickness(1)
                    : new Thickness(0);
                hostControl.SetValue(CueOwnedProperty, true);
            }
            else if ((bool)hostControl.GetValue(CueOwnedProperty))
            {
                // With nothing saved, each property falls back to UnsetValue and RestoreLocal
                // clears it.
                var saved = (object[]?)hostControl.GetValue(CueSavedProperty);
                RestoreLocal(hostControl, Control.BackgroundProperty, saved?[0] ?? DependencyProperty.UnsetValue);
                RestoreLocal(hostControl, Control.BorderBrushProperty, saved?[1] ?? DependencyProperty.UnsetValue);
                RestoreLocal(hostControl, Control.BorderThicknessProperty, saved?[2] ?? DependencyProperty.UnsetValue);
                hostControl.ClearValue(CueSavedProperty);
                hostControl.ClearValue(CueOwnedProperty);
            }
        }

        // When no template borders were found yet, retry once after loading.
        if (active && allowRetry && nonOwnerBorders.Count == 0)
        {
            // A single retry at Loaded priority, with allowRetry false so it cannot repeat. It is
            // skipped if focus has already left the host.
            host.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (host.IsKeyboardFocusWithin)
                    PaintDropdown(host, true, false);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private static void PaintGridEditor(Control editor, DataGridCell cell, bool active)
    {
        if (active)
        {
            // When the cell itself holds focus, editor and cell are the same object, so only the
            // cell styling applies.
            if (!ReferenceEquals(editor, cell))
            {
                editor.Background = FocusFill;
                editor.BorderBrush = Brushes.Transparent;
                editor.BorderThickness = new Thickness(0);
                editor.SetValue(CueOwnedProperty, true);
            }

            cell.Background = FocusFill;
            cell.BorderBrush = FocusRing;
            cell.BorderThickness = new Thickness(1);
            cell.SetValue(CueOwnedProperty, true);

            // Borders inside nested TextBox, ComboBox or DatePicker templates are skipped. The
            // ring goes on the largest remaining border, chosen the same way as in PaintDropdown.
            Border? best = null;
            double bestArea = 0;
            var others = new List<Border>();
            foreach (var b in VisualDescendants<Border>(cell))
            {
                if (HasAncestor<TextBox>(b, cell)
                    || HasAncestor<ComboBox>(b, cell)
                    || HasAncestor<DatePicker>(b, cell))
                    continue;
                others.Add(b);
                var area = b.RenderSize.Width * b.RenderSize.Height;
                if (best == null || area > bestArea)
                {
                    best = b;
                    bestArea = area;
                }
            }

            foreach (var b in others)
            {
                b.Background = FocusFill;
                b.BorderBrush = ReferenceEquals(b, best) ? FocusRing : Brushes.Transparent;
                b.BorderThickness = ReferenceEquals(b, best)
                    ? new Thickness(1)
                    : new Thickness(0);
                b.SetValue(CueOwnedProperty, true);
            }

            return;
        }

        // Deactivation clears the editor and the cell only if they carry CueOwned, then scans
        // every border in the cell for the same flag.
        if ((bool)editor.GetValue(CueOwnedProperty))
        {
            editor.ClearValue(Control.BackgroundProperty);
            editor.ClearValue(Control.BorderBrushProperty);
            editor.ClearValue(Control.BorderThicknessProperty);
            editor.ClearValue(CueOwnedProperty);
        }

        if ((bool)cell.GetValue(CueOwnedProperty))
        {
            cell.ClearValue(Control.BackgroundProperty);
            cell.ClearValue(Control.BorderBrushProperty);
            cell.ClearValue(Control.BorderThicknessProperty);
            cell.ClearValue(CueOwnedProperty);
        }

        foreach (var b in VisualDescendants<Border>(cell))
        {
            if (b.GetValue(CueOwnedProperty) is true)
            {
                b.ClearValue(Border.BackgroundProperty);
                b.ClearValue(Border.BorderBrushProperty);
                b.ClearValue(Border.BorderThicknessProperty);
                b.ClearValue(CueOwnedProperty);
            }
        }
    }

    /// <summary>
    /// Lazy, depth-first, parent before children. Popup elements and everything below them in this
    /// tree are never yielded.
    /// </summary>
    private static IEnumerable<T> VisualDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Popups and their content are skipped.
            if (child is Popup)
                continue;
            if (child is T t)
                yield return t;
            foreach (var d in VisualDescendants<T>(child))
                yield return d;
        }
    }

    /// <summary>
    /// Tests start itself first. When an element has no visual parent, the walk continues through
    /// its logical parent, which reaches owners of popup content. Returns null once both parents
    /// run out.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        for (DependencyObject? current = start; current != null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            if (current is T found)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Visual parents only. start itself is not tested, and the walk stops before reaching stop, so
    /// stop is never matched.
    /// </summary>
    private static bool HasAncestor<T>(DependencyObject start, DependencyObject stop)
        where T : DependencyObject
    {
        for (var current = VisualTreeHelper.GetParent(start);
             current != null && !ReferenceEquals(current, stop);
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is T)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves a focused element to its dropdown host — a ComboBox or DatePicker —
    /// by walking the visual tree, falling back to the logical tree where the
    /// visual parent is missing (e.g. inside a popup).
    /// </summary>
    private static bool TryGetDropdownHost(
        DependencyObject start, out FrameworkElement? host)
    {
        // The walk begins at start, so a focused ComboBox or DatePicker is its own host.
        host = null;
        for (DependencyObject? current = start;
             current != null;
             current = VisualTreeHelper.GetParent(current)
                       ?? LogicalTreeHelper.GetParent(current))
        {
            if (current is ComboBox or DatePicker)
            {
                host = (FrameworkElement)current;
                return true;
            }
        }

        return false;
    }

    private static void AddAdorner(FrameworkElement element)
    {
        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer == null) return;
        // Prevents stacked rings when focus returns to an element whose adorner is still present.
        if (layer.GetAdorners(element)?.OfType<FocusCueAdorner>().Any() == true) return;
        layer.Add(new FocusCueAdorner(element));
    }

    private static void RemoveAdorner(FrameworkElement element)
    {
        var layer = AdornerLayer.GetAdornerLayer(element);
        var adorners = layer?.GetAdorners(element);
        if (adorners == null) return;
        // Matching adorners are collected into a list before any are removed from the layer.
        foreach (var a in adorners.OfType<FocusCueAdorner>().ToList())
            layer!.Remove(a);
    }
}

/// <summary>
/// Draws a translucent rounded rectangle with a ring over the adorned element's bounds.
/// </summary>
sealed class FocusCueAdorner : Adorner
{
    private static readonly Pen RingPen;
    private static readonly Brush FillBrush;

    static FocusCueAdorner()
    {
        RingPen = new Pen(
            new SolidColorBrush(Color.FromRgb(0x0F, 0x9D, 0x96)), 1.0);
        RingPen.Freeze();
        // An alpha of 36 out of 255 keeps the fill translucent, so the control stays readable
        // underneath.
        FillBrush = new SolidColorBrush(Color.FromArgb(36, 0x0F, 0x9D, 0x96));
        FillBrush.Freeze();
    }

    public FocusCueAdorner(UIElement adorned) : base(adorned)
    {
        // Clicks pass through to the adorned control instead of being caught by the overlay.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = AdornedElement.RenderSize;
        // Elements smaller than 2 pixels in either direction are left undrawn.
        if (size.Width < 2 || size.Height < 2)
            return;
        // The rectangle is inset by half a pixel so the 1px pen stays inside the bounds. Example:
        // 80×24 gives the rectangle (0.5, 0.5, 79, 23).
        var rect = new Rect(0.5, 0.5,
            Math.Max(0, size.Width - 1), Math.Max(0, size.Height - 1));
        drawingContext.DrawRoundedRectangle(
            FillBrush, RingPen, rect, 3.0, 3.0);
    }
}
