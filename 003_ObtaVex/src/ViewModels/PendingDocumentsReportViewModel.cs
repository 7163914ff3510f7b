/*
 * Builds one of five pending-document reports from the active year's database and exposes the rows
 * as bindable collections for a view. GenerateReport is the single entry point: it resets the
 * error and all three collections, then dispatches on SelectedReportType to one loader. Each
 * loader sets ReportTitle, gets a context from IDatabaseManager, queries and shapes rows into its
 * collection, and disposes the context on exit. FilterPartyId narrows every report to one party
 * when it has a value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class PendingDocumentsReportViewModel : ObservableObject
{
    /// <summary>
    /// Supplies a fresh context per report load through GetActiveYearContext; each loader disposes
    /// the context it receives.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// Chooses which loader GenerateReport runs; the toolkit generates the public
    /// SelectedReportType property from this field.
    /// </summary>
    [ObservableProperty]
    private ReportType _selectedReportType;

    /// <summary>
    /// Null means every party is included; a value keeps only documents, or summary rows, whose
    /// PartyId matches.
    /// </summary>
    [ObservableProperty]
    private int? _filterPartyId;

    [ObservableProperty]
    private string _filterPartyName = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// The challan loaders fill this collection and the order loaders fill PendingOrderItems, so
    /// after a run at most one of the three collections has rows.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PendingChallanReportItem> _pendingChallanItems = new();

    [ObservableProperty]
    private ObservableCollection<PendingOrderReportItem> _pendingOrderItems = new();

    [ObservableProperty]
    private ObservableCollection<OrderFulfillmentSummaryItem> _fulfillmentSummaryItems = new();

    /// <summary>
    /// Not reset by GenerateReport, so a report type with no matching case keeps the previous title
    /// over empty collections.
    /// </summary>
    [ObservableProperty]
    private string _reportTitle = string.Empty;

    public PendingDocumentsReportViewModel(IDatabaseManager databaseManager)
    {
        // A null manager fails here at construction rather than later inside a report load.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Exposed to the view as the generated GenerateReportCommand; IsLoading is true for the whole
    /// await and false again on success or failure.
    /// </summary>
    [RelayCommand]
    private async Task GenerateReport()
    {
        IsLoading = true;
        ErrorMessage = null;
        // Clearing before the switch keeps rows from an earlier report type out of the new result.
        ClearReportData();

        try
        {
            // There is no default case, so an unlisted ReportType leaves all collections empty
            // with no error set.
            switch (SelectedReportType)
            {
                case ReportType.PendingSalesChallans:
                    await LoadPendingSalesChallans();
                    break;
                case ReportType.PendingPurchaseChallans:
                    await LoadPendingPurchaseChallans();
                    break;
                case ReportType.PendingSalesOrders:
                    await LoadPendingSalesOrders();
                    break;
                case ReportType.PendingPurchaseOrders:
                    await LoadPendingPurchaseOrders();
                    break;
                case ReportType.OrderFulfillmentSummary:
                    await LoadOrderFulfillmentSummary();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure inside a loader surfaces here as text for the view instead of escaping
            // the command.
            ErrorMessage = $"Error generating report: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so the view never stays in a loading state after an exception.
            IsLoading = false;
        }
    }

    private async Task LoadPendingSalesChallans()
    {
        ReportTitle = "Pending Sales Challans";
        // The context is owned by this method from here on and is disposed in the finally block
        // below.
        var context = _databaseManager.GetActiveYearContext();

        try
        {
            // Items are eagerly loaded because the loop below reads each challan's lines after the
            // query has run.
            var query = context.SalesChallans
                .Include(c => c.Items)
                .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

            if (FilterPartyId.HasValue)
                query = query.Where(c => c.PartyId == FilterPartyId.Value);

            // Rows come out in challan date order; within one challan the lines follow the loaded
            // Items order.
            var challans = await query.OrderBy(c => c.ChallanDate).ToListAsync();

            foreach (var challan in challans)
            {
                // Lines with nothing left to convert are skipped, so an open challan whose lines
                // are all converted adds no rows.
                foreach (var item in challan.Items.Where(i => i.PendingQty > 0))
                {
                    // Amount values only the pending part: for example 4 pending units at a rate
                    // of 12.50 give 50.00, whatever the full Qty is.
                    PendingChallanItems.Add(new PendingChallanReportItem
                    {
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        PartyId = challan.PartyId,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        Qty = item.Qty,
                        ConvertedQty = item.ConvertedQty,
                        PendingQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.PendingQty * item.Rate,
                        Status = challan.Status.ToString()
                    });
                }
            }
        }
        finally
        {
            // Disposes the context when the method leaves, whether the query completed or threw.
            using (context);
        }
    }

    /// <summary>
    /// Same shape as the sales challan loader, reading PurchaseChallans into the shared
    /// PendingChallanItems collection.
    /// </summary>
    private async Task LoadPendingPurchaseChallans()
    {
        ReportTitle = "Pending Purchase Challans";
        var context = _databaseManager.GetActiveYearContext();

        try
        {
            var query = context.PurchaseChallans
                .Include(c => c.Items)
                .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);

            if (FilterPartyId.HasValue)
                query = query.Where(c => c.PartyId == FilterPartyId.Value);

            var challans = await query.OrderBy(c => c.ChallanDate).ToListAsync();

            foreach (var challan in challans)
            {
                foreach (var item in challan.Items.Where(i => i.PendingQty > 0))
                {
                    PendingChallanItems.Add(new PendingChallanReportItem
                    {
                        ChallanNo = challan.ChallanNo,
                        ChallanDate = challan.ChallanDate,
                        PartyId = challan.PartyId,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        Qty = item.Qty,
                        ConvertedQty = item.ConvertedQty,
                        PendingQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.PendingQty * item.Rate,
                        Status = challan.Status.ToString()
                    });
                }
            }
        }
        finally
        {
            using (context);
        }
    }

    /// <summary>
    /// Selects orders still Open or PartiallyFulfilled and lists each line with pending quantity,
    /// ordered by order date.
    /// </summary>
    private async Task LoadPendingSalesOrders()
    {
        ReportTitle = "Pending Sales Orders";
        var context = _databaseManager.GetActiveYearContext();

        try
        {
            var query = context.SalesOrders
                .Include(o => o.Items)
                .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);

            if (FilterPartyId.HasValue)
                query = query.Where(o => o.PartyId == FilterPartyId.Value);

            var orders = await query.OrderBy(o => o.OrderDate).ToListAsync();

            foreach (var order in orders)
            {
                // FulfilledQty and PendingQty are copied as stored on the line; Amount again is
                // PendingQty times Rate.
                foreach (var item in order.Items.Where(i => i.PendingQty > 0))
                {
                    PendingOrderItems.Add(new PendingOrderReportItem
                    {
                        OrderNo = order.OrderNo,
                        OrderDate = order.OrderDate,
                        PartyId = order.PartyId,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        Qty = item.Qty,
                        FulfilledQty = item.FulfilledQty,
                        PendingQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.PendingQty * item.Rate,
                        Status = order.Status.ToString()
                    });
                }
            }
        }
        finally
        {
            using (context);
        }
    }

    /// <summary>
    /// Same shape as the sales order loader, reading PurchaseOrders into the shared
    /// PendingOrderItems collection.
    /// </summary>
    private async Task LoadPendingPurchaseOrders()
    {
        ReportTitle = "Pending Purchase Orders";
        var context = _databaseManager.GetActiveYearContext();

        try
        {
            var query = context.PurchaseOrders
                .Include(o => o.Items)
                .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);

            if (FilterPartyId.HasValue)
                query = query.Where(o => o.PartyId == FilterPartyId.Value);

            var orders = await query.OrderBy(o => o.OrderDate).ToListAsync();

            foreach (var order in orders)
            {
                foreach (var item in order.Items.Where(i => i.PendingQty > 0))
                {
                    PendingOrderItems.Add(new PendingOrderReportItem
                    {
                        OrderNo = order.OrderNo,
                        OrderDate = order.OrderDate,
                        PartyId = order.PartyId,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        Qty = item.Qty,
                        FulfilledQty = item.FulfilledQty,
                        PendingQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.PendingQty * item.Rate,
                        Status = order.Status.ToString()
                    });
                }
            }
        }
        finally
        {
            using (context);
        }
    }

    /// <summary>
    /// Summarises order status counts per party, with one row per party for sales and one for
    /// purchases when that party has both kinds of order.
    /// </summary>
    private async Task LoadOrderFulfillmentSummary()
    {
        ReportTitle = "Order Fulfillment Summary";
        var context = _databaseManager.GetActiveYearContext();

        try
        {
            // Get sales order summary by party
            var salesOrders = await context.SalesOrders.ToListAsync();
            // Grouping runs in memory over every loaded sales order. FulfillmentPercentage counts
            // only FullyFulfilled orders against all orders, cancelled ones included: 3 fully
            // fulfilled out of 8 gives 3/8*100 = 37.5, and 1 out of 3 gives 33.333… rounded to
            // 33.3.
            var salesByParty = salesOrders
                .GroupBy(o => o.PartyId)
                .Select(g => new OrderFulfillmentSummaryItem
                {
                    PartyId = g.Key,
                    DocumentType = "Sales Order",
                    TotalOrders = g.Count(),
                    FullyFulfilledOrders = g.Count(o => o.Status == OrderStatus.FullyFulfilled),
                    PartiallyFulfilledOrders = g.Count(o => o.Status == OrderStatus.PartiallyFulfilled),
                    OpenOrders = g.Count(o => o.Status == OrderStatus.Open),
                    CancelledOrders = g.Count(o => o.Status == OrderStatus.Cancelled),
                    FulfillmentPercentage = g.Count() > 0
                        ? Math.Round((decimal)g.Count(o => o.Status == OrderStatus.FullyFulfilled) / g.Count() * 100, 1)
                        : 0
                })
                .ToList();

            // Get purchase order summary by party
            var purchaseOrders = await context.PurchaseOrders.ToListAsync();
            // Built the same way as the sales summary, labelled Purchase Order so the merged list
            // can tell the two apart.
            var purchaseByParty = purchaseOrders
                .GroupBy(o => o.PartyId)
                .Select(g => new OrderFulfillmentSummaryItem
                {
                    PartyId = g.Key,
                    DocumentType = "Purchase Order",
                    TotalOrders = g.Count(),
                    FullyFulfilledOrders = g.Count(o => o.Status == OrderStatus.FullyFulfilled),
                    PartiallyFulfilledOrders = g.Count(o => o.Status == OrderStatus.PartiallyFulfilled),
                    OpenOrders = g.Count(o => o.Status == OrderStatus.Open),
                    CancelledOrders = g.Count(o => o.Status == OrderStatus.Cancelled),
                    FulfillmentPercentage = g.Count() > 0
                        ? Math.Round((decimal)g.Count(o => o.Status == OrderStatus.FullyFulfilled) / g.Count() * 100, 1)
                        : 0
                })
                .ToList();

            // Apply party filter if set
            if (FilterPartyId.HasValue)
            {
                // The party filter is applied after grouping, so every order is still read from
                // the database even when one party is selected.
                salesByParty = salesByParty.Where(s => s.PartyId == FilterPartyId.Value).ToList();
                purchaseByParty = purchaseByParty.Where(p => p.PartyId == FilterPartyId.Value).ToList();
            }

            // Merge and display
            foreach (var item in salesByParty.Concat(purchaseByParty).OrderBy(i => i.PartyId))
            {
                // OrderBy is stable, so for a party that has both kinds of order its sales row
                // comes before its purchase row.
                FulfillmentSummaryItems.Add(item);
            }
        }
        finally
        {
            // Disposes the context on exit, including when either load or the grouping throws.
            using (context);
        }
    }

    /// <summary>
    /// Empties all three collections in place so that bound views see Clear notifications instead
    /// of a replaced collection.
    /// </summary>
    private void ClearReportData()
    {
        PendingChallanItems.Clear();
        PendingOrderItems.Clear();
        FulfillmentSummaryItems.Clear();
    }
}
