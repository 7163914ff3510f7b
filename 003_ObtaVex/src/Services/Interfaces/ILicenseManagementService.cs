using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Trial, grace period, activation, online validation and per-machine session limits.
/// </summary>
public interface ILicenseManagementService
{
    /// <summary>
    /// Call EnsureInitializedAsync before any other member so that license settings exist.
    /// </summary>
    Task EnsureInitializedAsync();
    Task<LicenseStatus> GetLicenseStatusAsync();
    Task<LicenseSettings> GetLicenseSettingsAsync();
    /// <summary>
    /// Each extension returns a success flag, the new expiry and a message for the user instead of
    /// throwing.
    /// </summary>
    Task<(bool success, DateTime trialExpiryNew, string message)> ExtendTrialAsync();
    Task<(bool success, DateTime gracePeriodExpiryNew, string message)> ExtendGracePeriodAsync();
    Task<(bool success, DateTime licenseExpiryNew, string message)> ApplyVendorSecretExtensionAsync();
    Task<(bool success, string message)> ActivateOnlineAsync(string clientCode, string activationKey);
    Task<(bool success, string message)> ValidateOnlineAsync();
    Task<IReadOnlyList<DeliveryUsageSnapshot>> GetDeliveryUsageAsync();
    /// <summary>Periodic online validation. Returns message when a call was attempted.</summary>
    Task<(bool success, bool attempted, string message)> EnsurePeriodicOnlineValidationAsync();
    Task<(bool success, DateTime licenseExpiryNew, string message)> ApplyRenewalCodeAsync(string code);
    Task ActivateLicenseAsync(string clientName, string licenseKey, string edition);
    Task UpdateLicenseSettingsAsync(LicenseSettings settings);
    /// <summary>
    /// Login is checked against the user and the machine id, so session counts are kept per
    /// machine.
    /// </summary>
    Task<(bool canLogin, string message)> CanUserLoginAsync(int userId, string machineId);
    /// <summary>
    /// excludeMachineId leaves out the caller's own machine, so a re-login is not counted twice.
    /// </summary>
    Task<int> GetActiveSessionsCountAsync(string? excludeMachineId = null);
    /// <summary>Active login sessions — for admin diagnostics.</summary>
    Task<IReadOnlyList<LicenseActiveSessionInfo>> GetActiveLoginSessionsAsync();
    string GetMachineId();
    LicenseServerOptions GetServerOptions();
}
