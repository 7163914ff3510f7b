/*
 * Sets up two model rules for the year-scoped context. The first stores two line-item flags as
 * integer columns on every entity type that derives from or implements TransactionLineItemFields.
 * The second attaches one query filter to each listed entity type. Each filter keeps only rows
 * whose FinancialYearId equals the context's _financialYearFilter, or every row when that field is
 * null. Because each lambda reads the field from the context instance, EF Core evaluates it per
 * query on each instance rather than fixing a value into the shared model.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Shared;

namespace ObtaVex.Data;

public partial class YearDbContext : DbContext
{
    /// <summary>
    /// Boolean line-item flags are stored as integer columns.
    /// </summary>
    private static void ApplyIntegerBooleanConversions(ModelBuilder modelBuilder)
    {
        // The loop walks entity types already registered in the model, so it only sees types that
        // were added before this method runs.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clr = entityType.ClrType;
            // IsAssignableFrom matches the base type itself and every subtype, so each concrete
            // line-item entity gets its own conversion.
            if (!typeof(TransactionLineItemFields).IsAssignableFrom(clr))
                continue;
            // Properties are addressed by name through the non-generic builder because the CLR
            // type is only known at runtime.
            modelBuilder.Entity(clr).Property(nameof(TransactionLineItemFields.IsReturnLine)).HasConversion<int>();
            modelBuilder.Entity(clr).Property(nameof(TransactionLineItemFields.IsSchemeClaim)).HasConversion<int>();
        }
    }

    /// <summary>
    /// Global query filters ensure every transaction query only returns data
    /// belonging to the active financial year. This prevents cross-year data
    /// leakage through lazy navigation properties or direct DbSet queries.
    /// </summary>
    private void ApplyFinancialYearQueryFilters(ModelBuilder modelBuilder)
    {
        // === SALES MODULE ===
        modelBuilder.Entity<SalesInvoice>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // Item rows carry their own FinancialYearId and are filtered independently of their
        // header, so querying the items set directly still returns only the active year's lines.
        modelBuilder.Entity<SalesInvoiceItem>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // A null _financialYearFilter short-circuits the predicate to true, giving a cross-year
        // view; otherwise only rows with exactly that id pass.
        modelBuilder.Entity<PurchaseInvoice>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseInvoiceItem>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseBillImport>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseBillImportItem>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SalesChallan>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseChallan>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseReturnChallan>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SalesReturnChallan>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SalesOrder>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SalesQuotation>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SchemeClaim>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<SchemeClaimItem>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // Payroll runs and their lines are scoped the same way, so a run from another year stays
        // invisible unless the filter is cleared.
        modelBuilder.Entity<PayrollRun>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PayrollRunLine>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<AttendanceSheet>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<AttendanceSheetLine>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseOrder>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<PurchaseDifferenceLine>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // === INVENTORY MODULE ===
        modelBuilder.Entity<StockEntry>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // Stock entries, adjustments and transfers are year-scoped, so stock movement queries see
        // only the selected year unless IgnoreQueryFilters is used.
        modelBuilder.Entity<StockAdjustmentEntry>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<StockTransfer>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // === DOCUMENT COUNTERS ===
        modelBuilder.Entity<DocumentCounter>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // === GST COMPLIANCE OUTBOX ===
        modelBuilder.Entity<ObtaVex.Models.GstComplianceOutbox>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // === OPENING BALANCES ===
        modelBuilder.Entity<LedgerOpeningBalance>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // Opening bills sit beside opening balances under the same predicate, so the openings for
        // one year never mix with another's.
        modelBuilder.Entity<LedgerOpeningBill>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        modelBuilder.Entity<ProductOpeningStock>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);

        // This is the last registration. A new year-scoped entity must be added here with the same
        // null-or-equal predicate, or its queries will return rows from every year.
        modelBuilder.Entity<ProductOpeningBatch>().HasQueryFilter(e =>
            _financialYearFilter == null || e.FinancialYearId == _financialYearFilter);
    }
}
