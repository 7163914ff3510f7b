/*
 * Builds and runs the host's maintenance window: a tabbed WPF form whose controls mirror the
 * fields of one shared ServiceHostSettings object, and whose buttons start backup, report email,
 * WhatsApp, mobile sync and e-Invoice runs. The constructor styles the window and builds every
 * tab. LoadSettings then copies the settings into the controls, and Save validates the controls
 * and copies them back before writing the config file. Each "run now" action saves first, then
 * calls the injected ServiceHostWorker, or a short-lived worker built from the same settings when
 * none was given. Long runs go through Task.Run and resume on the UI thread to update status text
 * and colours.
 */
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.Models.DTOs;
using ObtaVex.MobileContracts;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using WinControls = System.Windows.Controls;
using WinMedia = System.Windows.Media;
using WinTextBox = System.Windows.Controls.TextBox;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinComboBox = System.Windows.Controls.ComboBox;
using WinPasswordBox = System.Windows.Controls.PasswordBox;
using WinRichTextBox = System.Windows.Controls.RichTextBox;
using WinProgressBar = System.Windows.Controls.ProgressBar;
using WinDataGrid = System.Windows.Controls.DataGrid;
using WinDataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using WinDataGridTextColumn = System.Windows.Controls.DataGridTextColumn;

namespace ObtaVex.ServiceHost;

/// <summary>
/// Main maintenance window: dashboard, general, backup, scheduled reports, mobile sync, order intake and e-Invoice settings.
/// </summary>
public class ServiceHostMainWindow : Window
{
    /// <summary>
    /// Palette shared by the theme, the section cards and the status texts. CreateBrush creates and
    /// freezes each brush once, so the same instances can be reused by every control and by the
    /// static helper methods.
    /// </summary>
    private static readonly SolidColorBrush AppBackgroundBrush = CreateBrush("#C5E4F6");
    private static readonly SolidColorBrush SurfaceBrush = CreateBrush("#D7F0FA");
    private static readonly SolidColorBrush CardBrush = CreateBrush("#FFFFFF");
    private static readonly SolidColorBrush BrandBrush = CreateBrush("#167D77");
    private static readonly SolidColorBrush BrandHoverBrush = CreateBrush("#116A65");
    private static readonly SolidColorBrush BrandSoftBrush = CreateBrush("#E7F4F2");
    private static readonly SolidColorBrush TextBrush = CreateBrush("#243447");
    private static readonly SolidColorBrush MutedBrush = CreateBrush("#64748B");
    private static readonly SolidColorBrush LineBrush = CreateBrush("#D9E4EA");
    private static readonly SolidColorBrush InputBrush = CreateBrush("#F8FBFC");
    private static readonly SolidColorBrush SuccessBrush = CreateBrush("#18794E");
    private static readonly SolidColorBrush DangerBrush = CreateBrush("#B42318");

    /// <summary>
    /// The single settings object this window edits. LoadSettings reads from it, Save and
    /// ApplyMobileFieldsToSettings write into it, and any temporary worker is built from it, so
    /// edits in the controls reach a worker only after they have been copied here.
    /// </summary>
    private readonly ServiceHostSettings _settings;
    /// <summary>
    /// Optional running worker. When it is null, each run action builds its own ServiceHostWorker
    /// from _settings inside a using block and disposes it as soon as that run returns.
    /// </summary>
    private readonly ServiceHostWorker? _worker;
    private readonly WinCheckBox _startWithWindowsCheck = new()
    {
        Content = "Start ServiceHost when Windows starts / logs in"
    };
    private readonly WinCheckBox _autoStartCheck = new()
    {
        Content = "Start ServiceHost with ObtaVex"
    };
    private readonly WinCheckBox _trayCheck = new()
    {
        Content = "Keep running in system tray"
    };
    private readonly WinCheckBox _backupEnabledCheck = new()
    {
        Content = "Enable automatic PostgreSQL backup"
    };
    private readonly WinCheckBox _firstRunCheck = new()
    {
        Content = "Take one backup immediately if none recorded yet"
    };
    private readonly WinComboBox _scheduleModeCombo = new();
    private readonly WinTextBox _dailyTimeText = new();
    private readonly WinTextBox _intervalHoursText = new();
    private readonly WinTextBox _backupDirectoryText = new();
    private readonly WinTextBox _maxKeepText = new();
    private readonly WinTextBox _minimumGapText = new();
    private readonly WinTextBox _prefixText = new();
    private readonly TextBlock _effectiveBackupFolderText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WinCheckBox _emailEnabledCheck = new()
    {
        Content = "Enable automatic report email (ServiceHost)"
    };
    private readonly WinCheckBox _emailCycleOnlyCheck = new()
    {
        Content = "Send cycle reports only on statement period end day"
    };
    private readonly WinCheckBox _emailDryRunCheck = new()
    {
        Content = "Dry run (build / log only — do not SMTP send)"
    };
    private readonly WinTextBox _emailSendAtText = new();
    private readonly WinDataGrid _jobsGrid = new();
    private readonly TextBlock _smtpHintText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = WinMedia.Brushes.DimGray
    };
    private readonly WinCheckBox _whatsAppEnabledCheck = new() { Content = "Enable scheduled WhatsApp reports" };
    private readonly WinCheckBox _whatsAppCycleOnlyCheck = new() { Content = "Send cycle reports only on statement period end day" };
    private readonly WinCheckBox _whatsAppDryRunCheck = new() { Content = "Dry run (build / log only — do not send)" };
    /// <summary>
    /// The items are plain strings, so SelectedItem is a string rather than a ComboBoxItem.
    /// LoadSettings selects the normalised provider name, and Save falls back to "Meta" when
    /// nothing is selected.
    /// </summary>
    private readonly WinComboBox _whatsAppProviderCombo = new() { ItemsSource = new[] { "Meta", "Baileys", "Manual" } };
    private readonly WinCheckBox _baileysFallbackCheck = new() { Content = "Allow experimental Baileys fallback when Meta is not connected" };
    private readonly WinTextBox _whatsAppSendAtText = new();
    private readonly WinTextBox _whatsAppAccountSidText = new();
    private readonly WinPasswordBox _whatsAppAuthTokenBox = new();
    private readonly WinTextBox _whatsAppFromText = new();
    private readonly WinTextBox _whatsAppCountryText = new();
    private readonly WinTextBox _whatsAppMetaDocumentTemplateText = new();
    private readonly WinTextBox _whatsAppMetaLanguageText = new();
    private readonly WinTextBox _whatsAppUtilityTemplateText = new();
    private readonly WinTextBox _whatsAppDocumentTemplateText = new();
    private readonly WinTextBox _whatsAppMediaBaseUrlText = new();
    private readonly WinTextBox _whatsAppMediaDirText = new();
    private readonly WinTextBox _whatsAppTestPhoneText = new();
    private readonly TextBlock _whatsAppStatusText = new() { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush };
    private readonly WinDataGrid _whatsAppJobsGrid = new();
    private readonly WinCheckBox _mobileEnabledCheck = new()
    {
        Content = "Enable mobile sync (ObtaVex.Api)"
    };
    private readonly TextBlock _mobileConfigPathText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Foreground = WinMedia.Brushes.DimGray,
        Margin = new Thickness(0, 4, 0, 0)
    };
    private readonly WinTextBox _mobileIntervalText = new();
    private readonly WinTextBox _mobileEndpointText = new();
    private readonly WinTextBox _mobileClientCodeText = new();
    private readonly WinTextBox _mobileUsernameText = new();
    private readonly WinPasswordBox _mobilePasswordBox = new();
    private readonly WinCheckBox _mobilePushCatalogCheck = new() { Content = "Push parties / products catalog" };
    private readonly WinCheckBox _mobilePushOutstandingCheck = new() { Content = "Push party outstanding balances" };
    private readonly WinCheckBox _mobilePullOrdersCheck = new() { Content = "Pull pending mobile orders" };
    private readonly WinCheckBox _mobilePullCollectionsCheck = new() { Content = "Pull pending mobile collections" };
    private readonly WinCheckBox _mobilePendingReceiptsCheck = new() { Content = "Store collections as pending approval (recommended)" };
    private readonly TextBlock _mobileStatusText = new() { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush };
    private readonly TextBlock _mobileInventoryLabelText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = TextBrush
    };

    /// <summary>
    /// Stage caption above the progress bar. RunMobileSyncNowAsync rewrites it from each progress
    /// update and recolours it for the final outcome.
    /// </summary>
    private readonly TextBlock _mobileProgressStageText = new()
    {
        Text = "Ready",
        FontWeight = FontWeights.SemiBold,
        Foreground = TextBrush
    };

    /// <summary>
    /// Takes percent values from 0 to 100 from MobileSyncProgress updates. LoadSettings sets it to
    /// 100 when a previous sync result is recorded and to 0 otherwise.
    /// </summary>
    private readonly WinProgressBar _mobileProgressBar = new()
    {
        Minimum = 0,
        Maximum = 100,
        Height = 9,
        Value = 0,
        Foreground = BrandBrush,
        Background = LineBrush
    };

    /// <summary>
    /// Assigned in BuildMobileTab. RunMobileSyncNowAsync uses its IsEnabled state as the guard
    /// against starting a second sync from this window.
    /// </summary>
    private Button? _mobileSyncButton;
    private readonly WinCheckBox _orderIntakeEnabledCheck = new()
    {
        Content = "Enable Order Intake (Voice / WhatsApp / Photo → Sales Order)"
    };
    private readonly WinCheckBox _orderIntakeVoiceCheck = new() { Content = "Accept Voice channel drafts" };
    private readonly WinCheckBox _orderIntakeWhatsAppCheck = new() { Content = "Accept WhatsApp channel drafts" };
    private readonly WinCheckBox _orderIntakePhotoCheck = new() { Content = "Accept Photo / OCR channel drafts" };
    /// <summary>
    /// Disabled so the operator cannot untick it. ApplyMobileFieldsToSettings stores true for staff
    /// confirmation on every save, whatever this box shows.
    /// </summary>
    private readonly WinCheckBox _orderIntakeConfirmCheck = new()
    {
        Content = "Require staff review before converting to bill (recommended)",
        IsEnabled = false
    };
    private readonly TextBlock _orderIntakeStatusText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = MutedBrush
    };
    /// <summary>
    /// Read-only grid with single selection. Its columns are added in BuildOrderIntakeTab, and its
    /// rows are inbox DTOs, so the copy and dismiss actions can cast SelectedItem back to that
    /// type.
    /// </summary>
    private readonly WinDataGrid _whatsAppInboxGrid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        Height = 260,
        SelectionMode = WinControls.DataGridSelectionMode.Single
    };
    private readonly TextBlock _whatsAppInboxStatus = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = MutedBrush
    };

    /// <summary>
    /// Assigned in BuildEInvoiceTab. RunEInvoiceNowAsync disables it for the length of a run,
    /// returns early if it is already disabled, and swaps its caption while processing.
    /// </summary>
    private Button? _einvoiceProcessButton;

    private readonly WinCheckBox _einvoiceEnabledCheck = new()
    {
        Content = "Enable e-Invoice processing for this client"
    };
    private readonly WinCheckBox _einvoiceAutoQueueCheck = new()
    {
        Content = "Queue eligible B2B invoices automatically after save"
    };
    private readonly WinCheckBox _einvoiceBulkCheck = new()
    {
        Content = "Pack Generate-IRN into one max-size NIC bulk JSON array (~2 MB per file — one portal upload per file)"
    };
    private readonly WinTextBox _einvoiceAutoBulkTimeText = new() { Width = 80 };

    private readonly WinCheckBox _einvoiceThirtyDayCheck = new()
    {
        Content = "Enforce 30-day IRP reporting limit (enable for AATO ₹10 crore and above)"
    };
    private readonly WinComboBox _einvoiceProviderCombo = new();
    private readonly WinTextBox _einvoiceExportDirectoryText = new();
    private readonly WinTextBox _einvoiceResponseDirectoryText = new();
    private readonly WinTextBox _einvoiceApiText = new();
    private readonly WinTextBox _einvoiceGstinText = new();
    private readonly WinCheckBox _ewayCheck = new()
    {
        Content = "Also export e-Way Bill queue items (required after Sales → e-Way Bill → Send to Queue)"
    };
    private readonly TextBlock _einvoiceStatusText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = WinMedia.Brushes.DimGray
    };

    /// <summary>
    /// Monospaced block that RefreshDashboard rewrites in full each time it runs.
    /// </summary>
    private readonly TextBlock _dashboardText = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new WinMedia.FontFamily("Consolas"),
        FontSize = 12
    };

    /// <summary>
    /// The tab builders fill the schedule and e-Invoice provider combo boxes, so LoadSettings must
    /// run after BuildContent; otherwise SelectComboTag would find no items to select.
    /// RefreshDashboard runs last so it reports the values just loaded. The window opens maximised,
    /// and the Width, Height and minimum sizes apply once the user restores it.
    /// </summary>
    public ServiceHostMainWindow(ServiceHostSettings settings, ServiceHostWorker? worker = null)
    {
        _settings = settings;
        _worker = worker;
        Title = "ObtaVex ServiceHost";
        Width = 980;
        Height = 720;
        MinWidth = 860;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Background = AppBackgroundBrush;
        Foreground = TextBrush;
        FontFamily = new WinMedia.FontFamily("Segoe UI");
        FontSize = 13;

        // Registers the implicit styles in the window's Resources before any content exists, so
        // controls created by the builders pick them up as soon as they join the tree.
        ApplyTheme();
        Content = BuildContent();
        LoadSettings();
        RefreshDashboard();
    }

    private UIElement BuildContent()
    {
        // A DockPanel gives the last child the remaining space. The footer is docked to the bottom
        // and the header to the top before the tab host is added, so the tabs fill the middle.
        var root = new WinControls.DockPanel { Margin = new Thickness(22) };

        var footer = new WinControls.StackPanel
        {
            Orientation = WinControls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Footer actions apply to the whole window rather than to a single tab. Backup Now and
        // Send Email Now each save silently first, while Save settings saves and shows a
        // confirmation message.
        footer.Children.Add(Button("Backup Now", (_, _) => RunBackupNow(), 110));
        footer.Children.Add(Button("Send Email Now", (_, _) => RunEmailNow(), 130));
        footer.Children.Add(Button("Open Log", (_, _) => OpenLog(), 90));
        var saveButton = Button("Save settings", (_, _) => Save(false), 110);
        MakePrimary(saveButton);
        footer.Children.Add(saveButton);
        footer.Children.Add(Button("Close", (_, _) => Close(), 90));

        var footerBorder = new WinControls.Border
        {
            Background = SurfaceBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 14, 0, 0),
            Child = footer
        };
        WinControls.DockPanel.SetDock(footerBorder, WinControls.Dock.Bottom);
        root.Children.Add(footerBorder);

        var heroTitle = new WinControls.TextBlock
        {
            Text = "ObtaVex ServiceHost",
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandBrush
        };
        var heroSubtitle = new WinControls.TextBlock
        {
            Text = "Background operations · Backup · Scheduled reports · Mobile synchronization · GST compliance",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            Margin = new Thickness(0, 5, 0, 0)
        };

        var hero = new WinControls.StackPanel();
        hero.Children.Add(heroTitle);
        hero.Children.Add(heroSubtitle);

        var heroBorder = new WinControls.Border
        {
            Background = CreateBrush("#B7DCF2"),
            BorderBrush = CreateBrush("#8FC4E0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 16, 22, 16),
            Margin = new Thickness(0, 0, 0, 14),
            Child = hero
        };
        WinControls.DockPanel.SetDock(heroBorder, WinControls.Dock.Top);
        root.Children.Add(heroBorder);

        var tabs = new WinControls.TabControl
        {
            Background = WinMedia.Brushes.Transparent
        };

        // Tabs are added in display order. Each builder wires the shared control fields into its
        // own layout, so each builder must run exactly once; a WPF element can have only one
        // parent.
        var dashboardTab = new WinControls.TabItem { Header = "Dashboard", Content = BuildDashboardTab() };
        tabs.Items.Add(dashboardTab);

        var generalTab = new WinControls.TabItem { Header = "General", Content = BuildGeneralTab() };
        tabs.Items.Add(generalTab);

        var backupTab = new WinControls.TabItem { Header = "Backup", Content = BuildBackupTab() };
        tabs.Items.Add(backupTab);

        var emailTab = new WinControls.TabItem { Header = "Auto Email", Content = BuildEmailTab() };
        tabs.Items.Add(emailTab);
        var whatsAppTab = new WinControls.TabItem { Header = "WhatsApp", Content = BuildWhatsAppTab() };
        tabs.Items.Add(whatsAppTab);

        var mobileTab = new WinControls.TabItem { Header = "Mobile App", Content = BuildMobileTab() };
        tabs.Items.Add(mobileTab);

        var orderIntakeTab = new WinControls.TabItem { Header = "Order Intake", Content = BuildOrderIntakeTab() };
        tabs.Items.Add(orderIntakeTab);

        var einvoiceTab = new WinControls.TabItem { Header = "e-Invoice / e-Way", Content = BuildEInvoiceTab() };
        tabs.Items.Add(einvoiceTab);

        var tabHost = new WinControls.Border
        {
            Background = SurfaceBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(10),
            Child = tabs
        };

        root.Children.Add(tabHost);

        return root;
    }

    /// <summary>
    /// The Refresh button reruns RefreshDashboard, which rebuilds the whole text block from the
    /// current settings, the worker's last backup time and the license probe.
    /// </summary>
    private UIElement BuildDashboardTab()
    {
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new WinControls.TextBlock { Text = "Status", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(_dashboardText);
        panel.Children.Add(Button("Refresh status", (_, _) => RefreshDashboard(), 120));

        return new WinControls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement BuildGeneralTab()
    {
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(_startWithWindowsCheck);
        panel.Children.Add(_autoStartCheck);
        panel.Children.Add(WithMargin(_trayCheck, bottom: 12));
        // The config path is read once, when the tab is built, and is not refreshed afterwards.
        panel.Children.Add(new WinControls.TextBlock
        {
            Text = "Config: " + ServiceHostSettings.GetConfigPath(),
            Foreground = WinMedia.Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11
        });

        return panel;
    }

    private UIElement BuildBackupTab()
    {
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(WithMargin(_backupEnabledCheck, bottom: 10));

        // Each item carries the stored schedule value in Tag and a readable label in Content.
        // SelectComboTag and GetSelectedComboTag both work on Tag, and Clear keeps the list from
        // doubling if the builder runs again.
        _scheduleModeCombo.Items.Clear();
        _scheduleModeCombo.Items.Add(ComboItem("Daily at selected time", "Daily"));
        _scheduleModeCombo.Items.Add(ComboItem("Every N hours", "Interval"));
        _scheduleModeCombo.Items.Add(ComboItem("Daily time and interval fallback", "DailyAndInterval"));

        var grid = new WinControls.Grid();
        // Three columns: a fixed 200-unit label column, a star-sized input column, and an
        // auto-sized column used only by the Browse button row.
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = GridLength.Auto });

        AddRow(grid, 0, "Schedule mode:", _scheduleModeCombo);
        AddRow(grid, 1, "Take backup at:", _dailyTimeText, help: "24-hour time, e.g. 23:00");
        AddRow(grid, 2, "Interval hours:", _intervalHoursText);
        // AddRow places the Browse button in column 2 and gives the text box a right margin of 8
        // to separate the two.
        AddRow(grid, 3, "Backup folder:", _backupDirectoryText, help: "Blank = default Data\\Backups", sideButton: Button("Browse...", (_, _) => BrowseFolder(), 90));
        AddRow(grid, 4, "Keep latest backups:", _maxKeepText);
        AddRow(grid, 5, "Minimum gap hours:", _minimumGapText);
        AddRow(grid, 6, "Backup name prefix:", _prefixText);
        panel.Children.Add(grid);

        panel.Children.Add(WithMargin(_firstRunCheck, top: 8, bottom: 8));
        panel.Children.Add(new WinControls.TextBlock { Text = "Effective backup folder:", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_effectiveBackupFolderText);

        // Hooked after the rows are built, so every edit, including the text LoadSettings assigns,
        // recomputes the resolved folder shown below the grid.
        _backupDirectoryText.TextChanged += (_, _) => UpdateEffectiveBackupFolder();

        return new WinControls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement BuildEmailTab()
    {
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(WithMargin(_emailEnabledCheck, bottom: 6));
        panel.Children.Add(WithMargin(_emailCycleOnlyCheck, bottom: 6));
        panel.Children.Add(WithMargin(_emailDryRunCheck, bottom: 10));

        var grid = new WinControls.Grid();
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, 0, "Send at (local time):", _emailSendAtText, help: "e.g. 21:00 — after billing day");
        panel.Children.Add(grid);

        panel.Children.Add(new WinControls.TextBlock
        {
            Text = "Jobs — enable any report. Cycle jobs use Company Division Statement & Mail (cycle day + MultipleEmails). Saved report options from ObtaVex are reused for columns/grouping.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = WinMedia.Brushes.DimGray,
            Margin = new Thickness(0, 10, 0, 8)
        });

        // Columns are defined by hand, and the grid itself cannot add or delete rows; the list
        // changes only through the Add, Remove and Reset buttons, which rebind it. GroupDisplay,
        // SubjectPrefix and FallbackRecipients have no column but stay on each JobRow, so they
        // survive a load-and-save round trip unchanged.
        _jobsGrid.AutoGenerateColumns = false;
        _jobsGrid.CanUserAddRows = false;
        _jobsGrid.CanUserDeleteRows = false;
        _jobsGrid.HeadersVisibility = WinControls.DataGridHeadersVisibility.Column;
        _jobsGrid.Height = 280;
        _jobsGrid.Columns.Clear();
        // On, Cycle and Detail are editable and write straight into the bound JobRow objects.
        // Report and Key are read-only because Title is looked up from ReportKey when the rows are
        // built.
        _jobsGrid.Columns.Add(new WinControls.DataGridCheckBoxColumn
        {
            Header = "On",
            Binding = new System.Windows.Data.Binding(nameof(JobRow.Enabled)),
            Width = 40
        });
        _jobsGrid.Columns.Add(new WinControls.DataGridTextColumn
        {
            Header = "Report",
            Binding = new System.Windows.Data.Binding(nameof(JobRow.Title)),
            IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        _jobsGrid.Columns.Add(new WinControls.DataGridTextColumn
        {
            Header = "Key",
            Binding = new System.Windows.Data.Binding(nameof(JobRow.ReportKey)),
            IsReadOnly = true,
            Width = 160
        });
        _jobsGrid.Columns.Add(new WinControls.DataGridCheckBoxColumn
        {
            Header = "Cycle",
            Binding = new System.Windows.Data.Binding(nameof(JobRow.UseDivisionCycle)),
            Width = 55
        });
        _jobsGrid.Columns.Add(new WinControls.DataGridTextColumn
        {
            Header = "Detail",
            Binding = new System.Windows.Data.Binding(nameof(JobRow.DetailMode)),
            Width = 80
        });
        panel.Children.Add(_jobsGrid);

        var jobButtons = new WinControls.StackPanel
        {
            Orientation = WinControls.Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 8)
        };
        jobButtons.Children.Add(Button("Add report…", (_, _) => AddReportJob(), 110));
        jobButtons.Children.Add(Button("Remove selected", (_, _) => RemoveSelectedJob(), 120));
        jobButtons.Children.Add(Button("Reset defaults", (_, _) => ResetDefaultJobs(), 120));
        panel.Children.Add(jobButtons);

        panel.Children.Add(_smtpHintText);
        panel.Children.Add(new WinControls.TextBlock
        {
            Text = "Cycle / emails for divisions are edited in ObtaVex → Company Division → Statement & Mail. SMTP: ObtaVex → Firm/Settings → Report Email (SMTP).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = WinMedia.Brushes.DarkGoldenrod,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0)
        });

        return new WinControls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Builds three cards: delivery provider settings, the schedule with its jobs grid, and a
    /// test-and-run section. Every button here that opens another window or sends anything saves
    /// all settings first.
    /// </summary>
    private UIElement BuildWhatsAppTab()
    {
        var scroll = new WinControls.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        var connectionGrid = new WinControls.Grid();
        connectionGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        connectionGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(connectionGrid, 0, "Delivery provider:", _whatsAppProviderCombo);
        AddRow(connectionGrid, 1, "Default country code:", _whatsAppCountryText);
        AddRow(connectionGrid, 2, "Meta document template:", _whatsAppMetaDocumentTemplateText);
        AddRow(connectionGrid, 3, "Meta template language:", _whatsAppMetaLanguageText);
        var connectionPanel = new WinControls.StackPanel();
        connectionPanel.Children.Add(connectionGrid);
        connectionPanel.Children.Add(WithMargin(_baileysFallbackCheck, top: 10));
        connectionPanel.Children.Add(new WinControls.TextBlock { Text = "Meta is the default. Baileys requires vendor pilot access and a linked shop number. Manual opens Desktop/Web for the operator to attach and send. After an uncertain automatic send, check delivery status before resending.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Foreground = MutedBrush });
        // The delivery window opens only when Save succeeds, so it sees the provider and template
        // values just entered. ShowDialog blocks until that window closes.
        var connectionButton = Button("Connections & delivery status", (_, _) =>
        {
            if (Save(closeAfterSave: false))
            {
                var window = new ObtaVex.Windows.WhatsAppDeliveryWindow();
                window.Owner = this;
                window.ShowDialog();
            }
        }, 250);
        connectionButton.HorizontalAlignment = HorizontalAlignment.Left;
        connectionPanel.Children.Add(connectionButton);
        panel.Children.Add(CreateSectionCard("WhatsApp delivery", "Choose one of three delivery options. Baileys is experimental and off by default.", connectionPanel));

        var grid = new WinControls.Grid();
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, 0, "Send at (local):", _whatsAppSendAtText);

        // Uses the same JobRow shape as the email grid but without a Detail column. DetailMode and
        // the hidden fields still round-trip through ReadWhatsAppJobsFromGrid.
        _whatsAppJobsGrid.AutoGenerateColumns = false;
        _whatsAppJobsGrid.CanUserAddRows = false;
        _whatsAppJobsGrid.CanUserDeleteRows = false;
        _whatsAppJobsGrid.HeadersVisibility = WinControls.DataGridHeadersVisibility.Column;
        _whatsAppJobsGrid.Height = 200;
        _whatsAppJobsGrid.Columns.Clear();
        _whatsAppJobsGrid.Columns.Add(new WinControls.DataGridCheckBoxColumn { Header = "On", Binding = new System.Windows.Data.Binding(nameof(JobRow.Enabled)), Width = 40 });
        _whatsAppJobsGrid.Columns.Add(new WinControls.DataGridTextColumn { Header = "Report", Binding = new System.Windows.Data.Binding(nameof(JobRow.Title)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _whatsAppJobsGrid.Columns.Add(new WinControls.DataGridTextColumn { Header = "Key", Binding = new System.Windows.Data.Binding(nameof(JobRow.ReportKey)), IsReadOnly = true, Width = 160 });
        _whatsAppJobsGrid.Columns.Add(new WinControls.DataGridCheckBoxColumn { Header = "Cycle", Binding = new System.Windows.Data.Binding(nameof(JobRow.UseDivisionCycle)), Width = 55 });

        var scheduleJobsPanel = new WinControls.StackPanel();
        scheduleJobsPanel.Children.Add(WithMargin(_whatsAppEnabledCheck, bottom: 6));
        scheduleJobsPanel.Children.Add(WithMargin(_whatsAppCycleOnlyCheck, bottom: 6));
        scheduleJobsPanel.Children.Add(WithMargin(_whatsAppDryRunCheck, bottom: 10));
        scheduleJobsPanel.Children.Add(grid);
        scheduleJobsPanel.Children.Add(WithMargin(_whatsAppJobsGrid, top: 10));
        scheduleJobsPanel.Children.Add(new WinControls.TextBlock
        {
            Text = "Jobs reuse the same report keys as Auto Email. Cycle jobs use Company Division Mobile.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(CreateSectionCard("Schedule & jobs", "Runs in ServiceHost like auto-email.", scheduleJobsPanel));

        var testGrid = new WinControls.Grid();
        testGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        testGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(testGrid, 0, "Test mobile:", _whatsAppTestPhoneText);
        var testPanel = new WinControls.StackPanel();
        testPanel.Children.Add(testGrid);
        // The button is disabled while the test is awaited, so a second click cannot start a
        // parallel test; finally re-enables it even when the send throws.
        var testConnectionButton = Button("Test selected provider", async (sender, _) =>
        {
            var button = (Button)sender;
            button.IsEnabled = false;
            try { await SendWhatsAppTestAsync(); }
            finally { button.IsEnabled = true; }
        }, 180);
        MakePrimary(testConnectionButton);
        testConnectionButton.HorizontalAlignment = HorizontalAlignment.Left;
        testConnectionButton.Margin = new Thickness(0, 10, 0, 0);
        testPanel.Children.Add(testConnectionButton);
        // Same disable, await and re-enable pattern as the test button, so only one manual job run
        // starts per click.
        var runButton = Button("Run jobs now", async (sender, _) =>
        {
            var button = (Button)sender;
            button.IsEnabled = false;
            try { await RunWhatsAppJobsNowAsync(); }
            finally { button.IsEnabled = true; }
        }, 140);
        runButton.HorizontalAlignment = HorizontalAlignment.Left;
        runButton.Margin = new Thickness(0, 8, 0, 0);
        testPanel.Children.Add(runButton);
        testPanel.Children.Add(WithMargin(_whatsAppStatusText, top: 10));
        testPanel.Children.Add(new WinControls.TextBlock { Text = "Meta: business-initiated sends use the approved document template and upload the PDF directly (no public file URL). Free-form API messages are accepted only inside a customer-opened 24-hour service window. Baileys is an optional experiment; Manual delivery requires an operator.", TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(CreateSectionCard("Test & run", "Manual F6 / bill WhatsApp in ObtaVex also uses these credentials when configured.", testPanel));

        scroll.Content = panel;
        return scroll;
    }

    /// <summary>
    /// Saves first so the outbound service reads the current provider values, then requires a phone
    /// number. It asks the connection client whether a shared sender is in use; if so, the
    /// text-only test is refused and nothing is sent. Otherwise the send runs on a pool thread, and
    /// its result sets both the status text colour and the message box icon.
    /// </summary>
    private async Task SendWhatsAppTestAsync()
    {
        if (!Save(closeAfterSave: false)) return;
        var phone = _whatsAppTestPhoneText.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show("Enter a test mobile number.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The connection check is awaited before anything is sent. An exception from it lands
            // in the catch below and is shown the same way as a failed send.
            if ((await new MetaWhatsAppApiClient().GetConnectionAsync()).IsSharedSender)
            {
                var message = "The IXLENO TECHNOLOGIES sender requires an original bill/report PDF and an approved document template. Use a saved bill or report to test; the text-only test is intentionally disabled.";
                _whatsAppStatusText.Text = message;
                MessageBox.Show(message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var outbound = HeadlessReportServiceBootstrap.GetRequiredService<IWhatsAppOutboundService>();
            // Task.Run keeps the synchronous SendWithPdf call off the UI thread. The await resumes
            // on the UI thread, so the status text can be updated directly afterwards.
            var result = await Task.Run(() => outbound.SendWithPdf(phone, "ObtaVex WhatsApp connection test.", null, null, null, null, true));
            // A null result message is replaced with "Sent." or "Failed.", depending on Success.
            _whatsAppStatusText.Text = result.Message ?? (result.Success ? "Sent." : "Failed.");
            _whatsAppStatusText.Foreground = result.Success ? SuccessBrush : DangerBrush;
            MessageBox.Show(result.Message ?? (result.Success ? "Sent." : "Failed."), Title, MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            _whatsAppStatusText.Text = ex.Message;
            _whatsAppStatusText.Foreground = DangerBrush;
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs every WhatsApp job once with force: true on a pool thread, using the injected worker or
    /// a temporary one that is disposed at the end of the lambda. The returned string is shown
    /// unchanged in both the status text and a message box.
    /// </summary>
    private async Task RunWhatsAppJobsNowAsync()
    {
        if (!Save(closeAfterSave: false)) return;
        try
        {
            _whatsAppStatusText.Text = "Running…";
            var message = await Task.Run(() =>
            {
                if (_worker != null) return _worker.RunAutoWhatsAppNow(force: true);
                using var w = new ServiceHostWorker(_settings);
                return w.RunAutoWhatsAppNow(force: true);
            });
            _whatsAppStatusText.Text = message;
            _whatsAppStatusText.Foreground = TextBrush;
            MessageBox.Show(message, "WhatsApp jobs", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _whatsAppStatusText.Text = ex.Message;
            _whatsAppStatusText.Foreground = DangerBrush;
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private UIElement BuildMobileTab()
    {
        // Builds four cards: API connection fields, the data-direction checkboxes, the firm's
        // batch label wording, and live sync status with the Sync now button.
        var panel = new WinControls.StackPanel { Margin = new Thickness(6) };

        var endpointPanel = new WinControls.StackPanel();
        var endpointGrid = new WinControls.Grid();
        endpointGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        endpointGrid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(endpointGrid, 0, "Sync interval (min):", _mobileIntervalText);
        AddRow(endpointGrid, 1, "API endpoint URL:", _mobileEndpointText);
        AddRow(endpointGrid, 2, "Client code:", _mobileClientCodeText);
        AddRow(endpointGrid, 3, "Sync username:", _mobileUsernameText);
        AddRow(endpointGrid, 4, "Sync password:", _mobilePasswordBox);
        endpointPanel.Children.Add(WithMargin(_mobileEnabledCheck, bottom: 4));
        endpointPanel.Children.Add(_mobileConfigPathText);
        endpointPanel.Children.Add(WithMargin(endpointGrid, top: 8));
        panel.Children.Add(CreateSectionCard(
            "API connection",
            "Tick Enable, then Save settings. Rebuilds no longer overwrite this file. Sync now also turns Enable on.",
            endpointPanel));

        var dataPanel = new WinControls.StackPanel();
        dataPanel.Children.Add(WithMargin(_mobilePushCatalogCheck, bottom: 5));
        dataPanel.Children.Add(WithMargin(_mobilePushOutstandingCheck, bottom: 5));
        dataPanel.Children.Add(WithMargin(_mobilePullOrdersCheck, bottom: 5));
        dataPanel.Children.Add(WithMargin(_mobilePullCollectionsCheck, bottom: 5));
        dataPanel.Children.Add(_mobilePendingReceiptsCheck);
        panel.Children.Add(CreateSectionCard(
            "Data to synchronize",
            "Field users and their Area / Route / City access are always synchronized securely.",
            dataPanel));

        var fieldLabelPanel = new WinControls.StackPanel();
        fieldLabelPanel.Children.Add(_mobileInventoryLabelText);
        fieldLabelPanel.Children.Add(new WinControls.TextBlock
        {
            Text = "Change this in ObtaVex → Settings → Billing → Mobile field app — Batch / Lot, then Save and run Sync now so phones pick it up.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(CreateSectionCard(
            "Field app Batch / Lot wording",
            "Pushed with the catalog on every Mobile Sync. Database still stores BatchNo; only labels and expiry visibility change on the phone.",
            fieldLabelPanel));

        var statusPanel = new WinControls.StackPanel();
        statusPanel.Children.Add(_mobileProgressStageText);
        statusPanel.Children.Add(WithMargin(_mobileProgressBar, top: 9, bottom: 9));
        statusPanel.Children.Add(_mobileStatusText);

        // The async handler awaits the sync, so its exceptions are handled inside
        // RunMobileSyncNowAsync's own try blocks rather than escaping the click handler.
        _mobileSyncButton = Button("Sync now", async (_, _) => await RunMobileSyncNowAsync(), 132);
        MakePrimary(_mobileSyncButton);
        _mobileSyncButton.HorizontalAlignment = HorizontalAlignment.Left;
        _mobileSyncButton.Margin = new Thickness(0, 14, 0, 0);
        statusPanel.Children.Add(_mobileSyncButton);

        statusPanel.Children.Add(new WinControls.TextBlock
        {
            Text = "A full first sync can take several minutes. You can keep this window open—the progress above updates while ServiceHost continues working.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0)
        });

        panel.Children.Add(CreateSectionCard(
            "Sync status",
            "Live progress for users, catalog, balances, ledger, orders, and collections.",
            statusPanel));

        return new WinControls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement BuildOrderIntakeTab()
    {
        // Builds cards for the shop switch, the channel boxes, the last intake status and the
        // review inbox. The inbox columns are added here rather than in the field initialiser, and
        // each binding names a property of the inbox DTO.
        var panel = new WinControls.StackPanel { Margin = new Thickness(6) };

        var enablePanel = new WinControls.StackPanel();
        enablePanel.Children.Add(WithMargin(_orderIntakeEnabledCheck, bottom: 8));
        enablePanel.Children.Add(new WinControls.TextBlock
        {
            Text = "Default OFF. Does not change billing, stock, or Mobile field-app orders. Intake drafts become Open Sales Orders only when Mobile Sync is also enabled and pulling orders. Vendor must set Tenants.OrderIntakeEnabled on ObtaVex.Api for this ClientCode.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            FontSize = 11
        });
        panel.Children.Add(CreateSectionCard("Shop control", "Turn on only for clients that should receive AI / WhatsApp / photo orders.", enablePanel));

        var channelPanel = new WinControls.StackPanel();
        channelPanel.Children.Add(WithMargin(_orderIntakeWhatsAppCheck, bottom: 5));
        channelPanel.Children.Add(WithMargin(_orderIntakeVoiceCheck, bottom: 5));
        channelPanel.Children.Add(WithMargin(_orderIntakePhotoCheck, bottom: 5));
        channelPanel.Children.Add(WithMargin(_orderIntakeConfirmCheck, top: 6));
        panel.Children.Add(CreateSectionCard("Channels", "Enable channels you are ready to accept. Start with WhatsApp; leave Voice off until matching is reliable.", channelPanel));

        var statusPanel = new WinControls.StackPanel();
        statusPanel.Children.Add(_orderIntakeStatusText);
        panel.Children.Add(CreateSectionCard("Status", "Skipped intake drafts stay Pending on the API until you enable the matching channel.", statusPanel));

        // StringFormat only formats ReceivedAtUtc as year-month-day hour:minute; the value is not
        // converted to local time, which the UTC header reflects.
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "Received (UTC)", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.ReceivedAtUtc)) { StringFormat = "yyyy-MM-dd HH:mm" }, Width = 140 });
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "Sender", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.CustomerPhone)), Width = 140 });
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "Reason", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.Reason)), Width = 160 });
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "State", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.Status)), Width = 110 });
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "Order ref", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.ExternalRef)), Width = 145 });
        _whatsAppInboxGrid.Columns.Add(new WinDataGridTextColumn { Header = "Original ORDER: text", Binding = new System.Windows.Data.Binding(nameof(WhatsAppInboundInboxItemDto.Text)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        var inboxPanel = new WinControls.StackPanel();
        inboxPanel.Children.Add(new WinControls.TextBlock { Text = "Only explicit ORDER: messages from a shop-specific WhatsApp number appear here. Unmatched messages require staff review; the shared vendor sender is not auto-routed. Customer text is retained for at most seven days on the VPS.", TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush, Margin = new Thickness(0, 0, 0, 8) });
        var inboxButtons = new WinControls.WrapPanel();
        // Refresh and Dismiss are async and read the saved settings, not the checkboxes on this
        // tab.
        inboxButtons.Children.Add(Button("Refresh exceptions", async (_, _) => await RefreshWhatsAppInboxAsync(), 158));
        inboxButtons.Children.Add(Button("Copy selected text", (_, _) => CopySelectedWhatsAppOrder(), 155));
        inboxButtons.Children.Add(Button("Dismiss reviewed", async (_, _) => await DismissWhatsAppOrderAsync(), 155));
        inboxPanel.Children.Add(inboxButtons);
        inboxPanel.Children.Add(_whatsAppInboxStatus);
        inboxPanel.Children.Add(_whatsAppInboxGrid);
        panel.Children.Add(CreateSectionCard("WhatsApp ORDER: review inbox", "Queued messages let you compare a Sales Order's ExternalRef to its original text. Copy unmatched text into the main app's AI Assistant or enter it manually. Dismiss only an exception after it has been handled.", inboxPanel));

        return new WinControls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// The gate reads _settings, so boxes that are ticked but not yet saved still produce the
    /// "enable first" message until Save runs. OrderIntake.Enabled and the WhatsApp channel must
    /// both be true; a null OrderIntake or Channels object fails the check through the
    /// null-conditional comparison.
    /// </summary>
    private async Task RefreshWhatsAppInboxAsync()
    {
        if (_settings.OrderIntake?.Enabled != true || _settings.OrderIntake.Channels?.WhatsApp != true)
        {
            _whatsAppInboxStatus.Text = "Enable shop Order Intake and its WhatsApp channel first.";
            return;
        }
        _whatsAppInboxStatus.Text = "Loading exception inbox…";
        try
        {
            // Loads with the mobile sync connection settings. The returned list replaces the grid
            // source wholesale, and its Count feeds the status line.
            var items = await WhatsAppInboundInboxClient.LoadAsync(_settings.MobileSync, default);
            _whatsAppInboxGrid.ItemsSource = items;
            _whatsAppInboxStatus.Text = $"{items.Count} recent queued or unresolved WhatsApp order(s). " +
                                        "Only an authorized shop sync agent can load this list.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Only InvalidOperationException, HttpRequestException and TaskCanceledException are
            // turned into status text here; other exception types are not caught by this method.
            _whatsAppInboxStatus.Text = $"Inbox unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// Copies an unresolved message's text so staff can enter the order by hand. A message whose
    /// Status is exactly "Queued" has already produced a Sales Order and is refused, to avoid
    /// creating a second order from the same text.
    /// </summary>
    private void CopySelectedWhatsAppOrder()
    {
        if (_whatsAppInboxGrid.SelectedItem is not WhatsAppInboundInboxItemDto item)
        {
            _whatsAppInboxStatus.Text = "Select an exception first.";
            return;
        }
        if (item.Status == "Queued")
        {
            _whatsAppInboxStatus.Text = "This message already became a pending Sales Order. Compare its reference with the review screen; do not create another order.";
            return;
        }
        // Clipboard.SetText can throw while another process holds the clipboard. The bare catch
        // reports that and returns before the clear timer is started.
        try { Clipboard.SetText(item.Text); }
        catch { _whatsAppInboxStatus.Text = "Windows clipboard is busy. Retry or enter the order manually."; return; }
        _whatsAppInboxStatus.Text = "Order text copied. Paste into ObtaVex → Help → AI Assistant or enter it manually. Clear the clipboard after use.";
        // The copied text is captured and compared two minutes later; the clipboard is cleared
        // only if it still holds exactly this text, so anything the user copied since is left
        // alone. The DispatcherTimer ticks on the UI thread, where clipboard access must happen,
        // and stops itself after its first tick.
        var copied = item.Text;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            try { if (Clipboard.ContainsText() && Clipboard.GetText() == copied) Clipboard.Clear(); } catch { }
        };
        timer.Start();
    }

    private async Task DismissWhatsAppOrderAsync()
    {
        // Needs a selected item and an explicit Yes. It then dismisses by the item's Id and
        // reloads the list so the row disappears; the reload passes through the same enable gate
        // and exception filter as Refresh.
        if (_whatsAppInboxGrid.SelectedItem is not WhatsAppInboundInboxItemDto item) { _whatsAppInboxStatus.Text = "Select an exception first."; return; }
        if (MessageBox.Show("Dismiss this WhatsApp exception only if the order has been handled manually?", "Confirm reviewed order", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { await WhatsAppInboundInboxClient.DismissAsync(_settings.MobileSync, item.Id, default); await RefreshWhatsAppInboxAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _whatsAppInboxStatus.Text = $"Could not dismiss exception: {ex.Message}"; }
    }

    private UIElement BuildEInvoiceTab()
    {
        // Unlike the other tabs, this panel is returned without a ScrollViewer, so on a short
        // window its lower controls depend on the available height.
        var panel = new WinControls.StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(WithMargin(_einvoiceEnabledCheck, bottom: 10));

        // Tags are the stored ProviderMode values. LoadSettings maps a stored "ProviderApi" onto
        // the second tag before selecting.
        _einvoiceProviderCombo.Items.Clear();
        _einvoiceProviderCombo.Items.Add(new WinControls.ComboBoxItem { Content = "Manual government JSON (no API charge)", Tag = "ManualJson" });
        _einvoiceProviderCombo.Items.Add(new WinControls.ComboBoxItem { Content = "WhiteBooks API (sandbox / production)", Tag = "WhiteBooks" });

        var grid = new WinControls.Grid();
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new WinControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, 0, "Provider mode:", _einvoiceProviderCombo);
        AddRow(grid, 1, "JSON export folder:", _einvoiceExportDirectoryText);
        AddRow(grid, 2, "IRP response folder:", _einvoiceResponseDirectoryText);
        AddRow(grid, 3, "Daily auto bulk time (HH:mm, blank=manual):", _einvoiceAutoBulkTimeText);
        AddRow(grid, 4, "API base URL (optional):", _einvoiceApiText);
        AddRow(grid, 5, "GSTIN override (optional):", _einvoiceGstinText);
        panel.Children.Add(grid);

        panel.Children.Add(WithMargin(_einvoiceAutoQueueCheck, top: 8));
        panel.Children.Add(WithMargin(_einvoiceBulkCheck, top: 8));
        panel.Children.Add(WithMargin(_einvoiceThirtyDayCheck, top: 8));
        panel.Children.Add(WithMargin(_ewayCheck, top: 8));
        panel.Children.Add(new WinControls.TextBlock
        {
            Text = "Recommended free flow: enable + auto-queue + bulk pack. Save B2B bills all day → Process Queue Now packs the largest NIC bulk file(s) → firm owner uploads each file once on einvoice1.gst.gov.in → drop response JSON into the Responses folder → Process Queue (or the tray tick) imports IRN. Leave daily auto bulk time blank so one batch stays one upload. WhiteBooks remains optional paid API.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = WinMedia.Brushes.DimGray,
            Margin = new Thickness(0, 10, 0, 0)
        });

        // The Process button is kept in a field so RunEInvoiceNowAsync can disable it and swap its
        // caption during a run. The two folder buttons open paths built from the saved settings.
        _einvoiceProcessButton = Button("Process Queue Now…", async (_, _) => await RunEInvoiceNowAsync(), 170);
        var openBulkButton = Button("Open bulk folder", (_, _) => OpenEInvoiceBulkFolder(), 130);
        var openFolderButton = Button("Open responses", (_, _) => OpenEInvoiceResponseFolder(), 130);
        var actions = new WinControls.StackPanel { Orientation = WinControls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(_einvoiceProcessButton);
        actions.Children.Add(openBulkButton);
        actions.Children.Add(openFolderButton);
        panel.Children.Add(actions);
        panel.Children.Add(WithMargin(_einvoiceStatusText, top: 8));

        return panel;
    }

    /// <summary>
    /// Copies _settings into the controls, replacing blank or out-of-range values with display
    /// defaults. It writes nothing to disk and changes _settings only to create a missing
    /// OrderIntake. It must run after the tab builders have filled the combo boxes.
    /// </summary>
    private void LoadSettings()
    {
        _startWithWindowsCheck.IsChecked = _settings.StartWithWindows;
        _autoStartCheck.IsChecked = _settings.AutoStartWithMainApp;
        _trayCheck.IsChecked = _settings.RunInSystemTray;

        var backup = _settings.AutoBackup;
        _backupEnabledCheck.IsChecked = backup.Enabled;
        // A blank ScheduleMode selects Interval, while Save falls back to Daily only when nothing
        // is selected. SelectComboTag also selects the first item, Daily, for any stored value
        // that matches no tag.
        SelectComboTag(_scheduleModeCombo, string.IsNullOrWhiteSpace(backup.ScheduleMode) ? "Interval" : backup.ScheduleMode);
        _dailyTimeText.Text = string.IsNullOrWhiteSpace(backup.DailyAtLocalTime) ? "23:00" : backup.DailyAtLocalTime;
        // Math.Max clamps the shown values: a stored 0 or -4 shows as "1". Save then stores
        // whatever positive number is in the box.
        _intervalHoursText.Text = Math.Max(1, backup.IntervalHours).ToString();
        // Assigning Text fires the TextChanged handler from BuildBackupTab. The explicit call
        // below also covers the case where the text did not change, so no event fired.
        _backupDirectoryText.Text = backup.BackupDirectory;
        _maxKeepText.Text = Math.Max(1, backup.MaxBackupsToKeep).ToString();
        _minimumGapText.Text = Math.Max(1, backup.MinimumHoursBetweenBackups).ToString();
        _prefixText.Text = string.IsNullOrWhiteSpace(backup.BackupNamePrefix) ? "auto" : backup.BackupNamePrefix;
        _firstRunCheck.IsChecked = backup.RunImmediatelyWhenNoPreviousBackup;
        UpdateEffectiveBackupFolder();

        var email = _settings.Email;
        _emailEnabledCheck.IsChecked = email.Enabled;
        _emailCycleOnlyCheck.IsChecked = email.OnlyOnCycleDueDay;
        _emailDryRunCheck.IsChecked = email.DryRun;
        _emailSendAtText.Text = string.IsNullOrWhiteSpace(email.SendAtLocalTime) ? "21:00" : email.SendAtLocalTime;
        BindJobsGrid(email.Jobs);
        var whatsApp = _settings.WhatsApp;
        // Normalize must return one of the combo's three strings for a visible selection.
        // Otherwise SelectedItem stays unset and Save stores "Meta".
        _whatsAppProviderCombo.SelectedItem = WhatsAppProviders.Normalize(whatsApp.Provider);
        _baileysFallbackCheck.IsChecked = whatsApp.AllowBaileysFallback;
        _whatsAppEnabledCheck.IsChecked = whatsApp.Enabled;
        _whatsAppCycleOnlyCheck.IsChecked = whatsApp.OnlyOnCycleDueDay;
        _whatsAppDryRunCheck.IsChecked = whatsApp.DryRun;
        _whatsAppSendAtText.Text = string.IsNullOrWhiteSpace(whatsApp.SendAtLocalTime) ? "21:00" : whatsApp.SendAtLocalTime;
        _whatsAppAccountSidText.Text = whatsApp.AccountSid ?? string.Empty;
        _whatsAppAuthTokenBox.Password = whatsApp.AuthToken ?? string.Empty;
        _whatsAppFromText.Text = whatsApp.FromWhatsAppNumber ?? string.Empty;
        // These are display defaults. On save, a blank country code is stored as "91" and a blank
        // language as "en", but a blank document template name is stored as an empty string.
        _whatsAppCountryText.Text = string.IsNullOrWhiteSpace(whatsApp.DefaultCountryCode) ? "91" : whatsApp.DefaultCountryCode;
        _whatsAppMetaDocumentTemplateText.Text = string.IsNullOrWhiteSpace(whatsApp.MetaDocumentTemplateName) ? "obtavex_document" : whatsApp.MetaDocumentTemplateName;
        _whatsAppMetaLanguageText.Text = string.IsNullOrWhiteSpace(whatsApp.MetaTemplateLanguage) ? "en" : whatsApp.MetaTemplateLanguage;
        _whatsAppUtilityTemplateText.Text = whatsApp.UtilityTemplateSid ?? string.Empty;
        _whatsAppDocumentTemplateText.Text = whatsApp.DocumentTemplateSid ?? string.Empty;
        _whatsAppMediaBaseUrlText.Text = whatsApp.PublicMediaBaseUrl ?? string.Empty;
        _whatsAppMediaDirText.Text = whatsApp.PublicMediaDirectory ?? string.Empty;
        BindWhatsAppJobsGrid(whatsApp.Jobs);
        _whatsAppStatusText.Text = $"Provider: {WhatsAppProviders.Normalize(whatsApp.Provider)}. Open Connections & delivery status to check live state.";
        _whatsAppStatusText.Foreground = MutedBrush;

        _mobileEnabledCheck.IsChecked = _settings.MobileSync.Enabled;
        _mobileConfigPathText.Text = "Saved to: " + ServiceHostSettings.GetConfigPath();
        // The interval shows as at least 5 minutes, so a stored 2 appears as "5".
        // TryReadPositiveInt on save accepts any value above zero, so typing 2 still stores 2.
        _mobileIntervalText.Text = Math.Max(5, _settings.MobileSync.UploadIntervalMinutes).ToString();
        _mobileEndpointText.Text = _settings.MobileSync.EndpointUrl ?? string.Empty;
        _mobileClientCodeText.Text = _settings.MobileSync.ClientCode ?? string.Empty;
        _mobileUsernameText.Text = _settings.MobileSync.Username ?? string.Empty;
        _mobilePasswordBox.Password = _settings.MobileSync.Password ?? string.Empty;
        _mobilePushCatalogCheck.IsChecked = _settings.MobileSync.PushCatalog;
        _mobilePushOutstandingCheck.IsChecked = _settings.MobileSync.PushOutstanding;
        _mobilePullOrdersCheck.IsChecked = _settings.MobileSync.PullOrders;
        _mobilePullCollectionsCheck.IsChecked = _settings.MobileSync.PullCollections;
        _mobilePendingReceiptsCheck.IsChecked = _settings.MobileSync.CreateReceiptsAsPendingApproval;
        RefreshMobileInventoryLabelStatus();
        // A recorded status is shown with its UTC timestamp. A blank status means no run is
        // recorded, which also leaves the stage text at Ready and the bar at 0 instead of 100.
        _mobileStatusText.Text = string.IsNullOrWhiteSpace(_settings.MobileSync.LastSyncStatus)
            ? "No sync run yet."
            : $"{_settings.MobileSync.LastSyncUtc:yyyy-MM-dd HH:mm} UTC — {_settings.MobileSync.LastSyncStatus}";
        _mobileProgressStageText.Text = string.IsNullOrWhiteSpace(_settings.MobileSync.LastSyncStatus) ? "Ready" : "Last sync result";
        _mobileProgressBar.Value = string.IsNullOrWhiteSpace(_settings.MobileSync.LastSyncStatus) ? 0 : 100;

        // A missing OrderIntake or Channels object is created and written back into _settings, so
        // code that reads _settings.OrderIntake.Channels after loading does not meet null.
        var intake = _settings.OrderIntake ?? new OrderIntakeSettings();
        _settings.OrderIntake = intake;
        intake.Channels ??= new OrderIntakeChannelSettings();
        _orderIntakeEnabledCheck.IsChecked = intake.Enabled;
        _orderIntakeVoiceCheck.IsChecked = intake.Channels.Voice;
        _orderIntakeWhatsAppCheck.IsChecked = intake.Channels.WhatsApp;
        _orderIntakePhotoCheck.IsChecked = intake.Channels.Photo;
        _orderIntakeConfirmCheck.IsChecked = intake.RequireStaffConfirmBeforeBill;
        _orderIntakeStatusText.Text = string.IsNullOrWhiteSpace(intake.LastStatus)
            ? "Order Intake idle (disabled by default — no extra work when off)."
            : $"{intake.LastStatusUtc:yyyy-MM-dd HH:mm} UTC — {intake.LastStatus}";

        _einvoiceEnabledCheck.IsChecked = _settings.EInvoice.Enabled;
        _einvoiceAutoQueueCheck.IsChecked = _settings.EInvoice.AutoPushOnSave;
        _einvoiceBulkCheck.IsChecked = _settings.EInvoice.BulkIrnExportEnabled;
        _einvoiceAutoBulkTimeText.Text = _settings.EInvoice.AutoBulkExportAtLocalTime ?? string.Empty;
        _einvoiceThirtyDayCheck.IsChecked = _settings.EInvoice.EnforceThirtyDayReportingLimit;
        // A blank ProviderMode shows ManualJson. A stored ProviderApi selects the same entry as
        // the API provider tag, so the next Save stores that tag in its place.
        var provider = string.IsNullOrWhiteSpace(_settings.EInvoice.ProviderMode) ? "ManualJson" : _settings.EInvoice.ProviderMode;
        if (string.Equals(provider, "ProviderApi", StringComparison.OrdinalIgnoreCase))
            provider = "WhiteBooks";
        SelectComboTag(_einvoiceProviderCombo, provider);
        _einvoiceExportDirectoryText.Text = _settings.EInvoice.ExportDirectory ?? string.Empty;
        _einvoiceResponseDirectoryText.Text = _settings.EInvoice.ResponseDirectory ?? string.Empty;
        _einvoiceApiText.Text = _settings.EInvoice.ApiBaseUrl ?? string.Empty;
        _einvoiceGstinText.Text = _settings.EInvoice.Gstin ?? string.Empty;
        _ewayCheck.IsChecked = _settings.EInvoice.EWayBillEnabled;
        // The status text shows the default folders from SharedInstallPaths, not any override
        // folders typed into the export and response boxes.
        _einvoiceStatusText.Text =
            $"Bulk export: {System.IO.Path.Combine(SharedInstallPaths.GetEInvoiceExportDirectory(), "Bulk")}\n" +
            $"Drop government/IRP response JSON into: {SharedInstallPaths.GetEInvoiceResponseDirectory()}\n" +
            "Firm owner: upload each bulk_IRN_*.json once → save response → Process Queue imports IRN.";

        // The SMTP hint is best effort: any exception while reading the shared SMTP settings
        // becomes a fixed message, so the window still opens.
        try
        {
            var smtp = new ReportSmtpSettingsService().GetSettings();
            _smtpHintText.Text = smtp.IsConfigured
                ? $"SMTP configured ({smtp.Host}:{smtp.Port}) — shared with ObtaVex."
                : "SMTP not configured yet. Open ObtaVex → Firm/Settings → Report Email (SMTP) first.";
        }
        catch
        {
            _smtpHintText.Text = "Could not read SMTP settings file.";
        }
    }

    private void BindJobsGrid(System.Collections.Generic.IEnumerable<AutoEmailJobSettings> jobs)
    {
        // Turns stored jobs into JobRow objects for editing. Title comes from the report catalog
        // by key, blank DetailMode and GroupDisplay become "Detail" and "Heading", and the
        // recipient list is joined with "; ". A new List is bound each time, so callers rebuild
        // and rebind instead of changing the grid in place.
        var rows = jobs.Select(j => new JobRow
        {
            Enabled = j.Enabled,
            ReportKey = j.ReportKey,
            Title = ObtaVex.Services.Reporting.ScheduledReportEmailCatalog.GetTitle(j.ReportKey),
            UseDivisionCycle = j.UseDivisionCycle,
            DetailMode = string.IsNullOrWhiteSpace(j.DetailMode) ? "Detail" : j.DetailMode,
            GroupDisplay = string.IsNullOrWhiteSpace(j.GroupDisplay) ? "Heading" : j.GroupDisplay,
            SubjectPrefix = j.SubjectPrefix,
            FallbackRecipients = j.FallbackRecipients != null ? string.Join("; ", j.FallbackRecipients) : string.Empty
        }).ToList();
        _jobsGrid.ItemsSource = rows;
    }

    private void BindWhatsAppJobsGrid(System.Collections.Generic.IEnumerable<AutoEmailJobSettings>? jobs)
    {
        // A null or empty stored WhatsApp job list falls back to the default WhatsApp jobs, so
        // this grid never binds an empty list. BindJobsGrid has no such fallback.
        var list = (jobs ?? AutoWhatsAppSettings.CreateDefaultJobs()).ToList();
        if (list.Count == 0) list = AutoWhatsAppSettings.CreateDefaultJobs();
        var rows = list.Select(j => new JobRow
        {
            Enabled = j.Enabled,
            ReportKey = j.ReportKey,
            Title = ObtaVex.Services.Reporting.ScheduledReportEmailCatalog.GetTitle(j.ReportKey),
            UseDivisionCycle = j.UseDivisionCycle,
            DetailMode = string.IsNullOrWhiteSpace(j.DetailMode) ? "Detail" : j.DetailMode,
            GroupDisplay = string.IsNullOrWhiteSpace(j.GroupDisplay) ? "Heading" : j.GroupDisplay,
            SubjectPrefix = j.SubjectPrefix,
            FallbackRecipients = j.FallbackRecipients != null ? string.Join("; ", j.FallbackRecipients) : string.Empty
        }).ToList();
        _whatsAppJobsGrid.ItemsSource = rows;
    }

    private System.Collections.Generic.List<AutoEmailJobSettings> ReadWhatsAppJobsFromGrid()
    {
        // Turns rows back into job settings. Text is trimmed, blank DetailMode and GroupDisplay
        // get their defaults, a blank SubjectPrefix is stored as null, and recipients are split on
        // semicolons or commas with empty entries dropped. For example, "one; two,three, " becomes
        // one, two and three. With no JobRow source bound yet, the default WhatsApp jobs are
        // returned.
        if (_whatsAppJobsGrid.ItemsSource is not System.Collections.Generic.IEnumerable<JobRow> rows)
            return AutoWhatsAppSettings.CreateDefaultJobs();
        return rows.Select(r => new AutoEmailJobSettings
        {
            Enabled = r.Enabled,
            ReportKey = r.ReportKey,
            UseDivisionCycle = r.UseDivisionCycle,
            DetailMode = string.IsNullOrWhiteSpace(r.DetailMode) ? "Detail" : r.DetailMode.Trim(),
            GroupDisplay = string.IsNullOrWhiteSpace(r.GroupDisplay) ? "Heading" : r.GroupDisplay.Trim(),
            SubjectPrefix = string.IsNullOrWhiteSpace(r.SubjectPrefix) ? null : r.SubjectPrefix!.Trim(),
            FallbackRecipients = string.IsNullOrWhiteSpace(r.FallbackRecipients)
                ? new System.Collections.Generic.List<string>()
                : r.FallbackRecipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        }).ToList();
    }

    private System.Collections.Generic.List<AutoEmailJobSettings> ReadJobsFromGrid()
    {
        // Same conversion for the email grid, with default email jobs when no JobRow source is
        // bound. Save and the Add and Remove handlers all read through it, so unsaved grid edits
        // carry into each rebuilt list.
        if (_jobsGrid.ItemsSource is not System.Collections.Generic.IEnumerable<JobRow> rows)
            return AutoEmailSettings.CreateDefaultJobs();

        return rows.Select(r => new AutoEmailJobSettings
        {
            Enabled = r.Enabled,
            ReportKey = r.ReportKey,
            UseDivisionCycle = r.UseDivisionCycle,
            DetailMode = string.IsNullOrWhiteSpace(r.DetailMode) ? "Detail" : r.DetailMode.Trim(),
            GroupDisplay = string.IsNullOrWhiteSpace(r.GroupDisplay) ? "Heading" : r.GroupDisplay.Trim(),
            SubjectPrefix = string.IsNullOrWhiteSpace(r.SubjectPrefix) ? null : r.SubjectPrefix!.Trim(),
            FallbackRecipients = string.IsNullOrWhiteSpace(r.FallbackRecipients)
                ? new System.Collections.Generic.List<string>()
                : r.FallbackRecipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        }).ToList();
    }

    private void AddReportJob()
    {
        // Opens a modal picker listing every catalog report as "Category: Title", with the report
        // key kept in each item's Tag. Nothing is written to the config file here; the new job
        // lives only in the grid until Save runs.
        var choices = ObtaVex.Services.Reporting.ScheduledReportEmailCatalog.GetAllChoices();
        var picker = new Window
        {
            Title = "Add auto-email report",
            Width = 520,
            Height = 480,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var list = new WinControls.ListBox { Margin = new Thickness(12) };
        foreach (var choice in choices)
        {
            list.Items.Add(new WinControls.ListBoxItem
            {
                Content = $"{choice.Category}: {choice.Title}",
                Tag = choice.ReportKey
            });
        }

        var addButton = Button("Add", (_, _) =>
        {
            // Without a selection the click does nothing, and the picker stays open.
            if (list.SelectedItem is WinControls.ListBoxItem item && item.Tag is string key)
            {
                var existing = ReadJobsFromGrid();
                // Keys are compared case-insensitively, so "abc" and "ABC" count as the same
                // report and the second is refused.
                if (existing.Any(j => string.Equals(j.ReportKey, key, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("That report is already in the job list.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The new job starts enabled. Its Cycle flag is on only when the delivery catalog
                // marks the report as split by company division; GetRequired is called only for
                // keys taken from the catalog list above.
                existing.Add(new AutoEmailJobSettings
                {
                    ReportKey = key,
                    Enabled = true,
                    UseDivisionCycle = ObtaVex.Services.Reporting.ReportDeliveryCatalog.GetRequired(key).Mode == ReportDeliveryMode.SplitByCompanyDivision
                });
                BindJobsGrid(existing);
                picker.Close();
            }
        }, 90);

        var cancelButton = Button("Cancel", (_, _) => picker.Close(), 90);

        var buttons = new WinControls.StackPanel
        {
            Orientation = WinControls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12)
        };
        buttons.Children.Add(addButton);
        buttons.Children.Add(cancelButton);

        var dock = new WinControls.DockPanel();
        WinControls.DockPanel.SetDock(buttons, WinControls.Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(list);
        picker.Content = dock;
        picker.ShowDialog();
    }

    private void RemoveSelectedJob()
    {
        // Removes by key rather than by row reference, so every row with the selected key is
        // dropped, ignoring case. Other rows keep their current edits because the list is re-read
        // from the grid first.
        if (_jobsGrid.SelectedItem is not JobRow row) return;
        var jobs = ReadJobsFromGrid().Where(j =>
            !string.Equals(j.ReportKey, row.ReportKey, StringComparison.OrdinalIgnoreCase)).ToList();
        BindJobsGrid(jobs);
    }

    private void ResetDefaultJobs()
    {
        // Replaces the email job list in the grid only; the stored list changes when Save runs.
        BindJobsGrid(AutoEmailSettings.CreateDefaultJobs());
    }

    private bool Save(bool closeAfterSave, bool showMessage = true)
    {
        // Only text that TimeSpan.TryParse rejects fails here: "23:00" passes, while "abc" or
        // "25:00" fails.
        if (!TimeSpan.TryParse(_dailyTimeText.Text.Trim(), out _))
        {
            ShowValidation("Backup time must be valid, e.g. 23:00.", _dailyTimeText);
            return false;
        }

        if (!TimeSpan.TryParse(_emailSendAtText.Text.Trim(), out _))
        {
            ShowValidation("Email send time must be valid, e.g. 21:00.", _emailSendAtText);
            return false;
        }

        // The || chain stops at the first failing box, so at most one warning appears per Save.
        // Nothing in _settings has been changed when any of these checks returns false.
        if (!TryReadPositiveInt(_intervalHoursText, "Interval hours", out var intervalHours) ||
            !TryReadPositiveInt(_maxKeepText, "Keep latest backups", out var maxKeep) ||
            !TryReadPositiveInt(_minimumGapText, "Minimum gap hours", out var minimumGap) ||
            !TryReadPositiveInt(_mobileIntervalText, "Mobile upload interval", out var mobileMinutes))
        {
            return false;
        }

        // From here on every tab's controls are copied into _settings. A checkbox counts as on
        // only when IsChecked is exactly true, so an indeterminate state is stored as false.
        _settings.StartWithWindows = _startWithWindowsCheck.IsChecked == true;
        _settings.AutoStartWithMainApp = _autoStartCheck.IsChecked == true;
        _settings.RunInSystemTray = _trayCheck.IsChecked == true;

        _settings.AutoBackup.Enabled = _backupEnabledCheck.IsChecked == true;
        // Stores the selected item's Tag. "Daily" is used only when nothing is selected.
        _settings.AutoBackup.ScheduleMode = GetSelectedComboTag(_scheduleModeCombo, "Daily");
        _settings.AutoBackup.DailyAtLocalTime = _dailyTimeText.Text.Trim();
        _settings.AutoBackup.IntervalHours = intervalHours;
        _settings.AutoBackup.BackupDirectory = _backupDirectoryText.Text.Trim();
        _settings.AutoBackup.MaxBackupsToKeep = maxKeep;
        _settings.AutoBackup.MinimumHoursBetweenBackups = minimumGap;
        _settings.AutoBackup.BackupNamePrefix = string.IsNullOrWhiteSpace(_prefixText.Text) ? "auto" : _prefixText.Text.Trim();
        _settings.AutoBackup.RunImmediatelyWhenNoPreviousBackup = _firstRunCheck.IsChecked == true;

        _settings.Email.Enabled = _emailEnabledCheck.IsChecked == true;
        _settings.Email.OnlyOnCycleDueDay = _emailCycleOnlyCheck.IsChecked == true;
        _settings.Email.DryRun = _emailDryRunCheck.IsChecked == true;
        _settings.Email.SendAtLocalTime = _emailSendAtText.Text.Trim();
        // Reads the rows back from the grid, so ticked On and Cycle boxes and edited Detail text
        // are persisted.
        _settings.Email.Jobs = ReadJobsFromGrid();
        _settings.WhatsApp.Enabled = _whatsAppEnabledCheck.IsChecked == true;
        _settings.WhatsApp.OnlyOnCycleDueDay = _whatsAppCycleOnlyCheck.IsChecked == true;
        _settings.WhatsApp.DryRun = _whatsAppDryRunCheck.IsChecked == true;
        // A blank box is stored as "21:00"; any other text is stored trimmed.
        _settings.WhatsApp.SendAtLocalTime = string.IsNullOrWhiteSpace(_whatsAppSendAtText.Text) ? "21:00" : _whatsAppSendAtText.Text.Trim();
        _settings.WhatsApp.Provider = (_whatsAppProviderCombo.SelectedItem as string) ?? "Meta";
        _settings.WhatsApp.AllowBaileysFallback = _baileysFallbackCheck.IsChecked == true;
        _settings.WhatsApp.AccountSid = _whatsAppAccountSidText.Text.Trim();
        // Passwords are stored exactly as typed, without the trimming the text fields get.
        _settings.WhatsApp.AuthToken = _whatsAppAuthTokenBox.Password;
        _settings.WhatsApp.FromWhatsAppNumber = _whatsAppFromText.Text.Trim();
        _settings.WhatsApp.DefaultCountryCode = string.IsNullOrWhiteSpace(_whatsAppCountryText.Text) ? "91" : _whatsAppCountryText.Text.Trim();
        _settings.WhatsApp.MetaDocumentTemplateName = _whatsAppMetaDocumentTemplateText.Text.Trim();
        _settings.WhatsApp.MetaTemplateLanguage = string.IsNullOrWhiteSpace(_whatsAppMetaLanguageText.Text) ? "en" : _whatsAppMetaLanguageText.Text.Trim();
        _settings.WhatsApp.UtilityTemplateSid = _whatsAppUtilityTemplateText.Text.Trim();
        _settings.WhatsApp.DocumentTemplateSid = _whatsAppDocumentTemplateText.Text.Trim();
        _settings.WhatsApp.PublicMediaBaseUrl = _whatsAppMediaBaseUrlText.Text.Trim();
        _settings.WhatsApp.PublicMediaDirectory = _whatsAppMediaDirText.Text.Trim();
        _settings.WhatsApp.Jobs = ReadWhatsAppJobsFromGrid();

        // Mobile and Order Intake fields go through the same helper that Sync now uses, so both
        // paths store them alike; the interval already validated above is passed in.
        ApplyMobileFieldsToSettings(mobileMinutes);

        _settings.EInvoice.Enabled = _einvoiceEnabledCheck.IsChecked == true;
        _settings.EInvoice.AutoPushOnSave = _einvoiceAutoQueueCheck.IsChecked == true;
        _settings.EInvoice.BulkIrnExportEnabled = _einvoiceBulkCheck.IsChecked == true;
        _settings.EInvoice.AutoBulkExportAtLocalTime = _einvoiceAutoBulkTimeText.Text.Trim();
        _settings.EInvoice.EnforceThirtyDayReportingLimit = _einvoiceThirtyDayCheck.IsChecked == true;
        // Stores the selected e-Invoice provider tag, or "ManualJson" when nothing is selected.
        _settings.EInvoice.ProviderMode = GetSelectedComboTag(_einvoiceProviderCombo, "ManualJson");
        _settings.EInvoice.ExportDirectory = _einvoiceExportDirectoryText.Text.Trim();
        _settings.EInvoice.ResponseDirectory = _einvoiceResponseDirectoryText.Text.Trim();
        _settings.EInvoice.ApiBaseUrl = _einvoiceApiText.Text.Trim();
        _settings.EInvoice.Gstin = _einvoiceGstinText.Text.Trim();
        _settings.EInvoice.EWayBillEnabled = _ewayCheck.IsChecked == true;

        try
        {
            // The config file is written before the startup shortcut is updated. An exception from
            // either step reaches the catch below, and the new values stay in _settings in memory.
            ServiceHostSettings.Save(_settings);
            WindowsStartupShortcutService.SetEnabled(_settings.StartWithWindows);
            // Refreshes the resolved backup folder and the dashboard so they reflect the values
            // just stored.
            UpdateEffectiveBackupFolder();
            RefreshDashboard();

            if (showMessage)
            {
                var mobileState = _settings.MobileSync.Enabled ? "ON" : "off";
                MessageBox.Show(
                    $"Settings saved.\n\nMobile sync: {mobileState}\n{ServiceHostSettings.GetConfigPath()}\n\nThe running ServiceHost worker uses backup, email, mobile, and e-Invoice values immediately.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // The window closes only after a successful write, so a failed save leaves it open
            // with the user's edits.
            if (closeAfterSave)
                Close();

            return true;
        }
        catch (Exception ex)
        {
            // Returning false makes callers such as the run buttons stop before starting any work.
            MessageBox.Show("Could not save settings.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }


    /// <summary>
    /// Copies the Mobile App and Order Intake controls into _settings without writing to disk. When
    /// an interval is passed in it is stored directly; otherwise the box is parsed and kept only
    /// when positive, so a blank box or "0" leaves the old interval unchanged.
    /// </summary>
    private void ApplyMobileFieldsToSettings(int? uploadIntervalMinutes = null)
    {
        _settings.MobileSync.Enabled = _mobileEnabledCheck.IsChecked == true;
        if (uploadIntervalMinutes.HasValue)
            _settings.MobileSync.UploadIntervalMinutes = uploadIntervalMinutes.Value;
        else if (int.TryParse(_mobileIntervalText.Text.Trim(), out var parsedMinutes) && parsedMinutes > 0)
            _settings.MobileSync.UploadIntervalMinutes = parsedMinutes;

        _settings.MobileSync.EndpointUrl = _mobileEndpointText.Text.Trim();
        _settings.MobileSync.ClientCode = _mobileClientCodeText.Text.Trim();
        _settings.MobileSync.Username = _mobileUsernameText.Text.Trim();
        _settings.MobileSync.Password = _mobilePasswordBox.Password;
        _settings.MobileSync.PushCatalog = _mobilePushCatalogCheck.IsChecked == true;
        _settings.MobileSync.PushOutstanding = _mobilePushOutstandingCheck.IsChecked == true;
        _settings.MobileSync.PullOrders = _mobilePullOrdersCheck.IsChecked == true;
        _settings.MobileSync.PullCollections = _mobilePullCollectionsCheck.IsChecked == true;
        _settings.MobileSync.CreateReceiptsAsPendingApproval = _mobilePendingReceiptsCheck.IsChecked == true;

        // Creates any missing OrderIntake objects so the assignments below cannot hit null.
        _settings.OrderIntake ??= new OrderIntakeSettings();
        _settings.OrderIntake.Channels ??= new OrderIntakeChannelSettings();
        _settings.OrderIntake.Enabled = _orderIntakeEnabledCheck.IsChecked == true;
        _settings.OrderIntake.Channels.Voice = _orderIntakeVoiceCheck.IsChecked == true;
        _settings.OrderIntake.Channels.WhatsApp = _orderIntakeWhatsAppCheck.IsChecked == true;
        _settings.OrderIntake.Channels.Photo = _orderIntakePhotoCheck.IsChecked == true;
        // Staff confirmation is stored as true on every call, matching the disabled checkbox on
        // the Order Intake tab.
        _settings.OrderIntake.RequireStaffConfirmBeforeBill = true;
    }

    /// <summary>
    /// Validates and saves the mobile fields, then runs the worker's sync on a pool thread with
    /// force: true while a Progress callback drives the stage text, the bar and the detail text.
    /// The worker's returned message is sorted by its prefix: failure, already running, or success.
    /// The button is re-enabled in finally on every path after it was disabled.
    /// </summary>
    private async Task RunMobileSyncNowAsync()
    {
        // The disabled button doubles as the in-progress flag, so a second click while a sync runs
        // returns here.
        if (_mobileSyncButton == null || !_mobileSyncButton.IsEnabled)
            return;

        if (!TryReadPositiveInt(_mobileIntervalText, "Mobile upload interval", out var mobileMinutes))
            return;

        // Sync now should work without requiring the separate checkbox first.
        _mobileEnabledCheck.IsChecked = true;
        ApplyMobileFieldsToSettings(mobileMinutes);
        // The flag is written directly as well as through the checkbox, so the stored value is
        // true before the save below.
        _settings.MobileSync.Enabled = true;

        try
        {
            // An early return on a failed save leaves the button enabled, because it is disabled
            // only after this point.
            ServiceHostSettings.Save(_settings);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save mobile sync settings.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _mobileSyncButton.IsEnabled = false;
        _mobileSyncButton.Content = "Syncing…";
        _mobileProgressBar.Value = 0;
        _mobileProgressBar.IsIndeterminate = true;
        _mobileProgressStageText.Text = "Starting mobile sync…";
        _mobileProgressStageText.Foreground = BrandBrush;
        _mobileStatusText.Text = "Preparing the local database and secure API connection.";
        _mobileStatusText.Foreground = MutedBrush;

        // Progress<T> captures the UI SynchronizationContext when it is created here, so every
        // report from the worker thread runs this callback on the UI thread. An indeterminate
        // update shows only its stage; a determinate one adds the percent, so a stage S at 40
        // reads "S  ·  40%".
        var progress = new Progress<MobileSyncProgress>(update =>
        {
            _mobileProgressBar.IsIndeterminate = update.IsIndeterminate;
            _mobileProgressBar.Value = update.Percent;
            _mobileProgressStageText.Text = update.IsIndeterminate
                ? update.Stage
                : $"{update.Stage}  ·  {update.Percent}%";
            _mobileStatusText.Text = update.Detail;
        });

        try
        {
            // With no injected worker, a temporary worker is created inside the pool-thread lambda
            // and disposed once its sync completes.
            var message = _worker != null
                ? await Task.Run(() => _worker.RunMobileSyncNowAsync(force: true, progress))
                : await Task.Run(async () => { using var worker = new ServiceHostWorker(_settings); return await worker.RunMobileSyncNowAsync(force: true, progress); });

            _mobileProgressBar.IsIndeterminate = false;
            _mobileProgressBar.Value = 100;
            _mobileStatusText.Text = message;

            // Both tests compare the start of the returned message, ignoring case, so any change
            // to the worker's wording changes how the result is shown here.
            var failed = message.StartsWith("Mobile sync failed", StringComparison.OrdinalIgnoreCase);
            var busy = message.StartsWith("A mobile sync is already", StringComparison.OrdinalIgnoreCase);

            if (failed)
            {
                _mobileProgressStageText.Text = "Sync failed";
                _mobileProgressStageText.Foreground = DangerBrush;
                _mobileStatusText.Foreground = DangerBrush;
            }
            else if (busy)
            {
                // A busy result means this click did no work, so the bar returns to 0 rather than
                // showing 100.
                _mobileProgressBar.Value = 0;
                _mobileProgressStageText.Text = "Sync already running";
                _mobileProgressStageText.Foreground = MutedBrush;
                _mobileStatusText.Foreground = MutedBrush;
            }
            else
            {
                _mobileProgressStageText.Text = "Sync complete  ·  100%";
                _mobileProgressStageText.Foreground = SuccessBrush;
                _mobileStatusText.Foreground = SuccessBrush;
            }

            // Persist the last-run metadata written by the worker.
            ServiceHostSettings.Save(_settings);
            // The dashboard is refreshed so it shows the new last-sync time.
            RefreshDashboard();

            // A successful sync shows no message box; only the failed and busy outcomes pop up.
            if (failed)
                MessageBox.Show(message, "Mobile synchronization", MessageBoxButton.OK, MessageBoxImage.Error);
            else if (busy)
                MessageBox.Show(message, "Mobile synchronization", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Exceptions from the run or from the second save end here. GetBaseException unwraps
            // aggregate and inner exceptions so the innermost message is shown.
            _mobileProgressBar.IsIndeterminate = false;
            _mobileProgressBar.Value = 0;
            _mobileProgressStageText.Text = "Sync failed";
            _mobileProgressStageText.Foreground = DangerBrush;
            _mobileStatusText.Text = ex.GetBaseException().Message;
            _mobileStatusText.Foreground = DangerBrush;
            MessageBox.Show(ex.GetBaseException().Message, "Mobile synchronization", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _mobileSyncButton.Content = "Sync now";
            _mobileSyncButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Saves silently, then runs the backup synchronously on the UI thread, so the window does not
    /// respond until it returns. A temporary worker is used only when none was injected. If the
    /// injected worker returns null, nothing is shown; a non-null BackupInfo produces a message
    /// with its path and size and a dashboard refresh.
    /// </summary>
    private void RunBackupNow()
    {
        if (!Save(false, showMessage: false))
            return;

        BackupInfo? backup = _worker?.RunBackupNow();
        if (backup == null && _worker == null)
        {
            using var worker = new ServiceHostWorker(_settings);
            backup = worker.RunBackupNow();
        }

        if (backup != null)
        {
            MessageBox.Show("Backup completed:\n" + backup.FilePath + "\n\nSize: " + backup.SizeDisplay, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshDashboard();
        }
    }

    /// <summary>
    /// Saves silently, then offers to enable Auto Email if it is off; Yes turns it on and No
    /// aborts. The run itself is synchronous on the UI thread with force: true, and its message is
    /// always shown as information.
    /// </summary>
    private void RunEmailNow()
    {
        if (!Save(false, showMessage: false))
            return;

        if (!_settings.Email.Enabled)
        {
            var enable = MessageBox.Show(
                "Auto Email is disabled. Enable it and run once now?",
                Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (enable != MessageBoxResult.Yes)
                return;

            // Yes sets the flag in settings and in the checkbox, then writes the config file
            // before the run starts.
            _settings.Email.Enabled = true;
            _emailEnabledCheck.IsChecked = true;
            ServiceHostSettings.Save(_settings);
        }

        var message = _worker != null
            ? _worker.RunAutoEmailNow(force: true)
            : RunEmailWithTemporaryWorker();

        MessageBox.Show(message, "Auto Email", MessageBoxButton.OK, MessageBoxImage.Information);
        RefreshDashboard();
    }

    /// <summary>
    /// Builds a worker from the current settings for one forced email run and disposes it when the
    /// run returns.
    /// </summary>
    private string RunEmailWithTemporaryWorker()
    {
        using var worker = new ServiceHostWorker(_settings);
        return worker.RunAutoEmailNow(force: true);
    }

    /// <summary>
    /// Guards against re-entry, saves, and requires e-Invoice to be enabled. It may ask whether to
    /// enable e-Way Bill export, then opens the queue picker and runs the chosen items on a pool
    /// thread. The result message sets the status colour and decides whether to offer the Bulk
    /// folder.
    /// </summary>
    private async Task RunEInvoiceNowAsync()
    {
        if (_einvoiceProcessButton != null && !_einvoiceProcessButton.IsEnabled)
            return;

        if (!Save(false, false))
            return;

        if (!_settings.EInvoice.Enabled)
        {
            MessageBox.Show("Enable e-Invoice processing for this client before processing the queue.", "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!_settings.EInvoice.EWayBillEnabled)
        {
            // Yes enables e-Way export, ticks the box and saves; No continues with export left
            // off; Cancel stops. If the save fails, the method stops before the picker opens.
            var ewayOffResult = MessageBox.Show(
                "e-Way Bill export is currently OFF.\n\nQueued e-Way Bill work from Sales Invoice will stay Pending until this is enabled.\n\n" +
                "Yes = enable e-Way Bill export and open the queue picker\n" +
                "No = open picker for e-Invoice / IRN only\n" +
                "Cancel = do nothing",
                "e-Way Bill",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (ewayOffResult == MessageBoxResult.Cancel)
                return;
            if (ewayOffResult == MessageBoxResult.Yes)
            {
                _ewayCheck.IsChecked = true;
                _settings.EInvoice.EWayBillEnabled = true;
                try
                {
                    ServiceHostSettings.Save(_settings);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not save settings.\n\n" + ex.Message, "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        var picker = new EInvoiceQueuePickerWindow();
        picker.Owner = this;
        var picked = picker.ShowDialog();
        // Continues only when the picker returned true and produced options; closing or cancelling
        // it does nothing.
        if (picked != true || picker.ResultOptions == null)
            return;

        var options = picker.ResultOptions;

        _einvoiceProcessButton!.IsEnabled = false;
        var previousCaption = _einvoiceProcessButton.Content;
        _einvoiceProcessButton.Content = "Processing…";
        // The count comes from the picker's selected outbox ids; a null list shows 0.
        _einvoiceStatusText.Text = $"Processing {options.OutboxIds?.Count ?? 0} selected queue item(s)…";
        _einvoiceStatusText.Foreground = BrandBrush;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they update controls.
            var message = _worker != null
                ? await Task.Run(() => _worker.RunEInvoiceNow(options)).ConfigureAwait(true)
                : await Task.Run(() =>
                {
                    using var worker = new ServiceHostWorker(_settings);
                    return worker.RunEInvoiceNow(options);
                }).ConfigureAwait(true);

            _einvoiceStatusText.Text = message;
            // The colour is chosen by substring: "failed" anywhere in the message, in any case,
            // turns it red; otherwise it is green.
            _einvoiceStatusText.Foreground = message.Contains("failed", StringComparison.OrdinalIgnoreCase) ? DangerBrush : SuccessBrush;
            RefreshDashboard();

            // Offers to open the Bulk folder only when the message reports a bulk-files count and
            // not the literal "bulk-files=0". So "bulk-files=2" prompts, while "bulk-files=0" or a
            // message with no count shows the plain message box.
            if (message.Contains("bulk-files=", StringComparison.OrdinalIgnoreCase)
                && !message.Contains("bulk-files=0", StringComparison.OrdinalIgnoreCase))
            {
                var openBulkResult = MessageBox.Show(
                    message + "\n\nOpen the Bulk folder now so you can upload the JSON on the e-Invoice portal?",
                    "e-Invoice bulk ready",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (openBulkResult == MessageBoxResult.Yes)
                    OpenEInvoiceBulkFolder();
            }
            else
            {
                MessageBox.Show(message, "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _einvoiceStatusText.Text = "Queue processing failed: " + ex.Message;
            _einvoiceStatusText.Foreground = DangerBrush;
            MessageBox.Show("Queue processing failed.\n\n" + ex.Message, "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The caption is restored from the value saved before the run, so the button reads the
            // same as it did beforehand.
            _einvoiceProcessButton.Content = previousCaption;
            _einvoiceProcessButton.IsEnabled = true;
        }
    }

    private void RefreshDashboard()
    {
        // The last backup reads "(none yet)" when there is no injected worker or its time is
        // DateTime.MinValue; otherwise it is shown in local time. The email section is a count
        // line followed by one bullet per enabled job, and Order Intake values use
        // null-conditionals, so missing objects show "off" and False.
        var license = ServiceHostLicenseProbe.GetStatus();
        var lastBackup = _worker?.LastBackupUtc is { } utc && utc != DateTime.MinValue
            ? utc.ToLocalTime().ToString("dd-MMM-yyyy HH:mm")
            : "(none yet)";

        _dashboardText.Text =
            $"Install: {SharedInstallPaths.GetInstallRootDirectory()}\n" +
            $"Database: {DatabaseConnectionSettings.GetDatabaseName()}\n" +
            $"License: {(license.IsValid ? "OK" : "Invalid")} — {license.Message}\n" +
            $"Auto backup: {(_settings.AutoBackup.Enabled ? "ON" : "off")} — last: {lastBackup}\n" +
            $"Auto email: {(_settings.Email.Enabled ? "ON" : "off")} at {_settings.Email.SendAtLocalTime} — cycle-only={_settings.Email.OnlyOnCycleDueDay}, dry-run={_settings.Email.DryRun}\n" +
            $"Email jobs enabled: {_settings.Email.EnabledJobs().Count()}\n" +
            $"  " + string.Join("\n  ", _settings.Email.EnabledJobs().Select(j => $"• {ObtaVex.Services.Reporting.ScheduledReportEmailCatalog.GetTitle(j.ReportKey)} ({j.ReportKey})")) + "\n" +
            $"Mobile sync: {(_settings.MobileSync.Enabled ? "ON" : "off")} — " +
            $"{(_settings.MobileSync.LastSyncUtc is null ? "(none yet)" : _settings.MobileSync.LastSyncUtc.Value.ToLocalTime().ToString("dd-MMM-yyyy HH:mm"))}\n" +
            $"Order Intake: {(_settings.OrderIntake?.Enabled == true ? "ON" : "off")} " +
            $"(WA={(_settings.OrderIntake?.Channels?.WhatsApp == true)}, Voice={(_settings.OrderIntake?.Channels?.Voice == true)}, Photo={(_settings.OrderIntake?.Channels?.Photo == true)})\n" +
            $"e-Invoice: {(_settings.EInvoice.Enabled ? "ON" : "off")} — provider={_settings.EInvoice.ProviderMode}\n" +
            $"Log: {SharedInstallPaths.GetServiceHostLogPath()}";
    }

    private void BrowseFolder()
    {
        // Starts from the current folder text when there is one. The chosen path replaces the
        // text, which fires the TextChanged handler and updates the resolved folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select automatic backup folder"
        };

        if (!string.IsNullOrWhiteSpace(_backupDirectoryText.Text))
            dialog.InitialDirectory = _backupDirectoryText.Text;

        if (dialog.ShowDialog(this) == true)
            _backupDirectoryText.Text = dialog.FolderName;
    }

    /// <summary>
    /// Shows whatever BackupService resolves for the typed text, including blank text. Any
    /// exception during resolution shows "(invalid backup folder)" instead of failing.
    /// </summary>
    private void UpdateEffectiveBackupFolder()
    {
        try
        {
            _effectiveBackupFolderText.Text = BackupService.ResolveBackupDirectory(_backupDirectoryText.Text);
        }
        catch
        {
            _effectiveBackupFolderText.Text = "(invalid backup folder)";
        }
    }

    /// <summary>
    /// Reads the static InventoryLabelSettings rather than _settings. When ShowBatch is false, the
    /// batch label is replaced by a fixed "Batch off" wording. It is called only from LoadSettings,
    /// so it reflects the values at load time.
    /// </summary>
    private void RefreshMobileInventoryLabelStatus()
    {
        var batchLabel = InventoryLabelSettings.ShowBatch
            ? InventoryLabelSettings.BatchLabel
            : "Batch off (GENERAL lot)";
        var expiryLabel = InventoryLabelSettings.ShowExpiry ? "expiry on" : "expiry off";
        var mrpLabel = InventoryLabelSettings.ShowMrp ? "MRP on" : "MRP off";
        _mobileInventoryLabelText.Text =
            $"Current firm setting: “{batchLabel}” · {expiryLabel} · {mrpLabel} (desktop, print, reports, and phone).";
    }

    /// <summary>
    /// Creates an empty log file if none exists, so the shell has a file to open. UseShellExecute
    /// opens it with the program associated with its type.
    /// </summary>
    private static void OpenLog()
    {
        var path = SharedInstallPaths.GetServiceHostLogPath();
        if (!File.Exists(path))
            File.WriteAllText(path, string.Empty);

        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private void OpenEInvoiceBulkFolder()
    {
        // An override path has its environment variables expanded and is made absolute; a blank
        // one uses the install default. The folder opened is root\Bulk\yyyy-MM for the current
        // month, created if missing. It reads the saved settings, not the text boxes.
        var root = string.IsNullOrWhiteSpace(_settings.EInvoice.ExportDirectory)
            ? SharedInstallPaths.GetEInvoiceExportDirectory()
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(_settings.EInvoice.ExportDirectory!.Trim()));
        var folder = Path.Combine(root, "Bulk", DateTime.Today.ToString("yyyy-MM"));
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    private void OpenEInvoiceResponseFolder()
    {
        // Same resolution as the Bulk folder but with no month subfolder.
        // Directory.CreateDirectory does nothing if the folder already exists.
        var folder = string.IsNullOrWhiteSpace(_settings.EInvoice.ResponseDirectory)
            ? SharedInstallPaths.GetEInvoiceResponseDirectory()
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(_settings.EInvoice.ResponseDirectory.Trim()));
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Every button gets a fixed width, a height of 36 and a left margin of 7, which spaces buttons
    /// in horizontal rows. The handler may be an async lambda, which runs as an async void event
    /// handler.
    /// </summary>
    private static WinControls.Button Button(string content, RoutedEventHandler onClick, double width)
    {
        var button = new WinControls.Button
        {
            Content = content,
            Width = width,
            Height = 36,
            Margin = new Thickness(7, 0, 0, 0)
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// These are local values, which outrank the implicit style's hover trigger, so primary buttons
    /// keep the brand background on hover. The disabled-opacity trigger still applies, because
    /// Opacity is not set locally.
    /// </summary>
    private static void MakePrimary(WinControls.Button button)
    {
        button.Background = BrandBrush;
        button.Foreground = WinMedia.Brushes.White;
        button.BorderBrush = BrandBrush;
    }

    /// <summary>
    /// Wraps content in a rounded card with a title and a smaller muted subtitle. The 12-unit
    /// bottom margin separates stacked cards.
    /// </summary>
    private static WinControls.Border CreateSectionCard(
        string title,
        string subtitle,
        UIElement content)
    {
        var panel = new WinControls.StackPanel();
        panel.Children.Add(new WinControls.TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush
        });
        panel.Children.Add(new WinControls.TextBlock
        {
            Text = subtitle,
            TextWrapping = TextWrapping.Wrap,
            Foreground = MutedBrush,
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 14)
        });
        panel.Children.Add(content);

        return new WinControls.Border
        {
            Background = InputBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel
        };
    }

    /// <summary>
    /// Implicit styles are stored in the window's Resources keyed by type, so every descendant of
    /// exactly that type without its own Style picks them up. Separately created windows, such as
    /// the report picker, are not in this window's element tree and do not get these styles.
    /// </summary>
    private void ApplyTheme()
    {
        var textStyle = new Style(typeof(WinControls.TextBlock));
        textStyle.Setters.Add(new Setter(WinControls.TextBlock.ForegroundProperty, TextBrush));
        Resources[typeof(WinControls.TextBlock)] = textStyle;

        var buttonStyle = new Style(typeof(WinControls.Button));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.BackgroundProperty, CardBrush));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.ForegroundProperty, BrandBrush));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.BorderBrushProperty, LineBrush));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.BorderThicknessProperty, new Thickness(1)));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.PaddingProperty, new Thickness(14, 7, 14, 7)));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.FontWeightProperty, FontWeights.SemiBold));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.MinHeightProperty, 34.0));
        buttonStyle.Setters.Add(new Setter(WinControls.Button.CursorProperty, System.Windows.Input.Cursors.Hand));

        // The hover trigger changes only properties that a button has not set locally; see
        // MakePrimary.
        var buttonHover = new Trigger { Property = WinControls.Button.IsMouseOverProperty, Value = true };
        buttonHover.Setters.Add(new Setter(WinControls.Button.BackgroundProperty, BrandSoftBrush));
        buttonHover.Setters.Add(new Setter(WinControls.Button.BorderBrushProperty, BrandBrush));
        buttonStyle.Triggers.Add(buttonHover);

        var buttonDisabled = new Trigger { Property = WinControls.Button.IsEnabledProperty, Value = false };
        buttonDisabled.Setters.Add(new Setter(WinControls.Button.OpacityProperty, 0.55));
        buttonStyle.Triggers.Add(buttonDisabled);

        Resources[typeof(WinControls.Button)] = buttonStyle;

        // The three input types share one style built on Control properties, so text boxes,
        // password boxes and combo boxes look alike.
        Resources[typeof(WinControls.TextBox)] = CreateInputStyle(typeof(WinControls.TextBox));
        Resources[typeof(WinControls.PasswordBox)] = CreateInputStyle(typeof(WinControls.PasswordBox));
        Resources[typeof(WinControls.ComboBox)] = CreateInputStyle(typeof(WinControls.ComboBox));

        var checkStyle = new Style(typeof(WinControls.CheckBox));
        checkStyle.Setters.Add(new Setter(WinControls.CheckBox.ForegroundProperty, TextBrush));
        checkStyle.Setters.Add(new Setter(WinControls.CheckBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        checkStyle.Setters.Add(new Setter(WinControls.CheckBox.PaddingProperty, new Thickness(2)));
        Resources[typeof(WinControls.CheckBox)] = checkStyle;

        var tabItemStyle = new Style(typeof(WinControls.TabItem));
        tabItemStyle.Setters.Add(new Setter(WinControls.TabItem.ForegroundProperty, MutedBrush));
        tabItemStyle.Setters.Add(new Setter(WinControls.TabItem.BackgroundProperty, WinMedia.Brushes.Transparent));
        tabItemStyle.Setters.Add(new Setter(WinControls.TabItem.PaddingProperty, new Thickness(15, 9, 15, 9)));
        tabItemStyle.Setters.Add(new Setter(WinControls.TabItem.MarginProperty, new Thickness(2, 0, 2, 5)));
        tabItemStyle.Setters.Add(new Setter(WinControls.TabItem.FontWeightProperty, FontWeights.SemiBold));
        var tabSelected = new Trigger { Property = WinControls.TabItem.IsSelectedProperty, Value = true };
        tabSelected.Setters.Add(new Setter(WinControls.TabItem.ForegroundProperty, BrandBrush));
        tabSelected.Setters.Add(new Setter(WinControls.TabItem.BackgroundProperty, BrandSoftBrush));
        tabItemStyle.Triggers.Add(tabSelected);
        Resources[typeof(WinControls.TabItem)] = tabItemStyle;

        var gridStyle = new Style(typeof(WinControls.DataGrid));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.BackgroundProperty, CardBrush));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.BorderBrushProperty, LineBrush));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.BorderThicknessProperty, new Thickness(1)));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.GridLinesVisibilityProperty, WinControls.DataGridGridLinesVisibility.Horizontal));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.HorizontalGridLinesBrushProperty, LineBrush));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.RowBackgroundProperty, CardBrush));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.AlternatingRowBackgroundProperty, InputBrush));
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.HeadersVisibilityProperty, WinControls.DataGridHeadersVisibility.Column));
        // A row header width of 0 together with column-only headers hides the row selector column
        // in every grid.
        gridStyle.Setters.Add(new Setter(WinControls.DataGrid.RowHeaderWidthProperty, 0.0));
        Resources[typeof(WinControls.DataGrid)] = gridStyle;
    }

    /// <summary>
    /// Builds a style for one input type. A style's TargetType must match the control type for
    /// implicit lookup, so a separate instance is created per type.
    /// </summary>
    private static Style CreateInputStyle(Type controlType)
    {
        var style = new Style(controlType);
        style.Setters.Add(new Setter(WinControls.Control.BackgroundProperty, InputBrush));
        style.Setters.Add(new Setter(WinControls.Control.ForegroundProperty, TextBrush));
        style.Setters.Add(new Setter(WinControls.Control.BorderBrushProperty, LineBrush));
        style.Setters.Add(new Setter(WinControls.Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(WinControls.Control.PaddingProperty, new Thickness(9, 6, 9, 6)));
        style.Setters.Add(new Setter(WinControls.Control.MinHeightProperty, 34.0));
        return style;
    }

    private static WinMedia.SolidColorBrush CreateBrush(string hex)
    {
        // BrushConverter returns a SolidColorBrush for a colour string, which the cast relies on.
        // Freeze makes the brush immutable, so it can live in static fields and be shared freely.
        var brush = (WinMedia.SolidColorBrush)new WinMedia.BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    private static WinControls.ComboBoxItem ComboItem(string content, string tag)
    {
        return new WinControls.ComboBoxItem { Content = content, Tag = tag };
    }

    /// <summary>
    /// Adds Auto-height rows until the requested index exists, so rows can be added in any order; a
    /// first call for row 3 on an empty grid adds four rows. The label goes in column 0 and the
    /// control in column 1, with help shown as a tooltip. An optional side button goes in column 2.
    /// The control's existing Margin is overwritten.
    /// </summary>
    private static void AddRow(
        WinControls.Grid grid,
        int row,
        string label,
        WinControls.Control control,
        string? help = null,
        WinControls.Button? sideButton = null)
    {
        while (grid.RowDefinitions.Count <= row)
            grid.RowDefinitions.Add(new WinControls.RowDefinition { Height = GridLength.Auto });

        var labelControl = new WinControls.TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 8, 10),
            VerticalAlignment = VerticalAlignment.Center
        };
        WinControls.Grid.SetRow(labelControl, row);
        WinControls.Grid.SetColumn(labelControl, 0);
        grid.Children.Add(labelControl);

        control.Margin = new Thickness(0, 0, sideButton == null ? 0 : 8, 10);
        if (help != null)
            control.ToolTip = help;
        WinControls.Grid.SetRow(control, row);
        WinControls.Grid.SetColumn(control, 1);
        grid.Children.Add(control);

        if (sideButton != null)
        {
            sideButton.Margin = new Thickness(0, 0, 0, 10);
            WinControls.Grid.SetRow(sideButton, row);
            WinControls.Grid.SetColumn(sideButton, 2);
            grid.Children.Add(sideButton);
        }
    }

    /// <summary>
    /// Replaces the whole margin, with left and right set to 0, and returns the element so it can
    /// be added inline.
    /// </summary>
    private static UIElement WithMargin(FrameworkElement element, double top = 0, double bottom = 0)
    {
        element.Margin = new Thickness(0, top, 0, bottom);
        return element;
    }

    /// <summary>
    /// Matches each item's Tag as a string, ignoring case, so "interval" selects the Interval item.
    /// Only FrameworkElement items are considered. With no match, the first item is selected if the
    /// list has any.
    /// </summary>
    private static void SelectComboTag(WinComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is FrameworkElement fe && string.Equals(fe.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = fe;
                return;
            }
        }

        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the selected ComboBoxItem's Tag, or the fallback when nothing is selected or the
    /// item has no Tag.
    /// </summary>
    private static string GetSelectedComboTag(WinComboBox combo, string fallback)
    {
        return (combo.SelectedItem as WinControls.ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    /// <summary>
    /// The text is trimmed and must parse as an int above zero: "12" and " 12 " pass, while "0",
    /// "-1", "1.5", an empty box or a value beyond int range fail. On failure a warning is shown
    /// and focus moves to the box.
    /// </summary>
    private static bool TryReadPositiveInt(WinTextBox textBox, string label, out int value)
    {
        if (int.TryParse(textBox.Text.Trim(), out value) && value > 0)
            return true;

        ShowValidation(label + " must be a positive whole number.", textBox);
        return false;
    }

    /// <summary>
    /// Uses a fixed caption rather than the window Title, then moves keyboard focus to the
    /// offending control.
    /// </summary>
    private static void ShowValidation(string message, WinControls.Control control)
    {
        MessageBox.Show(message, "ObtaVex ServiceHost", MessageBoxButton.OK, MessageBoxImage.Warning);
        control.Focus();
    }


    /// <summary>
    /// Editable row shared by both job grids. It holds fields that have no column so that
    /// BindJobsGrid and the Read methods carry them through unchanged. Its properties do not raise
    /// change notifications, so code changes appear in a grid only after the rows are rebound.
    /// </summary>
    private sealed class JobRow
    {
        public bool Enabled { get; set; }
        public string ReportKey { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public bool UseDivisionCycle { get; set; }
        public string DetailMode { get; set; } = "Detail";
        public string GroupDisplay { get; set; } = "Heading";
        public string? SubjectPrefix { get; set; }
        /// <summary>
        /// Recipients kept as one string joined with "; " for display, and split again on
        /// semicolons or commas when read back.
        /// </summary>
        public string FallbackRecipients { get; set; } = string.Empty;
    }
}
