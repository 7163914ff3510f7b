using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.LicensePortal.StandIn;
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

    // Jobs: Notes (a note is added, edited and deleted; a new NotesService reads each change from its file),
    // CalendarReminder (a reminder is listed on its date and as upcoming, and is marked complete).
    [Fact]
    public async Task NotesAndReminders_AreReadBackFromTheirFiles()
    {
        var note = new NotesService().AddNote("Jobs note", "Order more ORS");
        new NotesService().UpdateNote(note.Id, "Jobs note", "Order 20 ORS");
        Assert.Equal("Order 20 ORS", (await new NotesService().GetNotesAsync()).Single(n => n.Id == note.Id).Content);
        new NotesService().DeleteNote(note.Id);
        Assert.DoesNotContain(await new NotesService().GetNotesAsync(), n => n.Id == note.Id);

        var title = "Pay GST " + Guid.NewGuid().ToString("N")[..6];
        var day = DateTime.Today.AddDays(3);
        new ReminderService().AddReminder(title, "GSTR-3B", day, new TimeSpan(10, 0, 0));
        var saved = Assert.Single(await new ReminderService().GetRemindersAsync(day), r => r.Title == title);
        Assert.Contains(await new ReminderService().GetUpcomingRemindersAsync(7), r => r.Id == saved.Id);
        new ReminderService().MarkComplete(saved.Id);
        Assert.True((await new ReminderService().GetRemindersAsync(day)).Single(r => r.Id == saved.Id).IsCompleted);
        Assert.DoesNotContain(await new ReminderService().GetUpcomingRemindersAsync(7), r => r.Id == saved.Id);
    }

    // Jobs: MainToolbarSettings (a relabelled toolbar item), ReportPrinterSettings (printer and copies,
    // copies held to 99), TransactionEntryFieldSettings (an entry screen's option): each saved and loaded back.
    [Fact]
    public void ToolbarPrinterAndEntrySettings_AreSavedAndLoadedBack()
    {
        var toolbar = MainToolbarConfigService.Load();
        toolbar.Items[0].Label = "Jobs Toolbar";
        MainToolbarConfigService.Save(toolbar);
        Assert.Equal("Jobs Toolbar", MainToolbarConfigService.Load().Items[0].Label);

        new ReportPrinterSettingsService().SaveSettings(new ReportPrinterSettings { DefaultPrinterName = " Jobs Printer ", Copies = 150 });
        var printer = new ReportPrinterSettingsService().GetSettings();
        Assert.Equal("Jobs Printer", printer.DefaultPrinterName);
        Assert.Equal(99, printer.Copies);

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

    // Jobs: Settings (theme font and menu colour saved to the database and loaded by a new SettingsService),
    // MenuVisibilitySettings (the trade-mode defaults hide the retail documents; only SuperAdmin may change them).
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
            var loaded = new SettingsService(_services.GetRequiredService<IDatabaseManager>());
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
        Assert.Throws<UnauthorizedAccessException>(() => MenuVisibilityService.SaveHiddenEntries(
            Array.Empty<MenuCatalogEntry>(), new HashSet<string>(), _services.GetRequiredService<UserSessionContext>()));
        Assert.Equal(hidden, MenuVisibilityService.LoadHiddenKeys());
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

    // Jobs: ReportQuery (the support query goes to the portal at the address the licence server settings give;
    // the stand-in portal refuses it and the refusal is what the user sees).
    [Fact]
    public async Task ReportQuery_IsSentToThePortalAndItsRefusalReturned()
    {
        using var portal = new LicensePortalStandIn();
        var api = new LicenseApiClient(new LicenseServerOptions { EndpointUrl = portal.EndpointUrl });

        var (ok, message) = await api.SubmitSupportQueryAsync(new SupportQuerySubmission
            { Kind = "Bug", Subject = "Jobs query", Details = "Stock report total", Username = "admin" });

        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        var call = Assert.Single(portal.Requests);
        Assert.Equal("/v1/support/query", call.Path);
        Assert.Equal("Jobs query", call.Body.GetProperty("subject").GetString());
    }

    // Jobs: StartBackgroundService, InstallShortcuts (off Windows, without the installed programs beside the
    // tests: the service host is not found and not started, and no shortcut is made; the missing program is
    // reported).
    [Fact]
    public void BackgroundServiceAndShortcuts_ReportTheMissingPrograms()
    {
        if (!ServiceHostProcessLauncher.IsServiceHostRunning()) // a ServiceHost test in this process may hold its instance
        {
            Assert.False(ServiceHostProcessLauncher.TryStartServiceHost(silentIfMissing: true));
            Assert.Throws<FileNotFoundException>(() => ServiceHostProcessLauncher.TryStartServiceHost(silentIfMissing: false));
        }

        var shortcuts = ShortcutInstallerService.InstallClientShortcuts();
        Assert.Empty(shortcuts.CreatedShortcuts);
        Assert.Contains(shortcuts.Errors, e => e.Contains("ObtaVex.exe"));
    }
}
