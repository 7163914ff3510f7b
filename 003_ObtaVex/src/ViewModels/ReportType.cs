/*
 * Selects one of four pending challan and order reports or the order fulfilment summary;
 * PendingSalesChallans, as the first member, is the default value.
 */
using System.Windows;
using Dapper;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using ObtaVex.Utilities;
using ObtaVex.Views;
using ObtaVex.Windows;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services.Printing;

namespace ObtaVex.ViewModels
{
    public enum ReportType
    {
        PendingSalesChallans,
        PendingPurchaseChallans,
        PendingSalesOrders,
        PendingPurchaseOrders,
        OrderFulfillmentSummary
    }
}
