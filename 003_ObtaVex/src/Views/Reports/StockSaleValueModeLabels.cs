using ObtaVex.Models.DTOs;

namespace ObtaVex.Views.Reports;

/// <summary>Display labels of the sale value modes for the report option combos.</summary>
public static class StockSaleValueModeLabels
{
    public static IReadOnlyList<(StockSaleValueMode Value, string Label)> All { get; } =
    [
        (StockSaleValueMode.Ptr, "PTR"),
        (StockSaleValueMode.PtrLessDisc, "PTR less discount"),
        (StockSaleValueMode.PtrLessDiscPlusTax, "PTR less discount + tax")
    ];
}
