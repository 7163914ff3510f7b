/*
 * Converts challans of one party into a sales or purchase invoice, and IsSalesMode picks which
 * tables and service calls are used. The view first sets the party and mode, then runs
 * LoadPendingChallans, ticks some challans, and runs LoadConversionItems. After editing the
 * quantities it runs ConvertToInvoice. Each command sets IsLoading while it runs and reports
 * failures through ErrorMessage instead of throwing. On success the invoice goes into the result
 * property for the current mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class ChallanConversionViewModel : ObservableObject
{
  /// <summary>
  /// Supplies the pending challan lists and does the conversion itself; this class only collects
  /// the selection and the quantities.
  /// </summary>
  private readonly IDocumentConversionService _conversionService;
  private readonly ITransactionEngine _transactionEngine;
  /// <summary>
  /// Provides the active year context used to read challan lines directly.
  /// </summary>
  private readonly IDatabaseManager _databaseManager;

  /// <summary>
  /// True selects sales challans and invoices, false selects purchase ones; every command branches
  /// on it.
  /// </summary>
  [ObservableProperty]
  private bool _isSalesMode = true;

  [ObservableProperty]
  private int? _selectedPartyId;

  [ObservableProperty]
  private string _selectedPartyName = string.Empty;

  [ObservableProperty]
  private ObservableCollection<ChallanSelectionItem> _pendingChallans = new();

  [ObservableProperty]
  private ObservableCollection<ChallanConversionLineItem> _conversionItems = new();

  [ObservableProperty]
  private bool _isLoading;

  [ObservableProperty]
  private string? _errorMessage;

  [ObservableProperty]
  private bool _hasSelectedItems;

  /// <summary>
  /// Set only after a conversion call returns without throwing.
  /// </summary>
  [ObservableProperty]
  private bool _conversionCompleted;

  /// <summary>
  /// Only the property for the mode of the last successful conversion is written; the other keeps
  /// any earlier value.
  /// </summary>
  public SalesInvoiceDto? ResultSalesInvoiceDto { get; private set; }
  public PurchaseInvoiceDto? ResultPurchaseInvoiceDto { get; private set; }

  public ChallanConversionViewModel(
      IDocumentConversionService conversionService,
      ITransactionEngine transactionEngine,
      IDatabaseManager databaseManager)
  {
    _conversionService = conversionService ?? throw new ArgumentNullException(nameof(conversionService));
    _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
    _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
  }

  [RelayCommand]
  private async Task LoadPendingChallans()
  {
    // Without a party nothing is loaded, and both lists stay as they were.
    if (!SelectedPartyId.HasValue)
    {
      ErrorMessage = "Please select a party first.";
      return;
    }

    IsLoading = true;
    ErrorMessage = null;

    try
    {
      // Both lists are cleared so lines from an earlier party or mode cannot be converted against
      // the new challan list.
      PendingChallans.Clear();
      ConversionItems.Clear();

      if (IsSalesMode)
      {
        var challans = await _conversionService.GetPendingSalesChallans(SelectedPartyId);
        foreach (var challan in challans)
        {
          PendingChallans.Add(new ChallanSelectionItem
          {
            ChallanId = challan.Id,
            ChallanNo = challan.ChallanNo,
            ChallanDate = challan.ChallanDate,
            NetTotal = challan.NetTotal,
            Status = challan.Status,
            IsSelected = false
          });
        }
      }
      else
      {
        var challans = await _conversionService.GetPendingPurchaseChallans(SelectedPartyId);
        foreach (var challan in challans)
        {
          PendingChallans.Add(new ChallanSelectionItem
          {
            ChallanId = challan.Id,
            ChallanNo = challan.ChallanNo,
            ChallanDate = challan.ChallanDate,
            NetTotal = challan.NetTotal,
            Status = challan.Status,
            IsSelected = false
          });
        }
      }
    }
    catch (Exception ex)
    {
      ErrorMessage = $"Error loading challans: {ex.Message}";
    }
    finally
    {
      IsLoading = false;
    }
  }

  [RelayCommand]
  private async Task LoadConversionItems()
  {
    // The ids come from the ticked rows; with none ticked, the earlier lines stay shown.
    var selectedIds = PendingChallans.Where(c => c.IsSelected).Select(c => c.ChallanId).ToList();
    if (selectedIds.Count == 0)
    {
      ErrorMessage = "Please select at least one challan.";
      return;
    }

    IsLoading = true;
    ErrorMessage = null;
    ConversionItems.Clear();

    try
    {
      // The context is disposed when the try block ends, after both queries have been turned into
      // lists.
      using var context = GetYearContext();

      if (IsSalesMode)
      {
        // Get challans to look up ChallanNo
        var challans = await Task.Run(() =>
            context.SalesChallans
                .Where(c => selectedIds.Contains(c.Id))
                .ToList());

        // Only lines with PendingQty above 0 are loaded, so fully converted lines of a selected
        // challan are dropped; the synchronous ToList runs inside Task.Run.
        var items = await Task.Run(() =>
            context.SalesChallanItems
                .Where(i => selectedIds.Contains(i.SalesChallanId) && i.PendingQty > 0)
                .ToList());

        foreach (var item in items)
        {
          // A line whose challan is not in the loaded list gets an empty ChallanNo instead of
          // failing.
          var challan = challans.FirstOrDefault(c => c.Id == item.SalesChallanId);
          // ConvertQty starts at the full pending quantity, so a line with 5 pending converts all
          // 5 unless the user lowers it.
          ConversionItems.Add(new ChallanConversionLineItem
          {
            ItemId = item.Id,
            ChallanNo = challan?.ChallanNo ?? string.Empty,
            ProductId = item.ProductId,
            BatchNo = item.BatchNo ?? string.Empty,
            OriginalQty = item.Qty,
            PendingQty = item.PendingQty,
            ConvertQty = item.PendingQty,
            Rate = item.Rate,
            Amount = item.Amount
          });
        }
      }
      else
      {
        var challans = await Task.Run(() =>
            context.PurchaseChallans
                .Where(c => selectedIds.Contains(c.Id))
                .ToList());

        var items = await Task.Run(() =>
            context.PurchaseChallanItems
                .Where(i => selectedIds.Contains(i.PurchaseChallanId) && i.PendingQty > 0)
                .ToList());

        foreach (var item in items)
        {
          var challan = challans.FirstOrDefault(c => c.Id == item.PurchaseChallanId);
          ConversionItems.Add(new ChallanConversionLineItem
          {
            ItemId = item.Id,
            ChallanNo = challan?.ChallanNo ?? string.Empty,
            ProductId = item.ProductId,
            BatchNo = item.BatchNo ?? string.Empty,
            OriginalQty = item.Qty,
            PendingQty = item.PendingQty,
            ConvertQty = item.PendingQty,
            Rate = item.Rate,
            Amount = item.Amount
          });
        }
      }

      HasSelectedItems = ConversionItems.Count > 0;
    }
    catch (Exception ex)
    {
      ErrorMessage = $"Error loading items: {ex.Message}";
    }
    finally
    {
      IsLoading = false;
    }
  }

  [RelayCommand]
  private async Task ConvertToInvoice()
  {
    var selectedIds = PendingChallans.Where(c => c.IsSelected).Select(c => c.ChallanId).ToList();
    if (selectedIds.Count == 0)
    {
      ErrorMessage = "Please select at least one challan.";
      return;
    }

    // Each line must convert more than 0 and no more than its pending quantity: with 5 pending, 0
    // or 7 blocks the whole conversion, while 3 or 5 passes.
    var invalidItems = ConversionItems.Where(i => i.ConvertQty <= 0 || i.ConvertQty > i.PendingQty).ToList();
    if (invalidItems.Count > 0)
    {
      ErrorMessage = "Convert quantity must be between 0 and pending quantity for all items.";
      return;
    }

    IsLoading = true;
    ErrorMessage = null;

    try
    {
      // Maps each challan line id to its quantity for the service; a repeated line id makes
      // ToDictionary throw, and that lands in the catch below.
      var convertQtyByItemId = ConversionItems
          .Where(i => i.ConvertQty > 0)
          .ToDictionary(i => i.ItemId, i => i.ConvertQty);

      if (IsSalesMode)
      {
        ResultSalesInvoiceDto = await _conversionService.ConvertChallansToSalesInvoice(
            selectedIds, convertQtyByItemId);
      }
      else
      {
        ResultPurchaseInvoiceDto = await _conversionService.ConvertChallansToPurchaseInvoice(
            selectedIds, convertQtyByItemId);
      }

      // Reached only when the service call returned; an exception skips it and shows the message
      // instead.
      ConversionCompleted = true;
    }
    catch (Exception ex)
    {
      ErrorMessage = $"Conversion failed: {ex.Message}";
    }
    finally
    {
      IsLoading = false;
    }
  }

  /// <summary>
  /// The only caller disposes the returned context through a using declaration.
  /// </summary>
  private YearDbContext GetYearContext()
  {
    return _databaseManager.GetActiveYearContext();
  }
}
