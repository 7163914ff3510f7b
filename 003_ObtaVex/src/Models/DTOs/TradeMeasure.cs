/*
 * Lists the trade report measures: quantities, their amounts, discount, taxable, GST and net
 * values, and MRP, PTR and PTS amounts.
 */
namespace ObtaVex.Models.DTOs;

public enum TradeMeasure
{
        Qty,
        Free,
        QtyPlusFree,

        QtyAmount,
        FreeAmount,
        QtyPlusFreeAmount,
        DiscountAmount,
        TaxableAmount,
        GstAmount,

        NetAmount,

        MrpAmount,
        PtrAmount,
        PtsAmount
}
