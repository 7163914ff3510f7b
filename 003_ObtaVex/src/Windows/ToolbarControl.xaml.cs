/*
 * A reusable WPF toolbar that turns each button click into its own public event, so the window
 * hosting it can subscribe only to the actions it supports. The host can also show or hide
 * buttons, relabel them, insert custom buttons and recolor the bar. Keyboard shortcuts seen in
 * PreviewKeyDown raise the same events. All of them except Edit are gated by whether their button
 * is visible. Postings and Close have fallbacks when nobody subscribes: they walk up the visual
 * tree to a posting source, an MDI child or the containing window. Font settings from a
 * ThemeService are pushed onto the toolbar and every Control below it in the constructor and again
 * on Loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Services;
using ServiceStaffPostingSource = ObtaVex.Services.ITransactionPostingSource;

namespace ObtaVex.Windows
{
    public partial class ToolbarControl : UserControl
    {
        #region Properties
        
        /// <summary>
        /// Event raised when New button is clicked
        /// </summary>
        public event RoutedEventHandler NewClicked;
        
        /// <summary>
        /// Event raised when Edit button is clicked
        /// </summary>
        public event RoutedEventHandler EditClicked;
        
        /// <summary>
        /// Event raised when Save button is clicked
        /// </summary>
        public event RoutedEventHandler SaveClicked;
        
        /// <summary>
        /// Event raised when Delete button is clicked
        /// </summary>
        public event RoutedEventHandler DeleteClicked;
        
        /// <summary>
        /// Event raised when Print button is clicked
        /// </summary>
        public event RoutedEventHandler PrintClicked;
        
        /// <summary>
        /// Event raised when Preview button is clicked
        /// </summary>
        public event RoutedEventHandler PreviewClicked;
        
        /// <summary>
        /// Event raised when GridList Print button is clicked
        /// </summary>
        public event RoutedEventHandler GridListPrintClicked;

        /// <summary>
        /// Event raised when Postings (view) button is clicked.
        /// If not handled, the hosting transaction window is notified via ITransactionPostingSource.
        /// </summary>
        public event RoutedEventHandler PostingsClicked;
        
        /// <summary>
        /// Event raised when Email button is clicked
        /// </summary>
        public event RoutedEventHandler EmailClicked;
        
        /// <summary>
        /// Event raised when View button is clicked
        /// </summary>
        public event RoutedEventHandler ViewClicked;
        
        /// <summary>
        /// Event raised when Export button is clicked
        /// </summary>
        public event RoutedEventHandler ExportClicked;
        
        /// <summary>
        /// Event raised when Refresh button is clicked
        /// </summary>
        public event RoutedEventHandler RefreshClicked;
        
        /// <summary>
        /// Event raised when Help button is clicked
        /// </summary>
        public event RoutedEventHandler HelpClicked;
        
        /// <summary>
        /// Event raised when Close button is clicked
        /// </summary>
        public event RoutedEventHandler CloseClicked;

        #endregion

        #region Constructor
        
        /// <summary>
        /// Created once per toolbar in the constructor. Every ApplyTheme pass reads its FontFamily
        /// and FontSize again.
        /// </summary>
        private ThemeService _themeService;
        
        public ToolbarControl()
        {
            InitializeComponent();
            
            _themeService = new ThemeService();
            // Settings are loaded before the first ApplyTheme call, because that call reads the
            // font values from the service.
            _themeService.LoadSettings();
            // This early pass covers the toolbar itself. The Loaded handler at the end of the
            // constructor repeats the pass once the control is in a live visual tree, where
            // VisualTreeHelper can reach templated children.
            ApplyTheme();
            
            // Each lambda re-raises the click with the toolbar as sender but keeps the original
            // RoutedEventArgs. The null-conditional invoke makes a click with no subscriber do
            // nothing.
            NewButton.Click += (s, e) => NewClicked?.Invoke(this, e);
            EditButton.Click += (s, e) => EditClicked?.Invoke(this, e);
            SaveButton.Click += (s, e) => SaveClicked?.Invoke(this, e);
            DeleteButton.Click += (s, e) => DeleteClicked?.Invoke(this, e);
            PrintButton.Click += (s, e) => PrintClicked?.Invoke(this, e);
            PreviewButton.Click += (s, e) => PreviewClicked?.Invoke(this, e);
            GridListPrintButton.Click += (s, e) => GridListPrintClicked?.Invoke(this, e);
            // Postings and Close use named handlers because they fall back to other behaviour when
            // no subscriber is attached.
            PostingsButton.Click += OnPostingsButtonClick;
            EmailButton.Click += (s, e) => EmailClicked?.Invoke(this, e);
            ViewButton.Click += (s, e) => ViewClicked?.Invoke(this, e);
            ExportButton.Click += (s, e) => ExportClicked?.Invoke(this, e);
            RefreshButton.Click += (s, e) => RefreshClicked?.Invoke(this, e);
            HelpButton.Click += (s, e) => HelpClicked?.Invoke(this, e);
            CloseButton.Click += OnCloseButtonClick;
            
            // Loaded can fire again when the control is re-added to a tree, so fonts are reapplied
            // each time.
            this.Loaded += (s, e) => ApplyTheme();
        }
        private void ApplyTheme()
        {
            if (_themeService == null) return;
            
            // A new FontFamily is built from the service's family-name string on every pass.
            this.FontFamily = new FontFamily(_themeService.FontFamily);
            this.FontSize = _themeService.FontSize;
            ApplyThemeToChildren(this);
        }
        private void ApplyThemeToChildren(DependencyObject parent)
        {
            if (_themeService == null) return;
            
            // Depth-first walk over the visual tree. Each Control found gets the font, and the
            // recursion continues inside it too, so nested controls such as button content are
            // covered. The child count is re-read on each iteration.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Control controlChild)
                {
                    controlChild.FontFamily = new FontFamily(_themeService.FontFamily);
                    controlChild.FontSize = _themeService.FontSize;
                }
                ApplyThemeToChildren(child);
            }
        }
        
        #endregion

        #region Keyboard Shortcuts

        /// <summary>
        /// The Invoke*Shortcut methods ignore button visibility. Visibility gating for keystrokes
        /// happens only in TryHandleShortcut, so a host calling these directly fires the event even
        /// for a hidden button.
        /// </summary>
        public void InvokeNewShortcut()
        {
            NewClicked?.Invoke(this, new RoutedEventArgs());
        }

        public void InvokeEditShortcut()
        {
            EditClicked?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// F3 Edit — only when the window hooks EditClicked; toolbar button Visibility does not gate this (windows invoke handlers even when Edit is hidden).
        /// </summary>
        public bool TryInvokeEditShortcut()
        {
            // Returning false makes F3 fall through the remaining checks in TryHandleShortcut,
            // none of which match it. The key then stays unhandled and keeps routing.
            if (EditClicked == null)
                return false;

            EditClicked(this, new RoutedEventArgs());
            return true;
        }

        public void InvokeDeleteShortcut()
        {
            DeleteClicked?.Invoke(this, new RoutedEventArgs());
        }

        public void InvokeRefreshShortcut()
        {
            RefreshClicked?.Invoke(this, new RoutedEventArgs());
        }

        public void InvokePrintShortcut()
        {
            PrintClicked?.Invoke(this, new RoutedEventArgs());
        }

        public void InvokePreviewShortcut()
        {
            PreviewClicked?.Invoke(this, new RoutedEventArgs());
        }

        public void InvokeExportShortcut()
        {
            ExportClicked?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Goes through OnCloseButtonClick rather than raising CloseClicked, so the shortcut gets
        /// the same hosted-window, MDI and dialog fallbacks as the button.
        /// </summary>
        public void InvokeCloseShortcut()
        {
            OnCloseButtonClick(this, new RoutedEventArgs());
        }

        #endregion
        /// <summary>
        /// Escape and F10 return at once, without being examined or marked handled. Any other key
        /// that matches a shortcut is marked Handled, which stops further routing of that
        /// keystroke.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) return;
            if (KeyboardService.IsKey(e, Key.F10))
                return;

            if (TryHandleShortcut(e))
            {
                e.Handled = true;
            }
        }

        private bool TryHandleShortcut(KeyEventArgs e)
        {
            // A key already handled by another element is skipped, so one keystroke never triggers
            // a shortcut on top of earlier handling.
            if (e.Handled)
                return false;

            // F2 acts only while the New button is visible. For example, with ShowNew false, F2
            // returns false here and is left to other handlers.
            if (e.Key == Key.F2 && ShowNew)
            {
                InvokeNewShortcut();
                return true;
            }

            if (e.Key == Key.F3 && TryInvokeEditShortcut())
            {
                return true;
            }

            if (e.Key == Key.F5 && ShowRefresh)
            {
                InvokeRefreshShortcut();
                return true;
            }

            // Keyboard.Modifiers is compared for an exact match. Ctrl+P prints, Ctrl+Shift+P skips
            // this branch and reaches Preview, and Ctrl+Alt+P matches neither.
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control && ShowPrint)
            {
                InvokePrintShortcut();
                return true;
            }

            if (e.Key == Key.P && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && ShowPreview)
            {
                InvokePreviewShortcut();
                return true;
            }

            // Only Ctrl+Delete deletes. A plain Delete is left to the focused control, for example
            // a text box.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control && ShowDelete)
            {
                InvokeDeleteShortcut();
                return true;
            }

            return false;
        }

        #region Button Visibility Control
        
        /// <summary>
        /// Show/Hide New button
        /// </summary>
        public bool ShowNew
        {
            // Every Show* getter treats both Hidden and Collapsed as false. Every setter uses
            // Collapsed, so hidden buttons take no layout space. These getters are also what gate
            // the keyboard shortcuts.
            get => NewButton.Visibility == Visibility.Visible;
            set => NewButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Edit button
        /// </summary>
        public bool ShowEdit
        {
            get => EditButton.Visibility == Visibility.Visible;
            set => EditButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Save button
        /// </summary>
        public bool ShowSave
        {
            get => SaveButton.Visibility == Visibility.Visible;
            set => SaveButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Delete button
        /// </summary>
        public bool ShowDelete
        {
            get => DeleteButton.Visibility == Visibility.Visible;
            set => DeleteButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Print button
        /// </summary>
        public bool ShowPrint
        {
            get => PrintButton.Visibility == Visibility.Visible;
            set => PrintButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Preview button
        /// </summary>
        public bool ShowPreview
        {
            get => PreviewButton.Visibility == Visibility.Visible;
            set => PreviewButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide GridList Print button
        /// </summary>
        public bool ShowGridListPrint
        {
            get => GridListPrintButton.Visibility == Visibility.Visible;
            set => GridListPrintButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Postings (ledger details) button
        /// </summary>
        public bool ShowPostings
        {
            get => PostingsButton.Visibility == Visibility.Visible;
            set => PostingsButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnPostingsButtonClick(object sender, RoutedEventArgs e)
        {
            // A PostingsClicked subscriber fully replaces the fallback. The visual tree is
            // searched only when no subscriber is attached.
            if (PostingsClicked != null)
            {
                PostingsClicked(this, e);
                return;
            }

            // Hosted MDI child: delegate to the voucher form via ITransactionPostingSource
            var source = FindPostingSource(this);
            // If no ancestor implements the posting-source interface, the click has no effect.
            source?.OpenAccountPostings();
        }
        private static ServiceStaffPostingSource FindPostingSource(DependencyObject child)
        {
            // The search starts at the parent, so the toolbar itself is never a candidate. It
            // climbs through visual parents to the root and returns the nearest match, typed
            // through the ServiceStaffPostingSource alias for ITransactionPostingSource.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is ServiceStaffPostingSource source)
                    return source;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }
        
        /// <summary>
        /// Show/Hide Email button
        /// </summary>
        public bool ShowEmail
        {
            get => EmailButton.Visibility == Visibility.Visible;
            set => EmailButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide View button
        /// </summary>
        public bool ShowView
        {
            get => ViewButton.Visibility == Visibility.Visible;
            set => ViewButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Export button
        /// </summary>
        public bool ShowExport
        {
            get => ExportButton.Visibility == Visibility.Visible;
            set => ExportButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Refresh button
        /// </summary>
        public bool ShowRefresh
        {
            get => RefreshButton.Visibility == Visibility.Visible;
            set => RefreshButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Help button
        /// </summary>
        public bool ShowHelp
        {
            get => HelpButton.Visibility == Visibility.Visible;
            set => HelpButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Show/Hide Close button
        /// </summary>
        public bool ShowClose
        {
            get => CloseButton.Visibility == Visibility.Visible;
            set => CloseButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        /// <summary>Explicit focus for hosted transaction windows after Save succeeds.</summary>
        public void FocusSave()
        {
            // Returns without moving focus when Save is collapsed, hidden or disabled.
            if (!ShowSave || !SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible)
                return;

            // Focus() does nothing on a non-focusable element, so Focusable is forced on first.
            // Keyboard.Focus then sets keyboard focus explicitly as well.
            SaveButton.Focusable = true;
            SaveButton.Focus();
            System.Windows.Input.Keyboard.Focus(SaveButton);
        }

        #region Customization Methods
        
        /// <summary>
        /// Set button text and shortcut (optional)
        /// </summary>
        public void SetButtonPresentation(string buttonId, string label, string shortcut = "")
        {
            // Unknown ids are ignored silently. TryGetButton has no entry for GridListPrint, so
            // that button cannot be relabeled through this method.
            if (!TryGetButton(buttonId, out var button))
                return;

            // Example: a call with id "save", label " Save " and shortcut "F4" sets both Content
            // and ToolTip to "Save (F4)". A blank label falls back to the id exactly as passed,
            // giving "save".
            var text = string.IsNullOrWhiteSpace(label) ? buttonId : label.Trim();
            if (!string.IsNullOrWhiteSpace(shortcut))
            {
                button.Content = $"{text} ({shortcut})";
                button.ToolTip = $"{text} ({shortcut})";
                return;
            }

            button.Content = text;
            button.ToolTip = text;
        }
        
        /// <summary>
        /// Add custom button to toolbar
        /// </summary>
        public Button AddCustomButton(string label, RoutedEventHandler click, string toolTip = null)
        {
            // TryFindResource returns null when the style key is missing, and the button then
            // falls back to the default Button style.
            var newButton = new Button
            {
                Content = label,
                ToolTip = string.IsNullOrWhiteSpace(toolTip) ? label : toolTip,
                Style = TryFindResource("RoundedToolbarButton") as Style
            };
            // The caller's handler is attached directly, so its sender is the new button, not the
            // toolbar.
            newButton.Click += click;
            
            // The new button is inserted two places before the end, so the last two existing
            // children stay last. Example: with 10 children the index is 8. With fewer than two
            // children Math.Max clamps the index to 0.
            ToolbarPanel.Children.Insert(Math.Max(0, ToolbarPanel.Children.Count - 2), newButton);
            
            return newButton;
        }
        
        /// <summary>
        /// Update toolbar colors
        /// </summary>
        public void ApplyColors(string toolbarBackground, string buttonBackground, 
                               string buttonHover, string separator)
        {
            // Replacing these keys in the control's own Resources updates only elements that
            // reference them as DynamicResource. The pressed brush reuses the hover color.
            Resources["ToolbarBackgroundBrush"] = ToBrush(toolbarBackground);
            Resources["ToolbarButtonBrush"] = ToBrush(buttonBackground);
            Resources["ToolbarButtonHoverBrush"] = ToBrush(buttonHover);
            Resources["ToolbarButtonPressedBrush"] = ToBrush(buttonHover);
            Resources["ToolbarSeparatorBrush"] = ToBrush(separator);
        }

        private static SolidColorBrush ToBrush(string color)
        {
            // BrushConverter accepts color names or hex strings, and the cast requires a solid
            // color. Freezing makes the brush read-only and shareable between elements.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        #endregion

        /// <summary>
        /// The fallbacks run in a fixed order. A hosted BaseMasterWindow closes through
        /// CloseHosted, taking precedence even over CloseClicked subscribers. Next comes the
        /// subscriber, then closing the MDI child. Last, the containing window is closed.
        /// </summary>
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            var mdiChild = FindAncestor<MDIChildWindow>(this);
            // The property pattern matches only when ChildContent is a ContentControl whose Tag is
            // a BaseMasterWindow.
            if (mdiChild?.ChildContent is ContentControl { Tag: BaseMasterWindow master })
            {
                master.CloseHosted();
                return;
            }

            if (CloseClicked != null)
            {
                CloseClicked(this, e);
                return;
            }

            if (mdiChild != null)
            {
                mdiChild.Close();
                return;
            }

            var dialogWindow = Window.GetWindow(this);
            // The containing window is closed only when it is not the application's main window,
            // so a toolbar placed directly in the main window never shuts it.
            if (dialogWindow != null && dialogWindow != Application.Current?.MainWindow)
                dialogWindow.Close();
        }

        /// <summary>
        /// Unlike FindPostingSource, this search checks the starting element itself before climbing
        /// its visual parents.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private bool TryGetButton(string buttonId, out Button button)
        {
            // Ids match case-insensitively, so "Save" and "SAVE" both resolve. Any id not listed
            // yields null and a false return.
            button = buttonId.ToUpperInvariant() switch
            {
                "NEW" => NewButton,
                "EDIT" => EditButton,
                "SAVE" => SaveButton,
                "DELETE" => DeleteButton,
                "PRINT" => PrintButton,
                "PREVIEW" => PreviewButton,
                "POSTINGS" => PostingsButton,
                "EMAIL" => EmailButton,
                "VIEW" => ViewButton,
                "EXPORT" => ExportButton,
                "REFRESH" => RefreshButton,
                "HELP" => HelpButton,
                "CLOSE" => CloseButton,
                _ => null
            };
            return button != null;
        }
    }
}
