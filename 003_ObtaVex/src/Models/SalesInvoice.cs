using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Sales bill header (wholesale or retail). Money totals are stored values; nothing here
    /// recomputes NetTotal from the lines.
    /// </summary>
    public class SalesInvoice : TransactionDocumentHeaderFields, IFinancialYearScoped
    {
        public int Id { get; set; }
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }

        [Required, MaxLength(50)]
        public string InvoiceNo { get; set; } = string.Empty;

        public DateTime InvoiceDate { get; set; } = DateTime.Now;

        [MaxLength(50)] public string? ChallanNo { get; set; }
        public DateTime? ChallanDate { get; set; }
        [MaxLength(50)] public string? OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }

        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        /// <summary>
        /// Credit notes applied to this bill; the per-note rows are in CreditAdjustments.
        /// </summary>
        public decimal AppliedCreditNoteAmount { get; set; }

        /// <summary>
        /// A special sale is never a retail sale.
        /// </summary>
        public bool IsSpecialSale { get; set; }

        /// <summary>
        /// Retail (counter) sale; stored as an integer column.
        /// </summary>
        public bool IsRetailSale { get; set; }
        public int? RetailPatientId { get; set; }
        public int? RetailDoctorId { get; set; }
        [MaxLength(50)] public string? PatientCode { get; set; }
        [MaxLength(150)] public string? PatientName { get; set; }
        [MaxLength(20)] public string? PatientMobile { get; set; }
        [MaxLength(200)] public string? PatientEmail { get; set; }
        [MaxLength(300)] public string? PatientPlace { get; set; }
        [MaxLength(150)] public string? DoctorName { get; set; }

        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        // e-Invoice / e-Way Bill work counters and the last e-Invoice error, kept by ServiceHost.
        public int EInvoiceAttemptCount { get; set; }
        public int EWayBillAttemptCount { get; set; }
        [MaxLength(500)] public string? EInvoiceError { get; set; }

        // Navigation
        public virtual Party Party { get; set; } = null!;
        public virtual Salesman? Salesman { get; set; }
        public virtual FinancialYear FinancialYear { get; set; } = null!;
        public virtual DocumentSeries? DocumentSeries { get; set; }

        public virtual List<SalesInvoiceItem> Items { get; set; } = new();
        public virtual List<SalesInvoiceLevyLine> LevyLines { get; set; } = new();
        public virtual List<SalesInvoiceCreditAdjustment> CreditAdjustments { get; set; } = new();
        public virtual List<SalesInvoicePaymentLine> PaymentLines { get; set; } = new();

        // List display values, filled after loading; not stored.
        [NotMapped] public string Settled { get; set; } = "No";
        [NotMapped] public decimal Pay1 { get; set; }
        [NotMapped] public decimal Pay2 { get; set; }
        [NotMapped] public decimal Pay3 { get; set; }
        [NotMapped] public decimal Pay4 { get; set; }
        [NotMapped] public decimal Pay5 { get; set; }
        [NotMapped] public decimal RetailPendingAmount { get; set; }
        [NotMapped] public bool HasRetailPendingPayment { get; set; }
    }

    /// <summary>
    /// Sales bill line. Scoped to a year through its own FinancialYearId, which must match the
    /// invoice's.
    /// </summary>
    public class SalesInvoiceItem : TransactionLineItemFields, IFinancialYearScoped
    {
        public int Id { get; set; }
        public int SalesInvoiceId { get; set; }
        public int ProductId { get; set; }
        public int FinancialYearId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTRate { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal Amount { get; set; }

        [MaxLength(50)] public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal EffectivePurchaseRate { get; set; }
        public decimal NetPurchaseRate { get; set; }
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }

        // Navigation
        public virtual Product Product { get; set; } = null!;
        public virtual SalesInvoice SalesInvoice { get; set; } = null!;
    }

    /// <summary>
    /// Footer levy (freight, cess, ...) charged on a sales bill, copied from its LevyType.
    /// </summary>
    public class SalesInvoiceLevyLine
    {
        public int Id { get; set; }
        public int SalesInvoiceId { get; set; }
        public int FinancialYearId { get; set; }
        public int LevyTypeId { get; set; }
        [MaxLength(20)] public string LevyCode { get; set; } = string.Empty;
        [MaxLength(100)] public string LevyName { get; set; } = string.Empty;
        public LevyEffect Effect { get; set; }
        public LevySign Sign { get; set; }
        public LevyCalculationMode CalculationMode { get; set; }
        public decimal Amount { get; set; }
        public decimal GstRate { get; set; }
        public decimal GstAmount { get; set; }
        public decimal LineTotal { get; set; }
        public int DisplayOrder { get; set; }

        public virtual SalesInvoice? SalesInvoice { get; set; }
    }

    /// <summary>
    /// One credit note applied against a sales bill, with the part of it used here.
    /// </summary>
    public class SalesInvoiceCreditAdjustment
    {
        public int Id { get; set; }
        public int SalesInvoiceId { get; set; }
        public int CreditNoteId { get; set; }
        [Required, MaxLength(50)] public string CreditNoteNo { get; set; } = string.Empty;
        public DateTime CreditNoteDate { get; set; }
        public decimal AdjustedAmount { get; set; }

        public virtual SalesInvoice? SalesInvoice { get; set; }
    }

    /// <summary>
    /// Retail payment slot of a sales bill (cash, card, UPI, pending ...); slots 0-4 show as
    /// Pay1-Pay5 in lists.
    /// </summary>
    public class SalesInvoicePaymentLine
    {
        public int Id { get; set; }
        public int SalesInvoiceId { get; set; }
        public int FinancialYearId { get; set; }
        public int SlotIndex { get; set; }
        [MaxLength(50)] public string Label { get; set; } = string.Empty;
        public int PartyId { get; set; }
        public decimal Amount { get; set; }
        public bool IsPendingSlot { get; set; }

        public virtual SalesInvoice? SalesInvoice { get; set; }
    }
}
