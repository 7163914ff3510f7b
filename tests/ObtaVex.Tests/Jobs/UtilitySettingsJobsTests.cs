using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Updates;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Utilities that keep settings, notes and files (jobs.md, part 003): saved, then read back.</summary>
[Collection("PostgreSQL")]
public sealed class UtilitySettingsJobsTests
{
    private readonly IServiceProvider _services;

    public UtilitySettingsJobsTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: Notes (a note is added, edited and deleted; the restarted program reads each change from its file),
    // CalendarReminder (a reminder is listed on its date and as upcoming, and is marked complete).
    [Fact]
    public async Task NotesAndReminders_AreReadBackFromTheirFiles()
    {
        var notes = _services.GetRequiredService<NotesService>();
        var note = notes.AddNote("Jobs note", "Order more ORS");
        notes.UpdateNote(note.Id, "Jobs note", "Order 20 ORS");
        Assert.Equal("Order 20 ORS", (await JobServices.Restart().GetRequiredService<NotesService>().GetNotesAsync()).Single(n => n.Id == note.Id).Content);
        notes.DeleteNote(note.Id);
        Assert.DoesNotContain(await JobServices.Restart().GetRequiredService<NotesService>().GetNotesAsync(), n => n.Id == note.Id);

        var reminders = _services.GetRequiredService<ReminderService>();
        var title = "Pay GST " + Guid.NewGuid().ToString("N")[..6];
        var day = DateTime.Today.AddDays(3);
        reminders.AddReminder(title, "GSTR-3B", day, new TimeSpan(10, 0, 0));
        var read = JobServices.Restart().GetRequiredService<ReminderService>();
        var saved = Assert.Single(await read.GetRemindersAsync(day), r => r.Title == title);
        Assert.Contains(await read.GetUpcomingRemindersAsync(7), r => r.Id == saved.Id);
        reminders.MarkComplete(saved.Id);
        read = JobServices.Restart().GetRequiredService<ReminderService>();
        Assert.True((await read.GetRemindersAsync(day)).Single(r => r.Id == saved.Id).IsCompleted);
        Assert.DoesNotContain(await read.GetUpcomingRemindersAsync(7), r => r.Id == saved.Id);
    }

    // Jobs: MainToolbarSettings (a relabelled toolbar item), ReportPrinterSettings (printer and copies,
    // copies held to 99; the restarted program reads them), TransactionEntryFieldSettings (an entry screen's
    // option): each saved and loaded back.
    [Fact]
    public void ToolbarPrinterAndEntrySettings_AreSavedAndLoadedBack()
    {
        var toolbar = MainToolbarConfigService.Load();
        toolbar.Items[0].Label = "Jobs Toolbar";
        MainToolbarConfigService.Save(toolbar);
        Assert.Equal("Jobs Toolbar", MainToolbarConfigService.Load().Items[0].Label);

        _services.GetRequiredService<IReportPrinterSettingsService>().SaveSettings(new ReportPrinterSettings { DefaultPrinterName = " Jobs Printer ", Copies = 150 });
        var printer = JobServices.Restart().GetRequiredService<IReportPrinterSettingsService>().GetSettings();
        Assert.Equal(("Jobs Printer", 99), (printer.DefaultPrinterName, printer.Copies));

        var entry = TransactionEntrySettingsService.GetSettings("PurchaseOrder");
        var original = entry.PromptAdjustPendingDebitNotes;
        entry.PromptAdjustPendingDebitNotes = !original;
        TransactionEntrySettingsService.SaveSettings("PurchaseOrder", entry);
        TransactionEntrySettingsService.Reload("PurchaseOrder");
        var reloaded = TransactionEntrySettingsService.GetSettings("PurchaseOrder");
        Assert.Equal(!original, reloaded.PromptAdjustPendingDebitNotes);
        reloaded.PromptAdjustPendingDebitNotes = original;
        TransactionEntrySettingsService.SaveSettings("PurchaseOrder", reloaded);
    }

    // Jobs: ExportClientSettings (the settings files are copied to a folder), ImportClientSettings (the
    // exported copy is brought back over a later change; a folder without settings is refused).
    [Fact]
    public void ClientSettings_ExportThenImportRestoresTheExportedCopy()
    {
        var folder = Directory.CreateTempSubdirectory("obtavex-settings-").FullName;
        var toolbar = MainToolbarConfigService.Load();
        toolbar.Items[0].Label = "Exported label";
        MainToolbarConfigService.Save(toolbar);

        var exported = ClientSettingsService.ExportToFolder(folder);
        Assert.Contains(exported, f => Path.GetFileName(f) == Path.GetFileName(MainToolbarConfigService.GetConfigPath()));
        toolbar.Items[0].Label = "Changed later";
        MainToolbarConfigService.Save(toolbar);

        ClientSettingsService.ImportFromFolder(folder);
        Assert.Equal("Exported label", MainToolbarConfigService.Load().Items[0].Label);
        Assert.Throws<InvalidOperationException>(() => ClientSettingsService.ImportFromFolder(Directory.CreateTempSubdirectory().FullName));
        Directory.Delete(folder, recursive: true);
    }

    // Jobs: Settings (theme font and menu colour saved to the database and loaded by the restarted program),
    // MenuVisibilitySettings (the trade-mode defaults hide the retail documents; the admin may not change them;
    // a SuperAdmin's save with nothing hidden shows every entry, after which the defaults can be set again; a
    // save that hides entries takes the WPF menu's items, which do not load here).
    [Fact]
    public async Task SettingsAndMenuVisibility_SavedInTheDatabase()
    {
        var settings = _services.GetRequiredService<ISettingsService>();
        var (font, menu) = (settings.FontSize, settings.ThemeMenuColor);
        try
        {
            settings.FontSize = 15.5;
            settings.ThemeMenuColor = "#204060";
            settings.SaveSettings();
            var loaded = JobServices.Restart().GetRequiredService<ISettingsService>();
            loaded.LoadSettings();
            Assert.Equal(15.5, loaded.FontSize);
            Assert.Equal("#204060", loaded.ThemeMenuColor);
        }
        finally
        {
            (settings.FontSize, settings.ThemeMenuColor) = (font, menu);
            settings.SaveSettings();
        }

        await JobServices.SignInAsync(_services); // the admin, not SuperAdmin
        MenuVisibilityService.EnsureTradeDocumentDefaults(ClientBusinessMode.Wholesale);
        var hidden = MenuVisibilityService.LoadHiddenKeys();
        Assert.All(MenuVisibilityService.RetailDocumentKeys, key => Assert.Contains(key, hidden));
        var session = _services.GetRequiredService<UserSessionContext>();
        Assert.Throws<UnauthorizedAccessException>(() => MenuVisibilityService.SaveHiddenEntries(
            Array.Empty<MenuCatalogEntry>(), new HashSet<string>(), session));
        Assert.Equal(hidden, MenuVisibilityService.LoadHiddenKeys());

        await SignInSuperAdminAsync(_services, "jt_super_menu");
        MenuVisibilityService.SaveHiddenEntries(Array.Empty<MenuCatalogEntry>(), new HashSet<string>(), session);
        Assert.Empty(MenuVisibilityService.LoadHiddenKeys());
        MenuVisibilityService.EnsureTradeDocumentDefaults(ClientBusinessMode.Wholesale);
        Assert.Equal(hidden, MenuVisibilityService.LoadHiddenKeys());
        await JobServices.SignInAsync(_services);
    }

    /// <summary>A SuperAdmin (role 0) made in User Management, then signed in.</summary>
    internal static async Task SignInSuperAdminAsync(IServiceProvider services, string username)
    {
        await services.GetRequiredService<IUserManagementService>().CreateUserAsync(username, "Super#2026", "", "Jobs SuperAdmin", 0);
        await JobServices.SignInAsync(services, username, "Super#2026");
    }

    // Jobs: CheckForUpdates (the update feed is a fixed HTTPS address that cannot be reached here: the steps
    // after the download are run: a listing not signed with the program's key is refused, and a release of
    // the installed version is not offered for install).
    [Fact]
    public void CheckForUpdates_UnsignedListingAndInstalledVersionAreRefused()
    {
        var release = new UpdateRelease { Version = "2.4.1", RequiresMaintenance = false };
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(release)));
        var forged = System.Text.Json.JsonSerializer.Serialize(new SignedRelease(payload, Convert.ToBase64String(new byte[256])));

        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(forged));
        Assert.Throws<InvalidOperationException>(() => UpdateProtocol.EnsureCanInstall(release, "2.4.1"));
    }

    // Jobs: StartBackgroundService, InstallShortcuts (off Windows, without the installed programs beside the
    // tests: the service host is not found and not started, and no shortcut is made; the missing program is
    // reported).
    [Fact]
    public void BackgroundServiceAndShortcuts_ReportTheMissingPrograms()
    {
        Assert.False(ServiceHostProcessLauncher.IsServiceHostRunning());
        Assert.False(ServiceHostProcessLauncher.TryStartServiceHost(silentIfMissing: true));
        Assert.Throws<FileNotFoundException>(() => ServiceHostProcessLauncher.TryStartServiceHost(silentIfMissing: false));

        var shortcuts = ShortcutInstallerService.InstallClientShortcuts();
        Assert.Empty(shortcuts.CreatedShortcuts);
        Assert.Contains(shortcuts.Errors, e => e.Contains("ObtaVex.exe"));
    }
}
