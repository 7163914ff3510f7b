/*
 * Chooses whether stock-adjustment lines are entered by hand or generated automatically.
 */
namespace ObtaVex.Models.DTOs;

public enum StockAdjustmentEntryMode
{
    Manual = 0,
    AutoGenerate = 1
}
