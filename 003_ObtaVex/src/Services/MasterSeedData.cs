/*
 * Supplies the fixed master data a new company's books start from: states with their GST codes,
 * GST tax slabs, a two-level chart of account groups, default ledger accounts, and the mapping
 * from system ledger roles to ledger codes. The seed tables refer to each other by code strings
 * rather than by ids. Groups name a parent code, ledgers name a group code, and role mappings name
 * a ledger code. The factory methods turn these tables into entities in a fixed order:
 * LedgerAccountGroups builds parentless groups, LinkAccountGroupParents sets parents once those
 * groups carry Ids, and DefaultLedgers needs a code-to-id map of the stored groups. Every factory
 * stamps CreatedDate with the caller's now, so one seeding run can share a single timestamp.
 */
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Holds no mutable state of its own. The tables are static readonly arrays, and the factory
/// methods build new entity objects on every call, so calling them twice yields two independent
/// sets of entities.
/// </summary>
internal static class MasterSeedData
{
    /// <summary>
    /// Returns 38 states, each active, with Code and GSTCode holding the same two-digit zero-padded
    /// string from "01" to "38". Because the codes are zero-padded, an ordinal string sort of Code
    /// gives the same order as a numeric sort. IsUnionTerritory is set only on the rows that list
    /// it; every other row leaves it at its default.
    /// </summary>
    internal static State[] IndianStates(DateTime now)
    {
        // The collection expression builds a fresh array of fresh State objects on each call, so
        // callers can attach or modify the results without affecting later calls.
        return
        [
            new State { Code = "01", Name = "JAMMU AND KASHMIR", GSTCode = "01", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "02", Name = "HIMACHAL PRADESH", GSTCode = "02", IsActive = true, CreatedDate = now },
            new State { Code = "03", Name = "PUNJAB", GSTCode = "03", IsActive = true, CreatedDate = now },
            new State { Code = "04", Name = "CHANDIGARH", GSTCode = "04", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "05", Name = "UTTARAKHAND", GSTCode = "05", IsActive = true, CreatedDate = now },
            new State { Code = "06", Name = "HARYANA", GSTCode = "06", IsActive = true, CreatedDate = now },
            new State { Code = "07", Name = "DELHI", GSTCode = "07", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "08", Name = "RAJASTHAN", GSTCode = "08", IsActive = true, CreatedDate = now },
            new State { Code = "09", Name = "UTTAR PRADESH", GSTCode = "09", IsActive = true, CreatedDate = now },
            new State { Code = "10", Name = "BIHAR", GSTCode = "10", IsActive = true, CreatedDate = now },
            new State { Code = "11", Name = "SIKKIM", GSTCode = "11", IsActive = true, CreatedDate = now },
            new State { Code = "12", Name = "ARUNACHAL PRADESH", GSTCode = "12", IsActive = true, CreatedDate = now },
            new State { Code = "13", Name = "NAGALAND", GSTCode = "13", IsActive = true, CreatedDate = now },
            new State { Code = "14", Name = "MANIPUR", GSTCode = "14", IsActive = true, CreatedDate = now },
            new State { Code = "15", Name = "MIZORAM", GSTCode = "15", IsActive = true, CreatedDate = now },
            new State { Code = "16", Name = "TRIPURA", GSTCode = "16", IsActive = true, CreatedDate = now },
            new State { Code = "17", Name = "MEGHALAYA", GSTCode = "17", IsActive = true, CreatedDate = now },
            new State { Code = "18", Name = "ASSAM", GSTCode = "18", IsActive = true, CreatedDate = now },
            new State { Code = "19", Name = "WEST BENGAL", GSTCode = "19", IsActive = true, CreatedDate = now },
            new State { Code = "20", Name = "JHARKHAND", GSTCode = "20", IsActive = true, CreatedDate = now },
            new State { Code = "21", Name = "ODISHA", GSTCode = "21", IsActive = true, CreatedDate = now },
            new State { Code = "22", Name = "CHHATTISGARH", GSTCode = "22", IsActive = true, CreatedDate = now },
            new State { Code = "23", Name = "MADHYA PRADESH", GSTCode = "23", IsActive = true, CreatedDate = now },
            new State { Code = "24", Name = "GUJARAT", GSTCode = "24", IsActive = true, CreatedDate = now },
            new State { Code = "25", Name = "DAMAN AND DIU", GSTCode = "25", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "26", Name = "DADRA AND NAGAR HAVELI", GSTCode = "26", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "27", Name = "MAHARASHTRA", GSTCode = "27", IsActive = true, CreatedDate = now },
            new State { Code = "28", Name = "ANDHRA PRADESH", GSTCode = "28", IsActive = true, CreatedDate = now },
            new State { Code = "29", Name = "KARNATAKA", GSTCode = "29", IsActive = true, CreatedDate = now },
            new State { Code = "30", Name = "GOA", GSTCode = "30", IsActive = true, CreatedDate = now },
            new State { Code = "31", Name = "LAKSHADWEEP", GSTCode = "31", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "32", Name = "KERALA", GSTCode = "32", IsActive = true, CreatedDate = now },
            new State { Code = "33", Name = "TAMIL NADU", GSTCode = "33", IsActive = true, CreatedDate = now },
            new State { Code = "34", Name = "PUDUCHERRY", GSTCode = "34", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "35", Name = "ANDAMAN AND NICOBAR ISLANDS", GSTCode = "35", IsUnionTerritory = true, IsActive = true, CreatedDate = now },
            new State { Code = "36", Name = "TELANGANA", GSTCode = "36", IsActive = true, CreatedDate = now },
            new State { Code = "37", Name = "ANDHRA PRADESH (NEW)", GSTCode = "37", IsActive = true, CreatedDate = now },
            new State { Code = "38", Name = "LADAKH", GSTCode = "38", IsUnionTerritory = true, IsActive = true, CreatedDate = now }
        ];
    }

    /// <summary>
    /// Describes one account group before it becomes an entity. ParentCode is null for top-level
    /// groups; otherwise it names another seed's Code. The parent is resolved by code in
    /// LinkAccountGroupParents, because parent Ids do not exist when the seeds are read. Purpose
    /// ends up in PrimaryPurpose.
    /// </summary>
    internal readonly record struct GroupSeed(
        string Code,
        string Name,
        string? ParentCode,
        AccountNature Nature,
        FinancialStatementType Statement,
        string Purpose);

    /// <summary>
    /// Describes one default ledger. GroupCode must match a Code in AccountGroupSeeds, because
    /// DefaultLedgers looks it up to find the group Id. IsSystem becomes the ledger's
    /// IsSystemAccount flag.
    /// </summary>
    internal readonly record struct LedgerSeed(
        string Code,
        string Name,
        string GroupCode,
        bool IsSystem);

    /// <summary>
    /// Rate is a whole percentage, not a fraction: 18m stands for 18 percent, as the matching name
    /// "GST 18%" shows. GST0 and EXEMPTED both carry rate 0, so only Code and Name tell them apart.
    /// Any logic that must treat exempt supplies differently from zero-rated ones has to check the
    /// code, not the rate.
    /// </summary>
    internal static readonly (string Code, string Name, decimal Rate)[] GstTaxSlabs =
    [
        ("GST0", "GST 0%", 0m),
        ("GST5", "GST 5%", 5m),
        ("GST12", "GST 12%", 12m),
        ("GST18", "GST 18%", 18m),
        ("GST28", "GST 28%", 28m),
        ("GST40", "GST 40%", 40m),
        ("EXEMPTED", "EXEMPTED", 0m)
    ];

    /// <summary>
    /// The chart of account groups, at most two levels deep. Every ParentCode refers to a top-level
    /// group (0300, 0500, 0600, 0800, 1500 or 4000), and no parent has a parent of its own. Each
    /// child repeats its parent's Nature and Statement, so a roll-up by either field gives the same
    /// totals whether it reads the child or the parent. Codes are not in numeric order; for
    /// example, 2900 sits under 1500 and 3010 sits under 4000. Linking builds a lookup first, so
    /// entry order does not matter there.
    /// </summary>
    internal static readonly GroupSeed[] AccountGroupSeeds =
    [
        new("0100", "CAPITAL ACCOUNT", null, AccountNature.Liability, FinancialStatementType.BalanceSheet, "Owner/partner/proprietor capital"),
        new("0200", "RESERVES & SURPLUS", null, AccountNature.Liability, FinancialStatementType.BalanceSheet, "Retained earnings, general reserve, P&L balance"),
        new("0300", "LOANS (LIABILITY)", null, AccountNature.Liability, FinancialStatementType.BalanceSheet, "Borrowings — secured and unsecured"),
        new("0310", "SECURED LOANS", "0300", AccountNature.Liability, FinancialStatementType.BalanceSheet, "Loans against property, stock, or other security"),
        new("0320", "UNSECURED LOANS", "0300", AccountNature.Liability, FinancialStatementType.BalanceSheet, "Unsecured borrowings from banks or parties"),
        new("0500", "CURRENT LIABILITIES", null, AccountNature.Liability, FinancialStatementType.BalanceSheet, "Obligations due within one year"),
        new("0510", "PROVISIONS", "0500", AccountNature.Liability, FinancialStatementType.BalanceSheet, "Provision for expenses, tax, gratuity, etc."),
        new("0520", "DEPOSITS (LIABILITY)", "0500", AccountNature.Liability, FinancialStatementType.BalanceSheet, "Security deposits received from parties"),
        new("1000", "SUNDRY CREDITORS", "0500", AccountNature.Liability, FinancialStatementType.BalanceSheet, "Manufacturers, C&F agents, prime distributors (suppliers)"),
        new("1100", "DUTIES & TAXES", "0500", AccountNature.Liability, FinancialStatementType.BalanceSheet, "GST output/input, TDS, cess and statutory dues"),
        new("0600", "FIXED ASSETS", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "Property, plant, equipment, furniture"),
        new("0610", "CAPITAL WORK IN PROGRESS", "0600", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Assets under construction/installation"),
        new("0700", "INVESTMENTS", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "FD, mutual funds, shares, long-term investments"),
        new("0800", "CURRENT ASSETS", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "Assets realizable within one year"),
        new("0810", "DEPOSITS (ASSET)", "0800", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Security deposits paid, refundable deposits"),
        new("1600", "BANK ACCOUNTS", "0800", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Current and savings bank balances"),
        new("1700", "CASH IN HAND", "0800", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Cash in office, counter and petty cash"),
        new("2000", "SUNDRY DEBTORS", "0800", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Retail chemists, hospitals, sub-distributors (customers)"),
        new("2100", "STOCK-IN-HAND", "0800", AccountNature.Asset, FinancialStatementType.BalanceSheet, "Closing inventory — used in Trading A/c and Balance Sheet"),
        new("0900", "LOANS & ADVANCES (ASSET)", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "Staff advances, advances to suppliers, recoverable loans"),
        new("2200", "BRANCHES/DIVISIONS", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "Inter-branch/division balances"),
        new("9900", "SUSPENSE ACCOUNT", null, AccountNature.Asset, FinancialStatementType.BalanceSheet, "Temporary/unclassified postings pending allocation"),
        new("1200", "PURCHASE ACCOUNTS", null, AccountNature.Expense, FinancialStatementType.TradingAccount, "Stock purchases — debit side of Trading A/c"),
        new("2800", "PURCHASE RETURN", null, AccountNature.Expense, FinancialStatementType.TradingAccount, "Purchase returns — credit side of Trading A/c"),
        new("3000", "SALES ACCOUNTS", null, AccountNature.Income, FinancialStatementType.TradingAccount, "Stock sales — credit side of Trading A/c"),
        new("2700", "SALES RETURN", null, AccountNature.Income, FinancialStatementType.TradingAccount, "Sales returns — debit side of Trading A/c"),
        new("1300", "DIRECT EXPENSES", null, AccountNature.Expense, FinancialStatementType.TradingAccount, "Freight inward, carriage — added to cost in Trading A/c"),
        new("1500", "INDIRECT INCOME", null, AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Non-operating and miscellaneous income"),
        new("2900", "DISCOUNT RECEIVED", "1500", AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Cash/trade discount received from suppliers"),
        new("1520", "BAD DEBTS RECOVERED", "1500", AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Recovery of previously written-off debts"),
        new("1530", "INTEREST RECEIVED", "1500", AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Interest on FD, deposits and loans given"),
        new("1540", "RENT RECEIVED", "1500", AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Rental income from property"),
        new("1550", "OTHER INDIRECT INCOME", "1500", AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Scrap sale, commission, misc. income"),
        new("4000", "INDIRECT EXPENSES", null, AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Operating and administrative overheads"),
        new("3010", "DISCOUNT ALLOWED", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Cash/trade discount allowed to customers"),
        new("3100", "DEBIT NOTE", null, AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Supplier debit note / rate difference adjustments"),
        new("3200", "CREDIT NOTE", null, AccountNature.Income, FinancialStatementType.ProfitAndLoss, "Customer credit note / rate difference adjustments"),
        new("4100", "BAD DEBTS", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Irrecoverable customer balances written off"),
        new("4110", "INTEREST PAID", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Interest on bank OD, loans and CC"),
        new("4120", "RENT PAID", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Office, godown and warehouse rent"),
        new("4130", "SALARY & WAGES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Staff salaries, wages and incentives"),
        new("4140", "ELECTRICITY EXPENSES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Power, electricity and generator charges"),
        new("4150", "TELEPHONE EXPENSES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Mobile, landline and internet charges"),
        new("4160", "TRAVELING EXPENSES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Salesman travel, conveyance and DA"),
        new("4170", "PRINTING & STATIONERY", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Printing, stationery and office supplies"),
        new("4180", "ADVERTISING EXPENSES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Marketing, branding and promotional spend"),
        new("4190", "INSURANCE EXPENSES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Stock, fire, vehicle and mediclaim insurance"),
        new("4200", "AUDIT FEES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Statutory and tax audit fees"),
        new("4210", "LEGAL & PROFESSIONAL CHARGES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Advocate, consultant and professional fees"),
        new("4220", "BANK CHARGES", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Bank commission, NEFT/RTGS and service charges"),
        new("4230", "DEPRECIATION", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Depreciation on fixed assets"),
        new("4240", "EXPIRY & BREAKAGE LOSS", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Expired medicines and damaged stock (pharma)"),
        new("4250", "TRANSPORT & LOGISTICS", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Outward freight, courier and cool-chain costs"),
        new("4260", "ROUNDING OFF", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Invoice rounding differences"),
        new("4270", "SUNDRY ADJUSTMENTS", "4000", AccountNature.Expense, FinancialStatementType.ProfitAndLoss, "Manual invoice adjustments (not rounding)")
    ];

    /// <summary>
    /// Every GroupCode here matches an entry in AccountGroupSeeds. When groupIdsByCode is filled
    /// from all the seeded groups, DefaultLedgers therefore creates every entry. Some ledgers hang
    /// off top-level groups (0600, 0700, 0900) and others off child groups (0310, 4120). The 18
    /// "SYS-" entries are flagged IsSystem; all others are ordinary ledgers a user would treat like
    /// any party.
    /// </summary>
    internal static readonly LedgerSeed[] DefaultLedgerAccounts =
    [
        new("SYS-PUR", "Purchase A/c", "1200", IsSystem: true),
        new("SYS-SAL", "Sales A/c", "3000", IsSystem: true),
        new("SYS-CGST", "CGST A/c", "1100", IsSystem: true),
        new("SYS-SGST", "SGST A/c", "1100", IsSystem: true),
        new("SYS-IGST", "IGST A/c", "1100", IsSystem: true),
        new("SYS-RND", "Rounding Off A/c", "4260", IsSystem: true),
        new("SYS-ADJ", "Adjustment A/c", "4270", IsSystem: true),
        new("SYS-DRCV", "Discount Received A/c", "2900", IsSystem: true),
        new("SYS-DALW", "Discount Allowed A/c", "3010", IsSystem: true),
        new("SYS-SRET", "Sales Return A/c", "2700", IsSystem: true),
        new("SYS-PRET", "Purchase Return A/c", "2800", IsSystem: true),
        new("SYS-DN", "Debit Note A/c", "3100", IsSystem: true),
        new("SYS-CN", "Credit Note A/c", "3200", IsSystem: true),
        new("SYS-SDN", "Supplier Debit Note A/c", "3100", IsSystem: true),
        new("SYS-SCN", "Supplier Credit Note A/c", "3200", IsSystem: true),
        new("SYS-CASH", "Cash A/c", "1700", IsSystem: true),
        new("SYS-BANK", "Bank A/c", "1600", IsSystem: true),
        new("SYS-FRT", "Freight / Other Charges A/c", "4250", IsSystem: true),
        new("CAP-001", "Proprietor Capital A/c", "0100", IsSystem: false),
        new("RES-001", "General Reserve", "0200", IsSystem: false),
        new("RES-002", "Profit & Loss A/c", "0200", IsSystem: false),
        new("SLN-001", "Term Loan — Secured", "0310", IsSystem: false),
        new("SLN-002", "Cash Credit / OD Account", "0310", IsSystem: false),
        new("ULN-001", "Unsecured Loan from Director", "0320", IsSystem: false),
        new("PRV-001", "Provision for Taxation", "0510", IsSystem: false),
        new("PRV-002", "Provision for Expenses", "0510", IsSystem: false),
        new("LIA-SAL", "Salary Payable", "0510", IsSystem: false),
        new("DEP-L-001", "Security Deposit Received", "0520", IsSystem: false),
        new("TAX-001", "GST Output Payable", "1100", IsSystem: false),
        new("TAX-002", "GST Input Receivable", "1100", IsSystem: false),
        new("TAX-003", "TDS Payable", "1100", IsSystem: false),
        new("TAX-004", "TCS Payable", "1100", IsSystem: false),
        new("FA-001", "Furniture & Fixtures", "0600", IsSystem: false),
        new("FA-002", "Computer & IT Equipment", "0600", IsSystem: false),
        new("FA-003", "Vehicles", "0600", IsSystem: false),
        new("FA-004", "Refrigerator / Cooler (Cold Chain)", "0600", IsSystem: false),
        new("FA-005", "Accumulated Depreciation", "0600", IsSystem: false),
        new("CWIP-001", "Assets Under Installation", "0610", IsSystem: false),
        new("INV-001", "Fixed Deposit with Bank", "0700", IsSystem: false),
        new("INV-002", "Mutual Fund Investment", "0700", IsSystem: false),
        new("BNK-001", "Current Account — Primary Bank", "1600", IsSystem: false),
        new("BNK-002", "Savings Account", "1600", IsSystem: false),
        new("CSH-001", "Petty Cash", "1700", IsSystem: false),
        new("CSH-002", "Counter Cash", "1700", IsSystem: false),
        new("DEP-A-001", "Security Deposit Paid", "0810", IsSystem: false),
        new("DEP-A-002", "Rent Deposit Paid", "0810", IsSystem: false),
        new("STK-001", "Closing Stock — Medicines", "2100", IsSystem: false),
        new("STK-002", "Opening Stock — Medicines", "2100", IsSystem: false),
        new("ADV-001", "Advance to Suppliers", "0900", IsSystem: false),
        new("ADV-002", "Staff Advance", "0900", IsSystem: false),
        new("ADV-003", "Advance Income Tax", "0900", IsSystem: false),
        new("DIR-001", "Freight Inward", "1300", IsSystem: false),
        new("DIR-002", "Carriage Inward", "1300", IsSystem: false),
        new("DIR-003", "Loading & Unloading", "1300", IsSystem: false),
        new("INC-001", "Bad Debts Recovered A/c", "1520", IsSystem: false),
        new("INC-002", "Interest Received A/c", "1530", IsSystem: false),
        new("INC-003", "Rent Received A/c", "1540", IsSystem: false),
        new("INC-004", "Scrap Sale Income", "1550", IsSystem: false),
        new("INC-005", "Commission Received", "1550", IsSystem: false),
        new("EXP-001", "Bad Debts Written Off", "4100", IsSystem: false),
        new("EXP-002", "Interest on Loan / OD", "4110", IsSystem: false),
        new("EXP-003", "Godown Rent", "4120", IsSystem: false),
        new("EXP-004", "Office Rent", "4120", IsSystem: false),
        new("EXP-005", "Salary & Wages", "4130", IsSystem: false),
        new("EXP-006", "Staff Incentive / Bonus", "4130", IsSystem: false),
        new("EXP-007", "Electricity Charges", "4140", IsSystem: false),
        new("EXP-008", "Telephone & Internet", "4150", IsSystem: false),
        new("EXP-009", "Traveling & Conveyance", "4160", IsSystem: false),
        new("EXP-010", "Printing & Stationery", "4170", IsSystem: false),
        new("EXP-011", "Advertising & Marketing", "4180", IsSystem: false),
        new("EXP-012", "Insurance Premium", "4190", IsSystem: false),
        new("EXP-013", "Audit Fees", "4200", IsSystem: false),
        new("EXP-014", "Legal & Professional Fees", "4210", IsSystem: false),
        new("EXP-015", "Bank Charges", "4220", IsSystem: false),
        new("EXP-016", "Depreciation", "4230", IsSystem: false),
        new("EXP-017", "Expiry Loss", "4240", IsSystem: false),
        new("EXP-018", "Breakage & Damage Loss", "4240", IsSystem: false),
        new("EXP-019", "Transport Outward", "4250", IsSystem: false),
        new("EXP-020", "Courier & Logistics", "4250", IsSystem: false),
        new("EXP-021", "Cool Chain Expenses", "4250", IsSystem: false),
        new("SUS-001", "Suspense A/c", "9900", IsSystem: false)
    ];

    /// <summary>
    /// Binds each SystemLedgerRole to a ledger by its seed code, not by id. The consumer must
    /// resolve these codes against the ledgers DefaultLedgers created, whose codes are upper-cased.
    /// Each of the 18 "SYS-" ledgers appears exactly once. Both TCS roles point to TAX-004, which
    /// is seeded with IsSystem false, so TCS payable and receivable postings land on the same
    /// ordinary ledger.
    /// </summary>
    internal static readonly (SystemLedgerRole Role, string LedgerCode)[] DefaultSystemLedgerMappings =
    [
        (SystemLedgerRole.PurchaseAccount, "SYS-PUR"),
        (SystemLedgerRole.SalesAccount, "SYS-SAL"),
        (SystemLedgerRole.CgstAccount, "SYS-CGST"),
        (SystemLedgerRole.SgstAccount, "SYS-SGST"),
        (SystemLedgerRole.IgstAccount, "SYS-IGST"),
        (SystemLedgerRole.RoundingAccount, "SYS-RND"),
        (SystemLedgerRole.AdjustmentAccount, "SYS-ADJ"),
        (SystemLedgerRole.DiscountReceivedAccount, "SYS-DRCV"),
        (SystemLedgerRole.DiscountGivenAccount, "SYS-DALW"),
        (SystemLedgerRole.SalesReturnAccount, "SYS-SRET"),
        (SystemLedgerRole.PurchaseReturnAccount, "SYS-PRET"),
        (SystemLedgerRole.DebitNoteAccount, "SYS-DN"),
        (SystemLedgerRole.CreditNoteAccount, "SYS-CN"),
        (SystemLedgerRole.SupplierDebitNoteAccount, "SYS-SDN"),
        (SystemLedgerRole.SupplierCreditNoteAccount, "SYS-SCN"),
        (SystemLedgerRole.CashAccount, "SYS-CASH"),
        (SystemLedgerRole.BankAccount, "SYS-BANK"),
        (SystemLedgerRole.FreightChargesAccount, "SYS-FRT"),
        (SystemLedgerRole.TcsPayableAccount, "TAX-004"),
        (SystemLedgerRole.TcsReceivableAccount, "TAX-004")
    ];

    /// <summary>
    /// Creates one active LedgerAccountGroup per seed, in seed order, so index i of the result
    /// matches AccountGroupSeeds[i]. ParentCode is not used here. ParentGroupId stays unset until
    /// LinkAccountGroupParents runs on these same objects after they have Ids.
    /// </summary>
    internal static LedgerAccountGroup[] LedgerAccountGroups(DateTime now)
    {
        var list = new List<LedgerAccountGroup>();
        foreach (var seed in AccountGroupSeeds)
        {
            // Only the seed fields are copied. Id is not assigned here, so a group cannot be used
            // as a parent reference until it has been given one.
            list.Add(new LedgerAccountGroup
            {
                Code = seed.Code,
                Name = seed.Name,
                Nature = seed.Nature,
                FinancialStatement = seed.Statement,
                PrimaryPurpose = seed.Purpose,
                IsActive = true,
                CreatedDate = now
            });
        }

        // The List is copied out to an array so callers receive a fixed-size result. The list
        // itself is discarded.
        return list.ToArray();
    }

    /// <summary>
    /// Sets ParentGroupId on each child group by matching seed codes against the groups passed in.
    /// Groups whose codes are not in AccountGroupSeeds are left untouched, and top-level groups
    /// keep whatever ParentGroupId they already had. The method reads parent.Id as it stands, so it
    /// must run after the groups have their final Ids. Otherwise every child receives the parent's
    /// Id at that moment.
    /// </summary>
    internal static void LinkAccountGroupParents(IList<LedgerAccountGroup> groups)
    {
        // The lookup ignores case, so a stored group coded "0300" still matches the seed even if
        // its code's casing differs. For these numeric codes, case only matters if the stored
        // codes were changed.
        var byCode = new Dictionary<string, LedgerAccountGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            // The indexer is used instead of Add, so a duplicate code does not throw. The last
            // group with that code wins and becomes the one that is linked or used as a parent.
            byCode[group.Code] = group;
        }

        foreach (var seed in AccountGroupSeeds)
        {
            // Top-level seeds have no parent to link. Skipping them avoids calling TryGetValue
            // with a null key, which would throw ArgumentNullException.
            if (string.IsNullOrEmpty(seed.ParentCode))
            {
                continue;
            }

            // A missing child or missing parent is skipped silently rather than treated as an
            // error. For example, if groups lacks "0300", then 0310 and 0320 keep their existing
            // ParentGroupId and the remaining links still proceed.
            if (!byCode.TryGetValue(seed.Code, out var group) ||
                !byCode.TryGetValue(seed.ParentCode, out var parent))
            {
                continue;
            }

            // Only the Id is copied; no navigation property is set. The link takes effect only
            // once the changed group objects are saved.
            group.ParentGroupId = parent.Id;
        }
    }

    /// <summary>
    /// Builds one active Party per default ledger seed, resolving GroupCode to an Id through
    /// groupIdsByCode. The map's comparer, supplied by the caller, decides whether code matching
    /// ignores case. The result follows DefaultLedgerAccounts order minus any skipped seeds.
    /// </summary>
    internal static Party[] DefaultLedgers(DateTime now, IDictionary<string, int> groupIdsByCode)
    {
        var list = new List<Party>();
        foreach (var seed in DefaultLedgerAccounts)
        {
            // A seed whose group code is absent from the map is dropped without error. The
            // returned array can therefore be shorter than DefaultLedgerAccounts, and a role in
            // DefaultSystemLedgerMappings may then name a ledger that was never created.
            if (!groupIdsByCode.TryGetValue(seed.GroupCode, out var groupId))
            {
                continue;
            }

            // Code and Name pass through MasterTextNormalizer.ToUpperRequired. Stored ledgers
            // therefore carry the normalized forms, and later lookups by seed code should use the
            // same normalization. DefaultBillType is chosen from the seed's group code rather than
            // the resolved group: it is Cash when PartyAccountHelper.IsCashOrBankGroupCode accepts
            // that code, and Credit in every other case.
            list.Add(new Party
            {
                Code = MasterTextNormalizer.ToUpperRequired(seed.Code),
                Name = MasterTextNormalizer.ToUpperRequired(seed.Name),
                LedgerAccountGroupId = groupId,
                DefaultBillType = PartyAccountHelper.IsCashOrBankGroupCode(seed.GroupCode)
                    ? BillType.Cash
                    : BillType.Credit,
                IsSystemAccount = seed.IsSystem,
                IsActive = true,
                CreatedDate = now
            });
        }

        // The array is handed back unsaved; storing it, and giving the ledgers their Ids, is left
        // to the caller.
        return list.ToArray();
    }
}
