/*
 * Turns the ticker settings into one text line and a scroll speed for the home screen. BuildLine
 * reads the mode first. Off and Message return text from settings without touching the database.
 * Every other mode goes through LoadItems, which queries stock batches or products and joins the
 * formatted rows with a bullet separator. Expiry modes take their near window from ListRowAlerts
 * and can add a "none" note for an empty half of the list. Services are resolved from
 * AppServiceProvider.Current on each call, so nothing is kept between calls, and any exception
 * raised while loading is returned as the line itself.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Builds the line for the optional home screen ticker: expired, near-expiry,
/// below minimum, or negative stock according to File → Settings → Billing.
/// </summary>
public static class HomeScreenTicker
{
    public const string SettingKey = "HomeScreenTickerMode";

    /// <summary>
    /// BuildLine and LoadItems compare these mode values case-insensitively, while IsKnownMode
    /// compares them exactly.
    /// </summary>
    public const string ExpiredAndNear = "ExpiredAndNear";
    public const string Expired = "Expired";
    public const string NearExpiry = "NearExpiry";
    public const string BelowMinimum = "BelowMinimum";
    public const string NegativeStock = "NegativeStock";
    public const string Message = "Message";

    public const string MessageSettingKey = "HomeScreenTickerMessage";

    public const string SpeedSettingKey = "HomeScreenTickerSpeed";
    public const string SpeedSlow = "Slow";
    public const string SpeedNormal = "Normal";
    public const string SpeedFast = "Fast";

    public const string Off = "Off";
    public const string DefaultMode = ExpiredAndNear;
    public const string DefaultSpeed = SpeedNormal;

    /// <summary>
    /// Caps the rows from each query. In the combined expiry mode the cap applies to the merged
    /// list ordered by date, so expired batches can use up every slot.
    /// </summary>
    private const int ItemLimit = 40;

    /// <summary>
    /// Falls back to ExpiredAndNear when there is no provider, no settings service, or a null or
    /// blank value. Any other value is trimmed and passed on even if unknown, and LoadItems treats
    /// an unknown mode like ExpiredAndNear.
    /// </summary>
    public static string CurrentMode =>
        AppServiceProvider.Current?.GetService<ISettingsService>()?.GetSetting(SettingKey, ExpiredAndNear) is { } mode
        && !string.IsNullOrWhiteSpace(mode)
            ? mode.Trim()
            : ExpiredAndNear;

    /// <summary>
    /// Slow gives 40 and Fast gives 150, matched case-insensitively. Any other value, or a missing
    /// service, gives 80 pixels per second.
    /// </summary>
    public static double CurrentSpeedPixelsPerSecond()
    {
        var speed = AppServiceProvider.Current?.GetService<ISettingsService>()
            ?.GetSetting(SpeedSettingKey, SpeedNormal);
        if (string.Equals(speed, SpeedSlow, StringComparison.OrdinalIgnoreCase))
            return 40.0;
        if (string.Equals(speed, SpeedFast, StringComparison.OrdinalIgnoreCase))
            return 150.0;
        return 80.0;
    }

    /// <summary>
    /// Unlike CurrentSpeedPixelsPerSecond, this check is exact and case-sensitive, so "fast" is
    /// rejected here but still scrolls fast.
    /// </summary>
    public static bool IsKnownSpeed(string? speed) =>
        speed == SpeedSlow || speed == SpeedNormal || speed == SpeedFast;

    public static string BuildLine()
    {
        var mode = CurrentMode;
        // Off and Message are handled before the database lookup, so they work even when no
        // database manager is registered.
        if (string.Equals(mode, Off, StringComparison.OrdinalIgnoreCase))
            return "Home strip is off. Turn a list on under File → Settings → Billing.";

        if (string.Equals(mode, Message, StringComparison.OrdinalIgnoreCase))
            return ReadCustomMessage();

        try
        {
            var manager = AppServiceProvider.Current?.GetService<IDatabaseManager>();
            if (manager == null)
                return "Home strip is waiting for the database.";

            var rows = LoadItems(manager, mode);
            return rows.Count == 0
                ? EmptyMessage(mode)
                : string.Join("      •      ", rows);
        }
        catch (Exception ex)
        {
            // The exception text replaces the whole ticker line rather than propagating to the
            // caller.
            return "Home strip could not load. " + ex.Message;
        }
    }

    private static List<string> LoadItems(IDatabaseManager manager, string mode)
    {
        if (string.Equals(mode, BelowMinimum, StringComparison.OrdinalIgnoreCase))
            return LoadBelowMinimum(manager);
        if (string.Equals(mode, NegativeStock, StringComparison.OrdinalIgnoreCase))
            return LoadNegativeStock(manager);

        // includeNear is false only for Expired, and includeExpired is false only for NearExpiry,
        // so ExpiredAndNear and any unrecognised mode include both.
        var includeNear = !string.Equals(mode, Expired, StringComparison.OrdinalIgnoreCase);
        var includeExpired = !string.Equals(mode, NearExpiry, StringComparison.OrdinalIgnoreCase);
        return LoadExpiry(manager, includeExpired, includeNear);
    }

    private static List<string> LoadExpiry(IDatabaseManager manager, bool includeExpired, bool includeNear)
    {
        // Example: today is the 10th and the window is 7 days. Then tomorrow is the 11th and
        // nearExclusive is the 18th, so expired means before the 11th and near means the 11th
        // through the 17th. A negative window is clamped to 0, which makes the near range empty.
        var today = DateTime.Today;
        var windowDays = Math.Max(ListRowAlerts.ReadExpiryDays(), 0);
        var nearBoundaryStart = today.AddDays(windowDays);
        var tomorrow = today.AddDays(1);
        var nearExclusive = nearBoundaryStart.AddDays(1);
        var batchLabel = InventoryLabelSettings.BatchLabel;

        using var db = manager.GetActiveYearContext();
        var query = db.StockBatches
            .AsNoTracking()
            .Where(b => b.IsActive && b.ClosingQty > 0 && b.ExpiryDate != null);

        if (includeExpired && includeNear)
            query = query.Where(b => b.ExpiryDate < nearExclusive);
        else if (includeExpired)
            query = query.Where(b => b.ExpiryDate < tomorrow);
        else
            query = query.Where(b => b.ExpiryDate >= tomorrow && b.ExpiryDate < nearExclusive);

        var batches = query
            .OrderBy(b => b.ExpiryDate)
            .Take(ItemLimit)
            .Select(b => new
            {
                b.ProductId,
                b.BatchNo,
                b.ExpiryDate,
                b.ClosingQty
            })
            .ToList();

        // Batches come from the active-year context, but names come from the master context in a
        // separate query; a missing name prints as "Item".
        var names = LoadProductNames(manager, batches.Select(b => b.ProductId));
        // The two extra slots leave room for the expired and near "none" notes.
        var rows = new List<string>(batches.Count + 2);
        var anyExpired = false;
        var anyNear = false;
        foreach (var batch in batches)
        {
            names.TryGetValue(batch.ProductId, out var name);
            var expiry = batch.ExpiryDate!.Value;
            // Using <= today matches the < tomorrow bound in the query, so a batch expiring today
            // is labelled EXPIRED, not NEAR.
            var isExpired = expiry.Date <= today;
            if (isExpired)
                anyExpired = true;
            else
                anyNear = true;

            var status = isExpired ? "EXPIRED" : "NEAR";
            var expiryText = ExpiryDateService.ToDisplayString(batch.ExpiryDate);
            rows.Add($"{status}  {name ?? "Item"}  {batchLabel} {batch.BatchNo}  {expiryText}  Qty {FormatQty(batch.ClosingQty)}");
        }

        // In the combined mode this note can appear next to real NEAR rows.
        if (includeExpired && !anyExpired)
            rows.Add("No expired products with stock on hand.");
        if (includeNear && !anyNear)
        {
            // This uses the same near bounds as the list query but without the item cap. Because
            // of the short-circuit below, Any() runs only when the list filled all ItemLimit
            // slots.
            var nearQuery = db.StockBatches
                .AsNoTracking()
                .Where(b => b.IsActive && b.ClosingQty > 0
                    && b.ExpiryDate >= tomorrow && b.ExpiryDate < nearExclusive);
            // When the list was cut at the limit, near rows may exist beyond it; stay quiet then.
            if (batches.Count < ItemLimit || !nearQuery.Any())
                rows.Add("No near-expiry products with stock on hand.");
        }

        return rows;
    }

    private static List<string> LoadBelowMinimum(IDatabaseManager manager)
    {
        using var db = manager.GetMasterContext();
        // MinStock > 0 leaves out products with no minimum set. Ordering by ClosingQty - MinStock
        // puts the largest shortfall first: stock 2 with minimum 10 (-8) comes before stock 9 with
        // minimum 10 (-1).
        var rows = db.Products
            .AsNoTracking()
            .Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock)
            .OrderBy(p => p.ClosingQty - p.MinStock)
            .Take(ItemLimit)
            .Select(p => new { p.ItemName, p.ClosingQty, p.MinStock })
            .AsEnumerable()
            .Select(p => $"LOW  {p.ItemName}  Stock {FormatQty(p.ClosingQty)}  Min {FormatQty(p.MinStock)}")
            .ToList();

        return rows;
    }

    private static List<string> LoadNegativeStock(IDatabaseManager manager)
    {
        using var db = manager.GetMasterContext();
        var rows = db.Products
            .AsNoTracking()
            .Where(p => p.IsActive && p.ClosingQty < 0)
            .OrderBy(p => p.ClosingQty)
            .Take(ItemLimit)
            .Select(p => new { p.ItemName, p.ClosingQty })
            .AsEnumerable()
            .Select(p => $"NEGATIVE  {p.ItemName}  Stock {FormatQty(p.ClosingQty)}")
            .ToList();

        return rows;
    }

    private static Dictionary<int, string> LoadProductNames(
        IDatabaseManager manager,
        IEnumerable<int> ids)
    {
        // Distinct means a product with several batches is queried once, and an empty list returns
        // without opening a context.
        var keys = ids.Distinct().ToArray();
        if (keys.Length == 0)
            return new Dictionary<int, string>();

        using var db = manager.GetMasterContext();
        return db.Products
            .AsNoTracking()
            .Where(p => keys.Contains(p.Id))
            .Select(p => new { p.Id, p.ItemName })
            .AsEnumerable()
            .ToDictionary(p => p.Id, p => p.ItemName);
    }

    private static string EmptyMessage(string mode)
    {
        if (string.Equals(mode, BelowMinimum, StringComparison.OrdinalIgnoreCase))
            return "No items are below minimum stock.";
        if (string.Equals(mode, NegativeStock, StringComparison.OrdinalIgnoreCase))
            return "No items have negative stock.";
        if (string.Equals(mode, Expired, StringComparison.OrdinalIgnoreCase))
            return "No expired products with stock on hand.";
        if (string.Equals(mode, NearExpiry, StringComparison.OrdinalIgnoreCase))
            return "No near-expiry products with stock on hand.";
        return "No expired or near-expiry products with stock on hand.";
    }

    /// <summary>
    /// Keeps at most two decimals, drops trailing zeros and uses the current culture's separator:
    /// 12.50 becomes "12.5", 3.456 becomes "3.46" and 12 becomes "12".
    /// </summary>
    private static string FormatQty(decimal value) =>
        value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// This is an exact, case-sensitive match, whereas the mode checks in BuildLine ignore case.
    /// </summary>
    public static bool IsKnownMode(string? mode) =>
        mode is ExpiredAndNear or Expired or Message or NearExpiry
            or BelowMinimum or NegativeStock or Off;

    private static string ReadCustomMessage()
    {
        var raw = AppServiceProvider.Current?.GetService<ISettingsService>()
            ?.GetSetting(MessageSettingKey, "") ?? "";
        // Line breaks become spaces and runs of spaces are collapsed so the message fits one line.
        // For example, "Sale\r\nToday" becomes "Sale  Today" and then "Sale Today".
        var message = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (message.Contains("  ", StringComparison.Ordinal))
            message = message.Replace("  ", " ", StringComparison.Ordinal);

        // A message that is empty after cleanup shows setup guidance instead of a blank strip.
        return string.IsNullOrWhiteSpace(message)
            ? "Write a message under File → Settings → Billing, then choose My message."
            : message;
    }
}
