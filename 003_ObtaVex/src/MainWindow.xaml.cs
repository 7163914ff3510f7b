/*
 * Runs the main shell window. The constructor binds the window to itself as data context, loads
 * theme settings and starts a one-second timer that refreshes the clock and the Caps Lock / Num
 * Lock pills. The load handler wires MDI navigation, filters and tags the main menu, builds the
 * toolbar and numbers the menu entries for the "Go" box. Those numbered entries, held in
 * _menuGoEntries, are shared state: they start empty and are read by the menu-highlight hints and
 * by every lookup from the Go box. The update window is kept to one instance, and installing an
 * update requires that no other work is open.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Updates;
using System.Diagnostics;
using ObtaVex.Views;
using ObtaVex.Views.Reports;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using ObtaVex.Controls;
using ObtaVex.Views.Home;

namespace ObtaVex
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the single open update window, or null; the Closed handler clears it so the next
        /// click creates a fresh window.
        /// </summary>
        private ApplicationUpdateWindow _updateWindow;
        private DispatcherTimer _dateTimeTimer;
        private ThemeService _themeService;
        private INavigationService _navigationService;
        private bool _exitConfirmed;
        private IDatabaseManager _databaseManager;
        private MainToolbarConfig _mainToolbarConfig;
        private bool _suppressFinancialYearChange;
        private const string MenuGoDefaultHelp = "Type a menu number and press Enter. Add N for a new bill.";
        private bool _menuShortcutClassHandlerRegistered;
        private CalculatorWindow _calculatorWindow;

        /// <summary>
        /// A second click brings the existing update window forward instead of opening another.
        /// </summary>
        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (_updateWindow is not null)
            {
                _updateWindow.Activate();
                return;
            }

            _updateWindow = new ApplicationUpdateWindow { Owner = this };
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.Show();
        }

        /// <summary>
        /// Returns true when the update may proceed, and false after telling the user what to
        /// close.
        /// </summary>
        internal bool CanInstallApplicationUpdate(Window updateWindow)
        {
            bool hasOpenWork =
                MDIContainer.Children
                    .OfType<MDIChildWindow>()
                    .Any(child => child.Title != "Dashboard") ||
                Application.Current.Windows.Cast<Window>().Any(window =>
                    window != this && window != updateWindow && window.IsVisible);

            // Any open MDI child other than the Dashboard, or any other visible top-level window
            // (except this shell and the update window itself) counts as open work and blocks the
            // install.
            if (!hasOpenWork)
                return true;

            // The message box is owned by the update window, so it opens over that window rather
            // than over the shell.
            MessageBox.Show(
                updateWindow,
                "Save and close all open bills, reports and other windows before installing the update.",
                "Finish Open Work",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            return false;
        }

        internal void CloseForApplicationUpdate()
        {
            // Set before Close() because Close raises the Closing event synchronously, so anything
            // reading this flag during closing already sees the exit as agreed.
            _exitConfirmed = true;
            Close();
        }

        /// <summary>
        /// Searched by title to reuse an open child, and searched for the topmost child when Escape
        /// is pressed.
        /// </summary>
        private readonly List<MDIChildWindow> _childWindows = new();
        /// <summary>
        /// Empty until ApplyMenuGoNumbers runs on load, so Go-box lookups and highlight hints
        /// before that find no entry.
        /// </summary>
        private IReadOnlyList<MenuGoCatalog.Entry> _menuGoEntries = Array.Empty<MenuGoCatalog.Entry>();
        /// <summary>
        /// Class handlers apply to the MenuItem type for the whole application, so this flag keeps
        /// them from being registered twice.
        /// </summary>
        private bool _menuGoHighlightRegistered;

        private string _statusMessage = "Ready";
        private string _currentUser = "Admin";
        private string _currentDateTime = "";

        /// <summary>
        /// These instance initializers read static brushes declared further down; static fields are
        /// initialized before any instance, so the brushes already exist here.
        /// </summary>
        private Brush _capsLockBackground = KeyboardLockOffBackground;
        private Brush _capsLockForeground = KeyboardLockOffForeground;
        private Brush _numLockBackground = KeyboardLockOffBackground;
        private Brush _numLockForeground = KeyboardLockOffForeground;
        private string _activeFirmName = "—";
        private string _currentDatabaseDisplay = string.Empty;
        private string _currentDatabaseTooltip = string.Empty;
        private string _applicationVersionDisplay = string.Empty;

        /// <summary>
        /// The order matters: theme settings load before ApplyTheme, and DataContext is set before
        /// the bound properties are assigned.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppBrandingService.ApplyWindowIcon(this);

            _themeService = new ThemeService();
            _themeService.LoadSettings();

            // The window is its own view model; its properties raise PropertyChanged through
            // OnPropertyChanged.
            DataContext = this;
            StatusMessage = "Ready";
            CurrentUser = ResolveCurrentUserLabel();
            CurrentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            RefreshDatabaseDisplay();
            ApplyApplicationVersionToChrome();
            RefreshKeyboardLockStatus();

            ApplyTheme();

            // A DispatcherTimer ticks on the UI thread, so the bound properties can be set
            // directly from the tick handler.
            _dateTimeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _dateTimeTimer.Tick += (s, e) =>
            {
                CurrentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                RefreshKeyboardLockStatus();
            };
            _dateTimeTimer.Start();

            KeyDown += MainWindow_KeyDown;
            // Lock pills update on every key press and release, and the timer also catches toggles
            // made while another window had focus.
            PreviewKeyDown += (_, _) => RefreshKeyboardLockStatus();
            PreviewKeyUp += (_, _) => RefreshKeyboardLockStatus();
            // Each time the shell is activated it re-reads the firm name and database label, which
            // can change while other windows are in front.
            Activated += (_, _) =>
            {
                RefreshShellContext();
                RefreshKeyboardLockStatus();
            };
            // Both handlers run after the window loads, in the order they were added: menu
            // visibility first, then the draft-recovery prompt.
            Loaded += (_, _) => ApplyLicensingMenuVisibility();
            Loaded += (_, _) => TransactionEntryDraftRecoveryWindow.TryShowOnStartup(this);
        }

        /// <summary>
        /// License Generator (Tools menu) is visible to Super Admin only.
        /// </summary>
        private void ApplyLicensingMenuVisibility()
        {
            // When the License Generator item is missing, the provider-settings item is left
            // unchanged as well.
            if (LicenseGeneratorMenuItem == null)
                return;

            // A missing service container or session yields null, which compares unequal to true,
            // so both items are collapsed.
            var session = App.Services?.GetService<UserSessionContext>();
            var visibility = session?.IsSuperAdmin == true
                ? Visibility.Visible
                : Visibility.Collapsed;

            LicenseGeneratorMenuItem.Visibility = visibility;

            if (WhiteBooksProviderSettingsMenuItem != null)
            {
                // The provider settings are Super Admin controls as well.
                WhiteBooksProviderSettingsMenuItem.Visibility = visibility;
            }
        }

        private void AiAssistant_Click(object sender, RoutedEventArgs e)
        {
            // When the user is denied, the method returns without opening anything.
            if (UserAuthorization.TryDeny("use the AI assistant",
                    Services.UserAuthorization.IsLoggedIn))
                return;

            // The assistant is a single-instance child, found by its exact title, so the title
            // here must match the one passed to CreateMDIChild.
            var existing = _childWindows.FirstOrDefault(w => w.Title == "AI Assistant (pilot)");
            if (existing != null)
            {
                ActivateMdiChild(existing);
                return;
            }
            var child = CreateMDIChild("AI Assistant (pilot)", new Views.Utilities.AiAssistantView());
            ActivateMdiChild(child);
        }

        /// <summary>
        /// Only the firm name is shown; the second label from GetDisplayLabels is discarded.
        /// </summary>
        private void RefreshShellContext()
        {
            var (firmName, _) = ActiveContextDisplayHelper.GetDisplayLabels();
            ActiveFirmName = firmName;
            RefreshDatabaseDisplay();
            HomeWelcomePanel?.Refresh();
        }

        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape that a child control has already handled is ignored, so it is not also
            // treated as closing the MDI child.
            if (e.Key != System.Windows.Input.Key.Escape || e.Handled)
                return;

            // A modal form owns Escape itself; only close the focused MDI child.
            if (MdiNavigationHelper.IsModalDialogOpen())
                return;

            // Only the topmost MDI child receives the close request; when no child is open, Escape
            // is left unhandled.
            var activeChild = MdiNavigationHelper.GetTopmostMdi(_childWindows);
            if (activeChild == null)
                return;

            activeChild.RequestClose();
            e.Handled = true;
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string CurrentUser
        {
            get => _currentUser;
            set
            {
                _currentUser = value;
                OnPropertyChanged(nameof(CurrentUser));
            }
        }

        /// <summary>
        /// Produces a label such as "full name (role)" for a logged-in session, and "Admin"
        /// otherwise.
        /// </summary>
        private static string ResolveCurrentUserLabel()
        {
            try
            {
                // If App.Services is null, this throws and the catch falls back to "Admin".
                var session = App.Services.GetService<UserSessionContext>();
                if (session?.IsLoggedIn == true)
                    return $"{session.CurrentFullName} ({session.CurrentRoleName})";
            }
            catch
            {
                // Services might be unavailable during shell tests.
            }

            return "Admin";
        }

        public string CurrentDateTime
        {
            get => _currentDateTime;
            set
            {
                _currentDateTime = value;
                OnPropertyChanged(nameof(CurrentDateTime));
            }
        }

        /// <summary>
        /// Frozen brushes are immutable and can be shared by every binding without being copied.
        /// </summary>
        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // Caps Lock / Num Lock pill colours
        public Brush CapsLockBackground
        {
            get => _capsLockBackground;
            set { _capsLockBackground = value; OnPropertyChanged(nameof(CapsLockBackground)); }
        }

        public Brush CapsLockForeground
        {
            get => _capsLockForeground;
            set { _capsLockForeground = value; OnPropertyChanged(nameof(CapsLockForeground)); }
        }

        public Brush NumLockBackground
        {
            get => _numLockBackground;
            set { _numLockBackground = value; OnPropertyChanged(nameof(NumLockBackground)); }
        }

        public Brush NumLockForeground
        {
            get => _numLockForeground;
            set { _numLockForeground = value; OnPropertyChanged(nameof(NumLockForeground)); }
        }

        /// <summary>
        /// Both start false, matching the Off brushes the pill fields start with, so a refresh only
        /// changes the pills when a lock is actually on.
        /// </summary>
        private bool _lastCapsOn;
        private bool _lastNumOn;

        // Frozen once — assigning a shared brush avoids allocating new brushes every refresh.
        private static readonly Brush KeyboardLockOnBackground = CreateFrozenBrush(0xD4, 0xF4, 0xDE); // #D4F4DE
        private static readonly Brush KeyboardLockOffBackground = CreateFrozenBrush(0xF0, 0xF3, 0xF7); // #F0F3F7
        private static readonly Brush KeyboardLockOnForeground = CreateFrozenBrush(0x2B, 0x5F, 0x4C); // #2B5F4C
        private static readonly Brush KeyboardLockOffForeground = CreateFrozenBrush(0x5C, 0x5C, 0x5C); // #5C5C5C

        /// <summary>Updates the Caps Lock / Num Lock status pills from the system keyboard state.</summary>
        private void RefreshKeyboardLockStatus()
        {
            var capsOn = Keyboard.IsKeyToggled(Key.CapsLock);
            var numOn = Keyboard.IsKeyToggled(Key.NumLock);

            // Only raise PropertyChanged when the state actually changes; the timer
            // polls this every second and the key handlers can fire for unchanged keys.
            if (capsOn != _lastCapsOn)
            {
                _lastCapsOn = capsOn;
                CapsLockBackground = capsOn ? KeyboardLockOnBackground : KeyboardLockOffBackground;
                CapsLockForeground = capsOn ? KeyboardLockOnForeground : KeyboardLockOffForeground;
            }

            if (numOn != _lastNumOn)
            {
                _lastNumOn = numOn;
                NumLockBackground = numOn ? KeyboardLockOnBackground : KeyboardLockOffBackground;
                NumLockForeground = numOn ? KeyboardLockOnForeground : KeyboardLockOffForeground;
            }
        }

        public string ActiveFirmName
        {
            get => _activeFirmName;
            set { _activeFirmName = value; OnPropertyChanged(nameof(ActiveFirmName)); }
        }

        public string CurrentDatabaseDisplay
        {
            get => _currentDatabaseDisplay;
            set { _currentDatabaseDisplay = value; OnPropertyChanged(nameof(CurrentDatabaseDisplay)); }
        }

        public string CurrentDatabaseTooltip
        {
            get => _currentDatabaseTooltip;
            set { _currentDatabaseTooltip = value; OnPropertyChanged(nameof(CurrentDatabaseTooltip)); }
        }

        public string ApplicationVersionDisplay
        {
            get => _applicationVersionDisplay;
            set { _applicationVersionDisplay = value; OnPropertyChanged(nameof(ApplicationVersionDisplay)); }
        }

        private void RefreshDatabaseDisplay()
        {
            CurrentDatabaseDisplay = ObtaVex.Services.DatabaseConnectionInfoService.GetCompactDisplay();
            CurrentDatabaseTooltip = ObtaVex.Services.DatabaseConnectionInfoService.GetFullDisplay();
        }

        /// <summary>
        /// Shows the installed EXE version on the shell status bar and main window title.
        /// Uses ProductVersion/FileVersion so build metadata (+hash) is hidden.
        /// </summary>
        private void ApplyApplicationVersionToChrome()
        {
            var versionDisplay = ResolveRunningExeVersionDisplay();
            ApplicationVersionDisplay = string.IsNullOrWhiteSpace(versionDisplay)
                ? string.Empty
                : "Ver " + versionDisplay;

            Title = string.IsNullOrWhiteSpace(versionDisplay)
                ? "ObtaVex"
                : "ObtaVex - Ver " + versionDisplay;
        }

        private static string ResolveRunningExeVersionDisplay()
        {
            // Resolution order: the process executable's ProductVersion, then its FileVersion,
            // then the assembly version, each with build metadata removed.
            var assembly = Assembly.GetExecutingAssembly();

            try
            {
                var exePath = Environment.ProcessPath;
                // ProcessPath can be null or point at a missing file, in which case the assembly's
                // own file is tried instead.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                    exePath = assembly.Location;

                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(exePath);
                    // The ?? fallback works because StripBuildMetadata returns null, not an empty
                    // string, for missing or metadata-only text.
                    var display = StripBuildMetadata(info.ProductVersion)
                                  ?? StripBuildMetadata(info.FileVersion);
                    if (!string.IsNullOrWhiteSpace(display))
                        return display;
                }
            }
            catch
            {
                // Fall back to assembly version below.
            }

            return StripBuildMetadata(assembly.GetName().Version?.ToString()) ?? string.Empty;
        }

        /// <summary>Removes SemVer/build metadata (+hash, +yyyyMMddHHmm) from version text.</summary>
        private static string? StripBuildMetadata(string? raw)
        {
            // Example: "1.4.2+abc123" becomes "1.4.2", while "+abc123" leaves an empty part and
            // returns null.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var cleaned = raw.Split('+')[0].Trim();
            return cleaned.Length == 0 ? null : cleaned;
        }

        public string BackgroundColor => _themeService.BackgroundColor;
        public string MenuBackgroundColor => _themeService.MenuBackgroundColor;
        /// <summary>
        /// The saved foreground is checked against the menu background, so a theme that makes menu
        /// text unreadable falls back to a contrasting colour.
        /// </summary>
        public string MenuForegroundColor => ReadableMenuForeground(
            _themeService.MenuBackgroundColor,
            _themeService.MenuForegroundColor);
        public string MenuHoverColor => _themeService.MenuHoverColor;
        /// <summary>
        /// The hover foreground reuses the saved menu foreground, checked this time against the
        /// hover colour.
        /// </summary>
        public string MenuHoverForegroundColor => ReadableMenuForeground(
            _themeService.MenuHoverColor,
            _themeService.MenuForegroundColor);

        /// <summary>
        /// Returns the saved menu text colour when it contrasts enough with the
        /// saved menu background; it never changes the saved setting. Otherwise it
        /// returns a readable fallback so the menu bar cannot disappear when a
        /// theme value produces a close contrast.
        /// </summary>
        private static string ReadableMenuForeground(string background, string requested)
        {
            // Relative luminance of an sRGB colour: each channel is linearized and then weighted,
            // giving 0 for black and 1 for white.
            static double Luminance(Color c)
            {
                static double Channel(byte v)
                {
                    double srgb = v / 255.0;
                    return srgb <= 0.04045
                        ? srgb / 12.92
                        : Math.Pow((srgb + 0.055) / 1.055, 2.4);
                }
                return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
            }
            // Contrast ratio from 1 (same luminance) up to 21 (black against white), with the
            // lighter colour on top.
            static double Contrast(double l1, double l2) =>
                (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);

            try
            {
                var bgColour = (Color)ColorConverter.ConvertFromString(background);
                var fgColour = (Color)ColorConverter.ConvertFromString(requested);
                double bg = Luminance(bgColour);
                // Example: #333333 text on a black background has luminance about 0.033, giving a
                // contrast of (0.033+0.05)/0.05 ≈ 1.7, so this falls through to the fallback.
                if (Contrast(bg, Luminance(fgColour)) >= 4.5)
                    return requested;

                // Prefer pure white or the default charcoal over a near-invisible saved value.
                double contrastWithWhite = Contrast(bg, 1.0);
                double contrastWithCharcoal = Contrast(bg, Luminance(
                    (Color)ColorConverter.ConvertFromString("#172B3A")));
                // For that black background, white gives a contrast of 1.05/0.05 = 21, beating the
                // dark charcoal, so "#FFFFFF" is returned; ties also go to white.
                return contrastWithWhite >= contrastWithCharcoal ? "#FFFFFF" : "#172B3A";
            }
            catch
            {
                return "#172B3A"; // Unparseable theme value → safe dark text.
            }
        }
        public string ThemeFontFamily => _themeService.FontFamily;
        public double ThemeFontSize => _themeService.FontSize;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shell only: open maximized (full screen below Windows taskbar).
            WindowState = WindowState.Maximized;

            try
            {
                // Only an MdiNavigationService is tied to the MDI container; any other
                // implementation is kept but not initialized.
                _navigationService = App.Services.GetService<INavigationService>();
                if (_navigationService is MdiNavigationService mdiNav)
                {
                    mdiNav.Initialize(MDIContainer);
                }
            }
            catch (Exception)
            {
                // Navigation service not critical - window will still show
            }

            LoadFinancialYears();
            RefreshShellContext();
            // Tagging, access rules and visibility are all applied to MainMenu before the toolbar
            // and Go numbers are built from it.
            MainMenuToolbarBridgeService.TagMenuItems(MainMenu);
            Services.UserAuthorization.ApplyMenuAccess(MainMenu);
            var session = App.Services.GetService<UserSessionContext>();
            MenuVisibilitySettingsMenuItem.Visibility = session?.IsSuperAdmin == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            MenuVisibilityService.EnsureTradeDocumentDefaults(ObtaVex.Services.ClientBusinessProfileService.BusinessMode);
            MenuVisibilityService.Apply(MainMenu, session);
            BuildMainToolbar();
            ApplyMenuGoNumbers();
            EnsureMenuShortcutClassHandler();
            LayoutHomeWelcomePanel();
            FocusMenuGoBox(force: true);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // On activation the Go box is focused unless another text box holds focus, unlike
            // first load.
            FocusMenuGoBox(force: false);
        }

        /// <summary>
        /// Rebuilds the numbered entries from the current menu and resets the hint text.
        /// </summary>
        private void ApplyMenuGoNumbers()
        {
            _menuGoEntries = MenuGoCatalog.Apply(MainMenu);
            EnsureMenuGoHighlightHandler();
            MenuHelpText.Text = MenuGoDefaultHelp;
        }

        private void EnsureMenuGoHighlightHandler()
        {
            if (_menuGoHighlightRegistered)
                return;

            _menuGoHighlightRegistered = true;
            // These handlers fire for every MenuItem in the application, including menus in other
            // windows, which is why ShowMenuGoHelp filters by BelongsToMainMenu.
            EventManager.RegisterClassHandler(
                typeof(MenuItem),
                UIElement.MouseEnterEvent,
                new System.Windows.Input.MouseEventHandler(MenuItem_Highlight));
            EventManager.RegisterClassHandler(
                typeof(MenuItem),
                UIElement.GotKeyboardFocusEvent,
                new System.Windows.Input.KeyboardFocusChangedEventHandler(MenuItem_HighlightFocus));
            // When a menu closes, restore the default hint instead of leaving the last highlight.
            EventManager.RegisterClassHandler(
                typeof(MenuItem),
                MenuItem.SubmenuClosedEvent,
                new RoutedEventHandler(MenuItem_SubmenuClosed));
        }

        private void MenuItem_Highlight(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is MenuItem menuItem)
                ShowMenuGoHelp(menuItem);
        }

        private void MenuItem_HighlightFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is MenuItem menuItem)
                ShowMenuGoHelp(menuItem);
        }

        /// <summary>
        /// Numbered entries show "number  path"; unnumbered items in the main menu still show their
        /// path, and items with no usable label leave the hint unchanged.
        /// </summary>
        private void ShowMenuGoHelp(MenuItem item)
        {
            if (!BelongsToMainMenu(item))
                return;

            var entry = _menuGoEntries.FirstOrDefault(x => ReferenceEquals(x.Item, item));
            if (entry != null)
            {
                MenuHelpText.Text = $"{entry.Number}  {entry.Path}";
                return;
            }

            var path = MenuGoPath(item);
            if (!string.IsNullOrWhiteSpace(path))
                MenuHelpText.Text = path;
        }

        private bool BelongsToMainMenu(MenuItem item)
        {
            // Walks logical parents, so submenu items reach MainMenu through their parent
            // MenuItems, while context-menu items never do.
            for (DependencyObject? current = item; current != null; current = (current as FrameworkElement)?.Parent)
            {
                if (ReferenceEquals(current, MainMenu))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Example: an item "Invoice" under "Sales" yields "Sales  ›  Invoice"; items with empty
        /// cleaned headers are skipped.
        /// </summary>
        private static string MenuGoPath(MenuItem item)
        {
            var labels = new List<string>();
            for (MenuItem? current = item; current != null; current = current.Parent as MenuItem)
            {
                var label = MenuGoCatalog.CleanLabel(current.Header);
                if (!string.IsNullOrWhiteSpace(label))
                    labels.Add(label);
            }

            labels.Reverse();
            return string.Join("  ›  ", labels);
        }

        private MenuGoCatalog.Entry? FindMenuGoEntry(int number)
        {
            // Several entries can share a number. The first reachable one wins; otherwise the
            // first unreachable match is returned so callers can report "not available" rather
            // than "not found".
            MenuGoCatalog.Entry? hidden = null;
            foreach (var candidate in _menuGoEntries)
            {
                if (candidate.Number != number)
                    continue;
                if (MenuVisibilityService.IsReachable(candidate.Item))
                    return candidate;
                hidden ??= candidate;
            }

            return hidden;
        }

        private void MenuGoBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Builds the text as it would look after this keystroke, replacing any selection. For
            // example, "12" with the caret at the end and "N" typed gives "12N", and the key is
            // blocked unless that is valid Go text.
            var start = MenuGoBox.SelectionStart;
            var text = MenuGoBox.Text.Remove(start, MenuGoBox.SelectionLength).Insert(start, e.Text);
            e.Handled = !MenuGoCatalog.IsGoText(text);
        }

        private void MenuGoBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Space)
            {
                // Space is swallowed here so it never reaches the box.
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Marking Escape handled keeps the window-level Escape handler from also closing
                // the topmost MDI child.
                MenuGoBox.Clear();
                MenuHelpText.Text = MenuGoDefaultHelp;
                e.Handled = true;
                return;
            }

            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            e.Handled = true;
            OpenMenuGoNumber();
        }

        private void MenuGoBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Gives a live preview of what Enter would open, without opening it.
            var text = MenuGoBox.Text.Trim();
            if (text.Length == 0)
            {
                MenuHelpText.Text = MenuGoDefaultHelp;
                return;
            }

            if (!MenuGoCatalog.TryParseGo(text, out var number, out var openNew))
            {
                MenuHelpText.Text = "Menu " + text + " was not found.";
                return;
            }

            var entry = FindMenuGoEntry(number);
            MenuHelpText.Text = entry == null
                ? $"Menu {number} was not found."
                : DescribeMenuGo(entry, openNew);
        }

        private void MenuGoBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            string pasted;

            // Unicode text is preferred over plain text; when there is no data object or neither
            // format is present, the paste inserts nothing.
            if (e.DataObject is not null &&
                e.DataObject.GetData(DataFormats.UnicodeText) is string unicode)
                pasted = unicode;

            else if (e.DataObject is not null &&
                     e.DataObject.GetData(DataFormats.Text) is string text)
                pasted = text;

            else
                pasted = string.Empty;

            // The built-in paste is always cancelled, so pasted text only reaches the box through
            // the validated assignment below.
            e.CancelCommand();

            var start = MenuGoBox.SelectionStart;

            var updated = MenuGoBox.Text
                .Remove(start, MenuGoBox.SelectionLength)
                .Insert(start, pasted.Trim());

            if (!MenuGoCatalog.IsGoText(updated))
                return;

            // Cutting to MaxLength can leave text that is no longer valid, so it is validated
            // again before being assigned.
            if (updated.Length > MenuGoBox.MaxLength)
                updated = updated.Substring(0, MenuGoBox.MaxLength);

            if (!MenuGoCatalog.IsGoText(updated))
                return;

            MenuGoBox.Text = updated;
            // Puts the caret after the inserted text, clamped in case truncation shortened it.
            MenuGoBox.CaretIndex = Math.Min(start + pasted.Trim().Length, MenuGoBox.Text.Length);
        }

        /// <summary>
        /// Each failure leaves the text selected so the user can type over it. A success clears the
        /// box and then either opens a new entry, reveals a submenu or clicks the item.
        /// </summary>
        private void OpenMenuGoNumber()
        {
            if (!MenuGoCatalog.TryParseGo(MenuGoBox.Text, out var number, out var openNew))
            {
                MenuHelpText.Text = "Menu number was not found.";
                MenuGoBox.SelectAll();
                return;
            }

            var entry = FindMenuGoEntry(number);
            if (entry == null)
            {
                MenuHelpText.Text = $"Menu {number} was not found.";
                MenuGoBox.SelectAll();
                return;
            }

            // FindMenuGoEntry can return an unreachable entry, so reachability is checked again
            // before anything is opened.
            if (!MenuVisibilityService.IsReachable(entry.Item))
            {
                MenuHelpText.Text = $"{entry.Number}  {entry.Path} is not available.";
                MenuGoBox.SelectAll();
                return;
            }

            if (openNew)
            {
                if (!MenuGoSupportsNew(entry))
                {
                    MenuHelpText.Text = DescribeMenuGo(entry, openNew: true);
                    MenuGoBox.SelectAll();
                    return;
                }

                // When opening a new entry fails, the typed text stays and is selected.
                if (!TryOpenMenuGoNew(entry))
                {
                    MenuGoBox.SelectAll();
                    return;
                }

                MenuGoBox.Clear();
                MenuHelpText.Text = $"{entry.Number}  {entry.Path} — new";
                return;
            }

            MenuGoBox.Clear();
            MenuHelpText.Text = $"{entry.Number}  {entry.Path}";

            // Entries that lead to a submenu are revealed in the menu rather than clicked.
            if (entry.OpensSubmenu)
            {
                MenuGoCatalog.Reveal(MainMenu, entry.Item);
                return;
            }

            // Raising Click runs the same handler as a mouse click on that menu item.
            entry.Item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, entry.Item));
        }

        // Menu Go+N works only for the entry documents listed here.
        private static bool MenuGoSupportsNew(MenuGoCatalog.Entry entry) =>
            !entry.OpensSubmenu && entry.ClickMethod is
                "SalesInvoice_Click" or "SalesChallan_Click" or "ExpiryReturn_Click" or
                "RetailSalesInvoice_Click" or "SalesReturnChallan_Click" or "RetailSalesReturn_Click" or
                "AccountCreditNote_Click" or "SalesReturn_Click" or "SchemeClaim_Click" or
                "SalesOrder_Click" or "StockEntry_Click" or "SalesQuotation_Click" or
                "PurchaseReturn_Click" or "ReceiptVoucher_Click" or "PaymentVoucher_Click" or
                "JournalVoucher_Click" or "ChequeRegister_Click" or "Payroll_Click" or
                "PurchaseInvoice_Click" or "PurchaseChallan_Click" or "BankDepositSlip_Click" or
                "PurchaseReturnChallan_Click" or "PurchaseOrder_Click" or
                "AccountDebitNote_Click" or "PurchaseExpenseVoucher_Click";

        /// <summary>
        /// Applies the same checks as OpenMenuGoNumber, in the same order (reachability, then
        /// whether a new entry is supported), so the preview matches what Enter will do.
        /// </summary>
        private string DescribeMenuGo(MenuGoCatalog.Entry entry, bool openNew)
        {
            if (!MenuVisibilityService.IsReachable(entry.Item))
                return $"{entry.Number}  {entry.Path} is not available.";

            if (!openNew)
                return $"{entry.Number}  {entry.Path}";

            return !MenuGoSupportsNew(entry)
                ? $"{entry.Number}  {entry.Path} has no new entry. Type {entry.Number} to open it."
                : $"{entry.Number}  {entry.Path} — new";
        }
    }
}
