using System.Security.Cryptography;
using System.Text;

namespace ObtaVex.Services;

/// <summary>
/// Turns the text that identifies one delivery (bill fingerprint, report slice and recipient)
/// into a stable id, so sending the same thing again is recognised as the same delivery.
/// </summary>
public static class WhatsAppDeliveryIdentity
{
    /// <summary>The first 16 bytes of the SHA-256 of the UTF-8 text, as a Guid.</summary>
    public static Guid Create(string identityText)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identityText ?? string.Empty));
        return new Guid(hash.AsSpan(0, 16));
    }
}
