/*
 * Edits one stock batch from the active-year database, or creates a new zero-stock "Primary" batch
 * for a product when built with a product id. Loading fills the fields from the batch, or in
 * create mode from the product master. Save parses and checks every field and writes a tracked
 * batch to the year database. It then copies positive rates back to the product in the master
 * database. The loaded snapshot in _batch feeds change detection and the available-quantity
 * display, _saving blocks overlapping saves, and Reset clears the manual override before asking
 * the stock engine to refresh the product's rates and reloading.
 */
using ObtaVex.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class StockBatchEditWindow : Window
{
    /// <summary>
    /// Zero in create mode, because the product constructor chains this(0).
    /// </summary>
    private readonly int _batchId;
    /// <summary>
    /// A value above zero puts every method in create mode; zero means an existing batch is being
    /// edited.
    /// </summary>
    private readonly int _newProductId;
    private readonly IDatabaseManager _databaseManager;
    private readonly IStockEngine _stockEngine;
    /// <summary>
    /// Untracked snapshot, or in create mode an in-memory batch that is never added to a context;
    /// while it is null, Save, Reset and the available display do nothing.
    /// </summary>
    private StockBatch? _batch;
    /// <summary>
    /// Set for the whole save so a second F10 or click during the awaits returns at once.
    /// </summary>
    private bool _saving;
    public StockBatchEditWindow(int batchId)
    {
        InitializeComponent();
        _batchId = batchId;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _stockEngine = App.Services.GetRequiredService<IStockEngine>();
        // Loading runs when the window appears; any exception is shown and the dialog closes with
        // false.
        Loaded += async (_, _) =>
        {
            try
            {
                await LoadBatchAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Batch", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
            }
        };
        // Available quantity is recomputed on every keystroke in the hold field.
        HoldQtyText.TextChanged += (_, _) => RefreshAvailableDisplay();
    }

    /// <summary>
    /// The chained constructor runs first and attaches the Loaded handler, but Loaded fires later,
    /// so _newProductId is already set when LoadBatchAsync checks it.
    /// </summary>
    public StockBatchEditWindow(int productId, string? newBatchNo) : this(0)
    {
        _newProductId = productId;
        Title = "New Sales Batch / Lot";
        BatchText.Visibility = Visibility.Collapsed;
        NewBatchText.Visibility = Visibility.Visible;
        NewBatchText.Text = newBatchNo?.Trim() ?? string.Empty;
        ResetButton.Visibility = Visibility.Collapsed;
        SourceText.Text = "New batch — zero stock";
    }

    public StockBatch? SavedBatch { get; private set; }

    private async Task LoadBatchAsync()
    {
        if (_newProductId > 0)
        {
            await using var productContext = _databaseManager.GetMasterContext();
            var product = await productContext.Products
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == _newProductId);
            // A product deleted before the window opened closes the dialog instead of creating an
            // orphan batch.
            if (product is null) { MessageBox.Show("The product no longer exists.", "New Batch", MessageBoxButton.OK, MessageBoxImage.Warning); DialogResult = false; return; }
            // StockType "Primary" matches the type that Save's duplicate check searches.
            _batch = new StockBatch { ProductId = product.Id, StockType = "Primary" };
            ProductText.Text = product.ItemName;
            MrpText.Text = Format(product.Mrp);
            SaleRate1Text.Text = FormatRate(product.SaleRate1);
            SaleRate2Text.Text = FormatRate(product.SaleRate2);
            SaleRate3Text.Text = FormatRate(product.SaleRate3);
            SaleRate4Text.Text = FormatRate(product.SaleRate4);
            PurchaseRateText.Text = FormatRate(product.PurchaseRate);
            EprText.Text = FormatRate(product.EffectivePurchaseRate);
            NprText.Text = FormatRate(product.NetPurchaseRate);
            // A new batch has no stock, so closing and hold quantities start at zero.
            ClosingQtyText.Text = "0";
            ClosingFreeQtyText.Text = "0";
            HoldQtyText.Text = "0";
            IsActiveCheck.IsChecked = true;
            RefreshAvailableDisplay();
            NewBatchText.Focus();
            NewBatchText.SelectAll();
            return;
        }

        await using var yearContext = _databaseManager.GetActiveYearContext();
        // The snapshot is read untracked because this context is disposed at the end of the
        // method; Save loads its own tracked copy.
        _batch = await yearContext.StockBatches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == _batchId);
        if (_batch is null)
        {
            MessageBox.Show("The selected batch no longer exists.", "Edit Batch", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = false;
            return;
        }
        await using (var master = _databaseManager.GetMasterContext())
        {
            var productName = await master.Products.AsNoTracking().Where(p => p.Id == _batch.ProductId).Select(p => p.ItemName).FirstOrDefaultAsync();
            // A missing product still shows a label, e.g. "Product 42".
            ProductText.Text = productName ?? $"Product {_batch.ProductId}";
        }
        BatchText.Text = "Batch: " + _batch.BatchNo;
        // The label reflects the stored override flag, which Save and Reset change.
        SourceText.Text = _batch.HasManualMetadataOverride ? "Source: Manual Override" : "Source: Latest Purchase / Opening";
        ExpiryText.Text = ExpiryDateService.ToDisplayString(_batch.ExpiryDate);
        BarcodeText.Text = _batch.Barcode ?? string.Empty;
        MrpText.Text = Format(_batch.MRP);
        SaleRate1Text.Text = FormatRate(_batch.SaleRate);
        SaleRate2Text.Text = FormatRate(_batch.SaleRate2);
        SaleRate3Text.Text = FormatRate(_batch.SaleRate3);
        SaleRate4Text.Text = FormatRate(_batch.SaleRate4);
        PurchaseRateText.Text = FormatRate(_batch.PurchaseRate);
        EprText.Text = FormatRate(_batch.EPR);
        NprText.Text = FormatRate(_batch.NPR);
        // Closing quantities are read-only and shown with group separators, while the editable
        // hold quantity uses "0.###" so 2.5 shows as "2.5" without trailing zeros.
        ClosingQtyText.Text = _batch.ClosingQty.ToString("N3");
        ClosingFreeQtyText.Text = _batch.ClosingFreeQty.ToString("N3");
        HoldQtyText.Text = _batch.HoldQty.ToString("0.###");
        IsOnHoldCheck.IsChecked = _batch.IsOnHold;
        HoldReasonText.Text = _batch.HoldReason ?? string.Empty;
        IsActiveCheck.IsChecked = _batch.IsActive;
        RefreshAvailableDisplay();
        ExpiryText.Focus();
        ExpiryText.SelectAll();
    }

    /// <summary>
    /// Zero shows as an empty field, and ParseNonNegative turns an empty field back into 0, so an
    /// untouched zero compares equal on save; 12.5 shows as "12.50".
    /// </summary>
    private static string Format(decimal value) => value == 0 ? string.Empty : value.ToString("0.00", CultureInfo.CurrentCulture);
    private static string FormatRate(decimal value) => value == 0 ? string.Empty : RateDecimalPolicy.Format(value);
    private static decimal RoundRate(decimal value) => RateDecimalPolicy.Round(value);

    /// <summary>
    /// Blank text counts as 0; otherwise the text must parse in the current culture and be at least
    /// 0, or the thrown message, prefixed with the field name, reaches Save's catch.
    /// </summary>
    private static decimal ParseNonNegative(string text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) || value < 0)
            throw new InvalidOperationException(field + " must be a valid non-negative number.");
        return value;
    }

    /// <summary>
    /// Available is zero while on hold, otherwise ClosingQty minus hold floored at zero: closing 10
    /// with hold 3 gives 7.000, hold 12 gives 0.000.
    /// </summary>
    private void RefreshAvailableDisplay()
    {
        if (_batch is null) return;
        decimal hold;
        try { hold = ParseNonNegative(HoldQtyText.Text, "Hold Qty"); }
        catch { hold = 0; }
        var available = IsOnHoldCheck.IsChecked == true ? 0 : Math.Max(0, _batch.ClosingQty - hold);
        AvailableQtyText.Text = available.ToString("N3");
    }

    private void HoldValue_Changed(object sender, RoutedEventArgs e) => RefreshAvailableDisplay();

    /// <summary>
    /// Validation throws InvalidOperationException, so one catch reports every rule failure and the
    /// window stays open.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_batch is null || _saving) return;
        _saving = true;
        SaveButton.IsEnabled = false;
        try
        {
            var creating = _newProductId > 0;
            var newBatchNo = NewBatchText.Text.Trim();
            if (creating)
            {
                // A new batch starts with no stock, so creating it is refused unless billing below
                // zero stock is allowed.
                if (!StockBillingSettings.AllowNegativeBillingQty)
                    throw new InvalidOperationException("Enable negative stock billing before creating a batch from Sales.");
                if (string.IsNullOrWhiteSpace(newBatchNo)) { NewBatchText.Focus(); throw new InvalidOperationException("Enter a batch / lot number."); }
            }

            DateTime? expiry = null;
            if (!string.IsNullOrWhiteSpace(ExpiryText.Text))
            {
                if (!ExpiryDateService.TryParse(ExpiryText.Text, out var parsed, out _)) throw new InvalidOperationException("Expiry must use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                expiry = parsed;
            }
            // An expired expiry on a new batch is rejected only when expiry is enforced on sales
            // billing.
            if (creating && ExpiryDateService.IsExpired(expiry) && ExpiryDateService.ShouldEnforceExpiryOnSalesBilling())
                throw new InvalidOperationException("An expired batch cannot be billed while Expiry is enabled.");
            var holdQty = ParseNonNegative(HoldQtyText.Text, "Hold Qty");
            // First check against the snapshot; it is repeated against fresh data after reloading.
            if (holdQty > 0 && holdQty > _batch.ClosingQty) throw new InvalidOperationException($"Hold Qty cannot exceed physical Closing Qty {_batch.ClosingQty:N3}.");
            var mrp = ParseNonNegative(MrpText.Text, "MRP");
            // Rates pass through RateDecimalPolicy before they are compared and stored, so
            // snapshot and stored values share its rounding.
            var saleRate1 = RoundRate(ParseNonNegative(SaleRate1Text.Text, "Sale Rate 1"));
            var saleRate2 = RoundRate(ParseNonNegative(SaleRate2Text.Text, "Sale Rate 2"));
            var saleRate3 = RoundRate(ParseNonNegative(SaleRate3Text.Text, "Sale Rate 3"));
            var saleRate4 = RoundRate(ParseNonNegative(SaleRate4Text.Text, "Sale Rate 4"));
            var purchaseRate = RoundRate(ParseNonNegative(PurchaseRateText.Text, "Purchase Rate"));
            var epr = RoundRate(ParseNonNegative(EprText.Text, "EPR"));
            var npr = RoundRate(ParseNonNegative(NprText.Text, "NPR"));
            // Only expiry and the rate fields count as metadata; barcode, hold and active edits
            // never set the manual override by themselves.
            var metadataChanged = (expiry != _batch.ExpiryDate) ||
                                  mrp != _batch.MRP || saleRate1 != _batch.SaleRate || saleRate2 != _batch.SaleRate2 || saleRate3 != _batch.SaleRate3 || saleRate4 != _batch.SaleRate4 ||
                                  purchaseRate != _batch.PurchaseRate || epr != _batch.EPR || npr != _batch.NPR;

            await using var yearContext = _databaseManager.GetActiveYearContext();
            StockBatch entity;
            if (creating)
            {
                // All batch numbers of the product are loaded and compared in memory ignoring
                // case, so "ab1" collides with an existing "AB1".
                if ((await yearContext.StockBatches.AsNoTracking()
                        .Where(b => b.ProductId == _newProductId && b.StockType == "Primary")
                        .Select(b => b.BatchNo)
                        .ToListAsync()).Any(b => string.Equals(b, newBatchNo, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Batch '" + newBatchNo + "' already exists. Select it from Batch Help.");
                // A batch entered by hand is flagged as a manual override from the start.
                entity = new StockBatch { ProductId = _newProductId, BatchNo = newBatchNo, StockType = "Primary", HasManualMetadataOverride = true, ManualMetadataOverrideDate = DateTime.Now };
                yearContext.StockBatches.Add(entity);
            }
            else
            {
                // Reloaded with tracking so the assignments below are saved.
                entity = await yearContext.StockBatches.FirstOrDefaultAsync(b => b.Id == _batchId)
                         ?? throw new InvalidOperationException("The selected batch no longer exists.");
            }
            // Closing stock may have changed since loading; with stored closing 4 and hold 5 the
            // save is refused.
            if (holdQty > 0 && holdQty > entity.ClosingQty) throw new InvalidOperationException($"Stock changed while this window was open. Hold Qty cannot exceed the current " + $"physical Closing Qty {entity.ClosingQty:N3}.");
            entity.ExpiryDate = expiry;
            entity.Barcode = string.IsNullOrWhiteSpace(BarcodeText.Text) ? null : BarcodeText.Text.Trim();
            entity.MRP = mrp;
            entity.SaleRate = saleRate1;
            entity.SaleRate2 = saleRate2;
            entity.SaleRate3 = saleRate3;
            entity.SaleRate4 = saleRate4;
            entity.PurchaseRate = purchaseRate;
            entity.EPR = epr;
            entity.NPR = npr;
            entity.HoldQty = holdQty;
            entity.IsOnHold = IsOnHoldCheck.IsChecked == true;
            entity.HoldReason = string.IsNullOrWhiteSpace(HoldReasonText.Text) ? null : HoldReasonText.Text.Trim();
            entity.IsActive = IsActiveCheck.IsChecked == true;
            // Once set, the override stays; its date moves only when metadata changed, so a
            // hold-only edit keeps the old date.
            if (metadataChanged || entity.HasManualMetadataOverride)
            {
                entity.HasManualMetadataOverride = true;
                if (metadataChanged) { entity.ManualMetadataOverrideDate = DateTime.Now; }
            }
            entity.ModifiedDate = DateTime.Now;
            // The batch is saved before the product update; if the product update throws, the
            // batch change stays saved and the window stays open showing the error.
            await yearContext.SaveChangesAsync();
            await CopyBatchRatesToItemAsync(entity.ProductId, mrp, saleRate1, saleRate2, saleRate3, saleRate4, purchaseRate, epr, npr);
            // Callers get the entity whose context is disposed when this method returns.
            SavedBatch = entity;
            DialogResult = true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            MessageBox.Show(exception.Message, "Edit Batch", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _saving = false; SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Nothing is copied when Sale Rate 1 is zero. Sale Rate 1 always replaces the product value,
    /// while the other values are copied only when positive, so a blank Sale Rate 2 leaves the
    /// product's Sale Rate 2 unchanged.
    /// </summary>
    private async Task CopyBatchRatesToItemAsync(int productId, decimal mrp, decimal saleRate1, decimal saleRate2, decimal saleRate3, decimal saleRate4, decimal purchaseRate, decimal epr, decimal npr)
    {
        if (productId <= 0 || saleRate1 <= 0) return;
        await using var master = _databaseManager.GetMasterContext();
        var product = await master.Products.FirstOrDefaultAsync(item => item.Id == productId);
        if (product is null) return;
        product.SaleRate1 = saleRate1;
        if (saleRate2 > 0) product.SaleRate2 = saleRate2;
        if (saleRate3 > 0) product.SaleRate3 = saleRate3;
        if (saleRate4 > 0) product.SaleRate4 = saleRate4;
        if (mrp > 0) product.Mrp = mrp;
        if (purchaseRate > 0) product.PurchaseRate = purchaseRate;
        if (epr > 0) product.EffectivePurchaseRate = epr;
        if (npr > 0) product.NetPurchaseRate = npr;
        product.ModifiedDate = DateTime.Now;
        await master.SaveChangesAsync();
    }

    /// <summary>
    /// Works on the stored _batchId, which is zero in create mode, where the Reset button is
    /// hidden.
    /// </summary>
    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_batch is null) return;
        // Only the override flag and its date are cleared; hold fields are untouched.
        var result = MessageBox.Show("Remove the manual expiry/rate override and reload metadata from the latest purchase or purchase challan?\n\nHold settings will remain unchanged.", "Reset Batch Metadata", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        try
        {
            await using (var yearContext = _databaseManager.GetActiveYearContext())
            {
                var entity = await yearContext.StockBatches.FirstOrDefaultAsync(b => b.Id == _batchId) ?? throw new InvalidOperationException("The selected batch no longer exists.");
                entity.HasManualMetadataOverride = false;
                entity.ManualMetadataOverrideDate = null;
                entity.ModifiedDate = DateTime.Now;
                await yearContext.SaveChangesAsync();
            }
            // The override is saved as cleared first, and only then does the engine refresh the
            // product's rates; the window then reloads to show the result.
            await _stockEngine.RefreshLatestPurchaseRatesAsync(new[] { _batch.ProductId });
            await LoadBatchAsync();
            StatusText.Text = "Manual override removed; latest purchase metadata restored where available.";
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Reset Batch Metadata", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // WPF reports F10 as a system key, so both forms trigger Save.
        if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
        {
            e.Handled = true;
            Save_Click(sender, new RoutedEventArgs());
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is handled only when focus moved or Save ran; Shift+Enter moves backwards.
            e.Handled = MoveEntryFocus((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
        }
    }

    /// <summary>
    /// In edit mode NewBatchText is removed, so the order runs from ExpiryText at 0 to SaveButton
    /// at 14; focus in HoldQtyText at 10 moves forward to IsOnHoldCheck at 11. Focus outside the
    /// list gives index -1, so forward goes to the first entry and backward stays there. Enter on
    /// the last entry saves instead of wrapping.
    /// </summary>
    private bool MoveEntryFocus(bool backwards)
    {
        var order = new List<UIElement> { NewBatchText, ExpiryText, BarcodeText, MrpText, SaleRate1Text, SaleRate2Text, SaleRate3Text, SaleRate4Text, PurchaseRateText, EprText, NprText, HoldQtyText, IsOnHoldCheck, HoldReasonText, IsActiveCheck, SaveButton };
        if (_newProductId == 0) order.Remove(NewBatchText);
        var focused = Keyboard.FocusedElement as DependencyObject;
        // Focus may sit inside a control's template parts rather than on the control itself, so
        // ancestors are matched as well.
        var index = order.FindIndex(element => ReferenceEquals(element, focused) || (focused is not null && IsDescendantOf(focused, element)));
        if (!backwards && index == order.Count - 1)
        {
            Save_Click(SaveButton, new RoutedEventArgs());
            return true;
        }
        var target = backwards ? Math.Max(0, index <= 0 ? 0 : index - 1) : Math.Min(order.Count - 1, index < 0 ? 0 : index + 1);
        order[target].Focus();
        Keyboard.Focus(order[target]);
        // Selecting the text lets the next keystroke replace the whole value.
        if (order[target] is TextBox textBox) textBox.SelectAll();
        return true;
    }

    /// <summary>
    /// Walks visual parents from child upward and returns true when ancestor is reached, including
    /// when both are the same element.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        for (DependencyObject? current = child; current is not null; current = VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }
}
