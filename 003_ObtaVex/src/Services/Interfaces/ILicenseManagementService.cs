/*
 * Declares licence operations: initialisation, status and settings reads, trial, grace and renewal
 * extensions, online activation and validation, and login and session checks tied to a machine id.
 * Most actions return a tuple carrying a Success or Allowed flag and a message, and extensions
 * also return the new expiry or grace end date.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

public interface ILicenseManagementService
{
    Task EnsureInitializedAsync();
    Task<LicenseStatus> GetLicenseStatusAsync();
    Task<LicenseSettings> GetLicenseSettingsAsync();
    Task<(bool Success, DateTime NewExpiry, string Message)> ExtendTrialAsync();
    Task<(bool Success, DateTime NewGraceEnd, string Message)> ExtendGracePeriodAsync();
    Task<(bool Success, DateTime NewExpiry, string Message)> ApplyVendorSecretExtensionAsync();
    Task<(bool Success, string Message)> ActivateOnlineAsync(string clientCode, string activationKey);
    Task<(bool Success, string Message)> ValidateOnlineAsync();
    Task<IReadOnlyList<DeliveryUsageSnapshot>> GetDeliveryUsageAsync();
    /// <summary>Periodic online validation. Returns message when a call was attempted.</summary>
    Task<(bool Attempted, bool Valid, string Message)> EnsurePeriodicOnlineValidationAsync();
    Task<(bool Success, DateTime NewExpiry, string Message)> ApplyRenewalCodeAsync(string code);
    Task ActivateLicenseAsync(string clientName, string licenseKey, string edition);
    Task UpdateLicenseSettingsAsync(LicenseSettings settings);
    /// <summary>
    /// machineId is nullable; the decision and its reason come back in the Allowed flag and
    /// Message.
    /// </summary>
    Task<(bool Allowed, string Message)> CanUserLoginAsync(int userId, string? machineId);
    /// <summary>
    /// excludeMachineId lets a caller leave one machine out of the session count.
    /// </summary>
    Task<int> GetActiveSessionsCountAsync(string? excludeMachineId = null);
    /// <summary>Active login sessions — for admin diagnostics.</summary>
    Task<IReadOnlyList<LicenseActiveSessionInfo>> GetActiveLoginSessionsAsync();
    string GetMachineId();
    LicenseServerOptions GetServerOptions();
}
