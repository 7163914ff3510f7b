/*
 * Holds a fixed table of named layouts for the dynamic trade designer. Names feeds the choice list
 * in table order, and Apply copies the matching entry into a DynamicTradeReportOptions.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Views.Reports;

/// <summary>
/// The ready layouts of the dynamic trade designer. Applying one sets its grouping, rows, period and
/// measures; every other option keeps what the user had set.
/// </summary>
public static class DynamicTradeLayouts
{
    /// <summary>
    /// Each entry holds a name, the group fields, the row fields and the period. An empty group
    /// array means a flat list with no grouping.
    /// </summary>
    private static readonly (string Name, TradeField[] Groups, TradeField[] Rows, TradePeriod Period)[] Layouts =
    [
        ("Party-wise", [], [TradeField.Party], TradePeriod.Total),
        ("Item-wise", [], [TradeField.Product, TradeField.Pack], TradePeriod.Total),
        ("Company-wise", [], [TradeField.MainCompany], TradePeriod.Total),
        ("Party → Item", [TradeField.Party], [TradeField.Product], TradePeriod.Total),
        ("Item → Party", [TradeField.Product], [TradeField.Party], TradePeriod.Total),
        ("Area-wise", [], [TradeField.Area], TradePeriod.Total),
        ("Month-wise party", [], [TradeField.Party], TradePeriod.Month),
        ("Bill-wise", [], [TradeField.Document, TradeField.DocumentDate, TradeField.Party], TradePeriod.Total)
    ];

    public static IEnumerable<string> Names => Layouts.Select(layout => layout.Name);

    public static void Apply(string name, DynamicTradeReportOptions options)
    {
        var layout = Layouts.FirstOrDefault(candidate => candidate.Name == name);
        // FirstOrDefault on a tuple array yields a default tuple when no name matches, so a null
        // Name marks an unknown layout and the options are left untouched.
        if (layout.Name is null)
            return;
        // The spread copies each array, so later edits to the options never alter the shared
        // table.
        options.Groups = [.. layout.Groups];
        options.Rows = [.. layout.Rows];
        options.Period = layout.Period;
        // Headings and subtotals follow grouping: Party → Item turns both on, while Party-wise
        // turns both off.
        options.GroupHeadings = layout.Groups.Length > 0;
        options.Subtotals = layout.Groups.Length > 0;
        // Measures are filled only when none are chosen, so an existing measure selection survives
        // a layout change.
        if (options.Measures.Count == 0)
            options.Measures = [TradeMeasure.Qty, TradeMeasure.Free, TradeMeasure.NetAmount];
    }
}
