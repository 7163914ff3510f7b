
/*
 * Holds the fixed layouts of the transaction entry screens (header fields, grid line columns and
 * footer fields) and the per-screen defaults that decide which entries start visible, which ones
 * apply to a screen and in what tab order they come. A screen key is first compared with the two
 * retail sales keys. Any other key is turned into a TransactionEntryProfile by
 * TransactionEntryScreenRegistry.ResolveProfile, and that profile selects one of the private sets
 * or dictionaries below. MergeWithSaved ties the pieces together: it clones a catalog, overlays
 * either a saved layout or the screen defaults, and returns the fields sorted by tab order, with
 * line columns trimmed to those that apply. Most lookup methods return the shared static sets
 * themselves, so a caller that edits a returned set changes that default for every later call.
 */
namespace ObtaVex.Services;

public static class TransactionEntryFieldCatalog
{
    /// <summary>
    /// Public set of line column keys, matched ignoring case. Editing this set does not change the
    /// TabStop flags in AllLineColumns, or any applicable or default-visible set below. Those are
    /// separate lists and must be edited on their own.
    /// </summary>
    public static readonly HashSet<string> EditableLineColumnKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Unit",
        "Batch",
        "Expiry",
        "Qty",
        "Free",
        "Replacement",
        "Rate",
        "Disc1%",
        "Disc2%",
        "Disc4%",
        "Disc Rs",
        "GST%",
        "MRP",
        "Sale Rate",
        "Sale Rate 2",
        "Sale Rate 3",
        "Sale Rate 4",
        "Line Remark",
        "Given Scheme",
        "Claim",
        "Disposition",
        "Debit",
        "Credit",
        "Ledger",
        "FromLocation",
        "ToLocation",
        "BillNo",
        "ManualNo",
        "LineDate",
        "VoucherParty",
        "CashBank",
        "ChequeNo",
        "PartyBank",
        "LineRemark",
        "CrDr",
        "RackQty"
    };

    /// <summary>
    /// Footer keys that start visible on sales screens. GetDefaultVisibleFooterFields also hands
    /// this set to self-expiry, journal, stock adjustment and stock transfer screens. DEBIT_NOTE
    /// and both supplier note keys from AllFooterFields are absent, so on those screens they start
    /// hidden until a saved layout shows them.
    /// </summary>
    private static readonly HashSet<string> SalesLevyFooterVisibleFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "BILL_DISC",
        "FREIGHT",
        "TCS",
        "CREDIT_NOTE",
        "ADJ",
        "LevyGrid",
        "SummaryPanel",
        "TotalsPanel"
    };

    /// <summary>
    /// Purchase counterpart of the sales levy set. It swaps CREDIT_NOTE for the two supplier note
    /// keys. DEBIT_NOTE is not listed, so it also starts hidden on every purchase screen.
    /// </summary>
    private static readonly HashSet<string> PurchaseLevyFooterVisibleFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "BILL_DISC",
        "FREIGHT",
        "TCS",
        "SUPPLIER_CREDIT_NOTE",
        "SUPPLIER_DEBIT_NOTE",
        "ADJ",
        "LevyGrid",
        "SummaryPanel",
        "TotalsPanel"
    };

    /// <summary>
    /// Receipt and payment footer defaults. There are no levy keys and no TotalsPanel, so the levy
    /// grid and the totals panel start hidden on those screens. AutoIncrementManualNo is also
    /// missing, so it too stays hidden by default.
    /// </summary>
    private static readonly HashSet<string> MultiVoucherFooterVisibleFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "NarrationFooter",
        "PendingBillsPanel",
        "AdjustedBillsPanel",
        "VoucherTotalsPanel",
        "OpenBillPickerOnOutstanding"
    };

    private static readonly HashSet<string> TotalsOnlyFooterVisibleFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "TotalsPanel"
    };

    /// <summary>
    /// Master list of header fields for all screens. Each entry is built once and shared, which is
    /// why MergeWithSaved works on CloneCatalog copies and not on these objects. MergeWithSaved
    /// recognises this catalog by reference, so callers must pass this property itself to get
    /// header defaults. Several entries share one order number (five use 15). The later sort is a
    /// stable OrderBy, so ties keep list order. Division appears twice with different labels;
    /// because every lookup is by key, both copies take the same saved entry and the same default
    /// tab order.
    /// </summary>
    public static IReadOnlyList<EntryFieldSetting> AllHeaderFields { get; } = new[]
    {
        new EntryFieldSetting("Series", "Series", 1, 100),
        new EntryFieldSetting("InvoiceNo", "Invoice / Doc No", 2, 120),
        new EntryFieldSetting("NoteNo", "Note No", 2, 120),
        new EntryFieldSetting("VoucherNo", "Voucher No", 2, 120),
        new EntryFieldSetting("EntryNo", "Entry No", 2, 120),
        new EntryFieldSetting("TransferNo", "Transfer No", 2, 120),
        new EntryFieldSetting("Date", "Date", 3, 110),
        new EntryFieldSetting("Party", "Party", 4, 180),
        new EntryFieldSetting("PatientCode", "Patient Code", 5, 110),
        new EntryFieldSetting("PatientMobile", "Mobile", 6, 140),
        new EntryFieldSetting("PatientName", "Patient Name", 7, 260),
        new EntryFieldSetting("PatientPlace", "Place / Address", 8, 260),
        new EntryFieldSetting("PatientEmail", "Email", 9, 220),
        new EntryFieldSetting("DoctorName", "Doctor Name", 10, 200),
        new EntryFieldSetting("BillType", "Bill Type", 5, 90),
        new EntryFieldSetting("DueDate", "Due Date", 6, 95),
        new EntryFieldSetting("ValidUntilDate", "Valid Until", 6, 95),
        new EntryFieldSetting("ChallanNo", "Challan No", 7, 85),
        new EntryFieldSetting("ChallanDate", "Challan Date", 8, 95),
        new EntryFieldSetting("DispatchThrough", "Dispatch Through", 9, 130),
        new EntryFieldSetting("Salesman", "Salesman", 10, 100),
        new EntryFieldSetting("OrderNo", "Order No", 11, 85),
        new EntryFieldSetting("OrderDate", "Order Date", 12, 95),
        new EntryFieldSetting("PartyBillNo", "Party Bill No", 13, 100),
        new EntryFieldSetting("PartyBillDate", "Party Bill Date", 14, 95),
        new EntryFieldSetting("Transport", "Transport", 15, 130),
        new EntryFieldSetting("Division", "Division", 15, 140),
        new EntryFieldSetting("PeriodFrom", "Period From", 15, 95),
        new EntryFieldSetting("PeriodTo", "Period To", 15, 95),
        new EntryFieldSetting("Ratio", "Order Ratio", 15, 70),
        new EntryFieldSetting("OrderedBy", "Ordered By", 16, 100),
        new EntryFieldSetting("Reason", "Reason", 17, 140),
        new EntryFieldSetting("SourceInvoiceNo", "Source Invoice No", 18, 110),
        new EntryFieldSetting("SourceInvoiceDate", "Source Invoice Date", 19, 95),
        new EntryFieldSetting("Narration", "Narration", 20, 0),
        new EntryFieldSetting("Remarks", "Remarks", 21, 0),
        new EntryFieldSetting("Company", "Company", 22, 140),
        new EntryFieldSetting("ExpiryMonth", "Expiry Month", 23, 90),
        new EntryFieldSetting("ExpiryYear", "Expiry Year", 24, 70),
        new EntryFieldSetting("Fetch", "Fetch", 25, 70),
        new EntryFieldSetting("AddLine", "Add Line", 26, 70),
        new EntryFieldSetting("MainCompany", "Main Company", 26, 140),
        new EntryFieldSetting("Division", "Company / Division", 27, 140),
        new EntryFieldSetting("StockFilter", "Stock Filter", 28, 110),
        new EntryFieldSetting("BatchLife", "Batch Filter", 29, 110),
        new EntryFieldSetting("ItemGroup", "Item Group", 30, 120),
        new EntryFieldSetting("ItemCategory", "Item Category", 31, 120),
        new EntryFieldSetting("EntryMode", "Entry Mode", 32, 100),
        new EntryFieldSetting("RateBasis", "Amount Rate Basis", 33, 140),
        new EntryFieldSetting("SpecialSale", "Special Sale", 34, 110)
    };

    /// <summary>
    /// Master list of grid columns across every screen. No screen uses the whole list, because
    /// MergeWithSaved keeps only the keys returned by GetApplicableLineColumnKeys. TabStop = false
    /// is set on the serial, product and pack columns, on computed rates, amounts and margins, and
    /// on the source reference columns. A saved layout can override TabStop per column. Order
    /// numbers repeat freely (Expiry and three quantity columns all use 5), since each screen uses
    /// a subset and ties keep list order.
    /// </summary>
    public static IReadOnlyList<EntryFieldSetting> AllLineColumns { get; } = new[]
    {
        new EntryFieldSetting("#", "#", 1, 30) { TabStop = false },
        new EntryFieldSetting("Product", "Product", 2, 200) { TabStop = false },
        new EntryFieldSetting("Pack", "Pack", 3, 55) { TabStop = false },
        new EntryFieldSetting("Unit", "Unit", 4, 70),
        new EntryFieldSetting("Batch", "Batch", 4, 80),
        new EntryFieldSetting("Expiry", "Expiry", 5, 70),
        new EntryFieldSetting("Primary Unit Qty", "Primary Unit Qty", 5, 82) { TabStop = false },
        new EntryFieldSetting("Secondary Unit Qty", "Secondary Unit Qty", 5, 92) { TabStop = false },
        new EntryFieldSetting("SystemQty", "System Qty", 5, 75) { TabStop = false },
        new EntryFieldSetting("RackQty", "Rack Qty", 6, 70),
        new EntryFieldSetting("AdjustQty", "Adjust Qty", 7, 75) { TabStop = false },
        new EntryFieldSetting("PTR", "PTR", 8, 65) { TabStop = false },
        new EntryFieldSetting("PTS", "PTS", 9, 65) { TabStop = false },
        new EntryFieldSetting("PTR Amt", "PTR Amt", 10, 75) { TabStop = false },
        new EntryFieldSetting("PTS Amt", "PTS Amt", 11, 75) { TabStop = false },
        new EntryFieldSetting("Qty", "Qty", 6, 50),        new EntryFieldSetting("Free", "Free", 7, 45),
        new EntryFieldSetting("Replacement", "Replacement", 7, 70),
        new EntryFieldSetting("Rate", "Rate", 8, 70),
        new EntryFieldSetting("Disc Rs", "Disc Rs", 9, 60),
        new EntryFieldSetting("Rate After Disc Rs", "Rate After Disc Rs", 10, 72) { TabStop = false },
        new EntryFieldSetting("Disc1%", "Disc1%", 11, 55),
        new EntryFieldSetting("Rate After Disc1", "Rate After Disc1", 12, 72) { TabStop = false },
        new EntryFieldSetting("Disc2%", "Disc2%", 13, 55),
        new EntryFieldSetting("Rate After Disc2", "Rate After Disc2", 14, 72) { TabStop = false },
        new EntryFieldSetting("Disc4%", "Disc4%", 15, 55),
        new EntryFieldSetting("Rate After Disc4", "Rate After Disc4", 16, 72) { TabStop = false },
        new EntryFieldSetting("Disc Amt", "Disc Amt", 17, 65) { TabStop = false },
        new EntryFieldSetting("EPR", "EPR", 18, 60) { TabStop = false },
        new EntryFieldSetting("NPR", "NPR", 15, 60) { TabStop = false },
        new EntryFieldSetting("GST%", "GST%", 16, 50),
        new EntryFieldSetting("GST Amt", "GST Amt", 17, 65) { TabStop = false },
        new EntryFieldSetting("MRP", "MRP", 18, 65),
        new EntryFieldSetting("Sale Rate", "Sale Rate", 19, 70),
        new EntryFieldSetting("Sale Rate 2", "Sale Rate 2", 20, 70),
        new EntryFieldSetting("Sale Rate 3", "Sale Rate 3", 21, 70),
        new EntryFieldSetting("Sale Rate 4", "Sale Rate 4", 22, 70),
        new EntryFieldSetting("Margin%", "Margin%", 23, 60) { TabStop = false },
        new EntryFieldSetting("WSL Margin %", "WSL Margin %", 23, 58) { TabStop = false },
        new EntryFieldSetting("WSL Margin Amt", "WSL Margin Amt", 24, 72) { TabStop = false },
        new EntryFieldSetting("RTL Margin %", "RTL Margin %", 25, 58) { TabStop = false },
        new EntryFieldSetting("RTL Margin Amt", "RTL Margin Amt", 26, 72) { TabStop = false },
        new EntryFieldSetting("RTL Cmp %", "RTL Cmp %", 27, 58) { TabStop = false },
        new EntryFieldSetting("RTL Cmp Amt", "RTL Cmp Amt", 28, 72) { TabStop = false },
        new EntryFieldSetting("Taxable", "Taxable", 28, 80) { TabStop = false },
        new EntryFieldSetting("Amount", "Amount", 29, 80) { TabStop = false },
        new EntryFieldSetting("Net", "Net", 25, 80) { TabStop = false },
        new EntryFieldSetting("Disposition", "Disposition", 26, 120),
        new EntryFieldSetting("Source Inv", "Source Inv", 27, 110) { TabStop = false },
        new EntryFieldSetting("Source Inv Date", "Source Inv Date", 28, 95) { TabStop = false },
        new EntryFieldSetting("Source Flag", "Source Flag", 27, 52) { TabStop = false },
        new EntryFieldSetting("Source Challan", "Source Challan", 28, 100) { TabStop = false },
        new EntryFieldSetting("Source Challan Date", "Source Challan Date", 29, 95) { TabStop = false },
        new EntryFieldSetting("HSN", "HSN", 30, 70) { TabStop = false },
        new EntryFieldSetting("Scheme Qty", "Scheme Qty", 31, 55) { TabStop = false },
        new EntryFieldSetting("Scheme Free", "Scheme Free", 32, 55) { TabStop = false },
        new EntryFieldSetting("Given Scheme", "Given Scheme", 33, 75) { TabStop = false },
        new EntryFieldSetting("Claim", "Claim", 34, 45) { TabStop = false },
        new EntryFieldSetting("Line Remark", "Line Remark", 36, 120),
        new EntryFieldSetting("Ledger", "Ledger / Account", 32, 160) { TabStop = false },
        new EntryFieldSetting("Debit", "Debit", 26, 80),
        new EntryFieldSetting("Credit", "Credit", 27, 80),
        new EntryFieldSetting("FromLocation", "From Location", 28, 100),
        new EntryFieldSetting("ToLocation", "To Location", 29, 100),
        new EntryFieldSetting("Sr", "Sr", 33, 40) { TabStop = false },
        new EntryFieldSetting("CrDr", "Cr/Dr", 34, 50),
        new EntryFieldSetting("BillNo", "Bill No", 35, 90),
        new EntryFieldSetting("VoucherParty", "Party", 36, 180),
        new EntryFieldSetting("City", "City", 37, 100) { TabStop = false },
        new EntryFieldSetting("OurNo", "Entry No", 38, 100) { TabStop = false },
        new EntryFieldSetting("ManualNo", "Manual No", 39, 90),
        new EntryFieldSetting("LineDate", "Date", 40, 90),
        new EntryFieldSetting("CashBank", "Cash/Bank A/c", 41, 140),
        new EntryFieldSetting("ChequeNo", "Chq No", 42, 80),
        new EntryFieldSetting("PartyBank", "Party Bank", 43, 120),
        new EntryFieldSetting("LineRemark", "Remark", 44, 140),
        new EntryFieldSetting("Company / Division", "Company / Division", 45, 150) { TabStop = false }
    };

    /// <summary>
    /// Footer catalog: the levy amount keys first, then panels and options. Orders mostly step by
    /// ten, leaving room between them (DEBIT_NOTE and the supplier notes sit at 45 to 47), and ADJ
    /// and LevyGrid share 50. AutoIncrementManualNo is built with IsVisible = false. MergeWithSaved
    /// then resets visibility from the saved layout or the default footer set, and no default set
    /// lists this key, so only a saved layout can make it visible.
    /// </summary>
    public static IReadOnlyList<EntryFieldSetting> AllFooterFields { get; } = new[]
    {
        new EntryFieldSetting("BILL_DISC", "Bill Discount (Levy)", 10, 80),
        new EntryFieldSetting("FREIGHT", "Freight (Levy)", 20, 80),
        new EntryFieldSetting("TCS", "TCS (Levy)", 30, 80),
        new EntryFieldSetting("CREDIT_NOTE", "Credit Note (Levy)", 40, 80),
        new EntryFieldSetting("DEBIT_NOTE", "Debit Note (Levy)", 45, 80),
        new EntryFieldSetting("SUPPLIER_CREDIT_NOTE", "Supplier Credit Note (Levy)", 46, 80),
        new EntryFieldSetting("SUPPLIER_DEBIT_NOTE", "Supplier Debit Note (Levy)", 47, 80),
        new EntryFieldSetting("ADJ", "Adjustment (Levy)", 50, 80),
        new EntryFieldSetting("LevyGrid", "Levy Grid", 50, 0) { TabStop = false },
        new EntryFieldSetting("SummaryPanel", "Footer Summary Panel", 60, 0) { TabStop = false },
        new EntryFieldSetting("TotalsPanel", "Totals Panel", 70, 0) { TabStop = false },
        new EntryFieldSetting("NarrationFooter", "Narration", 80, 0),
        new EntryFieldSetting("PendingBillsPanel", "Party Pending Bills", 90, 0) { TabStop = false },
        new EntryFieldSetting("AdjustedBillsPanel", "Adjusted Bills", 100, 0) { TabStop = false },
        new EntryFieldSetting("VoucherTotalsPanel", "Credit/Debit/Cash/Bank Totals", 110, 0) { TabStop = false },
        new EntryFieldSetting("AutoIncrementManualNo", "Auto-increment Manual No", 120, 0) { TabStop = false, IsVisible = false },
        new EntryFieldSetting("OpenBillPickerOnOutstanding", "Open Bill Picker When Outstanding", 130, 0) { TabStop = false }
    };

    /// <summary>
    /// Returns the header keys that start visible on a screen with no saved layout. Receipt and
    /// Payment share one set. PurchaseInvoice, PurchaseChallan and PurchaseReturnChallan share
    /// another, because PurchaseChallanDefaultVisibleHeaders is the same instance as
    /// PurchaseDefaultVisibleHeaders. A profile with no arm throws ArgumentOutOfRangeException. The
    /// value returned is the shared static set, not a copy.
    /// </summary>
    public static HashSet<string> GetDefaultVisibleHeaders(string screenKey)
    {
        // Retail keys are matched as whole strings ignoring case, before any registry lookup, so
        // they never reach the profile switch. A null key simply fails to match here.
        if (IsRetailSalesInvoice(screenKey))
        {
            return RetailSalesDefaultVisibleHeaders;
        }

        if (IsRetailSalesReturn(screenKey))
        {
            return RetailSalesReturnDefaultVisibleHeaders;
        }

        // Every other key, unknown ones included, goes to the registry. What the registry returns
        // for an unknown key decides whether the switch below throws.
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        return profile switch
        {
            TransactionEntryProfile.SalesInvoice => SalesDefaultVisibleHeaders,
            TransactionEntryProfile.SalesReturn => SalesReturnDefaultVisibleHeaders,
            TransactionEntryProfile.SalesChallan => SalesChallanDefaultVisibleHeaders,
            TransactionEntryProfile.SalesReturnChallan => SalesReturnChallanDefaultVisibleHeaders,
            TransactionEntryProfile.SalesOrder => SalesOrderDefaultVisibleHeaders,
            TransactionEntryProfile.SalesQuotation => SalesQuotationDefaultVisibleHeaders,
            TransactionEntryProfile.PurchaseInvoice => PurchaseDefaultVisibleHeaders,
            TransactionEntryProfile.PurchaseReturn => PurchaseReturnDefaultVisibleHeaders,
            TransactionEntryProfile.PurchaseChallan => PurchaseChallanDefaultVisibleHeaders,
            TransactionEntryProfile.PurchaseReturnChallan => PurchaseChallanDefaultVisibleHeaders,
            TransactionEntryProfile.PurchaseOrder => PurchaseOrderDefaultVisibleHeaders,
            TransactionEntryProfile.SelfExpiryEntry => SelfExpiryDefaultVisibleHeaders,
            TransactionEntryProfile.Receipt => MultiVoucherReceiptDefaultVisibleHeaders,
            TransactionEntryProfile.Payment => MultiVoucherReceiptDefaultVisibleHeaders,
            TransactionEntryProfile.Journal => JournalDefaultVisibleHeaders,
            TransactionEntryProfile.StockAdjustment => StockAdjustmentDefaultVisibleHeaders,
            TransactionEntryProfile.StockTransfer => StockTransferDefaultVisibleHeaders,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };
    }

    /// <summary>
    /// Picks the grid columns that start visible. Unlike the header defaults, Receipt and Payment
    /// differ: receipts show Credit and payments show Debit, and the two sets are otherwise equal.
    /// SalesOrder and SalesQuotation both get SalesOrderDefaultVisibleLineColumns, which is the
    /// same instance as the sales challan set, so those three screens share one eight-column
    /// default. PurchaseReturnChallan takes the purchase return set, not the purchase challan set.
    /// </summary>
    public static HashSet<string> GetDefaultVisibleLineColumns(string screenKey)
    {
        if (IsRetailSalesInvoice(screenKey))
        {
            return RetailSalesDefaultVisibleLineColumns;
        }

        if (IsRetailSalesReturn(screenKey))
        {
            return RetailSalesReturnDefaultVisibleLineColumns;
        }

        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        return profile switch
        {
            TransactionEntryProfile.SalesInvoice => SalesDefaultVisibleLineColumns,
            TransactionEntryProfile.SalesReturn => SalesReturnDefaultVisibleLineColumns,
            TransactionEntryProfile.SalesChallan => SalesChallanDefaultVisibleLineColumns,
            TransactionEntryProfile.SalesReturnChallan => SalesReturnChallanDefaultVisibleLineColumns,
            TransactionEntryProfile.SalesOrder => SalesOrderDefaultVisibleLineColumns,
            TransactionEntryProfile.SalesQuotation => SalesOrderDefaultVisibleLineColumns,
            TransactionEntryProfile.PurchaseInvoice => PurchaseDefaultVisibleLineColumns,
            TransactionEntryProfile.PurchaseReturn => PurchaseReturnDefaultVisibleLineColumns,
            TransactionEntryProfile.PurchaseChallan => PurchaseChallanDefaultVisibleLineColumns,
            TransactionEntryProfile.PurchaseReturnChallan => PurchaseReturnDefaultVisibleLineColumns,
            TransactionEntryProfile.PurchaseOrder => PurchaseOrderDefaultVisibleLineColumns,
            TransactionEntryProfile.SelfExpiryEntry => SelfExpiryDefaultVisibleLineColumns,
            TransactionEntryProfile.Receipt => MultiVoucherReceiptDefaultVisibleLineColumns,
            TransactionEntryProfile.Payment => MultiVoucherPaymentDefaultVisibleLineColumns,
            TransactionEntryProfile.Journal => JournalLineDefaultVisibleColumns,
            TransactionEntryProfile.StockAdjustment => StockAdjustmentDefaultVisibleLineColumns,
            TransactionEntryProfile.StockTransfer => StockTransferDefaultVisibleLineColumns,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };
    }

    /// <summary>
    /// All line columns that apply to the screen.
    /// Sourced from this catalog only; never include columns that do not apply to the screen.
    /// </summary>
    public static HashSet<string> GetApplicableLineColumnKeys(string screenKey)
    {
        // The retail sets are the sales sets plus Unit and the two unit-quantity columns, so a
        // retail screen can show every column a normal sales screen can.
        if (IsRetailSalesInvoice(screenKey))
        {
            return RetailSalesInvoiceApplicableLineColumns;
        }

        if (IsRetailSalesReturn(screenKey))
        {
            return RetailSalesReturnApplicableLineColumns;
        }

        // Profiles with no arm below fall back to their default-visible set: SelfExpiryEntry,
        // Journal, StockAdjustment and StockTransfer. For those, applicable and default visible
        // are the same set, so those screens can never show a column beyond their defaults. An
        // unknown profile throws from that fallback. Sales challans, orders and quotations share
        // the invoice set, and purchase orders share the challan set, which lacks Replacement.
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        return profile switch
        {
            TransactionEntryProfile.SalesInvoice => SalesInvoiceApplicableLineColumns,
            TransactionEntryProfile.SalesReturn => SalesReturnApplicableLineColumns,
            TransactionEntryProfile.SalesChallan => SalesInvoiceApplicableLineColumns,
            TransactionEntryProfile.SalesReturnChallan => SalesReturnApplicableLineColumns,
            TransactionEntryProfile.SalesOrder => SalesInvoiceApplicableLineColumns,
            TransactionEntryProfile.SalesQuotation => SalesInvoiceApplicableLineColumns,
            TransactionEntryProfile.PurchaseInvoice => PurchaseInvoiceApplicableLineColumns,
            TransactionEntryProfile.PurchaseReturn => PurchaseReturnApplicableLineColumns,
            TransactionEntryProfile.PurchaseChallan => PurchaseChallanApplicableLineColumns,
            TransactionEntryProfile.PurchaseReturnChallan => PurchaseReturnApplicableLineColumns,
            TransactionEntryProfile.PurchaseOrder => PurchaseChallanApplicableLineColumns,
            TransactionEntryProfile.Receipt => MultiVoucherReceiptApplicableLineColumns,
            TransactionEntryProfile.Payment => MultiVoucherReceiptApplicableLineColumns,
            _ => GetDefaultVisibleLineColumns(screenKey)
        };
    }

    /// <summary>
    /// Header keys that apply to the screen (catalog tab order per screen).
    /// </summary>
    public static HashSet<string> GetApplicableHeaderKeys(string screenKey)
    {
        // Each branch builds a fresh set from a tab-order dictionary's keys on every call, so
        // callers may edit the result without touching the dictionaries. As a result, a key added
        // to one of those dictionaries becomes applicable as well as ordered.
        if (IsRetailSalesInvoice(screenKey))
        {
            return new HashSet<string>(RetailSalesDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase);
        }

        if (IsRetailSalesReturn(screenKey))
        {
            return new HashSet<string>(RetailSalesReturnDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase);
        }

        // SalesChallan and SalesOrder use the sales invoice order minus SpecialSale: 14 keys less
        // one gives 13. Receipt and Payment yield just Series and Salesman. The default arm covers
        // self-expiry, journal and stock screens. It returns GetDefaultVisibleHeaders' shared set
        // itself rather than a copy, and it throws for any profile that method does not list.
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        return profile switch
        {
            TransactionEntryProfile.SalesInvoice => new HashSet<string>(SalesDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.SalesChallan or TransactionEntryProfile.SalesOrder
                => new HashSet<string>(SalesDefaultTabOrder.Keys.Where(k => !k.Equals("SpecialSale", StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.SalesQuotation => new HashSet<string>(SalesQuotationDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.SalesReturn => new HashSet<string>(SalesReturnDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.SalesReturnChallan => new HashSet<string>(SalesReturnChallanDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.PurchaseInvoice or TransactionEntryProfile.PurchaseChallan
                => new HashSet<string>(PurchaseDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.PurchaseOrder
                => new HashSet<string>(PurchaseOrderDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.PurchaseReturn
                => new HashSet<string>(PurchaseReturnDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.PurchaseReturnChallan
                => new HashSet<string>(PurchaseReturnChallanDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            TransactionEntryProfile.Receipt or TransactionEntryProfile.Payment
                => new HashSet<string>(MultiVoucherReceiptDefaultTabOrder.Keys, StringComparer.OrdinalIgnoreCase),
            _ => GetDefaultVisibleHeaders(screenKey),
        };
    }

    /// <summary>
    /// This method has no retail branch, so retail keys go straight to the registry and take
    /// whatever footer set their profile maps to. All six sales profiles, plus the self-expiry,
    /// journal and both stock profiles, get the sales levy set. All five purchase profiles get the
    /// purchase set. Receipt and Payment get the multi-voucher set. An unknown profile throws.
    /// </summary>
    public static HashSet<string> GetDefaultVisibleFooterFields(string screenKey)
    {
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        return profile switch
        {
            TransactionEntryProfile.SalesInvoice or
            TransactionEntryProfile.SalesReturn or
            TransactionEntryProfile.SalesChallan or
            TransactionEntryProfile.SalesReturnChallan or
            TransactionEntryProfile.SalesOrder or
            TransactionEntryProfile.SalesQuotation => SalesLevyFooterVisibleFields,
            TransactionEntryProfile.PurchaseInvoice or
            TransactionEntryProfile.PurchaseReturn or
            TransactionEntryProfile.PurchaseChallan or
            TransactionEntryProfile.PurchaseReturnChallan or
            TransactionEntryProfile.PurchaseOrder => PurchaseLevyFooterVisibleFields,
            TransactionEntryProfile.SelfExpiryEntry or
            TransactionEntryProfile.Journal or
            TransactionEntryProfile.StockAdjustment or
            TransactionEntryProfile.StockTransfer => SalesLevyFooterVisibleFields,
            TransactionEntryProfile.Receipt or TransactionEntryProfile.Payment => MultiVoucherFooterVisibleFields,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };
    }

    /// <summary>
    /// Overwrites TabOrder in place on the given header fields, but only for keys found in the
    /// screen's map; any other field keeps the order it already had. For example, on a sales
    /// invoice Party moves from catalog order 4 to 5, and SpecialSale, which is 34 in the catalog,
    /// takes 4. Each retail key uses its own map and returns early.
    /// </summary>
    public static void ApplyDefaultTabOrders(List<EntryFieldSetting> headerFields, string screenKey)
    {
        if (IsRetailSalesInvoice(screenKey))
        {
            foreach (var field in headerFields)
            {
                if (RetailSalesDefaultTabOrder.TryGetValue(field.Key, out var tab))
                    field.TabOrder = tab;
            }
            return;
        }

        if (IsRetailSalesReturn(screenKey))
        {
            foreach (var field in headerFields)
            {
                if (RetailSalesReturnDefaultTabOrder.TryGetValue(field.Key, out var tab))
                    field.TabOrder = tab;
            }
            return;
        }

        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        // PurchaseChallan and PurchaseReturnChallan both take PurchaseChallanDefaultTabOrder,
        // which is the PurchaseDefaultTabOrder instance. Receipt and Payment share the
        // multi-voucher map. The switch throws before any field is changed, so an unknown profile
        // leaves the list untouched.
        var map = profile switch
        {
            TransactionEntryProfile.SalesInvoice => SalesDefaultTabOrder,
            TransactionEntryProfile.SalesReturn => SalesReturnDefaultTabOrder,
            TransactionEntryProfile.SalesChallan => SalesChallanDefaultTabOrder,
            TransactionEntryProfile.SalesReturnChallan => SalesReturnChallanDefaultTabOrder,
            TransactionEntryProfile.SalesOrder => SalesOrderDefaultTabOrder,
            TransactionEntryProfile.SalesQuotation => SalesQuotationDefaultTabOrder,
            TransactionEntryProfile.PurchaseInvoice => PurchaseDefaultTabOrder,
            TransactionEntryProfile.PurchaseReturn => PurchaseReturnDefaultTabOrder,
            TransactionEntryProfile.PurchaseChallan => PurchaseChallanDefaultTabOrder,
            TransactionEntryProfile.PurchaseReturnChallan => PurchaseChallanDefaultTabOrder,
            TransactionEntryProfile.PurchaseOrder => PurchaseOrderDefaultTabOrder,
            TransactionEntryProfile.SelfExpiryEntry => SelfExpiryDefaultTabOrder,
            TransactionEntryProfile.Receipt => MultiVoucherReceiptDefaultTabOrder,
            TransactionEntryProfile.Payment => MultiVoucherReceiptDefaultTabOrder,
            TransactionEntryProfile.Journal => JournalDefaultTabOrder,
            TransactionEntryProfile.StockAdjustment => StockAdjustmentDefaultTabOrder,
            TransactionEntryProfile.StockTransfer => StockTransferDefaultTabOrder,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };

        foreach (var field in headerFields)
        {
            // Fields outside the map keep their catalog numbers, which can tie with or fall below
            // mapped ones. For a stock transfer, TransferNo, Date and Remarks get 1 to 3, while
            // Series keeps catalog 1 and ties with TransferNo; list order then breaks the tie in
            // the stable sort. Both Division entries receive the same value.
            if (map.TryGetValue(field.Key, out var tab))
                field.TabOrder = tab;
        }
    }

    /// <summary>
    /// The static string.Equals returns false for a null key instead of throwing, and case is
    /// ignored.
    /// </summary>
    private static bool IsRetailSalesInvoice(string screenKey) =>
        string.Equals(screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase);

    private static bool IsRetailSalesReturn(string screenKey) =>
        string.Equals(screenKey, "RetailSalesReturn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Retail invoice header order. Its keys also define the retail applicable header keys, so a
    /// key added here becomes applicable as well as ordered.
    /// </summary>
    private static readonly Dictionary<string, int> RetailSalesDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"]       = 1,
        ["InvoiceNo"]    = 2,
        ["Date"]         = 3,
        ["Party"]        = 4,
        ["PatientCode"]  = 5,
        ["PatientMobile"] = 6,
        ["PatientName"]  = 7,
        ["PatientPlace"] = 8,
        ["PatientEmail"] = 9,
        ["DoctorName"]   = 10
    };

    /// <summary>
    /// Same shape as the retail invoice map, with NoteNo in place of InvoiceNo.
    /// </summary>
    private static readonly Dictionary<string, int> RetailSalesReturnDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"]        = 1,
        ["NoteNo"]        = 2,
        ["Date"]          = 3,
        ["Party"]         = 4,
        ["PatientCode"]   = 5,
        ["PatientMobile"] = 6,
        ["PatientName"]   = 7,
        ["PatientPlace"]  = 8,
        ["PatientEmail"]  = 9,
        ["DoctorName"]    = 10
    };

    /// <summary>
    /// Sales invoice header order. Its keys are also the applicable headers for sales invoices,
    /// and, minus SpecialSale, for sales challans and orders. The challan and order maps below only
    /// set those screens' order; they do not decide which headers apply.
    /// </summary>
    private static readonly Dictionary<string, int> SalesDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["SpecialSale"] = 4,
        ["Party"] = 5,
        ["BillType"] = 6,
        ["DueDate"] = 7,
        ["ChallanNo"] = 8,
        ["ChallanDate"] = 9,
        ["DispatchThrough"] = 10,
        ["Salesman"] = 11,
        ["OrderNo"] = 12,
        ["OrderDate"] = 13,
        ["Remarks"] = 14,
    };

    /// <summary>
    /// Sales return order. Its keys are also the applicable headers for sales returns.
    /// </summary>
    private static readonly Dictionary<string, int> SalesReturnDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["NoteNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Reason"] = 5,
        ["SourceInvoiceNo"] = 6,
        ["SourceInvoiceDate"] = 7,
        ["Remarks"] = 8,
    };

    /// <summary>
    /// Order for sales challans. Here BillType and DueDate come before Party, unlike in the invoice
    /// order.
    /// </summary>
    private static readonly Dictionary<string, int> SalesChallanDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["BillType"] = 4,
        ["DueDate"] = 5,
        ["Party"] = 6,
        ["Salesman"] = 7,
        ["Transport"] = 8,
        ["Remarks"] = 9,
    };

    private static readonly Dictionary<string, int> SalesOrderDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Salesman"] = 5,
        ["OrderNo"] = 6,
        ["OrderDate"] = 7,
        ["Remarks"] = 8,
    };

    /// <summary>
    /// Quotation order. Its keys are also the quotation's applicable headers. ValidUntilDate
    /// appears only here and in the quotation visible set.
    /// </summary>
    private static readonly Dictionary<string, int> SalesQuotationDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Salesman"] = 5,
        ["ValidUntilDate"] = 6,
        ["DueDate"] = 7,
        ["Transport"] = 8,
        ["Remarks"] = 9,
    };

    /// <summary>
    /// Purchase invoice order. Through the alias below it is also the purchase challan order, and
    /// its keys are the applicable headers for both screens.
    /// </summary>
    private static readonly Dictionary<string, int> PurchaseDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["BillType"] = 5,
        ["DueDate"] = 6,
        ["PartyBillNo"] = 7,
        ["PartyBillDate"] = 8,
        ["OrderNo"] = 9,
        ["OrderDate"] = 10,
        ["Transport"] = 11,
        ["Remarks"] = 12,
    };

    /// <summary>
    /// Purchase return order. Through the alias below it is also the applicable header source for
    /// purchase return challans.
    /// </summary>
    private static readonly Dictionary<string, int> PurchaseReturnDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["NoteNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Reason"] = 5,
        ["SourceInvoiceNo"] = 6,
        ["SourceInvoiceDate"] = 7,
        ["Remarks"] = 8,
    };

    /// <summary>
    /// Same instance as PurchaseReturnDefaultTabOrder, not a copy. Static initializers run top to
    /// bottom, so this line must stay below the field it reads or it would hold null.
    /// </summary>
    private static readonly Dictionary<string, int> PurchaseReturnChallanDefaultTabOrder = PurchaseReturnDefaultTabOrder;

    /// <summary>
    /// Same instance as PurchaseDefaultTabOrder, so it has the same declaration-order requirement.
    /// </summary>
    private static readonly Dictionary<string, int> PurchaseChallanDefaultTabOrder = PurchaseDefaultTabOrder;

    /// <summary>
    /// Purchase order header order, which adds Division, PeriodFrom, PeriodTo and Ratio. The header
    /// catalog has two Division entries, so both get 5 here.
    /// </summary>
    private static readonly Dictionary<string, int> PurchaseOrderDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["InvoiceNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Division"] = 5,
        ["PeriodFrom"] = 6,
        ["PeriodTo"] = 7,
        ["Ratio"] = 8,
        ["BillType"] = 9,
        ["DueDate"] = 10,
        ["Transport"] = 11,
        ["Remarks"] = 12,
    };

    /// <summary>
    /// Expiry return header order: the sales return order without the source invoice fields.
    /// </summary>
    private static readonly Dictionary<string, int> ExpiryReturnDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["NoteNo"] = 2,
        ["Date"] = 3,
        ["Party"] = 4,
        ["Reason"] = 5,
        ["Remarks"] = 6,
    };

    /// <summary>
    /// Self-expiry order. It places the entry mode, company and expiry month and year ahead of the
    /// Fetch and AddLine header entries.
    /// </summary>
    private static readonly Dictionary<string, int> SelfExpiryDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["EntryNo"] = 2,
        ["Date"] = 3,
        ["EntryMode"] = 4,
        ["Company"] = 5,
        ["ExpiryMonth"] = 6,
        ["ExpiryYear"] = 7,
        ["Fetch"] = 8,
        ["AddLine"] = 9,
        ["Remarks"] = 10,
    };

    /// <summary>
    /// Four-key voucher order. PaymentDefaultTabOrder below aliases it.
    /// </summary>
    private static readonly Dictionary<string, int> ReceiptDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VoucherNo"] = 1,
        ["Date"] = 2,
        ["Party"] = 3,
        ["Narration"] = 4,
    };

    /// <summary>
    /// Receipt and payment screens use this two-key map both for header order and for applicable
    /// header keys, so only Series and Salesman apply to them.
    /// </summary>
    private static readonly Dictionary<string, int> MultiVoucherReceiptDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["Salesman"] = 2,
    };

    /// <summary>
    /// Alias of ReceiptDefaultTabOrder. It is declared after that field so the static initializer
    /// reads a non-null value.
    /// </summary>
    private static readonly Dictionary<string, int> PaymentDefaultTabOrder = ReceiptDefaultTabOrder;

    /// <summary>
    /// Journal header order, with no Party or Series entry.
    /// </summary>
    private static readonly Dictionary<string, int> JournalDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VoucherNo"] = 1,
        ["Date"] = 2,
        ["Narration"] = 3,
    };

    /// <summary>
    /// Stock adjustment order. Division gets 6 here, so both Division entries in the header catalog
    /// take 6.
    /// </summary>
    private static readonly Dictionary<string, int> StockAdjustmentDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = 1,
        ["EntryNo"] = 2,
        ["Date"] = 3,
        ["EntryMode"] = 4,
        ["MainCompany"] = 5,
        ["Division"] = 6,
        ["StockFilter"] = 7,
        ["BatchLife"] = 8,
        ["ItemGroup"] = 9,
        ["ItemCategory"] = 10,
        ["Fetch"] = 11,
        ["AddLine"] = 12,
        ["RateBasis"] = 13,
        ["Remarks"] = 14,
    };

    /// <summary>
    /// Stock transfer order, keyed on TransferNo rather than Series.
    /// </summary>
    private static readonly Dictionary<string, int> StockTransferDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TransferNo"] = 1,
        ["Date"] = 2,
        ["Remarks"] = 3,
    };

    /// <summary>
    /// Sets default grid order only for receipt, payment and journal screens; every other profile
    /// keeps the catalog order. MergeWithSaved calls this only when there is no saved layout.
    /// </summary>
    private static void ApplyDefaultLineColumnOrders(List<EntryFieldSetting> fields, string screenKey)
    {
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        var map = profile switch
        {
            TransactionEntryProfile.Receipt or TransactionEntryProfile.Payment => VoucherLineDefaultOrder,
            TransactionEntryProfile.Journal => JournalLineDefaultOrder,
            _ => null,
        };
        // A null map means no per-screen order, so fields keep the numbers from AllLineColumns.
        if (map == null) return;
        foreach (var field in fields)
        {
            // Receipt example: Sr 10, VoucherParty 20, and so on up to LineRemark 120, CrDr 130
            // and BillNo 140, so Credit (70) comes before Debit (80). The map's 14 keys are
            // exactly the receipt applicable set, so every column left after filtering has a
            // mapped number.
            if (map.TryGetValue(field.Key, out var tab))
                field.TabOrder = tab;
        }

        // This runs only when there is no saved layout. A saved journal layout shows its saved
        // label instead, or the catalog's Remark if the saved label is blank.
        if (profile == TransactionEntryProfile.Journal)
        {
            // Rename the narration column header for the journal grid.
            var narration = fields.FirstOrDefault(f => string.Equals(f.Key, "LineRemark", StringComparison.OrdinalIgnoreCase));
            // Only the first LineRemark field is relabelled, and a list without one is left
            // unchanged.
            if (narration != null)
                narration.Label = "Narration";
        }
    }

    /// <summary>
    /// Same 14 keys as SalesDefaultTabOrder, so on a new sales invoice every applicable header
    /// starts visible.
    /// </summary>
    private static readonly HashSet<string> SalesDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "SpecialSale", "Party", "BillType", "DueDate", "ChallanNo", "ChallanDate",
        "DispatchThrough", "Salesman", "OrderNo", "OrderDate", "Remarks"
    };

    /// <summary>
    /// Patient and doctor fields take the place of the challan, order and dispatch headers;
    /// InvoiceNo is kept.
    /// </summary>
    private static readonly HashSet<string> RetailSalesDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party",
        "PatientCode", "PatientName", "PatientMobile", "PatientPlace", "PatientEmail", "DoctorName"
    };

    private static readonly HashSet<string> RetailSalesReturnDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "NoteNo", "Date", "Party",
        "PatientCode", "PatientName", "PatientMobile", "PatientPlace", "PatientEmail", "DoctorName"
    };

    /// <summary>
    /// Sales return visible headers, the same eight keys as the sales return tab order.
    /// </summary>
    private static readonly HashSet<string> SalesReturnDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "NoteNo", "Date", "Party", "Reason", "SourceInvoiceNo", "SourceInvoiceDate", "Remarks"
    };

    private static readonly HashSet<string> SalesChallanDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "Salesman", "Transport", "Remarks"
    };

    /// <summary>
    /// Uses InvoiceNo rather than NoteNo, matching SalesReturnChallanDefaultTabOrder key for key.
    /// </summary>
    private static readonly HashSet<string> SalesReturnChallanDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "Reason", "SourceInvoiceNo", "SourceInvoiceDate", "Salesman", "Remarks"
    };

    private static readonly HashSet<string> SalesOrderDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "Salesman", "OrderNo", "OrderDate", "Remarks"
    };

    private static readonly HashSet<string> SalesQuotationDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "Salesman", "ValidUntilDate", "DueDate", "Transport", "Remarks"
    };

    private static readonly HashSet<string> PurchaseDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "BillType", "DueDate", "PartyBillNo", "PartyBillDate",
        "OrderNo", "OrderDate", "Transport", "Remarks"
    };

    /// <summary>
    /// Remarks is not listed, so it starts hidden on purchase returns even though the return tab
    /// order has it at 8.
    /// </summary>
    private static readonly HashSet<string> PurchaseReturnDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "NoteNo", "Date", "Party", "Reason", "SourceInvoiceNo", "SourceInvoiceDate"
    };

    /// <summary>
    /// Same instance as PurchaseDefaultVisibleHeaders. It must stay below that field for the static
    /// initializer to see a value.
    /// </summary>
    private static readonly HashSet<string> PurchaseChallanDefaultVisibleHeaders = PurchaseDefaultVisibleHeaders;

    private static readonly HashSet<string> PurchaseOrderDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "InvoiceNo", "Date", "Party", "Division", "PeriodFrom", "PeriodTo", "Ratio",
        "BillType", "DueDate", "Transport", "Remarks"
    };

    private static readonly HashSet<string> ExpiryReturnDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "NoteNo", "Date", "Party", "Reason", "Remarks"
    };

    private static readonly HashSet<string> SelfExpiryDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "EntryNo", "Date", "EntryMode", "Company", "ExpiryMonth", "ExpiryYear", "Fetch", "AddLine", "Remarks"
    };

    /// <summary>
    /// Shared by Receipt and Payment, so with no saved layout every other header starts hidden on
    /// those screens.
    /// </summary>
    private static readonly HashSet<string> MultiVoucherReceiptDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "Salesman"
    };

    private static readonly HashSet<string> VoucherDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "VoucherNo", "Date", "Party", "Narration"
    };

    /// <summary>
    /// Journal visible headers, the same three keys as the journal tab order.
    /// </summary>
    private static readonly HashSet<string> JournalDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "VoucherNo", "Date", "Narration"
    };

    /// <summary>
    /// Matches the stock adjustment tab order key for key.
    /// </summary>
    private static readonly HashSet<string> StockAdjustmentDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Series", "EntryNo", "Date", "EntryMode", "MainCompany", "Division", "StockFilter", "BatchLife",
        "ItemGroup", "ItemCategory", "Fetch", "AddLine", "RateBasis", "Remarks"
    };

    private static readonly HashSet<string> StockTransferDefaultVisibleHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "TransferNo", "Date", "Remarks"
    };

    /// <summary>
    /// Every grid column a sales invoice may show, visible by default or not; sales challans,
    /// orders and quotations reuse it. MergeWithSaved drops any column outside this set, even one a
    /// saved layout marks visible.
    /// </summary>
    private static readonly HashSet<string> SalesInvoiceApplicableLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc Rs", "Rate After Disc Rs",
        "Disc1%", "Rate After Disc1", "Disc2%", "Rate After Disc2", "Disc4%", "Rate After Disc4",
        "Disc Amt", "EPR", "NPR", "GST%", "GST Amt", "MRP", "Sale Rate", "Margin%", "Taxable", "Amount", "Net", "HSN",
        "Scheme Qty", "Scheme Free", "Given Scheme", "Claim", "PTR", "Source Flag", "Source Challan",
        "Source Challan Date", "Line Remark"
    };

    /// <summary>
    /// The copy constructor copies the sales set at type initialization, and the initializer then
    /// adds three unit columns, so the sales set itself is unchanged. This field must stay below
    /// its source, because a null source would make the constructor throw.
    /// </summary>
    private static readonly HashSet<string> RetailSalesInvoiceApplicableLineColumns = new(SalesInvoiceApplicableLineColumns, StringComparer.OrdinalIgnoreCase)
    {
        "Unit", "Primary Unit Qty", "Secondary Unit Qty"
    };

    /// <summary>
    /// Compared with the invoice set, this drops the source challan columns and adds Disposition
    /// and the source invoice columns.
    /// </summary>
    private static readonly HashSet<string> SalesReturnApplicableLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc Rs", "Rate After Disc Rs",
        "Disc1%", "Rate After Disc1", "Disc2%", "Rate After Disc2", "Disc4%", "Rate After Disc4",
        "Disc Amt", "EPR", "NPR", "GST%", "GST Amt", "MRP", "Sale Rate", "Margin%", "Disposition", "Source Inv", "Source Inv Date",
        "Taxable", "Amount", "Net", "HSN", "Scheme Qty", "Scheme Free", "Given Scheme", "Claim", "PTR", "Line Remark"
    };

    /// <summary>
    /// Sales return set plus the unit columns, copied the same way as the retail invoice set.
    /// </summary>
    private static readonly HashSet<string> RetailSalesReturnApplicableLineColumns = new(SalesReturnApplicableLineColumns, StringComparer.OrdinalIgnoreCase)
    {
        "Unit", "Primary Unit Qty", "Secondary Unit Qty"
    };

    /// <summary>
    /// Widest product set. It adds Replacement, the extra sale rates, and the wholesale and retail
    /// margin columns.
    /// </summary>
    private static readonly HashSet<string> PurchaseInvoiceApplicableLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Replacement", "Rate", "Disc Rs", "Rate After Disc Rs",
        "Disc1%", "Rate After Disc1", "Disc2%", "Rate After Disc2", "Disc4%", "Rate After Disc4",
        "Disc Amt", "EPR", "NPR", "GST%", "GST Amt", "MRP", "Sale Rate", "Sale Rate 2", "Sale Rate 3", "Sale Rate 4", "Margin%",
        "WSL Margin %", "WSL Margin Amt", "RTL Margin %", "RTL Margin Amt", "RTL Cmp %", "RTL Cmp Amt",
        "Taxable", "Amount", "Net", "HSN", "Scheme Qty", "Scheme Free", "Given Scheme", "Claim", "PTR", "Line Remark"
    };

    /// <summary>
    /// Purchase invoice set minus Replacement. It is a filtered copy taken at initialization, so it
    /// also depends on declaration order.
    /// </summary>
    private static readonly HashSet<string> PurchaseChallanApplicableLineColumns = new(
        PurchaseInvoiceApplicableLineColumns.Where(k => !k.Equals("Replacement", StringComparison.OrdinalIgnoreCase)),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Eighteen columns covering rates, two discount percentages, Disc Rs, GST and amount, plus
    /// Source Flag.
    /// </summary>
    private static readonly HashSet<string> SalesDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc Rs", "GST%", "GST Amt", "MRP",
        "Taxable", "Amount", "Given Scheme", "Source Flag"
    };

    /// <summary>
    /// Sales default plus Unit and the two unit-quantity columns.
    /// </summary>
    private static readonly HashSet<string> RetailSalesDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Unit", "Batch", "Expiry", "Primary Unit Qty", "Secondary Unit Qty",
        "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc Rs", "GST%", "GST Amt", "MRP",
        "Taxable", "Amount", "Given Scheme", "Source Flag"
    };

    /// <summary>
    /// Retail return default: like the retail invoice default, with Disposition in place of Source
    /// Flag.
    /// </summary>
    private static readonly HashSet<string> RetailSalesReturnDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Unit", "Batch", "Expiry", "Primary Unit Qty", "Secondary Unit Qty",
        "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc Rs", "GST%", "GST Amt", "MRP",
        "Taxable", "Amount", "Given Scheme", "Disposition"
    };

    /// <summary>
    /// Sales return default. It drops Free and MRP and adds Disposition, the source invoice columns
    /// and Net.
    /// </summary>
    private static readonly HashSet<string> SalesReturnDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "GST%",
        "Disposition", "Source Inv", "Source Inv Date", "Taxable", "Amount", "Net"
    };

    /// <summary>
    /// Eight columns with no rate or tax fields. The alias below makes it the sales order default
    /// too, and sales quotations use that alias.
    /// </summary>
    private static readonly HashSet<string> SalesChallanDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "MRP"
    };

    private static readonly HashSet<string> SalesReturnChallanDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "GST%",
        "Disposition", "Taxable", "Amount"
    };

    /// <summary>
    /// A fresh map, not an alias, so its position in the file does not matter. Only
    /// ApplyDefaultTabOrders and GetApplicableHeaderKeys read it.
    /// </summary>
    private static readonly Dictionary<string, int> SalesReturnChallanDefaultTabOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"]           = 1,
        ["InvoiceNo"]        = 2,
        ["Date"]             = 3,
        ["Party"]            = 4,
        ["Reason"]           = 5,
        ["SourceInvoiceNo"]  = 6,
        ["SourceInvoiceDate"]= 7,
        ["Salesman"]         = 8,
        ["Remarks"]          = 9,
    };

    /// <summary>
    /// Same instance as SalesChallanDefaultVisibleLineColumns. It is declared below that field, as
    /// the static initializer order requires.
    /// </summary>
    private static readonly HashSet<string> SalesOrderDefaultVisibleLineColumns = SalesChallanDefaultVisibleLineColumns;

    /// <summary>
    /// Purchase default columns, including Replacement, EPR, NPR and Sale Rate.
    /// </summary>
    private static readonly HashSet<string> PurchaseDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Replacement", "Rate", "Disc1%", "GST%", "GST Amt", "EPR", "NPR",
        "MRP", "Sale Rate", "Taxable", "Amount"
    };

    /// <summary>
    /// Filtered copy of the purchase default without Replacement. It depends on declaration order
    /// like the other derived sets.
    /// </summary>
    private static readonly HashSet<string> PurchaseChallanDefaultVisibleLineColumns = new(
        PurchaseDefaultVisibleLineColumns.Where(k => !k.Equals("Replacement", StringComparison.OrdinalIgnoreCase)),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Omits Batch and Expiry. Purchase orders still have both as applicable through the challan
    /// set, so they can be shown.
    /// </summary>
    private static readonly HashSet<string> PurchaseOrderDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Qty", "Free", "Rate", "Disc1%", "GST%", "GST Amt", "EPR", "NPR",
        "MRP", "Sale Rate", "Taxable", "Amount"
    };

    /// <summary>
    /// Purchase return applicable set. Unlike the sales return set it has no EPR, NPR, Sale Rate,
    /// margin or scheme columns.
    /// </summary>
    private static readonly HashSet<string> PurchaseReturnApplicableLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc Rs", "Rate After Disc Rs",
        "Disc1%", "Rate After Disc1", "Disc2%", "Rate After Disc2", "Disc4%", "Rate After Disc4",
        "Disc Amt", "GST%", "GST Amt", "MRP", "Disposition", "Source Inv", "Source Inv Date",
        "Taxable", "Amount", "Net", "Line Remark"
    };

    /// <summary>
    /// Purchase return default columns, also used for purchase return challans.
    /// </summary>
    private static readonly HashSet<string> PurchaseReturnDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Rate", "GST%", "Disposition",
        "Source Inv", "Source Inv Date", "Taxable", "Amount"
    };

    private static readonly HashSet<string> ExpiryReturnDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Rate", "Amount"
    };

    /// <summary>
    /// Through the fallback in GetApplicableLineColumnKeys this is also the self-expiry applicable
    /// set, so Company / Division is the only column it adds beyond the basic product columns.
    /// </summary>
    private static readonly HashSet<string> SelfExpiryDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "Rate", "Amount", "Company / Division"
    };

    /// <summary>
    /// Shared by receipts and payments, so either screen can show both Credit and Debit, as well as
    /// CrDr and BillNo, which neither default shows.
    /// </summary>
    private static readonly HashSet<string> MultiVoucherReceiptApplicableLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sr", "CrDr", "BillNo", "VoucherParty", "City", "OurNo", "ManualNo", "LineDate",
        "Credit", "Debit", "CashBank", "ChequeNo", "PartyBank", "LineRemark"
    };

    private static readonly HashSet<string> MultiVoucherReceiptDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sr", "VoucherParty", "City", "OurNo", "ManualNo", "LineDate",
        "Credit", "CashBank", "ChequeNo", "PartyBank", "LineRemark"
    };

    /// <summary>
    /// Differs from the receipt default only in having Debit instead of Credit.
    /// </summary>
    private static readonly HashSet<string> MultiVoucherPaymentDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sr", "VoucherParty", "City", "OurNo", "ManualNo", "LineDate",
        "Debit", "CashBank", "ChequeNo", "PartyBank", "LineRemark"
    };

    private static readonly HashSet<string> VoucherLineDefaultVisibleColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Ledger", "Debit", "Credit"
    };

    /// <summary>
    /// Through the fallback this is also the journal's applicable set, so a journal grid never has
    /// more than these four columns.
    /// </summary>
    private static readonly HashSet<string> JournalLineDefaultVisibleColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Ledger", "Debit", "Credit", "LineRemark"
    };

    /// <summary>
    /// Numbers step by ten, and each key here is also in the receipt applicable set.
    /// </summary>
    private static readonly Dictionary<string, int> VoucherLineDefaultOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sr"] = 10,
        ["VoucherParty"] = 20,
        ["City"] = 30,
        ["OurNo"] = 40,
        ["ManualNo"] = 50,
        ["LineDate"] = 60,
        ["Credit"] = 70,
        ["Debit"] = 80,
        ["CashBank"] = 90,
        ["ChequeNo"] = 100,
        ["PartyBank"] = 110,
        ["LineRemark"] = 120,
        ["CrDr"] = 130,
        ["BillNo"] = 140
    };

    /// <summary>
    /// Journal grid order; all four keys match the journal's applicable set.
    /// </summary>
    private static readonly Dictionary<string, int> JournalLineDefaultOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ledger"] = 10,
        ["Debit"] = 20,
        ["Credit"] = 30,
        ["LineRemark"] = 40
    };

    /// <summary>
    /// Also the applicable set through the fallback. In the catalog, SystemQty, AdjustQty, PTR and
    /// PTS have TabStop off, while RackQty keeps it on.
    /// </summary>
    private static readonly HashSet<string> StockAdjustmentDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "SystemQty", "RackQty", "AdjustQty", "PTR", "PTS", "Rate", "Amount"
    };

    /// <summary>
    /// Stock transfer columns. FromLocation and ToLocation are applicable only here.
    /// </summary>
    private static readonly HashSet<string> StockTransferDefaultVisibleLineColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "#", "Product", "Pack", "Batch", "Expiry", "Qty", "FromLocation", "ToLocation"
    };

    /// <summary>
    /// Copies six settings into new objects, in catalog order, so edits made while merging never
    /// reach the shared catalog entries. Because the result is a new list, MergeWithSaved's
    /// reference checks must look at the catalog argument and not at this copy.
    /// </summary>
    public static List<EntryFieldSetting> CloneCatalog(IReadOnlyList<EntryFieldSetting> catalog) =>
        catalog.Select(f => new EntryFieldSetting
        {
            Key = f.Key,
            Label = f.Label,
            IsVisible = f.IsVisible,
            TabStop = f.TabStop,
            TabOrder = f.TabOrder,
            Width = f.Width
        }).ToList();

    /// <summary>
    /// Produces the working field list for one screen and one catalog. It clones the catalog, sets
    /// visibility and order from the saved layout or from the screen defaults, then sorts by
    /// TabOrder. For the line catalog it also trims the list to applicable columns and hands it to
    /// InventoryLabelSettings.ApplyToLineColumns.
    /// </summary>
    public static List<EntryFieldSetting> MergeWithSaved(
        IReadOnlyList<EntryFieldSetting> catalog,
        List<EntryFieldSetting>? saved,
        string screenKey)
    {
        var merged = CloneCatalog(catalog);
        // All three default lookups run whatever the catalog is, so a profile missing from any of
        // their switches throws here, even when merging a catalog that would not use that set.
        var defaultVisibleHeaders = GetDefaultVisibleHeaders(screenKey);
        var defaultVisibleLineColumns = GetDefaultVisibleLineColumns(screenKey);
        var defaultVisibleFooterFields = GetDefaultVisibleFooterFields(screenKey);
        // The catalog is identified by reference only. A list with the same entries but a
        // different reference matches none of the flags, so it gets no default visibility, no
        // default order and no line filtering.
        var isHeaderCatalog = ReferenceEquals(catalog, AllHeaderFields);
        var isLineCatalog = ReferenceEquals(catalog, AllLineColumns);
        var isFooterCatalog = ReferenceEquals(catalog, AllFooterFields);

        foreach (var field in merged)
        {
            // With no saved layout, visibility comes purely from the screen defaults. An empty but
            // non-null saved list behaves differently: every field misses in it and falls through
            // to the defaults below, but no default tab orders are applied.
            if (saved == null)
            {
                if (isHeaderCatalog)
                    field.IsVisible = defaultVisibleHeaders.Contains(field.Key);
                if (isLineCatalog)
                    field.IsVisible = defaultVisibleLineColumns.Contains(field.Key);
                if (isFooterCatalog)
                    field.IsVisible = defaultVisibleFooterFields.Contains(field.Key);
                continue;
            }

            // Matches by key ignoring case. If keys repeat, the first saved entry wins. Saved
            // entries whose keys are not in the catalog are ignored.
            var savedField = saved.FirstOrDefault(s => string.Equals(s.Key, field.Key, StringComparison.OrdinalIgnoreCase));
            if (savedField != null)
            {
                // IsVisible, TabStop and TabOrder are taken as saved, even when they are zero or
                // false; Width and Label are taken only when they hold a value. Example: a saved
                // Party entry with IsVisible false, TabOrder 9, Width 0 and a blank Label yields a
                // hidden Party at order 9, still 180 wide and labelled Party.
                field.IsVisible = savedField.IsVisible;
                field.TabStop = savedField.TabStop;
                field.TabOrder = savedField.TabOrder;
                if (savedField.Width > 0)
                {
                    field.Width = savedField.Width;
                }
                if (!string.IsNullOrWhiteSpace(savedField.Label))
                {
                    field.Label = savedField.Label;
                }
            }
            else if (isHeaderCatalog)
            {
                // A field the saved layout lacks gets default visibility but keeps its catalog
                // TabOrder, because default orders are applied only when saved is null.
                field.IsVisible = defaultVisibleHeaders.Contains(field.Key);
            }
            else if (isLineCatalog)
            {
                field.IsVisible = defaultVisibleLineColumns.Contains(field.Key);
            }
            else if (isFooterCatalog)
            {
                field.IsVisible = defaultVisibleFooterFields.Contains(field.Key);
            }
        }

        if (saved == null && isHeaderCatalog)
        {
            // Default orders are applied after the visibility pass and touch only TabOrder.
            ApplyDefaultTabOrders(merged, screenKey);
        }

        if (saved == null && isLineCatalog)
        {
            // Only receipt, payment and journal screens get a line order here; the journal also
            // gets its Narration label.
            ApplyDefaultLineColumnOrders(merged, screenKey);
        }

        if (isLineCatalog)
        {
            // Line columns are trimmed to the applicable set, which removes even a column a saved
            // layout marks visible, and are then sorted. OrderBy is stable, so equal orders keep
            // catalog sequence.
            var applicable = GetApplicableLineColumnKeys(screenKey);
            var list = merged
                .Where(f => applicable.Contains(f.Key))
                .OrderBy(f => f.TabOrder)
                .ToList();
            // The trimmed, sorted list is what gets passed on and returned; the untrimmed merged
            // list is discarded.
            InventoryLabelSettings.ApplyToLineColumns(list);
            return list;
        }

        // Header and footer results keep every catalog entry, hidden ones included, sorted by
        // TabOrder with ties left in catalog order.
        return merged.OrderBy(f => f.TabOrder).ToList();
    }
}
