namespace ObtaVex.Services.Reporting;

/// <summary>
/// Central controller for WhatsApp visibility and sends.
/// Desktop build enables the feature when <c>WhatsAppOptions</c> (utilities.json) is present and Enabled.
/// </summary>
public interface IWhatsAppFeatureGate
{
    /// <summary>
    /// Check this before showing any WhatsApp action or sending anything.
    /// </summary>
    bool IsEnabled { get; }
}
