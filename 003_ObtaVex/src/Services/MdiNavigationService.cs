/*
 * Hosts child views as MDIChildWindow panels on a Canvas supplied through Initialize, which must
 * run before either OpenChildWindow overload. Both overloads look for an open child with the same
 * title and raise it instead of opening a second copy. Otherwise they build the content and hand
 * it to AddMdiChild, which places it full-size at the top-left above all others. The _childWindows
 * list is the shared state that lookups, arranging and closing all read, and each child leaves it
 * when its Closed event fires.
 */
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services
{
    /// <summary>
    /// Navigation service implementation for MDI (Multiple Document Interface) layout.
    /// Manages MDI child windows within a container Canvas.
    /// </summary>
    public class MdiNavigationService : INavigationService
    {
        private readonly List<MDIChildWindow> _childWindows = new List<MDIChildWindow>();
        private Canvas _mdiContainer;
        private readonly Dictionary<string, Type> _viewTypeRegistry = new Dictionary<string, Type>();

        /// <summary>
        /// Initializes the navigation service with the MDI container Canvas.
        /// </summary>
        /// <param name="mdiContainer">The Canvas that hosts the MDI children.</param>
        public void Initialize(Canvas mdiContainer)
        {
            _mdiContainer = mdiContainer ?? throw new ArgumentNullException(nameof(mdiContainer));
        }

        /// <summary>
        /// Registers a view type under a title.
        /// </summary>
        /// <param name="title">The window title.</param>
        /// <param name="viewType">The Type of the view/UserControl.</param>
        public void RegisterView(string title, Type viewType)
        {
            // A repeated title replaces the type stored earlier instead of throwing.
            _viewTypeRegistry[title] = viewType;
        }

        public int ChildWindowCount => _childWindows.Count;

        public void OpenChildWindow(Type viewType, object parameter = null)
        {
            if (_mdiContainer == null)
                throw new InvalidOperationException("MdiNavigationService has not been initialized. Call Initialize() first.");

            // The title comes from the type name: every "Window" and "ViewModel" is removed, then
            // a space is put between a lowercase letter and the capital after it, so
            // CustomerListWindow becomes "Customer List".
            string title = viewType.Name.Replace("Window", "").Replace("ViewModel", "");
            title = System.Text.RegularExpressions.Regex.Replace(title, "([a-z])([A-Z])", "$1 $2");

            // Matching by title means a child with the same title is raised rather than
            // duplicated, including one opened through the string overload.
            var existing = _childWindows.FirstOrDefault(w => w.Title == title);
            if (existing != null)
            {
                BringToFront(existing);
                return;
            }

            try
            {
                UIElement content;

                if (typeof(Window).IsAssignableFrom(viewType))
                {
                    // The Window is created but never shown; only its content is moved into the
                    // MDI child.
                    var window = (Window)Activator.CreateInstance(viewType);
                    window.WindowState = WindowState.Normal;
                    window.ShowInTaskbar = false;
                    content = new ContentControl { Content = window.Content };
                    // Clearing the window's Content releases the element so it belongs only to the
                    // new ContentControl, as a WPF element can have just one logical parent.
                    window.Content = null;
                }
                else if (typeof(UIElement).IsAssignableFrom(viewType))
                {
                    content = (UIElement)Activator.CreateInstance(viewType);
                }
                else
                {
                    throw new ArgumentException($"Type {viewType.Name} is not a Window or UIElement.");
                }

                AddMdiChild(title, content);
            }
            catch (Exception ex)
            {
                // Failures while creating or hosting are shown to the user and not rethrown; only
                // the missing-Initialize case reaches the caller.
                MessageBox.Show($"Error opening {title}: {ex.Message}", "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void OpenChildWindow(string title, Func<UIElement> contentFactory)
        {
            if (_mdiContainer == null)
                throw new InvalidOperationException("MdiNavigationService has not been initialized. Call Initialize() first.");

            var existing = _childWindows.FirstOrDefault(w => w.Title == title);
            if (existing != null)
            {
                BringToFront(existing);
                return;
            }

            try
            {
                var content = contentFactory();
                AddMdiChild(title, content);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening {title}: {ex.Message}", "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Children are placed diagonally from (50,50), 30 pixels apart, at 800 by 600, and
        /// collapsed ones are made visible again. Each coordinate wraps back to 50 on its own once
        /// it passes the container size less 200; for example, with height 400, y runs 50, 80 and
        /// so on up to 200, then back to 50.
        /// </summary>
        public void CascadeWindows()
        {
            if (_mdiContainer == null || _childWindows.Count == 0) return;

            double offset = 30;
            double x = 50, y = 50;
            foreach (var child in _childWindows)
            {
                if (child.Visibility == Visibility.Collapsed)
                    child.Visibility = Visibility.Visible;

                Canvas.SetLeft(child, x);
                Canvas.SetTop(child, y);
                child.Width = 800;
                child.Height = 600;
                // Z order follows list position, so the child opened last ends up on top.
                Panel.SetZIndex(child, _childWindows.IndexOf(child) + 1);

                x += offset;
                y += offset;
                if (x > _mdiContainer.ActualWidth - 200) x = 50;
                if (y > _mdiContainer.ActualHeight - 200) y = 50;
            }
        }

        public void TileHorizontal()
        {
            if (_mdiContainer == null || _childWindows.Count == 0) return;

            var visible = _childWindows.Where(w => w.Visibility != Visibility.Collapsed).ToList();
            if (visible.Count == 0) return;

            // Visible children become full-height columns of equal width side by side; for
            // example, a 1200-wide container with three children gives 400-wide columns at x 0,
            // 400 and 800.
            double width = _mdiContainer.ActualWidth / visible.Count;
            double height = _mdiContainer.ActualHeight;

            for (int i = 0; i < visible.Count; i++)
            {
                var child = visible[i];
                Canvas.SetLeft(child, i * width);
                Canvas.SetTop(child, 0);
                child.Width = width;
                child.Height = height;
                Panel.SetZIndex(child, i + 1);
            }
        }

        public void TileVertical()
        {
            if (_mdiContainer == null || _childWindows.Count == 0) return;

            var visible = _childWindows.Where(w => w.Visibility != Visibility.Collapsed).ToList();
            if (visible.Count == 0) return;

            double width = _mdiContainer.ActualWidth / 2;
            // This uses two columns, with (count + 1) / 2 rows in integer arithmetic; for example,
            // three children in a 900-high container make two 450-high rows, with the third child
            // alone in row 1, column 0.
            double height = _mdiContainer.ActualHeight / ((visible.Count + 1) / 2);

            for (int i = 0; i < visible.Count; i++)
            {
                var child = visible[i];
                int row = i / 2;
                int col = i % 2;
                Canvas.SetLeft(child, col * width);
                Canvas.SetTop(child, row * height);
                child.Width = width;
                child.Height = height;
                Panel.SetZIndex(child, i + 1);
            }
        }

        public void CloseAll()
        {
            if (_mdiContainer == null) return;
            
            foreach (var child in _childWindows.ToList())
            {
                // Children are taken off the Canvas and the list is cleared without calling Close
                // on any of them.
                _mdiContainer.Children.Remove(child);
            }
            _childWindows.Clear();
        }

        public void CloseActive()
        {
            if (_childWindows.Count == 0) return;

            // The active child is taken to be the visible one with the highest Z index; nothing
            // happens when none is visible.
            var active = _childWindows
                .Where(w => w.Visibility == Visibility.Visible)
                .OrderByDescending(w => Panel.GetZIndex(w))
                .FirstOrDefault();

            // The list entry is removed by the Closed handler attached in AddMdiChild, not here.
            active?.Close();
        }

        public IReadOnlyList<MDIChildWindow> GetChildWindows() => _childWindows.AsReadOnly();

        private void AddMdiChild(string title, UIElement content)
        {
            if (_mdiContainer == null) return;

            // Before the Canvas has been laid out, its ActualWidth and ActualHeight are 0, so the
            // child falls back to 800 by 600.
            var mdiChild = new MDIChildWindow
            {
                Title = title,
                ChildContent = content,
                Width = _mdiContainer.ActualWidth > 0 ? _mdiContainer.ActualWidth : 800,
                Height = _mdiContainer.ActualHeight > 0 ? _mdiContainer.ActualHeight : 600
            };

            Canvas.SetLeft(mdiChild, 0);
            Canvas.SetTop(mdiChild, 0);
            // The child gets one above the highest Z index, or 1 when no child is open, so it
            // opens on top.
            Panel.SetZIndex(mdiChild, _childWindows.Select(w => Panel.GetZIndex(w)).DefaultIfEmpty(0).Max() + 1);

            mdiChild.Closed += (s, e) =>
            {
                _childWindows.Remove(mdiChild);
            };

            _mdiContainer.Children.Add(mdiChild);
            _childWindows.Add(mdiChild);
        }

        private void BringToFront(MDIChildWindow window)
        {
            window.Visibility = Visibility.Visible;
            // One above the highest Z index among open children puts this child above those
            // raised earlier.
            Panel.SetZIndex(window, _childWindows.Select(w => Panel.GetZIndex(w)).DefaultIfEmpty(0).Max() + 1);
        }
    }
}
