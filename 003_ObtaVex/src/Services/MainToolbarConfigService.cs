/*
 * Defines the main toolbar's persisted model and its catalog of allowed actions, and reads and
 * writes the layout as JSON. The catalog is built once, on first use, from the category-grouped id
 * lists, with labels derived from the ids, and its lookups ignore case. Load returns the file as
 * stored, falling back to the built-in default layout when the file is missing or unreadable,
 * while LoadToolbarLayout adds the default buttons to layouts saved under an older defaults
 * version. Save stamps the current version and overwrites the file; GetDisplayLabel and
 * GetShortcut resolve blank saved values against the catalog.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObtaVex.Services;

/// <summary>One persisted toolbar slot (built-in action or user-added shortcut).</summary>
public sealed class MainToolbarItemConfig
{
    /// <summary>
    /// Matched against catalog ids without regard to case; several separator entries can share the
    /// id "Separator".
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Hidden entries stay in the file, so their label, shortcut and order survive until they are
    /// shown again.
    /// </summary>
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Null or blank means the catalog label is shown, as resolved by GetDisplayLabel.
    /// </summary>
    public string? Label { get; set; }
    /// <summary>
    /// Null or blank means the action's default shortcut applies, as resolved by GetShortcut.
    /// </summary>
    public string? Shortcut { get; set; }
    /// <summary>
    /// Sort key for the toolbar; appended items get numbers after the existing ones.
    /// </summary>
    public int DisplayOrder { get; set; }
}

/// <summary>Persisted state for the main application toolbar.</summary>
public sealed class MainToolbarConfig
{
    /// <summary>
    /// A file without this value reads as 0, below the current defaults version, so
    /// LoadToolbarLayout merges the default buttons into it.
    /// </summary>
    public int DefaultsVersion { get; set; }
    public List<MainToolbarItemConfig> Items { get; set; } = [];
}

/// <summary>Metadata for a runtime-assignable main toolbar item.</summary>
public sealed class MainToolbarActionDefinition
{
    public string Id { get; init; } = string.Empty;
    public string DefaultLabel { get; init; } = string.Empty;
    public string? DefaultShortcut { get; init; }
    public string Category { get; init; } = "General";
    /// <summary>
    /// An id equal to "Separator", ignoring case, marks a divider rather than a command;
    /// AssignToToolbar refuses it and LoadToolbarLayout does not add it.
    /// </summary>
    public bool IsSeparator => string.Equals(Id, "Separator", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Main toolbar layout: the actions that may sit on it, the default layout, and the saved layout
/// in MainToolbar.json in the application config folder.
/// </summary>
public static class MainToolbarConfigService
{
    /// <summary>Raised when the default layout gains items, so older saved layouts get them too.</summary>
    private const int CurrentDefaultsVersion = 1;
    /// <summary>
    /// Resolved inside the application config folder through AppPaths on each call, so Load and
    /// Save use the same file.
    /// </summary>
    private const string ConfigFileName = "MainToolbar.json";
    /// <summary>
    /// Only indentation is customised; property names keep their C# casing, which matches what
    /// Load's default deserialiser expects, since System.Text.Json matches names case-sensitively
    /// by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Toolbar action ids by menu category; each id is a case of MainWindow's toolbar dispatch or a report catalog key.</summary>
    private static readonly (string Category, string[] Ids)[] ActionIds =
    [
        ("Dashboards", ["Dashboard", "SalesDashboard", "PurchaseDashboard", "StockDashboard", "MastersDashboard", "PartiesDashboard",
            "ProductsDashboard", "RetailDashboard", "AccountsDashboard", "CollectionsDashboard", "BankingDashboard", "GstDashboard",
            "ComplianceDashboard", "OperationsDashboard", "TrendsDashboard", "IntelligenceDashboard"]),
        ("Masters", ["ProductMaster", "PartyMaster", "MainCompanyMaster", "CompanyDivisionMaster", "ItemGroupMaster", "ItemCategoryMaster",
            "DrugSaltMaster", "HSNMaster", "TaxMaster", "LevyTypeMaster", "StateMaster", "AreaMaster", "RootMaster", "CategoryMaster",
            "LedgerAccountGroupMaster", "RetailPatientMaster", "RetailDoctorMaster", "MainFirmMaster", "FinancialYearMaster",
            "DocumentSeriesMaster", "SalesmanMaster", "EmployeeMaster", "CityMaster", "LedgerAccountMaster"]),
        ("Sales", ["SalesInvoice", "RetailSalesInvoice", "RetailSalesReturn", "SalesReturn", "SalesReturnChallan", "SalesChallan",
            "SalesOrder", "SalesQuotation", "SchemeClaim"]),
        ("Purchase", ["PurchaseInvoice", "PurchaseReturn", "PurchaseReturnChallan", "PurchaseChallan", "PurchaseOrder"]),
        ("Inventory", ["StockEntry", "StockTransfer", "ExpiryReturn", "PartyStatus", "ProductStatus"]),
        ("Accounts", ["ReceiptVoucher", "PaymentVoucher", "JournalVoucher", "DebitNote", "CreditNote", "AccountAdjustment"]),
        ("Banking", ["ChequeRegister", "ChequeBook", "AdvanceChequeReceived", "AdvanceChequeGiven", "BlankChequeGiven", "BankDepositSlip",
            "BankReconciliation", "ChequePrinting"]),
        ("Payroll", ["Payroll", "Attendance"]),
        ("Sales Reports", ["SalesRegister", "SalesReturnRegister", "QuotationRegister", "InvoiceDetailRegister", "ExtraSchemeClaim",
            "PendingSchemeClaims", "PartyWiseSales", "ProductWiseSales", "DailyItemSaleStockSummary", "SalesmanWiseSales",
            "CompanyWiseSales", "CompanyItemPartySales", "CompanyPartyItemSales", "PartyItemSales", "ItemPartySales", "AreaWiseSales",
            "ProductProfit", "BillWiseProfit", "MonthlySalesComparison", "SalesYearComparison", "BillPendingReceivable", "SalesmanPerformance"]),
        ("Purchase Reports", ["PurchaseRegister", "PurchaseReturnRegister", "PartyWisePurchase", "ProductWisePurchase", "CompanyWisePurchase",
            "PartyItemPurchase", "ItemPartyPurchase", "DueDatePayable", "RateComparison", "PurchaseYearComparison"]),
        ("Stock Reports", ["StockSummary", "BatchStockDetail", "NearExpiry", "ExpiredStock", "NegativeStock", "MinStockAlert", "StockMovement",
            "NonMovingStock", "StockValuation", "StockSalesStatement", "StockYearComparison", "TopProducts", "TopParties", "MovingItems"]),
        ("Account Reports", ["Ledger", "DayBook", "TrialBalance", "TradingAccount", "ProfitLoss", "BalanceSheet", "ProfitLossYearComparison",
            "BalanceSheetYearComparison", "Outstanding", "OutstandingReport", "OutstandingYearComparison", "AccountHeadYearComparison",
            "CashBankBook", "PartyConfirmation"]),
        ("GST", ["GSTR1", "GSTR2", "Gstr3B", "GSTR4Quarterly", "GSTR4Annual", "GSTR9", "SaleHsnWiseGst", "SalePartyWiseGst", "SaleTaxWiseGst",
            "SaleGstRegister", "PurchaseTaxWiseGst", "PurchaseHsnWiseGst", "PurchasePartyWiseGst", "PurchaseGstRegister"]),
        ("Daily Summaries", ["DailySalesSummary", "DailyPurchaseSummary", "DailySalesReturnSummary", "DailyPurchaseReturnSummary",
            "DailyReceiptSummary", "DailyPaymentSummary", "DailyTransactionSummary"]),
        ("Utilities", ["DataExport", "TallyExport", "RateUpdate", "BulkTools", "BatchEdit", "Backup", "Settings", "SwitchUser", "Exit"]),
        ("Window", ["Cascade", "TileHorizontal", "TileVertical"]),
        ("Layout", ["Separator"])
    ];

    /// <summary>Labels that do not read well when split from the id.</summary>
    private static readonly Dictionary<string, string> LabelOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GSTR1"] = "GSTR-1",
        ["GSTR2"] = "GSTR-2",
        ["Gstr3B"] = "GSTR-3B",
        ["GSTR4Quarterly"] = "GSTR-4 Quarterly",
        ["GSTR4Annual"] = "GSTR-4 Annual",
        ["GSTR9"] = "GSTR-9",
        ["HSNMaster"] = "HSN Master",
        ["ProfitLoss"] = "Profit & Loss",
        ["PartyConfirmation"] = "Balance Confirmation",
        ["BillPendingReceivable"] = "Bill-wise Pending",
        ["MovingItems"] = "Slow / Fast Moving",
        ["ProductProfit"] = "Profit Report",
        ["Gst"] = "GST"
    };

    /// <summary>The buttons a new installation starts with.</summary>
    private static readonly string[] DefaultItemIds =
    [
        "Dashboard", "Separator", "SalesInvoice", "PurchaseInvoice", "ReceiptVoucher", "PaymentVoucher", "Separator",
        "PartyMaster", "ProductMaster", "Separator", "Ledger", "Outstanding", "StockSummary"
    ];

    /// <summary>
    /// Built on first access and then shared; Lazy's default mode runs BuildCatalog once even when
    /// threads race.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, MainToolbarActionDefinition>> Catalog = new(BuildCatalog);

    public static string GetConfigPath() => AppPaths.GetApplicationConfigFile(ConfigFileName);

    public static IReadOnlyDictionary<string, MainToolbarActionDefinition> GetActionCatalog() => Catalog.Value;

    public static bool TryGetAction(string? id, [NotNullWhen(true)] out MainToolbarActionDefinition? action)
    {
        action = null;
        // A null or blank id returns false without a lookup; otherwise the lookup ignores case, so
        // "salesinvoice" finds "SalesInvoice".
        return !string.IsNullOrWhiteSpace(id) && Catalog.Value.TryGetValue(id, out action);
    }

    public static MainToolbarConfig GetDefaultConfig()
    {
        // Every id in DefaultItemIds must exist in the catalog, or the indexer throws; separators
        // get no label. The thirteen default ids get DisplayOrder 0 to 12 in list order, because
        // the count is read before each add.
        var config = new MainToolbarConfig { DefaultsVersion = CurrentDefaultsVersion };
        foreach (var id in DefaultItemIds)
        {
            var action = Catalog.Value[id];
            config.Items.Add(new MainToolbarItemConfig
            {
                Id = action.Id,
                Visible = true,
                Label = action.IsSeparator ? null : action.DefaultLabel,
                Shortcut = action.DefaultShortcut,
                DisplayOrder = config.Items.Count
            });
        }

        return config;
    }

    /// <summary>
    /// The saved layout as written; the default layout when there is no file or it cannot be read.
    /// </summary>
    public static MainToolbarConfig Load()
    {
        var path = GetConfigPath();
        // A missing file yields the default layout, already stamped with the current version, so
        // LoadToolbarLayout returns it unchanged.
        if (!File.Exists(path))
            return GetDefaultConfig();

        try
        {
            // A file holding just the JSON literal null deserialises to null and is treated like a
            // missing file.
            var config = JsonSerializer.Deserialize<MainToolbarConfig>(File.ReadAllText(path));
            if (config == null)
                return GetDefaultConfig();
            // A file without an Items array, or with null entries or blank ids, is repaired in
            // memory only; the file is not rewritten here.
            config.Items ??= [];
            config.Items.RemoveAll(item => item == null || string.IsNullOrWhiteSpace(item.Id));
            return config;
        }
        catch
        {
            // Any read or parse failure, such as malformed JSON or an IO error, silently falls
            // back to the defaults; a later Save replaces the unreadable file.
            return GetDefaultConfig();
        }
    }

    /// <summary>
    /// The layout the main window shows: the saved layout, plus the default buttons added since it
    /// was saved (placed after the saved items).
    /// </summary>
    public static MainToolbarConfig LoadToolbarLayout()
    {
        var config = Load();
        // Layouts already at the current version are shown as saved, so buttons the user removed
        // are not brought back.
        if (config.DefaultsVersion >= CurrentDefaultsVersion)
            return config;

        // New defaults go after everything saved: with saved orders 0, 1 and 4 the first added
        // item gets 5; an empty layout starts at 0.
        var order = config.Items.Count == 0 ? 0 : config.Items.Max(item => item.DisplayOrder) + 1;
        // Default separators are left out, and a default whose id is already present in any case
        // is skipped even if that entry is hidden. An older file holding only Dashboard and
        // SalesInvoice gains PurchaseInvoice, ReceiptVoucher, PaymentVoucher and the rest in
        // default order.
        foreach (var item in GetDefaultConfig().Items.Where(item => !string.Equals(item.Id, "Separator", StringComparison.OrdinalIgnoreCase)))
        {
            if (config.Items.Any(existing => string.Equals(existing.Id, item.Id, StringComparison.OrdinalIgnoreCase)))
                continue;
            item.DisplayOrder = order++;
            config.Items.Add(item);
        }

        // The version is raised only on the returned object; the file keeps its old version until
        // something calls Save.
        config.DefaultsVersion = CurrentDefaultsVersion;
        return config;
    }

    public static void Save(MainToolbarConfig config)
    {
        // A null config throws; the version is then stamped on the caller's own object before it
        // is written.
        ArgumentNullException.ThrowIfNull(config);
        config.DefaultsVersion = CurrentDefaultsVersion;
        var path = GetConfigPath();
        var folder = Path.GetDirectoryName(path);
        // Creating the folder first lets the first save on a new installation succeed.
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        // The whole file is overwritten, and write errors propagate to the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>The saved label; a blank one falls back to the action's label, then to the id.</summary>
    public static string GetDisplayLabel(MainToolbarItemConfig item)
    {
        if (!string.IsNullOrWhiteSpace(item.Label))
            return item.Label.Trim();
        // Without a saved label the catalog label is used; an id unknown to the catalog shows as
        // the raw id.
        return TryGetAction(item.Id, out var action) ? action.DefaultLabel : item.Id;
    }

    /// <summary>The saved shortcut, normalised; a blank one falls back to the action's default.</summary>
    public static string? GetShortcut(MainToolbarItemConfig item)
    {
        if (!string.IsNullOrWhiteSpace(item.Shortcut))
        {
            var normalized = ShortcutParser.Normalize(item.Shortcut);
            // If Normalize returns blank for the saved text, the trimmed raw text is returned
            // rather than dropping the shortcut.
            return string.IsNullOrWhiteSpace(normalized) ? item.Shortcut.Trim() : normalized;
        }

        // A blank saved shortcut uses the action default; an id unknown to the catalog gives null.
        return TryGetAction(item.Id, out var action) ? action.DefaultShortcut : null;
    }

    private static IReadOnlyDictionary<string, MainToolbarActionDefinition> BuildCatalog()
    {
        var catalog = new Dictionary<string, MainToolbarActionDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, ids) in ActionIds)
        {
            foreach (var id in ids)
            {
                // TryAdd keeps the first definition when an id appears twice in ActionIds,
                // ignoring case, so its first category wins instead of an exception.
                // DefaultShortcut is left unset here.
                catalog.TryAdd(id, new MainToolbarActionDefinition
                {
                    Id = id,
                    DefaultLabel = id == "Separator" ? "Separator" : Label(id),
                    Category = category
                });
            }
        }

        return catalog;
    }

    /// <summary>"SalesInvoice" reads "Sales Invoice"; "GstDashboard" reads "GST Dashboard".</summary>
    private static string Label(string id)
    {
        // A whole-id override is checked before splitting, so "HSNMaster" reads "HSN Master"
        // straight from the table.
        if (LabelOverrides.TryGetValue(id, out var label))
            return label;

        // Splits where a lowercase letter or digit meets an uppercase letter, and where an
        // uppercase letter precedes an uppercase-then-lowercase pair: "LedgerAccountGroupMaster"
        // gives Ledger, Account, Group, Master, and "ABCMaster" gives ABC, Master. Empty pieces
        // are dropped, and each word is checked against the overrides, which turns "Gst" into
        // "GST".
        var words = Regex.Split(id, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")
            .Where(word => word.Length > 0)
            .Select(word => LabelOverrides.TryGetValue(word, out var replacement) ? replacement : word);
        return string.Join(' ', words);
    }
}
