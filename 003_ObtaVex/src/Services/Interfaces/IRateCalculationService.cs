/*
 * Declares rate arithmetic: EPR from a purchase rate and three discounts, NPR from that EPR with
 * quantity and free quantity, and a line amount from quantity, rate, discount and GST rate.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

public interface IRateCalculationService
{
    decimal CalculateEPR(decimal purchaseRate, decimal discount1, decimal discount2, decimal discount3);
    decimal CalculateNPR(decimal epr, decimal purchaseRate, decimal qty, decimal freeQty);
    LineItemAmountResult CalculateLineItemAmount(decimal qty, decimal rate, decimal discount, decimal gstRate);
}
