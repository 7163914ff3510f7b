/*
 * Manages the main window's in-window child windows, which sit on a canvas as overlapping panels.
 * Every child is kept both in the canvas and in the _childWindows list, and stacking order is kept
 * only through Panel z-indices. Creation, activation and reuse take the next z-index from
 * GetNextMdiZIndex; cascade and tile reset the indices to list order. Closing a child removes it
 * from the list, shows the welcome panel when none remain, refreshes the Windows menu and moves
 * focus back to a hosted master window. Theme and status changes go out through PropertyChanged
 * for the bindings.
 */
#pragma warning disable CS1591
namespace ObtaVex
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        private void OpenWindowOrPlaceholder(string title)
        {
            // Reuse is keyed on the title alone, so a second request with the same title brings
            // back the first match in list order instead of opening a new window.
            ObtaVex.Windows.MDIChildWindow? existingWindow = System.Linq.Enumerable.FirstOrDefault(_childWindows, w => w.Title == title);
            if (existingWindow != null)
            {
                // The z-index comes from GetNextMdiZIndex, so the reused window is placed above
                // the other windows in the stacking order.
                System.Windows.Controls.Panel.SetZIndex(existingWindow, GetNextMdiZIndex());
                // Reopening a window only makes it visible and returns early, so the status bar
                // message is not updated on this path.
                existingWindow.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            // A title with no window yet gets a gray centered TextBlock as its content, added
            // through the same CreateMDIChild path as real modules.
            var placeholder = new System.Windows.Controls.TextBlock
            {
                Text = title + "\n\n(Module coming soon)\n\nThis feature will be available in a future update.",
                FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new System.Windows.Thickness(50)
            };

            CreateMDIChild(title, placeholder);
            UpdateStatusMessage("Opened: " + title);
        }

        public ObtaVex.Windows.MDIChildWindow CreateMDIChild(string title, System.Windows.UIElement content)
        {
            // Before the container has been laid out its ActualWidth and ActualHeight are 0, so
            // the child falls back to 800 by 600; after layout it fills the container.
            var mdiChild = new ObtaVex.Windows.MDIChildWindow
            {
                Title = title,
                ChildContent = content,
                Width = MDIContainer.ActualWidth > 0 ? MDIContainer.ActualWidth : 800,
                Height = MDIContainer.ActualHeight > 0 ? MDIContainer.ActualHeight : 600
            };

            System.Windows.Controls.Canvas.SetLeft(mdiChild, 0);
            System.Windows.Controls.Canvas.SetTop(mdiChild, 0);
            // The z-index is taken before the child joins _childWindows, so it is one more than
            // the highest existing index, or 1 for the first window.
            System.Windows.Controls.Panel.SetZIndex(mdiChild, GetNextMdiZIndex());

            // The handler captures mdiChild and the main window, so the list entry, welcome panel,
            // menu and focus are all brought up to date when that child closes.
            mdiChild.Closed += (s, e) =>
            {
                _childWindows.Remove(mdiChild);
                if (_childWindows.Count == 0)
                {
                    HomeWelcomePanel.Visibility = System.Windows.Visibility.Visible;
                }
                UpdateWindowsMenu();
                FocusMasterWindowSearchField();
            };

            // The child goes onto the canvas first and then into the list; every other method here
            // reads the list, so both must stay in step.
            MDIContainer.Children.Add(mdiChild);
            _childWindows.Add(mdiChild);

            if (_childWindows.Count > 0)
            {
                HomeWelcomePanel.Visibility = System.Windows.Visibility.Collapsed;
            }

            UpdateWindowsMenu();
            return mdiChild;
        }

        public static ObtaVex.Windows.MDIChildWindow? CreateChildEditWindow(string title, System.Windows.UIElement content)
        {
            // When FindActiveHelpOwner returns an owner, the editor opens as a modal dialog over
            // it and never enters the main window's child list.
            ObtaVex.Windows.MasterSelectionWindow? helpOwner = ObtaVex.Windows.NestedMdiEditorHostWindow.FindActiveHelpOwner();
            if (helpOwner != null)
            {
                var nestedChild = new ObtaVex.Windows.MDIChildWindow
                {
                    Title = title,
                    ChildContent = content
                };
                // The nested child is not added to the main canvas, so its content is attached
                // here before it is handed to the host window.
                nestedChild.AttachChildContentIfNeeded();

                var hostWindow = new ObtaVex.Windows.NestedMdiEditorHostWindow(helpOwner, nestedChild);
                helpOwner.EnterNestedEditor();
                try
                {
                    // ShowDialog blocks until the host window closes, so the nestedChild returned
                    // below belongs to an editor that has already closed.
                    hostWindow.ShowDialog();
                }
                finally
                {
                    // The finally block runs ExitNestedEditor even when the dialog throws, pairing
                    // it with the EnterNestedEditor call above.
                    helpOwner.ExitNestedEditor();
                    ObtaVex.Windows.MasterSelectionWindow help = helpOwner;
                    // The re-enable is queued at ApplicationIdle so it runs after the dialog has
                    // finished closing; it is skipped when the owner has been unloaded or hidden
                    // by then.
                    help.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() =>
                    {
                        if (!help.IsLoaded || !help.IsVisible)
                        {
                            return;
                        }
                        help.IsEnabled = true;
                        if (help.WindowState == System.Windows.WindowState.Minimized)
                        {
                            help.WindowState = System.Windows.WindowState.Normal;
                        }
                    }));
                }
                return nestedChild;
            }

            // Without an owner the editor opens as a normal child of the main window; if the
            // application's main window is not this class, null is returned and nothing opens.
            if (System.Windows.Application.Current.MainWindow is not MainWindow mainWindow)
            {
                return null;
            }

            ObtaVex.Windows.MDIChildWindow child = mainWindow.CreateMDIChild(title, content);
            child.AttachChildContentIfNeeded();
            mainWindow.ActivateMdiChild(child, true);
            mainWindow.Activate();
            // MdiNestedEditGuard is told about the new editor only on this path, after the child
            // is created, attached, activated and the main window activated.
            ObtaVex.Services.MdiNestedEditGuard.OnEditOpened(child);
            return child;
        }

        private int GetNextMdiZIndex()
        {
            // Indices only ever grow: with children at z-indices 1, 3 and 2 the next value is 4.
            // They fall back to small values only when cascade or tile renumbers them.
            if (_childWindows.Count == 0)
            {
                return 1;
            }
            return System.Linq.Enumerable.Max(_childWindows, w => System.Windows.Controls.Panel.GetZIndex(w)) + 1;
        }

        /// <summary>Window en foco en capa superior del MDI.</summary>
        public ObtaVex.Windows.MDIChildWindow? GetTopMdiChild()
        {
            return ObtaVex.Services.MdiNavigationHelper.GetTopmostMdi(_childWindows);
        }

        /// <summary>Enfoca el MDI activo.</summary>
        public void ActivateMdiChild(ObtaVex.Windows.MDIChildWindow child, bool focusShell = true)
        {
            // Children that are not in _childWindows, such as nested editors, are ignored.
            if (!_childWindows.Contains(child))
            {
                return;
            }

            System.Windows.Controls.Panel.SetZIndex(child, GetNextMdiZIndex());
            // With focusShell false the child is only raised in the stacking order and keyboard
            // focus stays where it is.
            if (!focusShell)
            {
                return;
            }

            // Focusable is set first because WPF does not move focus to an element that cannot
            // take focus.
            child.Focusable = true;
            child.Focus();
            System.Windows.Input.Keyboard.Focus(child);
        }

        private void ActivateTopMdiChild()
        {
            // OrderByDescending is stable, so when two children share the top z-index the one
            // earlier in _childWindows wins.
            ObtaVex.Windows.MDIChildWindow? topWindow = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OrderByDescending(_childWindows, w => System.Windows.Controls.Panel.GetZIndex(w)));
            if (topWindow != null)
            {
                ActivateMdiChild(topWindow, true);
            }
        }

        private void CloseAllWindows()
        {
            // The navigation service may be null, in which case only the canvas and list are
            // cleared.
            _navigationService?.CloseAll();

            foreach (ObtaVex.Windows.MDIChildWindow window in System.Linq.Enumerable.ToList(_childWindows))
            {
                MDIContainer.Children.Remove(window);
            }
            // The list is cleared directly, not through each child's Closed handler, so the
            // welcome panel, status, menu and focus are updated here instead.
            _childWindows.Clear();

            HomeWelcomePanel.Visibility = System.Windows.Visibility.Visible;
            UpdateStatusMessage("All windows closed");
            UpdateWindowsMenu();
            FocusMenuGoBox(true);
        }

        /// <summary>
        /// Enfoca el campo de búsqueda de la ventana maestra en el MDI activo.
        /// </summary>
        private void FocusMasterWindowSearchField()
        {
            // Queued at Loaded priority so it runs after the close in progress and its layout have
            // finished.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Children are tried from the highest z-index down, and the first one hosting a
                // master window takes focus. If children exist but none hosts one, focus is left
                // unchanged.
                foreach (ObtaVex.Windows.MDIChildWindow window in System.Linq.Enumerable.OrderByDescending(_childWindows, w => System.Windows.Controls.Panel.GetZIndex(w)))
                {
                    if (FocusHostedMasterWindow(window))
                    {
                        return;
                    }
                }

                if (_childWindows.Count == 0)
                {
                    FocusMenuGoBox(true);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Método para enfocar el campo de búsqueda en una ventana maestra alojada.
        /// </summary>
        private bool FocusHostedMasterWindow(ObtaVex.Windows.MDIChildWindow childWindow)
        {
            // A master window is found only when ChildContent is a ContentControl whose Tag holds
            // it; content of any other shape returns false.
            if (childWindow.ChildContent is System.Windows.Controls.ContentControl contentControl
                && contentControl.Tag is ObtaVex.Windows.BaseMasterWindow masterWindow)
            {
                childWindow.Focus();
                System.Windows.Input.Keyboard.Focus(childWindow);
                masterWindow.FocusSearchField();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Busca recursivamente dentro del contenido una ventana maestra.
        /// </summary>
        private ObtaVex.Windows.BaseMasterWindow? FindMasterWindowInContent(System.Windows.DependencyObject element)
        {
            // Depth-first search of the visual tree that returns the first BaseMasterWindow met,
            // checking an element before its children.
            if (element is ObtaVex.Windows.BaseMasterWindow masterWindow)
            {
                return masterWindow;
            }

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); i++)
            {
                System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
                ObtaVex.Windows.BaseMasterWindow? found = FindMasterWindowInContent(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void CascadeWindowsLocal()
        {
            if (_childWindows.Count == 0)
            {
                return;
            }

            int offset = 30;
            int left = 50;
            int top = 50;

            foreach (ObtaVex.Windows.MDIChildWindow window in _childWindows)
            {
                // Collapsed children are shown again so they take part in the layout; other
                // visibility states are left as they are.
                if (window.Visibility == System.Windows.Visibility.Collapsed)
                {
                    window.Visibility = System.Windows.Visibility.Visible;
                }

                // Size is clamped to 300–800 wide and 200–600 high. In a 1000 by 700 container the
                // first window at 50,50 gets min(800, max(300, 950)) = 800 by min(600, max(200,
                // 650)) = 600.
                double width = System.Math.Min(800, System.Math.Max(300, MDIContainer.ActualWidth - left));
                double height = System.Math.Min(600, System.Math.Max(200, MDIContainer.ActualHeight - top));
                window.ArrangeInCanvas(left, top, width, height);
                // The z-index follows list position, so later windows stack above earlier ones and
                // the index count starts again from the list size.
                System.Windows.Controls.Panel.SetZIndex(window, _childWindows.IndexOf(window) + 1);

                left += offset;
                top += offset;

                // Each step moves 30 right and down. Once an offset passes 200 short of the
                // container edge it wraps back to 50, each axis on its own.
                if (left > MDIContainer.ActualWidth - 200)
                {
                    left = 50;
                }
                if (top > MDIContainer.ActualHeight - 200)
                {
                    top = 50;
                }
            }
        }

        private void TileWindowsHorizontally()
        {
            if (_childWindows.Count == 0)
            {
                return;
            }

            // MdiTileLayout returns one rectangle per slot, with true asking for the horizontal
            // arrangement; slot i is matched to _childWindows[i] and its z-index becomes i + 1.
            System.Collections.Generic.IReadOnlyList<System.Windows.Rect> layout = ObtaVex.Services.MdiTileLayout.Calculate(MDIContainer.ActualWidth, MDIContainer.ActualHeight, _childWindows.Count, true);
            for (int i = 0; i < layout.Count; i++)
            {
                ObtaVex.Windows.MDIChildWindow window = _childWindows[i];
                if (window.Visibility == System.Windows.Visibility.Collapsed)
                {
                    window.Visibility = System.Windows.Visibility.Visible;
                }
                System.Windows.Rect rect = layout[i];
                window.ArrangeInCanvas(rect.X, rect.Y, rect.Width, rect.Height);
                System.Windows.Controls.Panel.SetZIndex(window, i + 1);
            }
        }

        private void TileWindowsVertically()
        {
            if (_childWindows.Count == 0)
            {
                return;
            }

            // Same as horizontal tiling but with false passed to MdiTileLayout, and again
            // z-indices are renumbered from list order.
            System.Collections.Generic.IReadOnlyList<System.Windows.Rect> layout = ObtaVex.Services.MdiTileLayout.Calculate(MDIContainer.ActualWidth, MDIContainer.ActualHeight, _childWindows.Count, false);
            for (int i = 0; i < layout.Count; i++)
            {
                ObtaVex.Windows.MDIChildWindow window = _childWindows[i];
                if (window.Visibility == System.Windows.Visibility.Collapsed)
                {
                    window.Visibility = System.Windows.Visibility.Visible;
                }
                System.Windows.Rect rect = layout[i];
                window.ArrangeInCanvas(rect.X, rect.Y, rect.Width, rect.Height);
                System.Windows.Controls.Panel.SetZIndex(window, i + 1);
            }
        }

        private void ApplyTheme()
        {
            _themeService.LoadSettings();
            // Cached help window settings are invalidated right after the theme settings reload,
            // so later reads pick up the new values.
            ObtaVex.Services.HelpWindowDisplayHelper.InvalidateCachedSettings();
            FontFamily = new System.Windows.Media.FontFamily(_themeService.FontFamily);
            FontSize = _themeService.FontSize;
            FontWeight = System.Windows.FontWeights.Bold;
            // Raising PropertyChanged for each theme property makes the bindings read the newly
            // loaded colors and fonts again.
            OnPropertyChanged(nameof(BackgroundColor));
            OnPropertyChanged(nameof(MenuBackgroundColor));
            OnPropertyChanged(nameof(MenuForegroundColor));
            OnPropertyChanged(nameof(MenuHoverColor));
            OnPropertyChanged(nameof(MenuHoverForegroundColor));
            OnPropertyChanged(nameof(ThemeFontFamily));
            OnPropertyChanged(nameof(ThemeFontSize));
        }

        private void UpdateStatusMessage(string message)
        {
            // StatusMessage is a property, so the status bar learns of the change through its own
            // change notification.
            StatusMessage = message;
        }

        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// OnPropertyChanged method
        /// </summary>
        /// <param name="propertyName">String that contains a propertyName value.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
