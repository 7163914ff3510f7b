namespace ObtaVex.Models.DTOs;

/// <summary>
/// Settings of the stock and sales statement report.
/// </summary>
public class StockSalesStatementOptions
{
    public ReportValuationBasis AdjustedValueBasis { get; set; }
    public bool BatchWise { get; set; }
    public ReportValuationBasis ClosingValueBasis { get; set; }
    public Dictionary<string, StockStatementColumnConfig> ColumnConfigs { get; set; } = CreateDefaultColumnConfigs();
    public List<int> CompanyDivisionIds { get; set; } = new();
    public StockDespatchDisplayMode DespatchMode { get; set; }
    public StockSaleValueMode DespatchValueMode { get; set; }
    public bool GroupByItem { get; set; }
    public bool IncludePendingChallan { get; set; }
    public int? MainCompanyId { get; set; }
    public List<int> MainCompanyIds { get; set; } = new();
    public bool OmitNoTransaction { get; set; }
    public bool OmitZeroClosing { get; set; }
    public ReportValuationBasis OpeningValueBasis { get; set; }
    public decimal OrderMultiplier { get; set; } = 1m;
    public StockReceiptDisplayMode ReceiptMode { get; set; }
    public ReportValuationBasis ReceivedValueBasis { get; set; }
    public bool ShowAdjusted { get; set; }
    public bool ShowAmountLines { get; set; }
    public bool ShowBatchEpr { get; set; }
    public bool ShowBatchMrp { get; set; }
    public bool ShowBatchNpr { get; set; }
    public bool ShowBatchPtr { get; set; }
    public bool ShowBatchPts { get; set; }
    public bool ShowClosing { get; set; }
    public bool ShowClosingValue { get; set; }
    public bool ShowDespatch { get; set; }
    public bool ShowDivisionGrandTotalAmt { get; set; }
    public bool ShowDivisionGrandTotalQty { get; set; }
    public bool ShowGrandTotal { get; set; }
    public bool ShowOpening { get; set; }
    public bool ShowOrderColumn { get; set; }
    public bool ShowReceived { get; set; }
    public bool ShowReportGrandTotalAmt { get; set; }
    public bool ShowReportGrandTotalQty { get; set; }
    public int? StatementCycleDay { get; set; }
    public bool UseHeadings { get; set; }
    public bool WithGst { get; set; }

    /// <summary>
    /// One config per statement column key, each showing qty plus free with free valued at purchase rate.
    /// </summary>
    public static Dictionary<string, StockStatementColumnConfig> CreateDefaultColumnConfigs() => new()
    {
        [StockStatementColumnKeys.Opening] = new(),
        [StockStatementColumnKeys.Received] = new(),
        [StockStatementColumnKeys.Purchase] = new(),
        [StockStatementColumnKeys.PurchaseReturn] = new(),
        [StockStatementColumnKeys.Despatch] = new(),
        [StockStatementColumnKeys.Sales] = new(),
        [StockStatementColumnKeys.SalesReturn] = new(),
        [StockStatementColumnKeys.Adjusted] = new(),
        [StockStatementColumnKeys.Closing] = new(),
        [StockStatementColumnKeys.Order] = new()
    };

    /// <summary>
    /// The saved config of a column, or a default one when none is saved for the key.
    /// </summary>
    public StockStatementColumnConfig GetColumnConfig(string key) =>
        ColumnConfigs != null && ColumnConfigs.TryGetValue(key, out var config) && config != null
            ? config
            : new StockStatementColumnConfig();

    /// <summary>
    /// Brings settings saved by older versions up to date: the single MainCompanyId becomes the
    /// company list, and missing lists or column configs are filled with defaults.
    /// </summary>
    public void NormalizeLegacyFields()
    {
        MainCompanyIds ??= new();
        CompanyDivisionIds ??= new();
        if (MainCompanyIds.Count == 0 && MainCompanyId is > 0)
            MainCompanyIds.Add(MainCompanyId.Value);
        ColumnConfigs ??= CreateDefaultColumnConfigs();
        foreach (var (key, config) in CreateDefaultColumnConfigs())
        {
            if (!ColumnConfigs.TryGetValue(key, out var saved) || saved == null)
                ColumnConfigs[key] = config;
        }
    }
}

/// <summary>
/// How one statement column shows quantity and values free goods.
/// </summary>
public class StockStatementColumnConfig
{
    public ReportValuationBasis FreeAmountBasis { get; set; } = ReportValuationBasis.PurchaseRate;
    public StockQtyDisplayMode QtyMode { get; set; } = StockQtyDisplayMode.QtyPlusFree;
}
