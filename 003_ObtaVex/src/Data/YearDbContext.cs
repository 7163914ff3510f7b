/*
 * Maps the transaction tables of one database for Entity Framework Core. Entities default to the
 * transactions schema, while any type listed in MasterDbContext.TableNames that ends up in the
 * model is remapped onto a view of that name in the master schema. OnModelCreating also adds the
 * retail flag conversions, the unique supplier bill index and the credit note to invoice link, and
 * finishes with the integer boolean conversions, which need every entity type already present.
 * Both save overloads wrap the base save with DocumentUserAuditStamper: Apply reads the change
 * tracker first, the rows are written, and WriteLogs gets Apply's result only after the write
 * returns. An optional financial year value is stored at construction.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;

namespace ObtaVex.Data;

public partial class YearDbContext : DbContext
{
    /// <summary>
    /// Set once in the constructor and never reassigned; null when the caller omits the argument.
    /// </summary>
    private readonly int? _financialYearFilter;

    /// <summary>
    /// The second parameter is optional, so a caller that passes only options gets a context with a
    /// null financial year value.
    /// </summary>
    public YearDbContext(DbContextOptions<YearDbContext> options, int? financialYearFilter = null)
        : base(options)
    {
        _financialYearFilter = financialYearFilter;
    }

    /// <summary>
    /// Transaction tables live in the <c>transactions</c> schema under their DbSet names. Master
    /// rows reached through navigations (Party, Product, FinancialYear, ...) are read from the
    /// same tables in the <c>master</c> schema; mapped as views, so this context neither creates
    /// them nor ties transaction rows to them with foreign keys.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every entity not given its own schema maps to a table in the transactions schema under
        // its DbSet name; the loop below later moves master types onto views in another schema.
        modelBuilder.HasDefaultSchema("transactions");
        ConfigureStockBatch(modelBuilder);
        ApplyFinancialYearQueryFilters(modelBuilder);
        // Retail flags are integer columns, as the schema upgrader adds them.
        modelBuilder.Entity<SalesInvoice>().Property(e => e.IsRetailSale).HasConversion<int>();
        modelBuilder.Entity<CreditNote>().Property(e => e.IsRetailSale).HasConversion<int>();
        // A supplier's bill number is unique within a party and year (PurchaseInvoiceUniquePerParty).
        modelBuilder.Entity<PurchaseInvoice>()
            .HasIndex(e => new { e.FinancialYearId, e.PartyId, e.InvoiceNo })
            .IsUnique();
        // WithMany() takes no collection, so SalesInvoice has no navigation back to its credit
        // notes; the link is reached only from CreditNote.OriginalSalesInvoice through
        // LinkedSalesInvoiceId.
        modelBuilder.Entity<CreditNote>()
            .HasOne(e => e.OriginalSalesInvoice)
            .WithMany()
            .HasForeignKey(e => e.LinkedSalesInvoiceId);
        // Each entry pairs a CLR type with its table name; the schema comes from
        // MasterDbContext.Schema, so both contexts name the same master objects.
        foreach (var (type, table) in MasterDbContext.TableNames)
        {
            // The check is needed because modelBuilder.Entity(type) adds a type that is not yet in
            // the model. Without it, every master type in the list would become part of this
            // context, even one that no DbSet or navigation reaches.
            if (modelBuilder.Model.FindEntityType(type) != null)
                modelBuilder.Entity(type).ToView(table, MasterDbContext.Schema);
        }
        // Must run last: it only converts entity types already in the model.
        ApplyIntegerBooleanConversions(modelBuilder);
    }

    /// <summary>
    /// Read-only query over a set for list screens: rows are not tracked, so browsing a long list
    /// does not fill the change tracker.
    /// </summary>
    public IQueryable<T> Browse<T>(DbSet<T> set) where T : class => set.AsNoTracking();

    /// <summary>
    /// DbContext.SaveChanges() with no arguments calls this overload with true, so overriding it
    /// covers both synchronous entry points.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Apply runs before the base save, while tracked entries still show their Added, Modified
        // or Deleted state; a successful save with acceptAllChangesOnSuccess true resets them to
        // Unchanged, so calling it afterwards would not see them.
        var pending = ObtaVex.Services.DocumentUserAuditStamper.Apply(ChangeTracker);
        var rows = base.SaveChanges(acceptAllChangesOnSuccess);
        // If the base save throws, this line is never reached, so logs are written only for saves
        // that completed.
        ObtaVex.Services.DocumentUserAuditStamper.WriteLogs(pending);
        return rows;
    }

    /// <summary>
    /// The overload SaveChangesAsync(CancellationToken) calls this one with true, so both
    /// asynchronous entry points pass through the same stamping.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // Same order as the synchronous save: Apply on the change tracker first, then the write,
        // then the logs.
        var pending = ObtaVex.Services.DocumentUserAuditStamper.Apply(ChangeTracker);
        var rows = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        // Reached only after the awaited save completes, so a cancelled or failed save skips the
        // logs just as the synchronous path does.
        ObtaVex.Services.DocumentUserAuditStamper.WriteLogs(pending);
        return rows;
    }

    /// <summary>
    /// EF Core assigns every DbSet property when the context is built; null! only silences the
    /// nullable warning on the initializer.
    /// </summary>
    public DbSet<SalesInvoice> SalesInvoices { get; set; } = null!;
    public DbSet<SalesInvoiceItem> SalesInvoiceItems { get; set; } = null!;
    public DbSet<SalesInvoiceLevyLine> SalesInvoiceLevyLines { get; set; } = null!;
    public DbSet<SalesInvoiceCreditAdjustment> SalesInvoiceCreditAdjustments { get; set; } = null!;
    public DbSet<SalesInvoicePaymentLine> SalesInvoicePaymentLines { get; set; } = null!;
    public DbSet<CreditNotePaymentLine> CreditNotePaymentLines { get; set; } = null!;
    public DbSet<PurchaseInvoice> PurchaseInvoices { get; set; } = null!;
    public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems { get; set; } = null!;
    public DbSet<PurchaseInvoiceLevyLine> PurchaseInvoiceLevyLines { get; set; } = null!;
    public DbSet<PurchaseInvoiceCreditAdjustment> PurchaseInvoiceCreditAdjustments { get; set; } = null!;
    public DbSet<PurchaseInvoiceDebitAdjustment> PurchaseInvoiceDebitAdjustments { get; set; } = null!;
    public DbSet<PurchaseBillImport> PurchaseBillImports { get; set; } = null!;
    public DbSet<PurchaseBillImportItem> PurchaseBillImportItems { get; set; } = null!;
    public DbSet<ReceiptVoucher> ReceiptVouchers { get; set; } = null!;
    public DbSet<PaymentVoucher> PaymentVouchers { get; set; } = null!;
    public DbSet<JournalVoucher> JournalVouchers { get; set; } = null!;
    public DbSet<AccountAdjustmentVoucher> AccountAdjustmentVouchers { get; set; } = null!;
    public DbSet<JournalVoucherItem> JournalVoucherItems { get; set; } = null!;
    public DbSet<DebitNote> DebitNotes { get; set; } = null!;
    public DbSet<DebitNoteItem> DebitNoteItems { get; set; } = null!;
    public DbSet<CreditNote> CreditNotes { get; set; } = null!;
    public DbSet<CreditNoteItem> CreditNoteItems { get; set; } = null!;
    /// <summary>
    /// Tables take the DbSet name, so this entity's table is SupplierReturnPoolEntries.
    /// </summary>
    public DbSet<SupplierReturnPoolEntry> SupplierReturnPoolEntries { get; set; } = null!;
    public DbSet<AccountCreditNote> AccountCreditNotes { get; set; } = null!;
    public DbSet<AccountCreditNoteItem> AccountCreditNoteItems { get; set; } = null!;
    public DbSet<AccountDebitNote> AccountDebitNotes { get; set; } = null!;
    public DbSet<AccountDebitNoteItem> AccountDebitNoteItems { get; set; } = null!;
    public DbSet<PurchaseExpenseVoucher> PurchaseExpenseVouchers { get; set; } = null!;
    public DbSet<PurchaseExpenseVoucherItem> PurchaseExpenseVoucherItems { get; set; } = null!;
    public DbSet<StockEntry> StockEntries { get; set; } = null!;
    public DbSet<StockAdjustmentEntry> StockAdjustmentEntries { get; set; } = null!;
    public DbSet<StockAdjustmentEntryItem> StockAdjustmentEntryItems { get; set; } = null!;
    public DbSet<StockTransfer> StockTransfers { get; set; } = null!;
    public DbSet<StockBatch> StockBatches { get; set; } = null!;
    public DbSet<LedgerPosting> LedgerPostings { get; set; } = null!;
    public DbSet<BillAllocation> BillAllocations { get; set; } = null!;
    public DbSet<LedgerOpeningBalance> LedgerOpeningBalances { get; set; } = null!;
    public DbSet<LedgerOpeningBill> LedgerOpeningBills { get; set; } = null!;
    public DbSet<OpeningBillNoteAdjustment> OpeningBillNoteAdjustments { get; set; } = null!;
    public DbSet<ProductOpeningStock> ProductOpeningStocks { get; set; } = null!;
    public DbSet<ProductOpeningBatch> ProductOpeningBatches { get; set; } = null!;
    public DbSet<SalesChallan> SalesChallans { get; set; } = null!;
    public DbSet<SalesChallanItem> SalesChallanItems { get; set; } = null!;
    public DbSet<PurchaseChallan> PurchaseChallans { get; set; } = null!;
    public DbSet<PurchaseChallanItem> PurchaseChallanItems { get; set; } = null!;
    public DbSet<PurchaseReturnChallan> PurchaseReturnChallans { get; set; } = null!;
    public DbSet<PurchaseReturnChallanItem> PurchaseReturnChallanItems { get; set; } = null!;
    public DbSet<PurchaseReturnChallanSettlement> PurchaseReturnChallanSettlements { get; set; } = null!;
    public DbSet<SalesReturnChallan> SalesReturnChallans { get; set; } = null!;
    public DbSet<SalesReturnChallanItem> SalesReturnChallanItems { get; set; } = null!;
    public DbSet<SelfExpiryEntry> SelfExpiryEntries { get; set; } = null!;
    public DbSet<SelfExpiryEntryItem> SelfExpiryEntryItems { get; set; } = null!;
    public DbSet<SelfExpiryPoolEntry> SelfExpiryPoolEntries { get; set; } = null!;
    public DbSet<SalesOrder> SalesOrders { get; set; } = null!;
    public DbSet<SalesOrderItem> SalesOrderItems { get; set; } = null!;
    public DbSet<SalesQuotation> SalesQuotations { get; set; } = null!;
    public DbSet<SalesQuotationItem> SalesQuotationItems { get; set; } = null!;
    public DbSet<SchemeClaim> SchemeClaims { get; set; } = null!;
    public DbSet<SchemeClaimItem> SchemeClaimItems { get; set; } = null!;
    public DbSet<SchemeClaimSettlement> SchemeClaimSettlements { get; set; } = null!;
    public DbSet<PayrollRun> PayrollRuns { get; set; } = null!;
    public DbSet<PayrollRunLine> PayrollRunLines { get; set; } = null!;
    public DbSet<AttendanceSheet> AttendanceSheets { get; set; } = null!;
    public DbSet<AttendanceSheetLine> AttendanceSheetLines { get; set; } = null!;
    public DbSet<PurchaseIndent> PurchaseIndents { get; set; } = null!;
    public DbSet<PurchaseIndentAllocation> PurchaseIndentAllocations { get; set; } = null!;
    public DbSet<PurchaseOrder> PurchaseOrders { get; set; } = null!;
    public DbSet<PurchaseOrderItem> PurchaseOrderItems { get; set; } = null!;
    public DbSet<PurchaseDifferenceLine> PurchaseDifferenceLines { get; set; } = null!;
    public DbSet<ChequeInstrument> ChequeInstruments { get; set; } = null!;
    public DbSet<BankDepositSlip> BankDepositSlips { get; set; } = null!;
    public DbSet<BankDepositSlipLine> BankDepositSlipLines { get; set; } = null!;
    public DbSet<BankReconSession> BankReconSessions { get; set; } = null!;
    public DbSet<BankReconStatementLine> BankReconStatementLines { get; set; } = null!;
    /// <summary>
    /// Property and type share the name DocumentSeries, so that is also the table name in the
    /// transactions schema.
    /// </summary>
    public DbSet<DocumentSeries> DocumentSeries { get; set; } = null!;
    public DbSet<DocumentCounter> DocumentCounters { get; set; } = null!;
    /// <summary>
    /// The singular property name makes the table GstComplianceOutbox, unlike the plural names of
    /// the other sets.
    /// </summary>
    public DbSet<GstComplianceOutbox> GstComplianceOutbox { get; set; } = null!;
}
