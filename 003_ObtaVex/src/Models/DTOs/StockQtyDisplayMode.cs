/*
 * Shows stock quantity alone, with free quantity added in, or with free quantity kept separate.
 */
namespace ObtaVex.Models.DTOs;

public enum StockQtyDisplayMode
{
        QtyOnly = 0,
        QtyPlusFree = 1,
        QtyAndFreeSeparate = 2
}
