namespace ObtaVex.Models;

/// <summary>
/// GST registration of a party or firm. Stored as an integer, 0 (Regular) by default.
/// </summary>
public enum GstStatus
{
    Regular = 0,
    Composite = 1,
    NoGst = 2
}
