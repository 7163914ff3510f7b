/*
 * Values sales at PTR, at PTR less discount, or at PTR less discount plus tax.
 */
namespace ObtaVex.Models.DTOs;

public enum StockSaleValueMode
{
        Ptr = 0,
        PtrLessDisc = 1,
        PtrLessDiscPlusTax = 2
}
