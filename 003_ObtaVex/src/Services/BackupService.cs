/*
 * Takes and restores PostgreSQL backups by running the pg_dump and pg_restore command-line tools
 * as child processes, using connection details from the app's connection string. Each backup is a
 * folder under a backup root. The folder holds a custom-format .backup dump plus a client_settings
 * copy of appsettings.json and the Config folder. Listing, validation, verification, sizing and
 * cleanup all recognise a backup by the .backup files inside such a folder. Restore picks the
 * newest dump in a folder, can take a pre-restore backup first, ends other sessions on the target
 * database, then replays the dump over it. Support packs wrap a backup folder, a README with
 * restore steps and a zip of both.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Npgsql;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services
{
    /// <summary>
    /// Full PostgreSQL backup into timestamped folders under the backup directory.
    /// Uses native PostgreSQL client tools for a complete database snapshot.
    /// </summary>
    public static class BackupService
    {
        /// <summary>
        /// Resolves the root through ResolveBackupDirectory and creates it when missing, so callers
        /// that list or write backups also create the root folder as a side effect.
        /// </summary>
        public static string GetBackupDirectory(string? backupRootDirectory = null)
        {
            var backupDir = ResolveBackupDirectory(backupRootDirectory);
            Directory.CreateDirectory(backupDir);
            return backupDir;
        }

        /// <summary>
        /// Creates a single timestamped folder containing a full PostgreSQL custom-format dump.
        /// </summary>
        public static BackupInfo CreateFullBackup(string? customName = null, string? backupRootDirectory = null)
        {
            // A fresh builder is read on each call, so a changed connection string is picked up by
            // the next backup. Its host, port, user, database and password feed the pg_dump
            // arguments and PGPASSWORD.
            var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // A custom name replaces the whole folder name. Without one the folder is "backup_"
            // plus the local time in yyyyMMdd_HHmmss form, so two calls in the same second target
            // the same folder and file.
            var label = customName ?? $"backup_{timestamp}";
            var backupRoot = GetBackupDirectory(backupRootDirectory);
            var backupDir = Path.Combine(backupRoot, label);
            Directory.CreateDirectory(backupDir);

            // Falls back to "obtavex" in the file name when the connection string has no
            // database, matching the default used in the tool arguments.
            var dumpFile = Path.Combine(backupDir, $"{builder.Database ?? "obtavex"}_full.backup");
            // Throws if pg_dump cannot be found or exits non-zero. The folder created above stays
            // behind, and if no .backup file was written, listing and cleanup ignore it.
            RunPgTool(FindPgDumpExecutable(), BuildDumpArguments(builder, dumpFile), builder.Password, "pg_dump");

            // Runs only after a successful dump. Its own failures are logged, not thrown.
            CopyClientSettingsSnapshot(backupDir);

            // Size covers the dump file only and leaves out the settings snapshot, matching how
            // ListBackupInfos measures folders.
            var size = new FileInfo(dumpFile).Length;
            return new BackupInfo
            {
                FilePath = backupDir,
                FileName = label,
                CreatedDate = DateTime.Now,
                SizeBytes = size,
                SizeDisplay = FormatSize(size),
                IncludedDatabases = [$"{builder.Database} (PostgreSQL dump)"]
            };
        }

        /// <summary>Legacy alias — returns the dump file path.</summary>
        public static string CreateBackup(string? customName = null, string? backupRootDirectory = null)
        {
            // Returns the first .backup file in the new folder, falling back to the folder path if
            // the search finds none.
            var info = CreateFullBackup(customName, backupRootDirectory);
            return Directory.GetFiles(info.FilePath, "*.backup").FirstOrDefault() ?? info.FilePath;
        }

        /// <summary>
        /// Scans only the direct subfolders of the backup root, so a loose .backup file placed
        /// directly in the root is not returned.
        /// </summary>
        public static List<BackupInfo> ListBackupInfos(string? backupRootDirectory = null)
        {
            var backupRoot = GetBackupDirectory(backupRootDirectory);
            var list = new List<BackupInfo>();
            foreach (var dir in Directory.GetDirectories(backupRoot))
            {
                var dirInfo = new DirectoryInfo(dir);
                var dumps = Directory.GetFiles(dir, "*.backup");
                // Only folders holding a .backup dump are backups; a plain-SQL export folder is not
                // listed. Settings snapshots do not count toward size.
                if (dumps.Length == 0) continue;
                // Size sums every .backup file at the top of the folder, and IncludedDatabases
                // lists their file names, so a folder with two dumps reports both.
                var size = dumps.Sum(f => new FileInfo(f).Length);
                list.Add(new BackupInfo
                {
                    FilePath = dir,
                    FileName = dirInfo.Name,
                    CreatedDate = dumps.Max(File.GetLastWriteTime),
                    SizeBytes = size,
                    SizeDisplay = FormatSize(size),
                    IncludedDatabases = dumps.Select(Path.GetFileName).ToList()
                });
            }

            // Ordering uses the newest dump's write time, not the folder's creation or name, so a
            // reused folder (the exit backup) sorts by when its dump was last written.
            return list.OrderByDescending(b => b.CreatedDate).ToList();
        }

        /// <summary>
        /// Returns the same folders in the same order as ListBackupInfos, newest dump first.
        /// </summary>
        public static string[] ListBackups(string? backupRootDirectory = null)
            => ListBackupInfos(backupRootDirectory).Select(b => b.FilePath).ToArray();

        /// <summary>
        /// Accepts a folder with at least one .backup file directly inside, or an existing file
        /// whose name ends in .backup in any letter case. Anything else, including a missing path,
        /// gives false.
        /// </summary>
        public static bool ValidateBackup(string backupPath)
        {
            if (Directory.Exists(backupPath))
                return Directory.GetFiles(backupPath, "*.backup").Length > 0;
            return File.Exists(backupPath) && backupPath.EndsWith(".backup", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Never throws: any exception, such as pg_restore not being found, becomes an entry in
        /// Errors and IsValid stays false.
        /// </summary>
        public static BackupVerificationResult VerifyBackup(string backupPath)
        {
            var result = new BackupVerificationResult { BackupPath = backupPath };
            try
            {
                if (!ValidateBackup(backupPath))
                {
                    result.Errors.Add("No PostgreSQL .backup dump file was found.");
                    return result;
                }

                // A folder with several dumps is checked through the one written most recently,
                // the same choice RestoreBackup makes.
                var dumpFile = Directory.Exists(backupPath)
                    ? Directory.GetFiles(backupPath, "*.backup").OrderByDescending(File.GetLastWriteTimeUtc).First()
                    : backupPath;
                result.DumpFile = dumpFile;
                result.SizeBytes = new FileInfo(dumpFile).Length;

                // pg_restore -l only reads the archive and prints its table of contents, so no
                // connection details or password are passed. A damaged or non-custom-format file
                // makes it exit non-zero.
                var (exitCode, manifest, stderr) = RunPgToolCapture(
                    FindPgRestoreExecutable(),
                    $"-l {Quote(dumpFile)}",
                    null,
                    "pg_restore");

                result.ToolExitCode = exitCode;
                result.Manifest = manifest;
                // Any stderr text is kept as a warning, even when the exit code is zero.
                if (!string.IsNullOrWhiteSpace(stderr))
                    result.Warnings.Add(stderr.Trim());

                if (exitCode != 0)
                    result.Errors.Add($"pg_restore -l failed with exit code {exitCode}.");

                // Valid needs both a zero exit code and a non-blank listing, so an empty listing
                // with exit 0 still counts as invalid.
                result.IsValid = exitCode == 0 && !string.IsNullOrWhiteSpace(manifest);
            }
            catch (Exception ex)
            {
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>Optional mysqldump-style plain SQL via pg_dump --format=plain.</summary>
        public static string CreatePlainSqlExport(string? customName = null, string? backupRootDirectory = null)
        {
            // Follows the CreateFullBackup flow but writes a plain-SQL file named
            // <database>_plain.sql in a "plain_sql_" folder. That folder holds no .backup file, so
            // it is never listed, validated, restored or removed by cleanup.
            var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var label = customName ?? $"plain_sql_{timestamp}";
            var backupRoot = GetBackupDirectory(backupRootDirectory);
            var folder = Path.Combine(backupRoot, label);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"{builder.Database ?? "obtavex"}_plain.sql");

            RunPgTool(FindPgDumpExecutable(), BuildPlainSqlDumpArguments(builder, file), builder.Password, "pg_dump");
            CopyClientSettingsSnapshot(folder);
            return file;
        }

        /// <summary>
        /// Either returns true or throws; no path returns false.
        /// </summary>
        public static bool RestoreBackup(
            string backupPath,
            string? preRestoreBackupRootDirectory = null,
            bool createPreRestoreBackup = true,
            string? targetDatabaseName = null)
        {
            if (!ValidateBackup(backupPath))
                throw new InvalidOperationException("Backup validation failed. No PostgreSQL dump file was found.");

            // When given a folder, this picks the newest .backup file by last write time (UTC), so
            // the dump to restore is fixed before the pre-restore backup runs.
            var dumpFile = Directory.Exists(backupPath)
                ? Directory.GetFiles(backupPath, "*.backup").OrderByDescending(File.GetLastWriteTimeUtc).First()
                : backupPath;

            BackupInfo? preRestore = null;
            // The safety copy is taken from the database named in the connection string, not from
            // targetDatabaseName. A failure here throws before anything is restored.
            if (createPreRestoreBackup)
                preRestore = CreateFullBackup($"pre_restore_{DateTime.Now:yyyyMMdd_HHmmss}", preRestoreBackupRootDirectory);

            var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
            // With a target name, the database is created when absent and the restore is pointed
            // at it, leaving the configured database untouched. A blank or whitespace name keeps
            // the configured one.
            if (!string.IsNullOrWhiteSpace(targetDatabaseName))
            {
                var target = targetDatabaseName.Trim();
                EnsureDatabaseExists(target);
                builder.Database = target;
            }

            try
            {
                // Other sessions on the target database are ended first so --clean can drop and
                // recreate objects they would otherwise hold. The session used for this is closed
                // again before pg_restore starts.
                TerminateOtherConnections(builder);
                RunPgTool(
                    FindPgRestoreExecutable(),
                    BuildRestoreArguments(builder, dumpFile),
                    builder.Password,
                    "pg_restore");
                return true;
            }
            catch (Exception ex)
            {
                // The log line says where the safety copy sits so the data can be brought back by
                // hand. The original exception is then rethrown unchanged.
                var hint = preRestore == null
                    ? "No pre-restore backup was created."
                    : $"Pre-restore copy kept at {preRestore.FilePath}";
                LogError($"Restore failed: {ex.Message}. {hint}");
                throw;
            }
        }

        /// <summary>Backup folder + metadata + zip for sending to a client to reproduce issues on a developer laptop.</summary>
        public static SupportPackInfo CreateSupportPack(string clientLabel)
        {
            // Example: "City Store #2" becomes "city_store_2", giving a pack named
            // support_city_store_2_ followed by the yyyyMMdd_HHmmss time.
            var safeLabel = SanitizeSupportName(clientLabel);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var packName = $"support_{safeLabel}_{timestamp}";
            var root = GetSupportPackDirectory();
            var packDir = Path.Combine(root, packName);
            Directory.CreateDirectory(packDir);

            // The backup is written with the pack name as label and the support-pack folder as
            // root, which resolves to the same folder as packDir. If the returned folder path
            // differs from packDir and exists, it is used for the README and zip instead.
            var backup = CreateFullBackup(packName, root);
            if (!string.Equals(backup.FilePath, packDir, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(backup.FilePath))
                packDir = backup.FilePath;

            var settings = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
            var readme = BuildSupportReadme(clientLabel, settings.Database ?? "obtavex", packDir);
            File.WriteAllText(Path.Combine(packDir, "SUPPORT_README.txt"), readme);

            // The zip lies beside the folder with the same name plus .zip. An older zip is deleted
            // first because ZipFile.CreateFromDirectory throws when the target file exists.
            // includeBaseDirectory keeps the folder name as the top entry inside the zip.
            var zipPath = packDir + ".zip";
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            ZipFile.CreateFromDirectory(packDir, zipPath, CompressionLevel.Optimal, includeBaseDirectory: true);

            return new SupportPackInfo
            {
                FolderPath = packDir,
                ZipPath = zipPath,
                ClientLabel = clientLabel.Trim(),
                DatabaseName = settings.Database ?? "obtavex",
                CreatedDate = DateTime.Now
            };
        }

        /// <summary>
        /// Support packs live under the application data folder, apart from the default Backups
        /// root, so CleanupOldBackups on the default root never removes them.
        /// </summary>
        public static string GetSupportPackDirectory()
        {
            var dir = Path.Combine(AppPaths.GetApplicationDataDirectory(), "SupportPacks");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Create an empty PostgreSQL database using the admin connection settings.</summary>
        public static void EnsureDatabaseExists(string databaseName)
        {
            // Rules: not blank, at most 63 characters after trimming, first character a letter or
            // underscore, then only letters, digits or underscores.
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new ArgumentException("Database name is required.", nameof(databaseName));

            var name = databaseName.Trim();
            if (!IsSafePostgresIdentifier(name))
                throw new InvalidOperationException(
                    "Database name may only contain letters, digits, and underscore, and must start with a letter.");

            // Uses the admin connection string, since the target database may not exist yet and so
            // cannot be connected to.
            using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetAdminConnectionString());
            connection.Open();
            using (var check = connection.CreateCommand())
            {
                // The existence check is parameterised; an existing database makes the method
                // return without changes.
                check.CommandText = "SELECT 1 FROM pg_database WHERE datname = @name";
                check.Parameters.AddWithValue("name", name);
                if (check.ExecuteScalar() != null)
                    return;
            }

            using var create = connection.CreateCommand();
            // CREATE DATABASE cannot take a parameter, so the name goes into the SQL text, limited
            // by the identifier check above. The double quotes keep its letter case, so "Store1"
            // and "store1" are different databases.
            create.CommandText = $"CREATE DATABASE \"{name}\"";
            create.ExecuteNonQuery();
        }

        public static void CleanupOldBackups(int maxBackups = 30, string? backupRootDirectory = null)
        {
            // A zero or negative limit turns cleanup off instead of deleting everything.
            if (maxBackups <= 0) return;
            var backups = ListBackupInfos(backupRootDirectory);
            // The list is newest first, so skipping maxBackups keeps the newest ones. For example,
            // with 32 folders and the default 30, the two oldest are deleted. Pre-restore folders
            // in the same root count toward the limit.
            foreach (var old in backups.Skip(maxBackups))
            {
                try
                {
                    // A folder that fails to delete is skipped silently, and the remaining ones
                    // are still tried.
                    if (Directory.Exists(old.FilePath))
                        Directory.Delete(old.FilePath, recursive: true);
                }
                catch { /* best effort */ }
            }
        }

        public static string ResolveBackupDirectory(string? backupRootDirectory = null)
        {
            // Blank input means the Backups folder under application data.
            if (string.IsNullOrWhiteSpace(backupRootDirectory))
                return Path.Combine(AppPaths.GetApplicationDataDirectory(), "Backups");

            // Environment variables such as %NAME% are expanded first, and a relative result is
            // taken from the application root. For example, "Backups\Daily" becomes <app
            // root>\Backups\Daily, normalised to a full path.
            var expanded = Environment.ExpandEnvironmentVariables(backupRootDirectory.Trim());
            return Path.GetFullPath(Path.IsPathRooted(expanded)
                ? expanded
                : Path.Combine(AppPaths.GetApplicationRootDirectory(), expanded));
        }

        /// <summary>
        /// For a folder only the .backup files are summed; for a file its length is used. Any
        /// error, such as a missing path, yields "Unknown".
        /// </summary>
        public static string GetBackupSize(string backupPath)
        {
            try
            {
                if (Directory.Exists(backupPath))
                {
                    var size = Directory.GetFiles(backupPath, "*.backup").Sum(f => new FileInfo(f).Length);
                    return FormatSize(size);
                }
                return FormatSize(new FileInfo(backupPath).Length);
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Copies appsettings.json and, recursively, the Config folder into client_settings inside
        /// the backup, overwriting existing copies. Any failure is logged and swallowed, so a
        /// missing or locked settings file never fails the backup itself.
        /// </summary>
        private static void CopyClientSettingsSnapshot(string backupDir)
        {
            try
            {
                var settingsDir = Path.Combine(backupDir, "client_settings");
                Directory.CreateDirectory(settingsDir);

                var appSettings = AppPaths.GetApplicationSettingsFile();
                if (File.Exists(appSettings))
                    File.Copy(appSettings, Path.Combine(settingsDir, "appsettings.json"), true);

                var configDir = Path.Combine(settingsDir, "Config");
                if (Directory.Exists(AppPaths.GetApplicationConfigDirectory()))
                    CopyDirectory(AppPaths.GetApplicationConfigDirectory(), configDir);
            }
            catch (Exception ex)
            {
                LogError($"Could not copy client settings into backup: {ex.Message}");
            }
        }

        /// <summary>
        /// Depth-first copy that overwrites files of the same name and keeps the subfolder layout.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(sourceDir))
                CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Connects to the target database itself, so current_database() names that database, and
        /// pg_backend_pid() keeps this session off the kill list.
        /// </summary>
        private static void TerminateOtherConnections(NpgsqlConnectionStringBuilder builder)
        {
            using var conn = new NpgsqlConnection(builder.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT pg_terminate_backend(pid)
                FROM pg_stat_activity
                WHERE datname = current_database()
                  AND pid <> pg_backend_pid();
                """;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds arguments for a custom-format (-F c) dump, the format pg_restore and this class's
        /// .backup checks expect. --no-owner and --no-acl leave out ownership and grant statements
        /// so the dump can be restored under a different role. Host, user and database fall back to
        /// localhost, postgres and obtavex when missing.
        /// </summary>
        private static string BuildDumpArguments(NpgsqlConnectionStringBuilder builder, string outputFile)
        {
            var args = new System.Text.StringBuilder();
            args.Append($"-h {Quote(builder.Host ?? "localhost")} ");
            args.Append($"-p {builder.Port} ");
            args.Append($"-U {Quote(builder.Username ?? "postgres")} ");
            args.Append($"-d {Quote(builder.Database ?? "obtavex")} ");
            args.Append("-F c ");
            args.Append($"-f {Quote(outputFile)} ");
            args.Append("--no-owner --no-acl");
            return args.ToString();
        }

        /// <summary>
        /// Uses the same connection arguments as the custom dump, but -F p writes a plain SQL
        /// script that psql can replay.
        /// </summary>
        private static string BuildPlainSqlDumpArguments(NpgsqlConnectionStringBuilder builder, string outputFile)
        {
            var args = new System.Text.StringBuilder();
            args.Append($"-h {Quote(builder.Host ?? "localhost")} ");
            args.Append($"-p {builder.Port} ");
            args.Append($"-U {Quote(builder.Username ?? "postgres")} ");
            args.Append($"-d {Quote(builder.Database ?? "obtavex")} ");
            args.Append("-F p ");
            args.Append("--no-owner --no-acl ");
            args.Append($"-f {Quote(outputFile)}");
            return args.ToString();
        }

        /// <summary>
        /// --clean drops each object before recreating it, and --if-exists stops errors for objects
        /// not yet present, as in a freshly created target database. pg_restore detects the custom
        /// format itself, so no -F is given.
        /// </summary>
        private static string BuildRestoreArguments(NpgsqlConnectionStringBuilder builder, string dumpFile)
        {
            var args = new System.Text.StringBuilder();
            args.Append($"-h {Quote(builder.Host ?? "localhost")} ");
            args.Append($"-p {builder.Port} ");
            args.Append($"-U {Quote(builder.Username ?? "postgres")} ");
            args.Append($"-d {Quote(builder.Database ?? "obtavex")} ");
            args.Append("--clean --if-exists ");
            args.Append(Quote(dumpFile));
            return args.ToString();
        }

        /// <summary>
        /// Wraps RunPgToolCapture and turns a non-zero exit code into an exception carrying both
        /// stderr and stdout.
        /// </summary>
        private static void RunPgTool(string executable, string arguments, string? password, string toolName)
        {
            var (exitCode, stdout, stderr) = RunPgToolCapture(executable, arguments, password, toolName);
            if (exitCode != 0)
            {
                throw new InvalidOperationException(
                    $"{toolName} failed (exit {exitCode}).\n{stderr}\n{stdout}\n\n" +
                    $"Ensure PostgreSQL client tools are installed and available in PATH.");
            }
        }

        /// <summary>
        /// Runs the tool without a shell or window, with both output streams redirected, and
        /// returns the exit code with the full text of each stream.
        /// </summary>
        public static (int exitCode, string stdout, string stderr) RunPgToolCapture(
            string executable,
            string arguments,
            string? password,
            string toolName)
        {
            var psi = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? AppPaths.GetApplicationRootDirectory(),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // pg_dump and pg_restore read the password from PGPASSWORD, which avoids an
            // interactive prompt that would hang the hidden process. Nothing is set when no
            // password is given.
            if (!string.IsNullOrEmpty(password))
                psi.Environment["PGPASSWORD"] = password;

            using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {toolName}.");
            // Both streams are drained in parallel before WaitForExit. Reading them one after
            // another, or waiting first, can deadlock once the tool fills a pipe buffer the parent
            // is not reading.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            process.WaitForExit();

            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();
            return (process.ExitCode, stdout, stderr);
        }

        /// <summary>
        /// Passes Windows file names; LocatePostgreSqlTool strips the .exe suffix on other systems.
        /// </summary>
        private static string FindPgDumpExecutable() => FindPostgreSqlTool("pg_dump.exe");

        private static string FindPgRestoreExecutable() => FindPostgreSqlTool("pg_restore.exe");

        /// <summary>
        /// PostgreSQL client tools are optional for normal application startup.
        /// Use this for login/status checks; <see cref="FindPostgreSqlTool"/> is still enforced for backup/restore operations.
        /// </summary>
        public static string? LocateOptionalPgTool(string toolFileName) => LocatePostgreSqlTool(toolFileName);

        /// <summary>
        /// Runs the same search as LocateOptionalPgTool, but a miss becomes FileNotFoundException
        /// instead of null.
        /// </summary>
        private static string FindPostgreSqlTool(string toolFileName)
            => LocatePostgreSqlTool(toolFileName)
               ?? throw new FileNotFoundException(
                   $"PostgreSQL client tool '{toolFileName}' was not found. Repair or upgrade ObtaVex so its bundled PostgreSQL tools are installed, or install PostgreSQL command-line tools on this computer. You can also set PHARMA_POSTGRES_BIN to the PostgreSQL bin folder.");

        /// <summary>
        /// Returns the full path from the first candidate directory that holds the tool, or null
        /// when none does.
        /// </summary>
        private static string? LocatePostgreSqlTool(string toolFileName)
        {
            var candidates = new List<string>();
            // Off Windows the tools carry no .exe suffix.
            if (!OperatingSystem.IsWindows())
                toolFileName = Path.GetFileNameWithoutExtension(toolFileName);

            // Surrounding quotes and spaces are stripped and variables expanded, so a quoted value
            // like "%NAME%\bin" still resolves.
            var envOverride = Environment.GetEnvironmentVariable("PHARMA_POSTGRES_BIN");
            if (!string.IsNullOrWhiteSpace(envOverride))
                candidates.Add(Environment.ExpandEnvironmentVariables(envOverride.Trim().Trim('"')));

            var root = AppPaths.GetApplicationRootDirectory();
            candidates.Add(Path.Combine(root, "PostgreSQL", "bin"));
            candidates.Add(Path.Combine(root, "Tools", "PostgreSQL", "bin"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "PostgreSQL", "bin"));

            // Scans the Program Files folders for a PostgreSQL folder, plus /usr/lib/postgresql
            // off Windows; blank special-folder paths and case-insensitive duplicates are dropped.
            foreach (var baseDir in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         OperatingSystem.IsWindows() ? null : "/usr/lib"
                     }.Where(path => !string.IsNullOrWhiteSpace(path))
                      .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var postgresRoot = Path.Combine(baseDir!, OperatingSystem.IsWindows() ? "PostgreSQL" : "postgresql");
                try
                {
                    if (!Directory.Exists(postgresRoot))
                        continue;

                    // Version subfolders are tried highest major version first, then by name
                    // descending. For example, folders 9.6, 15 and 16 are tried as 16, 15, 9.6.
                    candidates.AddRange(Directory.GetDirectories(postgresRoot)
                        .OrderByDescending(GetPostgreSqlMajorVersion)
                        .ThenByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                        .Select(path => Path.Combine(path, "bin")));
                }
                catch
                {
                    // Continue checking other install locations.
                }
            }

            // PATH is searched last, split on the platform's separator, with stray quotes and
            // spaces removed from each entry.
            var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            candidates.AddRange(pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => dir.Trim().Trim('"')));

            // Earlier entries win: the PHARMA_POSTGRES_BIN override, then bundled folders, then
            // Program Files (or /usr/lib/postgresql) installs, then PATH; duplicates are checked once.
            foreach (var dir in candidates.Where(dir => !string.IsNullOrWhiteSpace(dir)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // A malformed entry that makes Path.Combine throw is skipped instead of ending
                    // the search.
                    var path = Path.Combine(dir, toolFileName);
                    if (File.Exists(path))
                        return path;
                }
                catch
                {
                    // Keep scanning other candidate locations.
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the leading number of a folder name: "16" gives 16, "9.6" gives 9, "15-beta" gives
        /// 15. A name without a leading number gives 0, so it sorts last.
        /// </summary>
        private static int GetPostgreSqlMajorVersion(string installDirectory)
        {
            var folderName = Path.GetFileName(installDirectory);
            var firstPart = folderName.Split('.', '-', '_').FirstOrDefault();
            return int.TryParse(firstPart, out var version) ? version : 0;
        }

        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner quotes, so a path such as
        /// C:\My Backups\x.backup stays one argument despite the space.
        /// </summary>
        private static string Quote(string value) => $"\"{value.Replace("\"", "\\\"")}\"";

        /// <summary>
        /// Example: 500 gives "500 B", 1536 gives "1 KB" because the division is integer, and
        /// 3,145,728 gives "3.00 MB". N0 and N2 follow the current culture's number format.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024:N0} KB";
            return $"{bytes / (1024.0 * 1024.0):N2} MB";
        }

        /// <summary>
        /// Appends one timestamped line to error.log in the application root. Write failures are
        /// swallowed so logging never breaks a backup or replaces the original error.
        /// </summary>
        private static void LogError(string message)
        {
            try
            {
                var logPath = Path.Combine(AppPaths.GetApplicationRootDirectory(), "error.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] BACKUP: {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Keeps letters and digits from any alphabet and turns everything else into underscores.
        /// It then trims and collapses runs of underscores and lowercases the result; a blank or
        /// all-symbol label becomes "client".
        /// </summary>
        private static string SanitizeSupportName(string clientLabel)
        {
            var raw = string.IsNullOrWhiteSpace(clientLabel) ? "client" : clientLabel.Trim();
            var chars = raw.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            var cleaned = new string(chars).Trim('_');
            while (cleaned.Contains("__", StringComparison.Ordinal))
                cleaned = cleaned.Replace("__", "_", StringComparison.Ordinal);
            return string.IsNullOrWhiteSpace(cleaned) ? "client" : cleaned.ToLowerInvariant();
        }

        /// <summary>
        /// PostgreSQL truncates identifiers beyond 63 characters, so longer names are rejected
        /// rather than silently shortened.
        /// </summary>
        private static bool IsSafePostgresIdentifier(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 63) return false;
            if (!char.IsLetter(name[0]) && name[0] != '_') return false;
            return name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        private static string BuildSupportReadme(string clientLabel, string sourceDatabase, string packDir)
        {
            // The suggested database name is cut to the same 63-character limit that
            // EnsureDatabaseExists enforces, so the README never suggests a name that method would
            // reject for length.
            var targetDb = $"pt_support_{SanitizeSupportName(clientLabel)}";
            if (targetDb.Length > 63) targetDb = targetDb[..63];
            return $"""
                ObtaVex SUPPORT PACK
                ========================
                Client     : {clientLabel}
                Created    : {DateTime.Now:yyyy-MM-dd HH:mm:ss}
                Source DB  : {sourceDatabase}
                Pack folder: {packDir}

                Purpose
                -------
                Bring this client's live data to a developer laptop to reproduce bugs / check requests.

                On developer laptop (recommended — keeps your own DB untouched)
                ----------------------------------------------------------------
                1. Copy this folder or the .zip next to it onto the laptop.
                2. Close ObtaVex on the laptop.
                3. Run:
                     ObtaVex.DatabaseTool.exe support-restore --path "FOLDER_OR_ZIP_PATH" --database {targetDb}
                   (Or Database Tool GUI → Support Restore… and enter database {targetDb})
                4. Edit laptop appsettings.json ConnectionStrings.ObtaVex Database= to:
                     {targetDb}
                5. Start ObtaVex and test.
                6. When finished, switch Database= back to your normal DB name.

                Alternative (replaces current laptop database)
                ----------------------------------------------
                  ObtaVex.DatabaseTool.exe restore --path "FOLDER_PATH"
                A pre-restore backup of the laptop DB is created first.

                Notes
                -----
                - This is a PostgreSQL dump, not a copy-paste of the app folder alone.
                - Config snapshot (if present) is under client_settings\.
                """;
        }
    }

    /// <summary>
    /// Describes one support pack as returned by CreateSupportPack: folder and zip paths, the
    /// trimmed client label, the source database name and creation time.
    /// </summary>
    public sealed class SupportPackInfo
    {
        public string FolderPath { get; set; } = string.Empty;
        public string ZipPath { get; set; } = string.Empty;
        public string ClientLabel { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>
    /// Filled by VerifyBackup with what was checked, the pg_restore exit code and listing, and any
    /// messages, and renders them as text.
    /// </summary>
    public sealed class BackupVerificationResult
    {
        public string BackupPath { get; set; } = string.Empty;
        public string DumpFile { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string Manifest { get; set; } = string.Empty;
        public int ToolExitCode { get; set; }
        public bool IsValid { get; set; }
        public List<string> Warnings { get; set; } = new();
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Builds a text report. Dump path and size appear only when set, warnings and errors only
        /// when present, and the archive listing is cut to its first 25 non-empty lines.
        /// </summary>
        public string ToReport()
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("=== Backup Verification ===");
            report.AppendLine($"Backup path : {BackupPath}");
            if (!string.IsNullOrWhiteSpace(DumpFile))
                report.AppendLine($"Dump file   : {DumpFile}");
            if (SizeBytes > 0)
                report.AppendLine($"Size        : {BackupService.FormatSize(SizeBytes)}");
            report.AppendLine($"Result      : {(IsValid ? "VALID" : "INVALID / ATTENTION NEEDED")}");
            report.AppendLine($"Tool exit   : {ToolExitCode}");
            if (Warnings.Count > 0)
            {
                report.AppendLine();
                report.AppendLine("Warnings:");
                foreach (var warning in Warnings)
                    report.AppendLine($"  ! {warning}");
            }
            if (Errors.Count > 0)
            {
                report.AppendLine();
                report.AppendLine("Errors:");
                foreach (var error in Errors)
                    report.AppendLine($"  X {error}");
            }
            if (!string.IsNullOrWhiteSpace(Manifest))
            {
                var preview = Manifest.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Take(25)
                    .ToArray();
                report.AppendLine();
                report.AppendLine($"Archive contents preview ({preview.Length} line(s)):");
                foreach (var line in preview)
                    report.AppendLine($"  {line}");
            }
            // TrimEnd drops the trailing newline left by the last AppendLine.
            return report.ToString().TrimEnd();
        }
    }
}
