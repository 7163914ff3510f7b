/*
 * Fills the report catalog with one entry per report: a key, a display title, a category, the
 * filter kind the report asks for and an ordered column layout, sometimes followed by a hint
 * sentence. RegisterAll drives all of it from one method, calling Register once per report in the
 * order written. It also hands Register to DepartmentalDrugReport and MasterListReportCatalog as
 * callbacks, so their entries go through the same Register method. Layouts are built with Cols and
 * Col, or taken from shared builders for the GST and daily-summary reports. RegisterAll returns
 * nothing, so its whole effect is whatever Register does with each entry it receives.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static partial class ReportCatalogService
{
    /// <summary>
    /// Private and static, so only code inside ReportCatalogService can call it. Each Register call
    /// below is independent and nothing in this method checks keys, so how a repeated key is
    /// treated depends entirely on Register.
    /// </summary>
    private static void RegisterAll()
    {
        // The callback takes five arguments and forwards them to Register without a hint, so
        // departmental entries cannot pass hint text through this path. If RegisterCatalog invokes
        // the callback during this call, those entries are registered before every report listed
        // below.
        DepartmentalDrugReport.RegisterCatalog((key, title, category, filter, columns) => Register(key, title, category, filter, columns));
        // In each Col the first argument is the caption shown and the second names the field the
        // column binds, followed by a number and an optional format string. Read as .NET format
        // strings, dd-MM-yyyy gives a two-digit day and month and a four-digit year, and N2 gives
        // two decimals with group separators, so 1234.5 prints as 1,234.50 where the culture
        // groups with commas.
        Register("InvoiceDetailRegister", "Invoice Detail Register", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Invoice No", "DocumentNo", 110), Col("Date", "DocumentDate", 100, "dd-MM-yyyy"),
            Col("Party", "PartyName", 160, stretch: true), Col("Product", "ProductName", 180),
            Col("Qty", "Qty", 70, "N2"), Col("Rate", "Rate", 80, "N2"), Col("Amount", "NetTotal", 100, "N2")));
        // Captions and bound names differ here: Taxable reads SubTotal and GST reads GSTAmount.
        // Renaming a row property therefore means editing the second Col argument, while the
        // caption can change without affecting which field is read.
        Register("SalesRegister", "Sales Register", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Invoice No", "InvoiceNo", 120), Col("Date", "InvoiceDate", 100, "dd-MM-yyyy"),
            Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100),
            Col("Taxable", "SubTotal", 100, "N2"), Col("GST", "GSTAmount", 90, "N2"), Col("Net Total", "NetTotal", 110, "N2")));
        // Shares the Party, City, Taxable, GST and Net Total columns of SalesRegister, with Valid
        // Until and Status added. Both date columns use dd-MM-yyyy, and Status carries no format
        // string.
        Register("QuotationRegister", "Quotation Register", "Sales", ReportFilterKind.DateRange, Cols(
                Col("Quotation No", "QuotationNo", 120), Col("Date", "QuotationDate", 100, "dd-MM-yyyy"),
                Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100),
                Col("Valid Until", "ValidUntilDate", 100, "dd-MM-yyyy"), Col("Status", "Status", 80),
                Col("Taxable", "SubTotal", 100, "N2"), Col("GST", "GSTAmount", 90, "N2"), Col("Net Total", "NetTotal", 110, "N2")));
        // Captions and field names do not match one to one: Free reads SalesFreeQty while Extra
        // reads FreeQty, Amt PTS reads SaleValue, Amt PTR reads CostValue, Amt MRP reads
        // FreeAmount and Claimed reads Remarks. When changing a field, follow the second argument
        // rather than the caption.
        Register("ExtraSchemeClaim", "Extra Scheme / Claim", "Sales", ReportFilterKind.DateRange, Cols(
                Col("Company", "CompanyName", 120), Col("Division", "CompanyDivisionName", 120),
                Col("Party", "PartyName", 150, stretch: true), Col("Inv No", "DocumentNo", 90),
                Col("Date", "DocumentDate", 90, "dd-MM-yyyy"), Col("Product", "ProductName", 150),
                Col("Pack", "Pack", 60), Col("Batch", "BatchNo", 80), Col("Qty", "Qty", 60, "N2"),
                Col("Free", "SalesFreeQty", 55, "N2"), Col("Extra", "FreeQty", 55, "N2"),
                Col("MRP", "MRP", 70, "N2"), Col("PTS", "BatchPts", 70, "N2"), Col("PTR", "BatchPtr", 70, "N2"),
                Col("Amt PTS", "SaleValue", 90, "N2"), Col("Amt PTR", "CostValue", 90, "N2"), Col("Amt MRP", "FreeAmount", 90, "N2"),
                Col("Claimed", "Remarks", 70)));
        // Claim, Settled, Pending and Allocated are each bound to their own field. Nothing in this
        // entry derives Pending from the other amounts, so any relation between them comes from
        // whatever fills the rows.
        Register("PendingSchemeClaims", "Pending Scheme Claims", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Claim No", "ClaimNo", 100), Col("Date", "ClaimDate", 90, "dd-MM-yyyy"),
            Col("Division", "DivisionName", 140, stretch: true), Col("From", "FromDate", 90, "dd-MM-yyyy"),
            Col("To", "ToDate", 90, "dd-MM-yyyy"), Col("Rate", "RateBasis", 60),
            Col("Claim", "ClaimAmount", 90, "N2"), Col("Settled", "SettledAmount", 90, "N2"),
            Col("Pending", "PendingAmount", 90, "N2"), Col("Status", "ClaimStatus", 70),
            Col("Purchase Bill", "PurchaseInvoiceNo", 100), Col("Allocated", "AllocatedAmount", 90, "N2"),
            Col("Remarks", "Remarks", 140)));
        Register("SalesReturnRegister", "Sales Return Register", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Note No", "NoteNo", 120), Col("Date", "NoteDate", 100, "dd-MM-yyyy"),
            Col("Party", "PartyName", 180, stretch: true), Col("Amount", "Amount", 100, "N2"),
            Col("GST", "GSTAmount", 90, "N2"), Col("Net", "NetAmount", 110, "N2")));
        // The count column has no format string, while every money column uses N2. The same split
        // between unformatted counts and N2 amounts repeats in the other per-party, per-salesman
        // and per-area summaries below.
        Register("PartyWiseSales", "Party-wise Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 200, stretch: true), Col("Invoices", "InvoiceCount", 80),
            Col("Amount", "TotalAmount", 110, "N2"), Col("GST", "TotalGST", 90, "N2"), Col("Net", "TotalNet", 110, "N2")));
        Register("ProductWiseSales", "Product-wise Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Product", "ProductName", 200, stretch: true), Col("Pack", "Pack", 80),
            Col("Qty", "TotalQty", 80, "N2"), Col("Amount", "TotalAmount", 110, "N2")));
        // Puts sale figures and stock levels side by side in fourteen columns. Only Product
        // stretches, and Status, Last Supplier and Supplier Mobile carry no format string.
        Register("DailyItemSaleStockSummary", "Daily Item Sale + Stock", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Code", "ProductCode", 80), Col("Product", "ProductName", 180, stretch: true), Col("Pack", "Pack", 70),
            Col("Company", "CompanyName", 120), Col("Sale Qty", "SaleQty", 80, "N2"), Col("Free", "FreeQty", 60, "N2"),
            Col("Amount", "SaleAmount", 100, "N2"), Col("Stock", "StockQty", 80, "N2"), Col("Min", "MinStock", 70, "N2"),
            Col("Reorder", "ReorderLevel", 70, "N2"), Col("Suggest", "SuggestedOrderQty", 80, "N2"),
            Col("Status", "Status", 90), Col("Last Supplier", "LastSupplierName", 140),
            Col("Supplier Mobile", "LastSupplierMobile", 110)));
        Register("SalesmanWiseSales", "Salesman-wise Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Salesman", "SalesmanName", 180, stretch: true), Col("Invoices", "InvoiceCount", 80),
            Col("Parties", "PartyCount", 80), Col("Amount", "TotalAmount", 110, "N2")));
        Register("CompanyWiseSales", "Company-wise Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Company", "CompanyName", 200, stretch: true), Col("Products", "ProductCount", 80),
            Col("Qty", "TotalQty", 90, "N2"), Col("Amount", "TotalAmount", 110, "N2")));
        // In this group of four sales layouts, and in the two purchase ones further down, Amount
        // and Free Amt use N0 while Qty and Free keep N2. N0 rounds to a whole number on display,
        // so 1234.56 shows as 1,235. Each layout orders the Company, Party and Item columns to
        // match its key and stretches only its first column.
        Register("CompanyItemPartySales", "Company-Item-Party Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Company", "CompanyName", 130, stretch: true), Col("Item", "ProductName", 160),
            Col("Party", "PartyName", 140), Col("City", "City", 90),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("CompanyPartyItemSales", "Company-Party-Item Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Company", "CompanyName", 130, stretch: true), Col("Party", "PartyName", 140),
            Col("Item", "ProductName", 160), Col("City", "City", 90),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("PartyItemSales", "Party-Item Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 150, stretch: true), Col("City", "City", 90),
            Col("Item", "ProductName", 160), Col("Pack", "Pack", 64),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("ItemPartySales", "Item-Party Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Item", "ProductName", 160, stretch: true), Col("Pack", "Pack", 64),
            Col("Party", "PartyName", 150), Col("City", "City", 90),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("AreaWiseSales", "Area-wise Sales", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Area", "AreaName", 160, stretch: true), Col("Parties", "PartyCount", 80),
            Col("Invoices", "InvoiceCount", 80), Col("Amount", "TotalAmount", 110, "N2")));
        // The only entry that uses ReportFilterKind.YearComparison; the financial-year comparison
        // entries below use DateRange instead. Growth % is formatted with N2 like the amounts, so
        // 12.3 displays as 12.30 and the format adds no percent sign.
        Register("MonthlySalesComparison", "Monthly Sales Comparison", "Sales", ReportFilterKind.YearComparison, Cols(
            Col("Month", "MonthName", 120), Col("Current", "CurrentYearAmount", 110, "N2"),
            Col("Previous", "PreviousYearAmount", 110, "N2"), Col("Diff", "Difference", 100, "N2"),
            Col("Growth %", "GrowthPercentage", 90, "N2")));
        // This entry and the other financial-year comparison entries register only identifying
        // columns, a code plus a name. The string after the column list is the hint argument,
        // passed here as text about choosing two to five financial years.
        Register("SalesYearComparison", "Sales FY Comparison", "Sales", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Name", "Name", 200, stretch: true)),
            "Compare 2–5 financial years by party, item, company, or territory.");
        // Comparative Profit & Loss has the same two columns as the sales comparison entry, with
        // Name captioned Particulars, and it passes no hint.
        Register("ProfitLossYearComparison", "Comparative Profit & Loss", "Accounting", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Particulars", "Name", 230, stretch: true)));
        Register("BalanceSheetYearComparison", "Comparative Balance Sheet", "Accounting", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Particulars", "Name", 230, stretch: true)));
        Register("OutstandingYearComparison", "Outstanding FY Comparison", "Accounting", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Party", "Name", 230, stretch: true)));
        Register("StockYearComparison", "Stock FY Comparison", "Stock", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Item", "Name", 230, stretch: true)));
        // Adds a Nature column bound to Side, making it the only comparison entry with a third
        // column.
        Register("AccountHeadYearComparison", "Account Head FY Comparison", "Accounting", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Particulars", "Name", 230, stretch: true), Col("Nature", "Side", 90)));
        // Days reads AgeDays without a format string, Age reads AgeingBucket, and Cumulative is
        // its own bound field, so this entry does not total anything itself. Although it tracks
        // money still to be received, it is filed under the Sales category.
        Register("BillPendingReceivable", "Bill-wise Pending", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100),
            Col("Bill No", "BillNo", 110), Col("Bill Date", "BillDate", 100, "dd-MM-yyyy"),
            Col("Bill Amount", "BillAmount", 110, "N2"), Col("Received", "ReceivedAmount", 110, "N2"),
            Col("Pending", "PendingAmount", 110, "N2"), Col("Days", "AgeDays", 70),
            Col("Age", "AgeingBucket", 70), Col("Cumulative", "CumulativeAmount", 110, "N2")));
        // Same layout as SalesRegister, with Net Total captioned Net, filed under Purchase.
        Register("PurchaseRegister", "Purchase Register", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Invoice No", "InvoiceNo", 120), Col("Date", "InvoiceDate", 100, "dd-MM-yyyy"),
            Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100),
            Col("Taxable", "SubTotal", 100, "N2"), Col("GST", "GSTAmount", 90, "N2"), Col("Net", "NetTotal", 110, "N2")));
        Register("PurchaseReturnRegister", "Purchase Return Register", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Note No", "NoteNo", 120), Col("Date", "NoteDate", 100, "dd-MM-yyyy"),
            Col("Party", "PartyName", 180, stretch: true), Col("City", "City", 100), Col("Net", "NetAmount", 110, "N2")));
        // Claim, Pending, Allocated and Shortfall are separate N2 fields, and CN No and CN Date
        // bind the supplier credit-note number and date. The catalog computes none of these
        // values.
        Register("PendingPurchaseReturnChallanClaims", "Pending Purchase Return Challan Claims", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Challan No", "ChallanNo", 100), Col("Date", "ChallanDate", 90, "dd-MM-yyyy"),
            Col("Supplier", "PartyName", 150, stretch: true), Col("Claim", "ClaimAmount", 80, "N2"),
            Col("Pending", "PendingAmount", 80, "N2"), Col("Status", "ClaimStatus", 70),
            Col("CN No", "SupplierCreditNoteNo", 100), Col("CN Date", "SupplierCreditNoteDate", 90, "dd-MM-yyyy"),
            Col("Allocated", "AllocatedAmount", 80, "N2"), Col("Shortfall", "ShortfallAmount", 80, "N2"),
            Col("Purchase Bill", "PurchaseInvoiceNo", 100)));
        Register("PartyWisePurchase", "Party-wise Purchase", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 200, stretch: true), Col("Invoices", "InvoiceCount", 80),
            Col("Net", "TotalNet", 110, "N2")));
        Register("ProductWisePurchase", "Product-wise Purchase", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Product", "ProductName", 200, stretch: true), Col("Qty", "TotalQty", 90, "N2"), Col("Amount", "TotalAmount", 110, "N2")));
        Register("CompanyWisePurchase", "Company-wise Purchase", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Company", "CompanyName", 200, stretch: true), Col("Qty", "TotalQty", 90, "N2"), Col("Amount", "TotalAmount", 110, "N2")));
        Register("PartyItemPurchase", "Party-Item Purchase", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 150, stretch: true), Col("City", "City", 90),
            Col("Item", "ProductName", 160), Col("Pack", "Pack", 64),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("ItemPartyPurchase", "Item-Party Purchase", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Item", "ProductName", 160, stretch: true), Col("Pack", "Pack", 64),
            Col("Party", "PartyName", 150), Col("City", "City", 90),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 70, "N2"),
            Col("Amount", "NetTotal", 90, "N0"), Col("Free Amt", "FreeAmount", 90, "N0")));
        Register("DueDatePayable", "Due Date Payable", "Purchase", ReportFilterKind.DateRange, Cols(
            Col("Party", "PartyName", 180, stretch: true), Col("Invoice No", "InvoiceNo", 110),
            Col("Due Date", "DueDate", 100, "dd-MM-yyyy"), Col("Amount", "Amount", 100, "N2"),
            Col("Overdue Days", "DaysOverdue", 90)));
        // One of two entries that use ProductDateRange, the other being StockMovement. Rate and
        // Effective bind separate fields, so the effective rate is not worked out here.
        Register("RateComparison", "Rate Comparison", "Purchase", ReportFilterKind.ProductDateRange, Cols(
            Col("Date", "InvoiceDate", 100, "dd-MM-yyyy"), Col("Party", "PartyName", 160, stretch: true),
            Col("Rate", "Rate", 90, "N2"), Col("Effective", "EffectiveRate", 90, "N2"), Col("Qty", "Qty", 80, "N2")));
        Register("PurchaseYearComparison", "Purchase FY Comparison", "Purchase", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Name", "Name", 200, stretch: true)),
            "Compare 2–5 financial years by supplier, item, company, or territory.");
        // StockSummary and StockValuation bind the same nine fields in the same order and differ
        // only in title and in the number given for Code, 90 here and 80 there. Expiry uses
        // MM/yyyy, a two-digit month and four-digit year with no day.
        Register("StockSummary", "Closing Stock Summary", "Stock", ReportFilterKind.AsOfDate, Cols(
            Col("Code", "ProductCode", 90), Col("Product", "ProductName", 200, stretch: true),
            Col("Company", "CompanyName", 120), Col("Division", "CompanyDivisionName", 120),
            Col("Batch", "BatchNo", 90), Col("Expiry", "ExpiryDate", 90, "MM/yyyy"),
            Col("Qty", "ClosingQty", 90, "N2"), Col("Rate", "Rate", 100, "N2"), Col("Value", "StockValue", 120, "N2")));
        // The only entry with DateRangeWithProduct, a different kind from the ProductDateRange
        // used by RateComparison and StockMovement, so the two kinds should not be swapped without
        // checking how each one is handled.
        Register("BatchStockDetail", "Batch Stock Detail", "Stock", ReportFilterKind.DateRangeWithProduct, Cols(
            Col("Product", "ProductName", 160, stretch: true), Col("Batch", "BatchNo", 100),
            Col("Expiry", "ExpiryDate", 100, "MM/yyyy"), Col("Qty", "ClosingQty", 90, "N2")));
        // The only entry that uses MonthsAhead. Days binds DaysToExpiry and carries no format
        // string.
        Register("NearExpiry", "Near Expiry", "Stock", ReportFilterKind.MonthsAhead, Cols(
            Col("Product", "ProductName", 180, stretch: true), Col("Batch", "BatchNo", 100),
            Col("Expiry", "ExpiryDate", 100, "MM/yyyy"), Col("Days", "DaysToExpiry", 70),
            Col("Qty", "ClosingQty", 80, "N2")));
        // ExpiredStock, NegativeStock and MinStockAlert use ReportFilterKind.None, the only
        // entries in this method that request no filter input.
        Register("ExpiredStock", "Expired Stock", "Stock", ReportFilterKind.None, Cols(
            Col("Product", "ProductName", 180, stretch: true), Col("Batch", "BatchNo", 100),
            Col("Expiry", "ExpiryDate", 100, "MM/yyyy"), Col("Qty", "ClosingQty", 80, "N2")));
        Register("NegativeStock", "Negative Stock", "Stock", ReportFilterKind.None, Cols(
            Col("Code", "ProductCode", 90), Col("Product", "ProductName", 200, stretch: true),
            Col("Batch", "BatchNo", 100), Col("Qty", "ClosingQty", 90, "N2")));
        Register("MinStockAlert", "Minimum Stock Alert", "Stock", ReportFilterKind.None, Cols(
            Col("Product", "ProductName", 200, stretch: true), Col("Closing", "ClosingQty", 90, "N2"),
            Col("Min", "MinStock", 80, "N2"), Col("Shortage", "Shortage", 90, "N2")));
        Register("StockMovement", "Stock Movement", "Stock", ReportFilterKind.ProductDateRange, Cols(
            Col("Date", "Date", 100, "dd-MM-yyyy"), Col("Type", "DocumentType", 90),
            Col("Doc No", "DocumentNo", 110), Col("Party", "PartyName", 150, stretch: true),
            Col("In", "InwardQty", 70, "N2"), Col("Out", "OutwardQty", 70, "N2"),
            Col("Balance", "BalanceQty", 80, "N2")));
        // Uses TopNDateRange like TopProducts and TopParties. Last Txn binds DocumentDate and Idle
        // binds EntryType, so these captions sit on field names that other layouts show under
        // different captions.
        Register("NonMovingStock", "Non-Moving Stock", "Stock", ReportFilterKind.TopNDateRange, Cols(
            Col("Product", "ProductName", 200, stretch: true), Col("Company", "CompanyName", 120),
            Col("Division", "CompanyDivisionName", 120), Col("Qty", "ClosingQty", 90, "N2"), Col("Last Txn", "DocumentDate", 100, "dd-MM-yyyy"),
            Col("Idle", "EntryType", 70)));
        Register("StockValuation", "Stock Valuation", "Stock", ReportFilterKind.AsOfDate, Cols(
            Col("Code", "ProductCode", 80), Col("Product", "ProductName", 200, stretch: true),
            Col("Company", "CompanyName", 120),
            Col("Division", "CompanyDivisionName", 120), Col("Batch", "BatchNo", 90),
            Col("Expiry", "ExpiryDate", 90, "MM/yyyy"), Col("Qty", "ClosingQty", 90, "N2"),
            Col("Rate", "Rate", 100, "N2"), Col("Value", "StockValue", 120, "N2")));
        // With thirty-three columns this is the widest layout in the method, and only Company
        // stretches. It is the only entry to format Expiry with dd-MMM-yy, meaning a two-digit
        // day, an abbreviated month name and a two-digit year, and Line binds StatementLineType.
        Register("StockSalesStatement", "Stock & Sales Statement", "Stock", ReportFilterKind.DateRange, Cols(
            Col("Company", "CompanyName", 120, stretch: true), Col("Division", "CompanyDivisionName", 110),
            Col("Line", "StatementLineType", 36), Col("Code", "ProductCode", 65),
            Col("Product", "ProductName", 140), Col("Pack", "Pack", 48),
            Col("Batch", "BatchNo", 70), Col("Expiry", "ExpiryDate", 84, "dd-MMM-yy"),
            Col("MRP", "BatchMrp", 60, "N2"), Col("PTS", "BatchPts", 60, "N2"), Col("PTR", "BatchPtr", 60, "N2"),
            Col("EPR", "BatchEpr", 60, "N2"), Col("NPR", "BatchNpr", 60, "N2"),
            Col("Opening", "OpeningQty", 68, "N2"), Col("Op Free", "OpeningFreeQty", 60, "N2"),
            Col("Received", "ReceivedQty", 68, "N2"), Col("Rec Free", "ReceivedFreeQty", 60, "N2"),
            Col("Purchase", "PurchaseQty", 68, "N2"), Col("Pur Ret", "PurchaseReturnQty", 68, "N2"),
            Col("Despatch", "DespatchQty", 68, "N2"), Col("Desp Free", "DespatchFreeQty", 60, "N2"),
            Col("Sale", "SalesQty", 68, "N2"), Col("Sale Ret", "SalesReturnQty", 68, "N2"),
            Col("Adjusted", "AdjustedQty", 68, "N2"), Col("Closing", "ClosingQty", 68, "N2"),
            Col("Cl Free", "ClosingFreeQty", 60, "N2"), Col("Order", "OrderQty", 60, "N2"),
            Col("Op Amt", "OpeningAmount", 78, "N2"), Col("Rec Amt", "ReceivedAmount", 78, "N2"),
            Col("Desp Amt", "DespatchAmount", 78, "N2"), Col("Adj Amt", "AdjustedAmount", 78, "N2"),
            Col("Cl Amt", "ClosingAmount", 78, "N2"), Col("Ord Amt", "OrderAmount", 78, "N2")));
        // NPR, EPR and PR values sit beside GrossProfit and ProfitPercent as separate bound
        // fields, so the catalog does no profit arithmetic. The trailing string is the hint shown
        // to the user.
        Register("ProductProfit", "Profit Report", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Type", "EntryType", 90), Col("Doc No", "DocumentNo", 110),
            Col("Date", "DocumentDate", 95, "dd-MM-yyyy"), Col("Party", "PartyName", 150, stretch: true),
            Col("Product", "ProductName", 160), Col("Pack", "Pack", 70),
            Col("Qty", "Qty", 70, "N2"), Col("Free", "FreeQty", 60, "N2"),
            Col("Sale Value", "SaleValue", 100, "N2"), Col("NPR Value", "NPRValue", 100, "N2"),
            Col("EPR Value", "EPRValue", 100, "N2"), Col("PR Value", "PRValue", 100, "N2"),
            Col("Profit", "GrossProfit", 100, "N2"), Col("Profit %", "ProfitPercent", 80, "N2")),
            "Double-click a bill line to open the sales invoice or sales return.");
        // Cost reads NPRValue, the same field ProductProfit shows as NPR Value. Its caption Party
        // / Patient binds PartyName, as Party does elsewhere.
        Register("BillWiseProfit", "Bill-wise Profit", "Sales", ReportFilterKind.DateRange, Cols(
            Col("Type", "EntryType", 90), Col("Bill No", "DocumentNo", 110),
            Col("Date", "DocumentDate", 95, "dd-MM-yyyy"), Col("Party / Patient", "PartyName", 180, stretch: true),
            Col("Qty", "Qty", 70, "N2"), Col("Sale", "SaleValue", 100, "N2"),
            Col("Cost", "NPRValue", 100, "N2"), Col("Profit", "GrossProfit", 100, "N2"),
            Col("Profit %", "ProfitPercent", 80, "N2")),
            "Double-click a bill to open the sales invoice or sales return.");
        // DateRangeWithParty is shared with CashBankBook and PartyConfirmation. Balance binds
        // RunningBalance, which arrives already computed and is not accumulated here.
        Register("Ledger", "Ledger Report", "Accounting", ReportFilterKind.DateRangeWithParty, Cols(
            Col("Date", "Date", 100, "dd-MM-yyyy"), Col("Type", "VoucherType", 90),
            Col("Voucher", "VoucherNo", 110), Col("Particulars", "Particulars", 180, stretch: true),
            Col("Opposite A/c", "OppositeAccount", 160),
            Col("Cheque No", "ChequeNo", 95),
            Col("Debit", "DebitAmount", 100, "N2"), Col("Credit", "CreditAmount", 100, "N2"),
            Col("Balance", "RunningBalance", 110, "N2")));
        Register("DayBook", "Day Book", "Accounting", ReportFilterKind.DateRange, Cols(
            Col("Date", "Date", 100, "dd-MM-yyyy"), Col("Type", "VoucherType", 90),
            Col("Voucher", "VoucherNo", 110), Col("Account", "AccountName", 180, stretch: true),
            Col("Debit", "DebitAmount", 100, "N2"), Col("Credit", "CreditAmount", 100, "N2")));
        // Six amount columns pair debit and credit for opening, period and closing. Both Account
        // and the diagnostic message column stretch.
        Register("TrialBalance", "Trial Balance", "Accounting", ReportFilterKind.DateRange, Cols(
            Col("Account", "AccountName", 220, stretch: true), Col("Group", "GroupName", 120),
            Col("Opening Dr", "OpeningDebit", 105, "N2"), Col("Opening Cr", "OpeningCredit", 105, "N2"),
            Col("Period Dr", "PeriodDebit", 105, "N2"), Col("Period Cr", "PeriodCredit", 105, "N2"),
            Col("Closing Dr", "ClosingDebit", 105, "N2"), Col("Closing Cr", "ClosingCredit", 105, "N2"),
            Col("Reconciliation / Rectification", "DiagnosticMessage", 300, stretch: true)));
        // TradingAccount, ProfitLoss and BalanceSheet share a two-sided layout bound to
        // LeftParticulars, LeftAmount, RightParticulars and RightAmount, with both particulars
        // columns stretching. The two amount captions are identical, so only the bound field tells
        // them apart.
        Register("TradingAccount", "Trading Account", "Accounting", ReportFilterKind.DateRange, Cols(
            Col("Particulars (Dr)", "LeftParticulars", 240, stretch: true), Col("Amount ₹", "LeftAmount", 110, "N2"),
            Col("Particulars (Cr)", "RightParticulars", 240, stretch: true), Col("Amount ₹", "RightAmount", 110, "N2")));
        Register("ProfitLoss", "Profit and Loss Account", "Accounting", ReportFilterKind.DateRange, Cols(
            Col("Particulars (Dr)", "LeftParticulars", 240, stretch: true), Col("Amount ₹", "LeftAmount", 110, "N2"),
            Col("Particulars (Cr)", "RightParticulars", 240, stretch: true), Col("Amount ₹", "RightAmount", 110, "N2")));
        // Same four fields as the trading and profit layouts, with the sides captioned Liabilities
        // and Assets and the filter switched to AsOfDate.
        Register("BalanceSheet", "Balance Sheet", "Accounting", ReportFilterKind.AsOfDate, Cols(
            Col("Liabilities", "LeftParticulars", 240, stretch: true), Col("Amount ₹", "LeftAmount", 110, "N2"),
            Col("Assets", "RightParticulars", 240, stretch: true), Col("Amount ₹", "RightAmount", 110, "N2")));
        // Outstanding, CustomerOutstanding and SupplierOutstanding bind the same seven fields.
        // Outstanding uses DateRange while the other two use AsOfDate, and the Received Amt and
        // Paid Amt captions both read PaidAmount.
        Register("Outstanding", "Outstanding Report", "Accounting", ReportFilterKind.DateRange, Cols(
            Col("Bill No", "BillNo", 120, stretch:true), Col("Bill Date", "BillDate", 100, "dd-MM-yyyy"),
            Col("Bill Amt", "BillAmount", 110, "N2"), Col("Received Amt", "PaidAmount", 110, "N2"),
            Col("Pending Amt", "OutstandingAmount", 110, "N2"), Col("Days", "AgeDays", 70),
            Col("Cumulative", "CumulativeAmount", 110, "N2")));
        Register("CustomerOutstanding", "Customer Outstanding", "Accounting", ReportFilterKind.AsOfDate, Cols(
            Col("Bill No", "BillNo", 120, stretch:true), Col("Bill Date", "BillDate", 100, "dd-MM-yyyy"),
            Col("Bill Amt", "BillAmount", 110, "N2"), Col("Received Amt", "PaidAmount", 110, "N2"),
            Col("Pending Amt", "OutstandingAmount", 110, "N2"), Col("Days", "AgeDays", 70),
            Col("Cumulative", "CumulativeAmount", 110, "N2")));
        Register("SupplierOutstanding", "Supplier / Creditor Outstanding", "Accounting", ReportFilterKind.AsOfDate, Cols(
            Col("Bill No", "BillNo", 120, stretch:true), Col("Bill Date", "BillDate", 100, "dd-MM-yyyy"),
            Col("Bill Amt", "BillAmount", 110, "N2"), Col("Paid Amt", "PaidAmount", 110, "N2"),
            Col("Pending Amt", "OutstandingAmount", 110, "N2"), Col("Days", "AgeDays", 70),
            Col("Cumulative", "CumulativeAmount", 110, "N2")));
        // Balance binds RunningBalance and Dr/Cr binds BalanceSide as a separate field, so the
        // side label is not derived from the sign here.
        Register("CashBankBook", "Cash/Bank Book", "Accounting", ReportFilterKind.DateRangeWithParty, Cols(
            Col("Date", "Date", 100, "dd-MM-yyyy"), Col("Type", "VoucherType", 90),
            Col("Voucher", "VoucherNo", 110), Col("Cash/Bank", "CashBankAccountName", 160),
            Col("Party", "PartyName", 160, stretch: true),
            Col("Receipt", "ReceiptAmount", 100, "N2"), Col("Payment", "PaymentAmount", 100, "N2"),
            Col("Balance", "RunningBalance", 110, "N2"), Col("Dr/Cr", "BalanceSide", 65)));
        Register("PartyConfirmation", "Balance Confirmation", "Accounting", ReportFilterKind.DateRangeWithParty, Cols(
            Col("Date", "Date", 100, "dd-MM-yyyy"), Col("Type", "VoucherType", 90),
            Col("Voucher", "VoucherNo", 110), Col("Debit", "DebitAmount", 100, "N2"),
            Col("Credit", "CreditAmount", 100, "N2"), Col("Balance", "RunningBalance", 110, "N2")));
        // The sale and purchase GST entries share the same four column builders, so changing
        // GstTaxWiseColumns or any of the others changes both the sale and purchase reports that
        // use it.
        Register("SaleTaxWiseGst", "Sale Tax-wise GST", "GST", ReportFilterKind.DateRange, GstTaxWiseColumns());
        Register("SaleHsnWiseGst", "Sale HSN-wise GST", "GST", ReportFilterKind.DateRange, GstHsnWiseColumns());
        Register("SalePartyWiseGst", "Sale Party-wise GST", "GST", ReportFilterKind.DateRange, GstPartyWiseColumns());
        Register("SaleGstRegister", "Sale GST Register", "GST", ReportFilterKind.DateRange, GstRegisterColumns());
        Register("PurchaseTaxWiseGst", "Purchase Tax-wise GST", "GST", ReportFilterKind.DateRange, GstTaxWiseColumns());
        Register("PurchaseHsnWiseGst", "Purchase HSN-wise GST", "GST", ReportFilterKind.DateRange, GstHsnWiseColumns());
        Register("PurchasePartyWiseGst", "Purchase Party-wise GST", "GST", ReportFilterKind.DateRange, GstPartyWiseColumns());
        Register("PurchaseGstRegister", "Purchase GST Register", "GST", ReportFilterKind.DateRange, GstRegisterColumns());
        // HsnSummary and PartyWiseGst repeat the titles and column builders of SaleHsnWiseGst and
        // SalePartyWiseGst under different keys, so two keys carry each of these titles.
        Register("HsnSummary", "Sale HSN-wise GST", "GST", ReportFilterKind.DateRange, GstHsnWiseColumns());
        Register("PartyWiseGst", "Sale Party-wise GST", "GST", ReportFilterKind.DateRange, GstPartyWiseColumns());
        Register("SalesmanPerformance", "Salesman Performance", "MIS", ReportFilterKind.DateRange, Cols(
            Col("Salesman", "SalesmanName", 180, stretch: true), Col("Sales", "TotalSales", 110, "N2"),
            Col("Collection", "TotalCollection", 110, "N2"), Col("Invoices", "InvoiceCount", 80)));
        // Six daily summaries pass false to DailySummaryColumns. DailyTransactionSummary is the
        // only one that passes true.
        Register("DailySalesSummary", "Daily Sales Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailyPurchaseSummary", "Daily Purchase Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailySalesReturnSummary", "Daily Sales Return Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailyPurchaseReturnSummary", "Daily Purchase Return Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailyReceiptSummary", "Daily Receipt Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailyPaymentSummary", "Daily Payment Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(false));
        Register("DailyTransactionSummary", "Daily Transaction Summary", "MIS", ReportFilterKind.DateRange, DailySummaryColumns(true));
        // TopProducts and TopParties bind Name rather than ProductName or PartyName, and both use
        // TopNDateRange.
        Register("TopProducts", "Top Products", "MIS", ReportFilterKind.TopNDateRange, Cols(
            Col("Product", "Name", 200, stretch: true), Col("Amount", "TotalAmount", 110, "N2"), Col("Qty", "TotalQty", 90, "N2")));
        Register("TopParties", "Top Parties", "MIS", ReportFilterKind.TopNDateRange, Cols(
            Col("Party", "Name", 200, stretch: true), Col("Amount", "TotalAmount", 110, "N2"), Col("Txns", "TransactionCount", 80)));
        // Category and TurnoverRatio are bound fields, so the split into slow and fast moving is
        // not decided in this entry.
        Register("MovingItems", "Slow/Fast Moving Items", "MIS", ReportFilterKind.DateRange, Cols(
            Col("Product", "ProductName", 200, stretch: true), Col("Category", "Category", 100),
            Col("Sales Qty", "TotalSalesQty", 90, "N2"), Col("Turnover", "TurnoverRatio", 90, "N2")));
        // Registers a single stretching Name column; the next entry adds only a Code column before
        // its Name.
        Register("DynamicTrade", "Dynamic Trade Report", "MIS", ReportFilterKind.DateRange,
            Cols(Col("Name", "Name", 240, stretch: true)));
        Register("MonthwiseStatement", "Monthwise Statement", "MIS", ReportFilterKind.DateRange,
            Cols(Col("Code", "Code", 90), Col("Name", "Name", 200, stretch: true)));
        // Unlike the departmental callback, this lambda takes six arguments and forwards the hint,
        // so master-list entries can carry hint text. It is the last registration in the method.
        MasterListReportCatalog.Register((key, title, category, filter, columns, hint) =>
            Register(key, title, category, filter, columns, hint));
    }
}
