using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Base class for master windows with ThemeService integration
    /// </summary>
    public class BaseMasterWindow : Window
    {
        /// <summary>
        /// Created in the constructor and recreated by the ThemeService getter if it is ever null;
        /// ApplyThemeToChildren skips all theming while it is null.
        /// </summary>
        protected ObtaVex.Services.ThemeService _baseThemeService = null!;
        /// <summary>
        /// Holds the first EnhancedDataGrid found in the visual tree, set by
        /// FindAndStoreDataGridControl or EnsureGridListPrint; it stays null when the form has no
        /// such grid, so callers reach it through null-conditional access.
        /// </summary>
        protected EnhancedDataGrid _dataGridControl = null!;
        /// <summary>
        /// Non-null only after InitializeMdiHosting; this single value switches close handling, key
        /// scope, dialog ownership and Loaded setup from standalone-window mode to hosted mode.
        /// </summary>
        private FrameworkElement? _mdiVisualRoot;

        /// <summary>
        /// Visual host used for MDI-aware searches, focus, and save/close shortcuts (never the WPF owner).
        /// </summary>
        protected DependencyObject MdiScope => _mdiVisualRoot ?? this;

        /// <summary>
        /// Dialog owner / logical visual root inside an MDI child (<see cref="InitializeMdiHosting"/>).
        /// </summary>
        protected FrameworkElement? VisualContentRoot => _mdiVisualRoot;

        /// <summary>
        /// Scope for modal dialogs: hosted page root, XAML content, or this window (never use <c>Owner</c> for hosted pages).
        /// </summary>
        public DependencyObject DialogContext => VisualContentRoot ?? this;

        /// <summary>True while focus is inside a hosted (non-main) MDI child overlay.</summary>
        protected bool IsEditOverlayOpen => MdiNavigationHelper.IsFocusInOverlayMdiChild(MdiScope);

        /// <summary>Returns false while an edit/detail overlay has focus — block list Add/Edit/Delete/Refresh.</summary>
        public bool CanExecuteListAction() => !IsEditOverlayOpen;

        /// <summary>
        /// The prompt is owned by the Window that contains the hosted root, or by this window when
        /// not hosted; the caller should go on only when TryAuthorize returns true.
        /// </summary>
        protected bool ConfirmEditPassword(string actionLabel = "edit this record")
            => PasswordConfirmDialog.TryAuthorize(
                RecordActionPasswordKind.Edit,
                actionLabel,
                ResolvePasswordDialogOwner());

        /// <summary>
        /// Same flow as ConfirmEditPassword, but requests the Delete kind of password with its own
        /// default label.
        /// </summary>
        protected bool ConfirmDeletePassword(string actionLabel = "delete this record")
            => PasswordConfirmDialog.TryAuthorize(
                RecordActionPasswordKind.Delete,
                actionLabel,
                ResolvePasswordDialogOwner());

        /// <summary>
        /// Closes the current window or the MDI tab when this form is hosted.
        /// Use in Close / Cancel button handlers instead of base.Close().
        /// </summary>
        public void CloseHosted() => CloseHostedWindow(MdiScope);

        /// <summary>
        /// Set in derived classes to the name of the form
        /// </summary>
        public string FormName { get; set; } = "Master Window";

        /// <summary>
        /// Master windows use this for the standard “Entry saved successfully.” toast (F10).
        /// Reporting / messaging windows must set <c>false</c> in the constructor.
        /// </summary>
        protected bool EnableSaveShortcut { get; set; } = true;

        /// <summary>
        /// Settings are loaded before the background, font family and font size are read, so the
        /// window's own properties reflect the stored theme rather than defaults.
        /// </summary>
        public BaseMasterWindow()
        {
            // Initialize ThemeService
            _baseThemeService = new ObtaVex.Services.ThemeService();
            _baseThemeService.LoadSettings();

            // Apply theme to this window
            Background = (Brush)new BrushConverter().ConvertFrom(ThemeService.BackgroundColor)!;
            FontFamily = new FontFamily(ThemeService.FontFamily);
            FontSize = ThemeService.FontSize;

            // Escape and F10 are handled both by these subscriptions and by the
            // OnPreviewKeyDown/OnKeyDown overrides; whichever handler sets Handled first stops
            // handlers added with += from seeing the key, since they are not registered for
            // handled events.
            PreviewKeyDown += BaseMasterWindow_PreviewKeyDown;
            KeyDown += BaseMasterWindow_KeyDown;
            Loaded += BaseMasterWindow_Loaded;
            Activated += BaseMasterWindow_Activated;
        }

        /// <summary>
        /// Two items are queued: the window takes focus at Loaded priority, then the search field
        /// at the lower ContextIdle priority, so the grid search box ends up focused after
        /// activation.
        /// </summary>
        private void BaseMasterWindow_Activated(object? sender, EventArgs e)
        {
            // Deferring via the dispatcher lets focus move after activation has finished rather
            // than during it.
            Dispatcher.BeginInvoke(new Action(() => Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(() => FocusSearchField()), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Queues again at ContextIdle so the grid's search box is focused after pending layout
        /// work; it does nothing when no EnhancedDataGrid was found.
        /// </summary>
        public virtual void FocusSearchField()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _dataGridControl?.FocusSearchField();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Lazily rebuilds and reloads the service if the field is null, so readers always get an
        /// instance whose settings have been loaded.
        /// </summary>
        protected Services.ThemeService ThemeService
        {
            get
            {
                if (_baseThemeService == null)
                {
                    _baseThemeService = new ObtaVex.Services.ThemeService();
                    _baseThemeService.LoadSettings();
                }
                return _baseThemeService;
            }
        }

        /// <summary>
        /// Call from derived master windows that render content as views inside
        /// a central ContentControl instead of as standalone Window objects.
        /// Triggers the same visual-tree post-processing that Window.Loaded does.
        /// </summary>
        public void InitializeMdiHosting(FrameworkElement visualRoot)
        {
            // Storing the root changes MdiScope, VisualContentRoot and DialogContext, and makes
            // BaseMasterWindow_Loaded return early so setup runs only through
            // OnMdiVisualRootReady.
            _mdiVisualRoot = visualRoot;
            // Key events raised inside hosted content route through that content's own tree, so
            // Escape, F10 and toolbar shortcuts are hooked on the root itself.
            visualRoot.PreviewKeyDown += Root_PreviewKeyDown;
            visualRoot.Loaded += MdiVisualRoot_Loaded;

            // Manual SetOwner can run after Loaded; never skip setup if Loaded already fired.
            if (visualRoot.IsLoaded)
                OnMdiVisualRootReady(visualRoot);
        }

        /// <summary>
        /// Loaded can fire again when the root is re-added to a tree; the grid lookup and print
        /// wiring guard themselves, while theming and list initialisation run again.
        /// </summary>
        private void MdiVisualRoot_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement root)
                OnMdiVisualRootReady(root);
        }

        /// <summary>
        /// The order matters: theme first, then locate the grid, then let a list master initialise
        /// (it can rely on the grid), then wire grid printing, which reuses the stored grid.
        /// </summary>
        private void OnMdiVisualRootReady(FrameworkElement root)
        {
            UiThemeApplicator.Apply(root);
            ApplyThemeToChildren(root);
            FindAndStoreDataGridControl(root);

            if (this is MasterListWindowBase listMaster)
                listMaster.InitializeListWhenReady();

            EnsureGridListPrint(root);
        }

        /// <summary>
        /// Standalone path only; a hosted form has already done this work in OnMdiVisualRootReady,
        /// which also runs UiThemeApplicator, which this path does not.
        /// </summary>
        private void BaseMasterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_mdiVisualRoot != null)
                return;

            ApplyThemeToChildren(this);
            FindAndStoreDataGridControl(this);

            // Hooks the window's content so toolbar shortcuts and Enter handling work in
            // standalone mode, the same way as on a hosted root.
            if (Content is FrameworkElement content)
                content.PreviewKeyDown += Root_PreviewKeyDown;

            if (this is MasterListWindowBase listMaster)
                listMaster.InitializeListWhenReady();

            if (Content is DependencyObject contentRoot)
                EnsureGridListPrint(contentRoot);
        }

        /// <summary>
        /// Only the first search wins; later calls keep the stored grid even when given a different
        /// root.
        /// </summary>
        private void FindAndStoreDataGridControl(DependencyObject searchRoot)
        {
            if (_dataGridControl != null) return;
            _dataGridControl = FindVisualChild<EnhancedDataGrid>(searchRoot);
        }

        /// <summary>
        /// Depth-first pre-order search that returns the first match; the parent itself is never
        /// tested. For Grid &gt; [Border &gt; DataGrid A, DataGrid B], A is returned because the
        /// Border is searched before B.
        /// </summary>
        protected static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;
                var nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Recursively visits every visual descendant, giving each one the current theme font
        /// family and size.
        /// </summary>
        private void ApplyThemeToChildren(DependencyObject parent)
        {
            if (_baseThemeService == null)
                return;

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // Any Control gets the theme font; a TextBox also gets the uppercase input
                // converter.
                if (child is Control control)
                {
                    control.FontFamily = new FontFamily(ThemeService.FontFamily);
                    control.FontSize = ThemeService.FontSize;
                    if (control is TextBox uppercaseTextBox)
                        InputService.AttachUppercaseConverter(uppercaseTextBox);
                }
                else if (child is TextBlock textBlock)
                {
                    // TextBlock is not a Control, so it needs its own branch to pick up the theme
                    // font.
                    textBlock.FontFamily = new FontFamily(ThemeService.FontFamily);
                    textBlock.FontSize = ThemeService.FontSize;
                }
                else if (child is TextBox textBox)
                {
                    textBox.FontFamily = new FontFamily(ThemeService.FontFamily);
                    textBox.FontSize = ThemeService.FontSize;
                    InputService.AttachUppercaseConverter(textBox);
                }
                else if (child is ComboBox comboBox)
                {
                    comboBox.FontFamily = new FontFamily(ThemeService.FontFamily);
                    comboBox.FontSize = ThemeService.FontSize;
                }
                else if (child is DataGrid dataGrid)
                {
                    dataGrid.FontFamily = new FontFamily(ThemeService.FontFamily);
                    dataGrid.FontSize = ThemeService.FontSize;
                }

                // Recursion happens for every child whatever its type, so elements nested inside
                // themed controls are reached too.
                ApplyThemeToChildren(child);
            }
        }

        /// <summary>
        /// Handler for the hosted root or the standalone content; the scope falls back from the MDI
        /// root to the sender and then to this window.
        /// </summary>
        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
                return;

            var scope = _mdiVisualRoot ?? sender as DependencyObject ?? this;
            // While an overlay child has focus, every key is left for the overlay to handle.
            if (MdiNavigationHelper.IsFocusInOverlayMdiChild(scope))
                return;

            if (e.Key == Key.Escape)
            {
                // Escape asks the hosting MDI to close through RequestClose, unlike CloseHosted,
                // which uses CloseHostingMdi.
                RequestHostedClose(scope);
                e.Handled = true;
                return;
            }

            if (KeyboardService.IsKey(e, Key.F10))
            {
                // Rechecks the overlay using the window as scope; when that check finds focus in
                // an overlay, F10 is left unhandled and toolbar shortcuts are not tried either,
                // because of the return below.
                if (!MdiNavigationHelper.IsFocusInOverlayMdiChild(this))
                {
                    OnSaveRequested();
                    if (EnableSaveShortcut)
                        FormShortcutService.ShowSaveSuccess();
                    e.Handled = true;
                }
                return;
            }

            // Toolbar shortcuts are tried only here, on the content or root, and not in the
            // window-level key handlers.
            if (TryHandleToolbarShortcut(e))
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Raised by whichever key handler processes F10; subscribers do the actual save.
        /// </summary>
        public event EventHandler? SaveRequested;

        /// <summary>
        /// Derived classes can override this to save directly; an override that does not call base
        /// stops SaveRequested subscribers from being notified.
        /// </summary>
        protected virtual void OnSaveRequested() => SaveRequested?.Invoke(this, EventArgs.Empty);

        private bool IsFocusInOverlayMdiChild()
            => MdiNavigationHelper.IsFocusInOverlayMdiChild(_mdiVisualRoot ?? this);

        /// <summary>
        /// When hosted, the tab is closed through the MDI helper and this Window object is left
        /// open; otherwise the window itself closes.
        /// </summary>
        private void CloseHostedWindow(DependencyObject scope)
        {
            if (_mdiVisualRoot != null)
            {
                MdiNavigationHelper.CloseHostingMdi(scope);
                return;
            }

            Close();
        }

        /// <summary>
        /// When hosted, no hosting MDI found from the scope means the code falls through to Close()
        /// on this window.
        /// </summary>
        private void RequestHostedClose(DependencyObject scope)
        {
            if (_mdiVisualRoot != null)
            {
                var hostingMdi = MdiNavigationHelper.FindHostingMdi(scope);
                if (hostingMdi != null)
                {
                    hostingMdi.RequestClose();
                    return;
                }
            }

            Close();
        }

        /// <summary>
        /// Returns true only when a shortcut acted, and the caller then marks the key handled.
        /// Nothing runs while an overlay has focus, and the toolbar is looked up fresh from the
        /// scope on each keystroke.
        /// </summary>
        private bool TryHandleToolbarShortcut(KeyEventArgs e)
        {
            if (!CanExecuteListAction())
                return false;

            var scope = _mdiVisualRoot ?? this;
            var toolbar = FindVisualChild<ToolbarControl>(scope);
            if (toolbar == null)
                return false;

            switch (e.Key)
            {
                // Enter opens the selected row only when the grid agrees; otherwise false leaves
                // Enter to its normal handling.
                case Key.Enter:
                    var dataGridContext = FindVisualChild<EnhancedDataGrid>(scope);
                    if (dataGridContext == null || !dataGridContext.ShouldEnterOpenSelectedRow())
                        return false;
                    return toolbar.TryInvokeEditShortcut();

                // F2 applies only when the New button is shown; break leads to the final return
                // false.
                case Key.F2:
                    if (toolbar.ShowNew)
                    {
                        toolbar.InvokeNewShortcut();
                        return true;
                    }
                    break;

                // F3 reports whatever the toolbar's edit shortcut returns, so a key it declines
                // stays unhandled.
                case Key.F3:
                    return toolbar.TryInvokeEditShortcut();

                case Key.F5:
                    if (toolbar.ShowRefresh)
                    {
                        toolbar.InvokeRefreshShortcut();
                        return true;
                    }
                    break;

                // The modifier test is an exact match, so Ctrl+Shift+Delete does not qualify. With
                // focus in a TextBox or ComboBox the key stays unhandled and keeps its editing
                // meaning there.
                case Key.Delete:
                    if (Keyboard.Modifiers == ModifierKeys.Control && toolbar.ShowDelete)
                    {
                        var focusedDelete = Keyboard.FocusedElement;
                        if (focusedDelete is TextBox || focusedDelete is ComboBox)
                            break;

                        toolbar.InvokeDeleteShortcut();
                        return true;
                    }
                    break;

                // F8 passes the selected row to the posting launcher and counts as handled once
                // the launcher is called; the callback puts focus back on the grid's selected row
                // when a grid exists.
                case Key.F8:
                    if (this is MasterListWindowBase postingMaster && postingMaster.SupportsAccountPostingView)
                    {
                        var focusedPost = Keyboard.FocusedElement;
                        if (focusedPost is TextBox || focusedPost is ComboBox)
                            break;

                        var postingGrid = postingMaster.FindDataGrid()?.DataGrid;
                        TransactionAccountPostingLauncher.TryOpenFromListRow(
                            postingMaster.PublicListStorageKey,
                            postingGrid?.SelectedItem,
                            postingMaster.DialogContext,
                            postingGrid != null
                                ? () => TransactionEntryUiHelper.RestoreGridSelectedRowFocus(postingGrid)
                                : null);
                        return true;
                    }
                    break;

                // Both branches compare modifiers exactly: Ctrl+Shift+P gives Control|Shift and
                // takes the preview branch, while Ctrl+P gives Control only and falls to the print
                // branch.
                case Key.P:
                    if (this is MasterListWindowBase previewMaster && previewMaster.SupportsBillPrint
                        && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                    {
                        var focusedPreview = Keyboard.FocusedElement;
                        if (focusedPreview is TextBox || focusedPreview is ComboBox)
                            break;

                        previewMaster.InvokeListPreview();
                        return true;
                    }

                    if (this is MasterListWindowBase printMaster && printMaster.SupportsBillPrint
                        && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        var focusedList = Keyboard.FocusedElement;
                        if (focusedList is TextBox || focusedList is ComboBox)
                            break;

                        printMaster.InvokeListPrint();
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Wires the toolbar's grid-list print button once per window, and only when both a toolbar
        /// and a grid exist; the grid it finds is stored so later lookups reuse it.
        /// </summary>
        private void EnsureGridListPrint(DependencyObject root)
        {
            if (_gridListPrintWired)
                return;

            var toolbar = FindVisualChild<ToolbarControl>(root);
            var grid = _dataGridControl ?? FindVisualChild<EnhancedDataGrid>(root);
            if (toolbar == null || grid == null)
                return;

            _dataGridControl = grid;
            toolbar.ShowGridListPrint = true;
            toolbar.GridListPrintClicked += (_, _) =>
            {
                // The overlay check runs at click time, so the button does nothing while an edit
                // overlay has focus.
                if (!CanExecuteListAction())
                    return;
                grid.PrintFilteredList();
            };
            _gridListPrintWired = true;
        }

        /// <summary>
        /// Set only after wiring succeeds, so a root that lacked a toolbar or grid is tried again
        /// on a later ready or Loaded pass.
        /// </summary>
        private bool _gridListPrintWired;

        /// <summary>
        /// For a hosted form this resolves to the Window that contains the hosted root;
        /// Window.GetWindow returns null when the element is not in any window.
        /// </summary>
        private Window? ResolvePasswordDialogOwner()
            => Window.GetWindow(_mdiVisualRoot ?? this);

        /// <summary>
        /// Window-level instance handler that covers keys when the window itself has focus; unlike
        /// the KeyDown handler, it does not check e.Handled.
        /// </summary>
        private void BaseMasterWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsFocusInOverlayMdiChild())
                return;

            if (e.Key == Key.Escape)
            {
                RequestHostedClose(_mdiVisualRoot ?? this);
                e.Handled = true;
                return;
            }
            if (KeyboardService.IsKey(e, Key.F10))
            {
                OnSaveRequested();
                if (EnableSaveShortcut)
                    FormShortcutService.ShowSaveSuccess();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Bubbling KeyDown checks e.Handled so that handling by an inner element wins over the
        /// window's Escape and F10 actions.
        /// </summary>
        private void BaseMasterWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsFocusInOverlayMdiChild())
                return;

            if (e.Key == Key.Escape && !e.Handled)
            {
                RequestHostedClose(_mdiVisualRoot ?? this);
                e.Handled = true;
                return;
            }
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                OnSaveRequested();
                if (EnableSaveShortcut)
                    FormShortcutService.ShowSaveSuccess();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// While an overlay has focus, the key goes straight to the base implementation so that the
        /// overlay's own handling proceeds.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsFocusInOverlayMdiChild())
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            if (e.Key == Key.Escape)
            {
                RequestHostedClose(_mdiVisualRoot ?? this);
                e.Handled = true;
                return;
            }

            if (KeyboardService.IsKey(e, Key.F10))
            {
                OnSaveRequested();
                if (EnableSaveShortcut)
                    FormShortcutService.ShowSaveSuccess();
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Keys not handled here, and every key while an overlay has focus, go on to
        /// base.OnKeyDown.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsFocusInOverlayMdiChild())
            {
                base.OnKeyDown(e);
                return;
            }

            if (e.Key == Key.Escape && !e.Handled)
            {
                RequestHostedClose(_mdiVisualRoot ?? this);
                e.Handled = true;
                return;
            }

            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                OnSaveRequested();
                if (EnableSaveShortcut)
                    FormShortcutService.ShowSaveSuccess();
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }
    }
}
