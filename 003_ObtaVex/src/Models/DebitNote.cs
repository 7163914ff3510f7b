using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Purchase return / debit note to a supplier. IsPurchaseReturn marks notes that send goods
    /// back; LinkedPurchaseInvoiceId points at the bill it was raised against, when there is one.
    /// </summary>
    public class DebitNote : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string NoteNo { get; set; } = string.Empty;

        public DateTime NoteDate { get; set; } = DateTime.Now;
        public int PartyId { get; set; }
        public int? DocumentSeriesId { get; set; }
        public int? LinkedPurchaseInvoiceId { get; set; }
        public bool IsPurchaseReturn { get; set; }
        public bool TaxApplicable { get; set; } = true;

        [MaxLength(500)] public string? Reason { get; set; }

        public decimal Amount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetAmount { get; set; }

        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public virtual Party? Party { get; set; }
        public virtual List<DebitNoteItem> Items { get; set; } = new();

        [NotMapped] public string Settled { get; set; } = "No";
    }

    public class DebitNoteItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int DebitNoteId { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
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
        /// <summary>
        /// Where the returned goods come from: a genuine purchase return, the customer
        /// return-to-supplier pool or the self-expiry pool.
        /// </summary>
        public PurchaseReturnSourceDisposition SourceDisposition { get; set; }
        public int? SourceSupplierPoolEntryId { get; set; }
        public int? SourceSelfExpiryPoolEntryId { get; set; }

        public virtual DebitNote? DebitNote { get; set; }
    }
}
