/*
 * Runs as a separate updater process started with three arguments: the install folder, the running
 * application's process id, and a staging folder holding release.json and setup.exe. It checks the
 * folder and the parent process, verifies the signed release and the setup file, takes the install
 * lock and tests write access, then writes a ready marker. After the application exits and leaves
 * a proceed marker, it waits for other ObtaVex processes to close. It then runs setup silently,
 * confirms the installed version and restarts the application. Any failure is logged when possible
 * and shown in a message box, and the process exits with code 1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using ObtaVex.Services.Updates;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Log assumes log is set; it is called only after that assignment, and earlier failures
        // reach the catch block with log still null.
        string? log = null; void Log(string text) => File.AppendAllText(log!, $"{DateTimeOffset.UtcNow:O} {text}\n");
        try
        {
            if (args.Length != 3) throw new ArgumentException("Start updates from ObtaVex → Help → Check for Updates.");
            // Trailing separators are trimmed so FindRunningInstallProcesses can append exactly
            // one.
            var installDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
            var stagingDirectory = Path.GetFullPath(args[2]);
            log = Path.Combine(stagingDirectory, "updater.log");
        var application = Path.Combine(installDirectory, "ObtaVex.exe");
            if (!File.Exists(application) || !File.Exists(Path.Combine(installDirectory, "install.state.json")))
                throw new InvalidOperationException("This folder is not an installed ObtaVex application. Use the full installer first.");
            // Argument 1 is the process id of the running application; its main module must be
            // ObtaVex.exe in this folder, so an unrelated process id is refused before
            // anything is prepared.
            using var parent = Process.GetProcessById(int.Parse(args[1]));
            if (!string.Equals(parent.MainModule?.FileName, application, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The application process does not match the installation folder.");

            // The release is checked with the embedded key, so a bad signature or listing stops
            // here before the install lock is taken.
            var release = UpdateProtocol.Verify(File.ReadAllText(Path.Combine(stagingDirectory, "release.json")));
            // A version resource without a file version counts as 0.0.0, so any valid release
            // passes the newer-version check.
            var installed = FileVersionInfo.GetVersionInfo(application).FileVersion ?? "0.0.0";
            UpdateProtocol.EnsureCanInstall(release, installed);
            var setup = Path.Combine(stagingDirectory, "setup.exe");
            // Held open until Main returns with only read sharing, so other handles can't write or
            // delete setup.exe between the two hash checks and the launch.
            using var pinnedSetup = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
            UpdateProtocol.VerifyInstaller(setup, release);
            var leasePath = UpdateProtocol.LeasePath(installDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(leasePath)!);
            // FileShare.None is what makes IsInstalling report true; the using statement releases
            // the lock on any failure.
            using var lease = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Creating and deleting a uniquely named file confirms the install folder is writable
            // before the ready marker is written.
            var probe = Path.Combine(installDirectory, ".update-write-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            // Written only after every preparation step above has passed.
            File.WriteAllText(Path.Combine(stagingDirectory, "ready"), "ready");
            Log($"Prepared update {installed} -> {release.Version} in {installDirectory}");

            // Gives the application 60 seconds to exit.
            if (!parent.WaitForExit(60_000)) throw new IOException("ObtaVex did not close. Installation was cancelled.");
            if (!File.Exists(Path.Combine(stagingDirectory, "proceed"))) throw new IOException("The application did not confirm installation. Nothing was installed.");
            var waitForSetupShutdown = Stopwatch.StartNew();
            // Polls every 500 ms for up to 90 seconds for related ObtaVex processes to close,
            // then lists any that remain in the error message.
            while (FindRunningInstallProcesses(installDirectory).Count > 0 && waitForSetupShutdown.Elapsed < TimeSpan.FromSeconds(90))
                Thread.Sleep(500);
            var locked = FindRunningInstallProcesses(installDirectory);
            if (locked.Count > 0)
                throw new IOException("Installation was cancelled because these programs are still open: " +
                    string.Join(", ", locked) + ". Finish background work and close them, then retry the update.");

            // Verify again immediately before letting setup replace the application.
            UpdateProtocol.VerifyInstaller(setup, release);
            // With UseShellExecute false, ArgumentList passes each entry as its own argument, so
            // an install folder containing spaces stays one /DIR value.
            var startSetup = new ProcessStartInfo(setup) { UseShellExecute = false, WorkingDirectory = stagingDirectory };
            foreach (var argument in new[] { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOCLOSEAPPLICATIONS",
                "/NORESTARTAPPLICATIONS", "/APPUPDATE=1", "/DIR=" + installDirectory, "/LOG=" + Path.Combine(stagingDirectory, "setup.log") })
                startSetup.ArgumentList.Add(argument);
            using var installer = Process.Start(startSetup) ?? throw new IOException("Could not start setup.");
            // Waits with no timeout for setup to finish.
            installer.WaitForExit();
            Log($"Setup exit code: {installer.ExitCode}");
            if (installer.ExitCode != 0) throw new IOException($"Setup returned error {installer.ExitCode}. Review the setup log before retrying.");

            // Require the setup program to produce the expected version instead of trusting its return code alone.
            using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDirectory, "install.state.json")));
            // GetProperty throws if the state file has no version key, which sends the run into
            // the failure path.
            var installedVersion = state.RootElement.GetProperty("version").GetString() ?? "0.0.0";
            var newApplication = FileVersionInfo.GetVersionInfo(Path.Combine(installDirectory, "ObtaVex.exe")).FileVersion ?? "0.0.0";
            if (UpdateProtocol.ParseVersion(installedVersion) != UpdateProtocol.ParseVersion(release.Version) ||
                UpdateProtocol.ParseVersion(newApplication) != UpdateProtocol.ParseVersion(release.Version))
                throw new IOException("Setup did not confirm the expected installed version. Contact support with the update logs.");
            Log("Installation verified. Restarting ObtaVex.");
            // Released before the restart so IsInstalling no longer sees an install in progress.
            lease.Dispose();
            Process.Start(new ProcessStartInfo(application) { UseShellExecute = true, WorkingDirectory = installDirectory });
            return 0;
        }
        catch (Exception ex)
        {
            // A logging failure is swallowed so the message box still appears.
            try { if (log is not null) File.AppendAllText(log, $"{DateTimeOffset.UtcNow:O} FAILED: {ex}\n"); } catch { }
            System.Windows.MessageBox.Show(ex.Message + (log is null ? "" : "\n\nUpdate log: " + log), "ObtaVex Update",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 1;
        }
    }

    // ObtaVex's visible main-module path is the authoritative identity.
    static List<string> FindRunningInstallProcesses(string install)
    {
        // Candidates are chosen by a case-insensitive name prefix; the folder check below decides
        // which of them block the update.
        var result = new List<string>();
        foreach (var process in Process.GetProcesses().Where(process => process.ProcessName.StartsWith("ObtaVex", StringComparison.OrdinalIgnoreCase)))
        {
            // Each Process object is disposed after inspection.
            using (process)
            {
                // Skips the updater's own process, whose name also starts with ObtaVex.
                if (process.Id == Environment.ProcessId) continue;
                try
                {
                    var path = process.MainModule?.FileName;
                    // A null module path counts as running from this folder, so an unidentifiable
                    // process blocks the update. The appended separator keeps a sibling folder
                    // such as "ObtaVex2" from matching "ObtaVex".
                    if (path is null || Path.GetFullPath(path).StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        result.Add(process.ProcessName);
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { result.Add(process.ProcessName + " (access restricted)"); }
            }
        }
        // An empty list means no process from this folder is running.
        return result;
    }
}
