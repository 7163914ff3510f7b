using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Masters background tint for reference lists:
///
///   light RED     a product / batch already past expiry: money is frozen in dead stock
///   light YELLOW  a product / batch inside the "soon expiry" window (List near expiry days)
///   selection wins over the tint, so the row you are working on always reads clearly
/// </summary>
public sealed class ListRowAlerts
{
    public const string ExpiryDaysSetting = "ListNearExpiryDays";
    public const int DefaultExpiryDays = 60;

    private readonly int _days;

    private readonly Dictionary<int, int> _productAlerts = new();

    /// <summary>
    /// Product alerts are loaded once, up front, so RowBrush does no database work per row. Any
    /// failure just leaves the alerts empty.
    /// </summary>
    public ListRowAlerts(IEnumerable<object> items)
    {
        _days = ReadExpiryDays();

        var productIds = items.OfType<Product>().Select(p => p.Id).Distinct().ToArray();

        if (productIds.Length == 0)
            return;

        try
        {
            var dbManager = AppServiceProvider.Current?.GetService(typeof(ObtaVex.Services.Interfaces.IDatabaseManager))
                            as ObtaVex.Services.Interfaces.IDatabaseManager;

            if (dbManager == null)
                return;

            using var year = dbManager.GetActiveYearContext();
            LoadProductExpiryAlerts(year, productIds);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Take the WORST alert across a product's ACTIVE BATCH expiries so row scans stay fast. When the active-product set is
    /// modest it is loaded in one round trip and classified in memory; a very large datasets falls back
    /// to one isolated query per band so the client-side IN() list stays a bounded size.
    /// </summary>
    private void LoadProductExpiryAlerts(YearDbContext year, int[] ids)
    {
        var today = DateTime.Today;
        // Adding one extra day makes the upper bound exclusive and the window inclusive of the
        // last day. With 60 days and today the 1st, nearUntil is 62 days out, so a batch expiring
        // on day 60 is near and one on day 61 is not.
        var nearUntil = today.AddDays(_days + 1);

        // Above 800 ids, skip sending the ids to the database. Instead read every product with an
        // alerting batch and filter in memory against the hash set.
        if (ids.Length > 800)
        {
            var probe = ids.ToHashSet();

            // The expired band runs first, so the near pass below can leave an existing 2
            // untouched.
            foreach (var id in year.StockBatches
                         .AsNoTracking()
                         .Where(b =>
                             b.IsActive && b.ClosingQty != 0 && b.ExpiryDate != null &&
                             b.ExpiryDate < today)
                         .Select(b => b.ProductId)
                         .Distinct()
                         .ToList())
            {
                if (probe.Contains(id))
                    _productAlerts[id] = 2;
            }

            foreach (var id in year.StockBatches
                         .AsNoTracking()
                         .Where(b =>
                             b.IsActive && b.ClosingQty != 0 && b.ExpiryDate != null &&
                             b.ExpiryDate >= today && b.ExpiryDate < nearUntil)
                         .Select(b => b.ProductId)
                         .Distinct()
                         .ToList())
            {
                // Only fill products that have no alert yet, so an expired batch is never
                // downgraded to near.
                if (probe.Contains(id) && !_productAlerts.ContainsKey(id))
                    _productAlerts[id] = 1;
            }

            return;
        }

        var rows = year.StockBatches
            .AsNoTracking()
            .Where(b =>
                ids.Contains(b.ProductId) && b.IsActive && b.ClosingQty != 0 && b.ExpiryDate != null)
            .Select(b => new { b.ProductId, b.ExpiryDate })
            .ToList();

        foreach (var row in rows)
        {
            var level = ClassifyExpiry(row.ExpiryDate, today, _days);

            // Keep the worst level across all of a product's batches. A missing entry counts as 0.
            if (level > _productAlerts.GetValueOrDefault(row.ProductId))
                _productAlerts[row.ProductId] = level;
        }
    }

    private static Brush Tint(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // The brush is frozen so the shared static instances are read-only and can be used from
        // any thread.
        brush.Freeze();

        return brush;
    }


    /// <summary>Reads the managed setting; the listed fallback covers an unreadable store.</summary>
    public static int ReadExpiryDays()
    {
        var stored = AppServiceProvider.Current?
            .GetService(typeof(ObtaVex.Services.Interfaces.ISettingsService))
            is ObtaVex.Services.Interfaces.ISettingsService settings
            ? settings.GetSetting(ExpiryDaysSetting, DefaultExpiryDays.ToString())
            : null;

        // A value that won't parse, or is outside 0..3650, falls back to 60. Zero is allowed and
        // means only batches expiring today are tinted yellow.
        return !int.TryParse(stored, out var days) || days < 0 || days > 3650
            ? DefaultExpiryDays
            : days;
    }
     
    /// <summary>
    /// Pure alert classification for a single expiry date.
    ///   0 = ok, 1 = inside the soon-expiry window (days inclusive), 2 = expired.
    /// An unset expiry is never an alert.
    /// </summary>
    public static int ClassifyExpiry(DateTime? expiry, DateTime asOf, int days)
    {
        if (expiry is null)
            return 0;

        // Compare whole days only, so the time of day on either side can't shift the band.
        var daysLeft = (expiry.Value.Date - asOf.Date).Days;

        if (daysLeft < 0)
            return 2;

        // The boundary is inclusive: with days = 60, a batch exactly 60 days out returns 1.
        return daysLeft <= days ? 1 : 0;
    }

    /// <summary>Alert tint for a row, or null when the row has nothing to say.</summary>
    public Brush? RowBrush(object item)
    {
        // Picker rows wrap the real entity, so classify the wrapped source.
        if (item is AccountPickerRow picker)
            item = picker.Source;

        // A batch or product with zero closing quantity never alerts, even if it has expired.
        var alert = item switch
        {
            StockBatch b when b.ClosingQty != 0 => ClassifyExpiry(b.ExpiryDate, DateTime.Today, _days),
            Product p when p.ClosingQty != 0 =>
                _productAlerts.GetValueOrDefault(p.Id),
            _ => 0
        };

        // An expiry alert takes precedence over the reverse-balance tint.
        if (alert == 2) return ExpiredBrush;
        if (alert == 1) return NearExpiryBrush;

        // reverse balance: an asset account in credit or a liability account in debit
        if (item is Party account && account.ClosingBalance != 0 &&
            account.LedgerAccountGroup is { } group &&
            ((group.Nature == AccountNature.Asset && account.ClosingBalance < 0) ||
             (group.Nature == AccountNature.Liability && account.ClosingBalance > 0)))
        {
            return ReverseBalanceBrush;
        }

        return null;
    }

    // ---- attach ---------------------------------------------------------------------------

    private static readonly DependencyProperty AlertBrushProperty =
        DependencyProperty.RegisterAttached("AlertBrush", typeof(Brush), typeof(ListRowAlerts));

    public static readonly Brush ExpiredBrush = Tint(255, 214, 217);

    public static readonly Brush NearExpiryBrush = Tint(255, 237, 183);
    public static readonly Brush ReverseBalanceBrush = Tint(237, 216, 255);
    public static readonly Brush ModifiedBrush = Tint(214, 235, 255);

    public static readonly Brush ReprintedBrush = Tint(213, 241, 222);
    
    public static readonly Brush SettledBrush = Tint(134, 239, 172);
    
    public static void Apply(DataGridRow row, Brush? brush)
    {
        row.SetValue(AlertBrushProperty, brush);

        // Unsubscribe before subscribing, because rows are recycled and Apply can run on the same
        // row many times. This keeps exactly one handler attached.
        row.Selected -= Row_Selected;
        row.Unselected -= Row_Unselected;
        row.Selected += Row_Selected;
        row.Unselected += Row_Unselected;

        UpdateRowBrush(row);
    }

    // only the row's own event, not one bubbling up from the cells inside it
    private static void Row_Selected(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, e.OriginalSource) && sender is DataGridRow row) UpdateRowBrush(row);
    }

    private static void Row_Unselected(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, e.OriginalSource) && sender is DataGridRow row) UpdateRowBrush(row);
    }

    private static void UpdateRowBrush(DataGridRow row)
    {
        // A locked entity keeps its own styling
        if (MasterLockService.IsEntityLocked(row.Item))
            return;

        // A selected row, or one with no alert, drops its local background so the grid's selection
        // or default style shows through.
        if (row.GetValue(AlertBrushProperty) is not Brush brush || row.IsSelected)
            row.ClearValue(Control.BackgroundProperty);
        else
            row.Background = brush;
    }
}
