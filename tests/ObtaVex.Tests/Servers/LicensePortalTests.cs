using Microsoft.Extensions.DependencyInjection;
using ObtaVex.LicensePortal.StandIn;
using ObtaVex.Services;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Servers;

/// <summary>The licence portal is reached through the address in Config/LicenseServer.json; its stand-in always refuses.</summary>
[Collection("PostgreSQL")]
public sealed class LicensePortalTests
{
    private readonly IServiceProvider _services;

    public LicensePortalTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: LicenseActivate (the portal's refusal reaches the user; the installation stays on its trial, unlicensed)
    [Fact]
    public async Task ActivateOnline_PortalRefuses_NothingIsLicensed()
    {
        using var portal = new LicensePortalStandIn();
        var configFile = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "LicenseServer.json");
        var previous = File.Exists(configFile) ? File.ReadAllText(configFile) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        File.WriteAllText(configFile, $$"""{ "EndpointUrl": "{{portal.EndpointUrl}}" }""");
        try
        {
            // The screen's service, joined as App joins it, with the options its settings file gives.
            var options = LicenseServerOptions.Load();
            var licenses = ActivatorUtilities.CreateInstance<LicenseManagementService>(_services, new LicenseApiClient(options), options);
            var before = await licenses.GetLicenseSettingsAsync();

            var (success, message) = await licenses.ActivateOnlineAsync(" clt-401 ", "ANY-KEY-0001");

            Assert.False(success);
            Assert.Equal("Activation refused for client code 'CLT-401': this portal issues no licences.", message);
            var call = Assert.Single(portal.Requests);
            Assert.Equal("/v1/license/activate", call.Path);
            Assert.Equal("CLT-401", call.Body.GetProperty("clientCode").GetString());
            Assert.Equal(licenses.GetMachineId(), call.Body.GetProperty("machineId").GetString());

            var after = await licenses.GetLicenseSettingsAsync();
            Assert.False(after.IsOnlineActivation);
            Assert.Equal(before.IsTrial, after.IsTrial);
            Assert.Equal(before.ExpiresOn, after.ExpiresOn);
            Assert.Equal(before.LicenseKey, after.LicenseKey);
            Assert.Equal(before.ClientCode, after.ClientCode);
            var status = await licenses.GetLicenseStatusAsync();
            Assert.False(status.IsOnlineActivation);
        }
        finally
        {
            if (previous == null)
                File.Delete(configFile);
            else
                File.WriteAllText(configFile, previous);
        }
    }

    // Jobs: LicenseActivate (a portal address that is not HTTPS is refused before anything is sent)
    [Fact]
    public async Task Activate_PlainHttpPortalAddress_IsNotCalled()
    {
        using var portal = new LicensePortalStandIn();
        var client = new LicenseApiClient(new LicenseServerOptions { EndpointUrl = portal.EndpointUrl.Replace("https://", "http://") });

        var (ok, message, payload) = await client.ActivateAsync("CLT-402", "ANY-KEY-0002", "machine", []);

        Assert.False(ok);
        Assert.Null(payload);
        Assert.Equal("Configure an HTTPS licence portal URL (Config/LicenseServer.json).", message);
        Assert.Empty(portal.Requests);
    }
}
