using Microsoft.Extensions.DependencyInjection;
using ObtaVex.LicensePortal.StandIn;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using ObtaVex.Tests.Jobs;
using Xunit;

namespace ObtaVex.Tests.Servers;

/// <summary>
/// The licence portal is reached through the address in Config/LicenseServer.json, which App reads when it builds
/// its container; its stand-in always refuses.
/// </summary>
[Collection("PostgreSQL")]
public sealed class LicensePortalTests
{
    public LicensePortalTests(BootstrappedDatabase database) => _ = database.Services;

    // Jobs: LicenseActivate (the portal's refusal reaches the user; the installation stays on its trial, unlicensed)
    [Fact]
    public async Task ActivateOnline_PortalRefuses_NothingIsLicensed()
    {
        using var portal = new LicensePortalStandIn();
        await WithPortalAddressAsync(portal.EndpointUrl, async services =>
        {
            var licenses = services.GetRequiredService<ILicenseManagementService>();
            var before = await licenses.GetLicenseSettingsAsync();

            var (success, message) = await licenses.ActivateOnlineAsync(" clt-401 ", "ANY-KEY-0001");

            Assert.False(success);
            Assert.Equal("Activation refused for client code 'CLT-401': this portal issues no licences.", message);
            var call = Assert.Single(portal.Requests);
            Assert.Equal("/v1/license/activate", call.Path);
            Assert.Equal("CLT-401", call.Body.GetProperty("clientCode").GetString());
            Assert.Equal(licenses.GetMachineId(), call.Body.GetProperty("machineId").GetString());

            var after = await licenses.GetLicenseSettingsAsync();
            Assert.Equal((false, true, before.ExpiresOn, before.LicenseKey, before.ClientCode),
                (after.IsOnlineActivation, after.IsTrial, after.ExpiresOn, after.LicenseKey, after.ClientCode));
            Assert.False((await licenses.GetLicenseStatusAsync()).IsOnlineActivation);
        });
    }

    // Jobs: LicenseActivate (a portal address that is not HTTPS is refused before anything is sent)
    [Fact]
    public async Task Activate_PlainHttpPortalAddress_IsNotCalled()
    {
        using var portal = new LicensePortalStandIn();
        await WithPortalAddressAsync(portal.EndpointUrl.Replace("https://", "http://"), async services =>
        {
            var (success, message) = await services.GetRequiredService<ILicenseManagementService>().ActivateOnlineAsync("CLT-402", "ANY-KEY-0002");

            Assert.False(success);
            Assert.Equal("Configure an HTTPS licence portal URL (Config/LicenseServer.json).", message);
            Assert.Empty(portal.Requests);
        });
    }

    // Jobs: ReportQuery (ReportQueryWindow's LicenseApiClient sends the query to the portal; the stand-in
    // refuses it and the refusal is what the user sees).
    [Fact]
    public async Task ReportQuery_IsSentToThePortalAndItsRefusalReturned()
    {
        using var portal = new LicensePortalStandIn();
        await WithPortalAddressAsync(portal.EndpointUrl, async services =>
        {
            var (ok, message) = await services.GetRequiredService<LicenseApiClient>().SubmitSupportQueryAsync(new SupportQuerySubmission
                { Kind = "Bug", Subject = "Jobs query", Details = "Stock report total", Username = "admin" });

            Assert.False(ok);
            Assert.Equal("Support query refused for client code '': this portal issues no licences.", message);
            var call = Assert.Single(portal.Requests);
            Assert.Equal("/v1/support/query", call.Path);
            Assert.Equal("Jobs query", call.Body.GetProperty("subject").GetString());
        });
    }

    /// <summary>Config/LicenseServer.json names the portal, then App's container is built again (a restart) for the test.</summary>
    private static async Task WithPortalAddressAsync(string endpointUrl, Func<IServiceProvider, Task> test)
    {
        var configFile = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "LicenseServer.json");
        var previous = File.Exists(configFile) ? File.ReadAllText(configFile) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        File.WriteAllText(configFile, $$"""{ "EndpointUrl": "{{endpointUrl}}" }""");
        try
        {
            await test(JobServices.Restart());
        }
        finally
        {
            if (previous == null)
                File.Delete(configFile);
            else
                File.WriteAllText(configFile, previous);
        }
    }
}
