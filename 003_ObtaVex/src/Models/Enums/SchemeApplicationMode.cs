namespace ObtaVex.Models.Enums;

/// <summary>
/// Chooses how a scheme applies to a line, from none through auto, half, net and manual free to
/// claim.
/// </summary>
public enum SchemeApplicationMode
{
        None = 0,
        AutoFull = 1,
        HalfAmount = 2,
        NetAmount = 3,
        ManualFree = 4,
        Claim = 5
}
