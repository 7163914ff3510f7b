using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Resolves the firm whose data and print headers are active.
/// </summary>
public interface IFirmContextService
{
    string ActiveFirmSettingKey { get; }
    MainFirm GetActiveFirm();
    
    /// <summary>
    /// Returns the active firm details formatted for document printing headers.
    /// </summary>
    FirmPrintDetails GetPrintDetails();
    
    string GetActiveFirmGstin();
    void SetActiveFirm(int firmId);
    /// <summary>
    /// InvalidateCache must be called after the firm record changes so cached details are reloaded.
    /// </summary>
    void EnsureActiveFirmConfigured();
    void InvalidateCache();
}
