namespace ObtaVex.Models.Enums;

/// <summary>
/// Chooses whether self-expiry only reduces stock or also feeds the RTS pool.
/// </summary>
public enum SelfExpiryDisposition
{
    StockLessOnly = 0,
    StockLessAndRtsPool = 1
}
