/*
 * Runs a WPF window whose buttons each pass fixed maintenance command arguments to
 * Program.RunMaintenanceCommandAsync and report the integer exit code. Every command goes through
 * RunSafeAsync. It allows one command at a time through the _busy flag and disables the command
 * area. It routes console output into a buffer while the command runs on a thread-pool thread,
 * then appends that text and the result to the on-screen log. Riskier commands ask for a Yes/No
 * confirmation first. Restore and support-pack commands first collect a path or name through file
 * dialogs or a small prompt window built in code.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.DatabaseTool;

public partial class DatabaseToolWindow : Window
{
    /// <summary>
    /// Whole-session transcript; OutputTextBox is rebuilt from it on every append, and Clear Log
    /// empties both.
    /// </summary>
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Set and cleared only by RunSafeAsync on the UI thread, so a second click while a command is
    /// awaited is rejected instead of running alongside it.
    /// </summary>
    private bool _busy;

    public DatabaseToolWindow()
    {
        InitializeComponent();
        // On first load, the local connection summary goes into both the footer and the badge,
        // then a status command runs so the log opens with current state.
        Loaded += async (_, _) =>
        {
            var local = DatabaseConnectionInfoService.GetLocalInfo();
            FooterText.Text = local.CompactDisplay;
            ConnectionBadgeText.Text = local.CompactDisplay;
            await RunSafeAsync("status", () => Program.RunMaintenanceCommandAsync("status"));
        };
    }

    /// <summary>
    /// Each plain handler hands one fixed command name to RunSafeAsync and uses the same name as
    /// the log label.
    /// </summary>
    private async void Status_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("status", () => Program.RunMaintenanceCommandAsync("status"));

    private async void HealthCheck_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("health-check", () => Program.RunMaintenanceCommandAsync("health-check"));

    private async void GstReadiness_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("gst-readiness", () => Program.RunMaintenanceCommandAsync("gst-readiness"));

    private async void ScanCorruption_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("Deep corruption scan can take time on large client databases. Continue?"))
            return;
        await RunSafeAsync("scan-corruption", () => Program.RunMaintenanceCommandAsync("scan-corruption"));
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("backup", () => Program.RunMaintenanceCommandAsync("backup"));

    private async void SupportPack_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled prompt returns null and a blank entry is rejected here; the name is trimmed
        // again before it becomes the --name argument.
        var name = PromptText("Support pack", "Client / shop name for this pack (used in folder and suggested DB name):", "ClientName");
        if (string.IsNullOrWhiteSpace(name))
            return;

        var commandArgs = new List<string> { "support-pack", "--name", name.Trim() };
        // --email is added only when report SMTP is configured and the user answers Yes; without
        // SMTP, a note is logged and the pack is still built.
        if (Program.IsReportSmtpConfigured())
        {
            if (Confirm("Also email the ZIP to support@vendor.example using this PC's report SMTP settings?\n\n(Same settings as ObtaVex → Report Email. ZIP must be under ~22 MB; larger packs stay in Data\\SupportPacks only.)", "Email support pack?"))
                commandArgs.Add("--email");
        }
        else
        {
            AppendLine("SMTP not configured — pack will be saved locally only. To email packs, set Report Email (SMTP) in ObtaVex first.");
        }

        await RunSafeAsync("support-pack", () => Program.RunMaintenanceCommandAsync(commandArgs.ToArray()));
    }

    private async void SupportRestore_Click(object sender, RoutedEventArgs e)
    {
        var path = PickSupportPackPath("Select support pack folder or ZIP");
        if (path == null)
            return;

        var defaultName = "pt_support_client";
        // Trailing separators are trimmed so a folder path yields its own name, and the extension
        // is dropped; for example support_Shop_1.zip gives support_Shop_1, splits into support,
        // Shop and 1, and the default becomes pt_support_Shop. Names not starting with support_
        // keep pt_support_client, and a bare support_ gives pt_support_ because its second part is
        // empty.
        var folderName = Path.GetFileNameWithoutExtension(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (folderName.StartsWith("support_", StringComparison.OrdinalIgnoreCase))
        {
            var parts = folderName.Split('_');
            if (parts.Length >= 2)
                defaultName = $"pt_support_{parts[1]}";
        }

        var database = PromptText(
            "Support restore",
            "Restore into this PostgreSQL database name (created if missing).\nYour normal Database= in appsettings is NOT changed automatically.",
            defaultName);
        if (string.IsNullOrWhiteSpace(database))
            return;

        if (!Confirm(
                $"Restore support pack into database '{database.Trim()}'?\n\n" +
                $"Source: {path}\n\n" +
                "After restore, set appsettings.json Database= to this name, then start ObtaVex."))
            return;

        // The chosen path may be a ZIP, a .backup file or a folder, as PickSupportPackPath allows;
        // the database name is passed trimmed.
        await RunSafeAsync("support-restore", () => Program.RunMaintenanceCommandAsync("support-restore", "--path", path, "--database", database.Trim()));
    }

    private void OpenSupportPacksFolder_Click(object sender, RoutedEventArgs e)
        => OpenPath(BackupService.GetSupportPackDirectory());

    private async void VerifyLatestBackup_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("verify-backup", () => Program.RunMaintenanceCommandAsync("verify-backup"));

    private async void VerifyBackupBrowse_Click(object sender, RoutedEventArgs e)
    {
        var path = PickBackupPath("Select backup to verify");
        if (path == null)
            return;
        // Same command as the latest-backup check, but with an explicit --path from the picker.
        await RunSafeAsync("verify-backup", () => Program.RunMaintenanceCommandAsync("verify-backup", "--path", path));
    }

    private async void ExportSql_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("export-sql", () => Program.RunMaintenanceCommandAsync("export-sql"));

    private async void Reindex_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("reindex", () => Program.RunMaintenanceCommandAsync("reindex"));

    private async void ReindexAll_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("This rebuilds every index in master/transactions schemas and can take time. Take a backup first. Continue?"))
            return;
        await RunSafeAsync("reindex-all", () => Program.RunMaintenanceCommandAsync("reindex-all"));
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("analyze", () => Program.RunMaintenanceCommandAsync("analyze"));

    private async void SchemaUpgrade_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm(
                "Apply additive schema upgrade for this database?\n\n" +
                "This adds/fixes missing columns and table types for the installed app version (safe for existing data).\n\n" +
                "Recommended:\n" +
                "• Close ObtaVex on all PCs first\n" +
                "• Keep Database Tool open (this window)\n" +
                "• Take a backup if this is a live client\n\n" +
                "Continue?"))
            return;

        await RunSafeAsync("schema-upgrade", () => Program.RunMaintenanceCommandAsync("schema-upgrade"));
    }

    private async void Vacuum_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("vacuum", () => Program.RunMaintenanceCommandAsync("vacuum"));

    private async void VacuumFull_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("VACUUM FULL locks tables and needs extra disk space. Run only when users are out of ObtaVex and after backup. Continue?"))
            return;
        await RunSafeAsync("vacuum-full", () => Program.RunMaintenanceCommandAsync("vacuum-full"));
    }

    private async void RepairConnections_Click(object sender, RoutedEventArgs e)
        => await RunSafeAsync("repair-connections", () => Program.RunMaintenanceCommandAsync("repair-connections"));

    private async void CleanupBackups_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("Delete old backups and keep only the latest 30? Continue?"))
            return;
        // The retention count goes as the string "30" and matches the number stated in the
        // confirmation text.
        await RunSafeAsync("cleanup-backups", () => Program.RunMaintenanceCommandAsync("cleanup-backups", "--keep", "30"));
    }

    private async void RestoreLatestBackup_Click(object sender, RoutedEventArgs e)
    {
        // The first entry from ListBackupInfos is treated as the latest; an empty list shows a
        // warning and stops before any confirmation.
        var latest = BackupService.ListBackupInfos().FirstOrDefault();
        if (latest == null)
        {
            MessageBox.Show("No backup found to restore.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmRestore(latest.FileName, latest.FilePath))
            return;

        await RunSafeAsync("restore latest backup", () => Program.RunMaintenanceCommandAsync("restore", "--path", latest.FilePath));
    }

    private async void RestoreBrowse_Click(object sender, RoutedEventArgs e)
    {
        var path = PickBackupPath("Select backup to restore");
        if (path == null)
            return;

        if (!ConfirmRestore(Path.GetFileName(path), path))
            return;

        await RunSafeAsync("restore backup", () => Program.RunMaintenanceCommandAsync("restore", "--path", path));
    }

    private void OpenBackupFolder_Click(object sender, RoutedEventArgs e)
        => OpenPath(BackupService.GetBackupDirectory());

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        var path = SharedInstallPaths.GetDatabaseToolLogPath();
        // Creates the folder and an empty file when missing, so the shell open below has an
        // existing file to act on.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
            File.WriteAllText(path, string.Empty);
        OpenPath(path);
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the in-memory transcript and the text box; the file opened by Open Log is
        // not touched here.
        _log.Clear();
        OutputTextBox.Text = string.Empty;
    }

    private void CopyOutput_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only output is skipped so the clipboard is not overwritten with nothing.
        if (string.IsNullOrWhiteSpace(OutputTextBox.Text))
            return;
        Clipboard.SetText(OutputTextBox.Text);
        OperationStatusText.Text = "Output copied to clipboard";
    }

    /// <summary>
    /// Exit code 0 logs OK and shows the elapsed time; any other code logs Exit code N; an
    /// exception logs only its message. In every case the finally block clears _busy and restores
    /// the controls, progress bar and cursor.
    /// </summary>
    private async Task RunSafeAsync(string label, Func<Task<int>> action)
    {
        // Early return happens before _busy is set, so the finally block below does not run and
        // the running command keeps the UI locked.
        if (_busy)
        {
            AppendLine("Please wait — another command is still running.");
            return;
        }

        _busy = true;
        CommandArea.IsEnabled = false;
        OperationProgress.Visibility = Visibility.Visible;
        OperationStatusText.Text = $"Running {label}…";
        Cursor = System.Windows.Input.Cursors.Wait;
        var sw = Stopwatch.StartNew();

        try
        {
            AppendLine($"--- {label} @ {DateTime.Now:HH:mm:ss} ---");

            // Console.Out and Console.Error are process-wide, so both are pointed at one
            // StringWriter for the command's duration, and anything else in the process that
            // writes to the console meanwhile also lands in it. They are restored in the inner
            // finally even when the command throws; in that case the captured text is not
            // appended, only the exception message.
            var previousOut = Console.Out;
            var previousErr = Console.Error;
            using var writer = new StringWriter();
            Console.SetOut(writer);
            Console.SetError(writer);
            int code;
            try
            {
                // Task.Run keeps the command off the UI thread; the await resumes on the UI
                // thread, so the controls can be updated after it.
                code = await Task.Run(action);
            }
            finally
            {
                Console.SetOut(previousOut);
                Console.SetError(previousErr);
            }

            AppendLine(writer.ToString());
            AppendLine(code == 0 ? "OK" : $"Exit code {code}");
            // Elapsed uses the minutes and seconds fields only, so a 75-second run reads 01:15 and
            // any whole hours are dropped from the display.
            OperationStatusText.Text = code == 0
                ? $"{label} completed in {sw.Elapsed:mm\\:ss}"
                : $"{label} finished with exit code {code}";
        }
        catch (Exception ex)
        {
            AppendLine("ERROR: " + ex.Message);
            OperationStatusText.Text = $"{label} failed — see output";
        }
        finally
        {
            sw.Stop();
            _busy = false;
            CommandArea.IsEnabled = true;
            OperationProgress.Visibility = Visibility.Collapsed;
            Cursor = null;
        }
    }

    /// <summary>
    /// Reassigns the whole text on each call, so the cost grows with the transcript's length;
    /// ScrollToEnd keeps the newest line in view.
    /// </summary>
    private void AppendLine(string text)
    {
        _log.AppendLine(text);
        OutputTextBox.Text = _log.ToString();
        OutputTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Returns true only when Yes is chosen; callers that pass no title get the tool's name.
    /// </summary>
    private static bool Confirm(string message, string title = "ObtaVex Database Tool")
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Shared by both restore paths so each shows the same file name, full path and warning before
    /// restoring.
    /// </summary>
    private static bool ConfirmRestore(string name, string path)
        => Confirm(
            $"Restore this backup?\n\n{name}\n{path}\n\n" +
            "This replaces the current database content. " +
            "A pre-restore backup is created automatically (unless the DB is already too damaged to dump). Continue?",
            "Confirm Restore");

    /// <summary>
    /// Starts in the backup folder only when it exists; a cancel returns null and the callers stop.
    /// </summary>
    private static string? PickBackupPath(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "PostgreSQL backup (*.backup)|*.backup|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        var backupRoot = BackupService.GetBackupDirectory();
        if (Directory.Exists(backupRoot))
            dialog.InitialDirectory = backupRoot;

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The file dialog comes first, and cancelling it opens a folder picker, so a user who wants an
    /// unpacked folder cancels the first dialog; null comes back only when both are cancelled.
    /// </summary>
    private static string? PickSupportPackPath(string title)
    {
        var root = BackupService.GetSupportPackDirectory();
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Support pack (*.zip;*.backup)|*.zip;*.backup|ZIP (*.zip)|*.zip|Backup (*.backup)|*.backup|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (Directory.Exists(root))
            dialog.InitialDirectory = root;
        if (dialog.ShowDialog() == true)
            return dialog.FileName;

        var folder = new OpenFolderDialog
        {
            Title = title + " — or pick the unpacked folder",
        };
        if (Directory.Exists(root))
            folder.InitialDirectory = root;
        return folder.ShowDialog() == true ? folder.FolderName : null;
    }

    /// <summary>
    /// Builds a modal window in code, owned by the main window, with the prompt, a text box
    /// pre-filled with the default and fully selected, and OK/Cancel buttons. OK returns the
    /// trimmed text, which can be empty; Cancel, Esc or closing the window returns null.
    /// </summary>
    private static string? PromptText(string title, string prompt, string defaultValue)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Application.Current?.MainWindow,
            ShowInTaskbar = false,
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = prompt,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });

        var box = new System.Windows.Controls.TextBox
        {
            Text = defaultValue,
            Height = 28,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        };
        panel.Children.Add(box);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };

        string? result = null;
        // IsDefault lets Enter in the text box act as OK.
        var ok = new System.Windows.Controls.Button { Content = "OK", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (_, _) =>
        {
            result = box.Text?.Trim();
            dialog.DialogResult = true;
        };
        // IsCancel lets Esc close the dialog with a false result.
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 80, Height = 28, IsCancel = true };
        cancel.Click += (_, _) => dialog.DialogResult = false;

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;

        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Shell execution lets folders open in the system file browser and files in their default
    /// application.
    /// </summary>
    private static void OpenPath(string path)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }
}
