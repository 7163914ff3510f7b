using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Sales return / credit note to a customer. IsSalesReturn marks notes that bring goods back;
    /// LinkedSalesInvoiceId points at the bill it was raised against, when there is one.
    /// </summary>
    public class CreditNote : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string NoteNo { get; set; } = string.Empty;

        public DateTime NoteDate { get; set; } = DateTime.Now;
        public int PartyId { get; set; }
        public int? DocumentSeriesId { get; set; }
        public int? LinkedSalesInvoiceId { get; set; }
        public bool IsSalesReturn { get; set; }
        public bool TaxApplicable { get; set; } = true;

        [MaxLength(500)] public string? Reason { get; set; }

        /// <summary>
        /// Goods value before footer charges; NetAmount is the note's total.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetAmount { get; set; }

        /// <summary>
        /// Retail (counter) return; stored as an integer column.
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

        public virtual Party? Party { get; set; }
        public virtual SalesInvoice? OriginalSalesInvoice { get; set; }
        public virtual List<CreditNoteItem> Items { get; set; } = new();
        public virtual List<CreditNotePaymentLine> PaymentLines { get; set; } = new();

        // List display values, filled after loading; not stored.
        [NotMapped] public string Settled { get; set; } = "No";
        [NotMapped] public decimal Pay1 { get; set; }
        [NotMapped] public decimal Pay2 { get; set; }
        [NotMapped] public decimal Pay3 { get; set; }
        [NotMapped] public decimal Pay4 { get; set; }
        [NotMapped] public decimal Pay5 { get; set; }
        [NotMapped] public bool HasRetailPendingPayment { get; set; }
    }

    public class CreditNoteItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int CreditNoteId { get; set; }
        public int ProductId { get; set; }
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
        public decimal NetAmount { get; set; }
        [MaxLength(50)] public string? BatchNo { get; set; }
        /// <summary>
        /// Expiry as entered (MM/yy); ExpiryDate holds the parsed date.
        /// </summary>
        [MaxLength(10)] public string? Expiry { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
        /// <summary>
        /// Where the returned goods go: back to saleable stock, to the supplier-return pool, or
        /// written off.
        /// </summary>
        public SalesReturnDisposition ReturnDisposition { get; set; }
        public int? SourceSalesInvoiceId { get; set; }
        public int? SourceSalesInvoiceItemId { get; set; }

        public virtual CreditNote? CreditNote { get; set; }
    }

    /// <summary>
    /// Retail refund slot of a credit note, the counterpart of SalesInvoicePaymentLine.
    /// </summary>
    public class CreditNotePaymentLine
    {
        public int Id { get; set; }
        public int CreditNoteId { get; set; }
        public int FinancialYearId { get; set; }
        public int SlotIndex { get; set; }
        [MaxLength(50)] public string Label { get; set; } = string.Empty;
        public int PartyId { get; set; }
        public decimal Amount { get; set; }
        public bool IsPendingSlot { get; set; }

        public virtual CreditNote? CreditNote { get; set; }
    }
}
