/*
 * Holds a purchase invoice as stored data: a header with party, financial year, optional document
 * series, invoice, challan and order references and stored totals, plus lists of line items, levy
 * lines and applied credit and debit note adjustments. Each child row points back through
 * PurchaseInvoiceId and a PurchaseInvoice navigation. No totals are computed here; callers fill
 * SubTotal, GSTAmount, NetTotal and the line amounts. Settled is marked NotMapped, so it is not
 * stored and only carries a display value set by code elsewhere.
 */
using ObtaVex.Models.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    public class PurchaseInvoice : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        /// <summary>
        /// A null DocumentSeriesId means the invoice has no series, which is why the DocumentSeries
        /// navigation is nullable too.
        /// </summary>
        public int? DocumentSeriesId { get; set; }

        /// <summary>
        /// The empty-string default keeps the property non-null, but Required rejects an empty
        /// string during DataAnnotations validation, so a real number must be assigned before
        /// validation.
        /// </summary>
        [Required, MaxLength(50)]
        public string InvoiceNo { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to local DateTime.Now when the object is constructed; rows read from storage
        /// replace it with the stored value.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Now;

        [MaxLength(50)]
        public string? ChallanNo { get; set; }

        public DateTime? ChallanDate { get; set; }

        [MaxLength(50)]
        public string? OrderNo { get; set; }

        public DateTime? OrderDate { get; set; }

        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        /// <summary>
        /// These totals sit beside the CreditAdjustments and DebitAdjustments lists, and nothing in
        /// this class recomputes them from those lists.
        /// </summary>
        public decimal AppliedCreditNoteAmount { get; set; }
        public decimal AppliedDebitNoteAmount { get; set; }

        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        // Navigation
        public virtual Party Party { get; set; } = null!;
        /// <summary>
        /// null! only silences nullable warnings; the navigation stays null until it is loaded or
        /// assigned.
        /// </summary>
        public virtual FinancialYear FinancialYear { get; set; } = null!;
        public virtual DocumentSeries? DocumentSeries { get; set; }

        /// <summary>
        /// Starts as "No" on every instance and is never persisted.
        /// </summary>
        [NotMapped]
        public string Settled { get; set; } = "No";

        /// <summary>
        /// The child lists start empty, so rows can be added without null checks.
        /// </summary>
        public virtual List<PurchaseInvoiceItem> Items { get; set; } = new();
        public virtual List<PurchaseInvoiceLevyLine> LevyLines { get; set; } = new();
        public virtual List<PurchaseInvoiceCreditAdjustment> CreditAdjustments { get; set; } = new();
        public virtual List<PurchaseInvoiceDebitAdjustment> DebitAdjustments { get; set; } = new();
    }

    /// <summary>
    /// Carries its own FinancialYearId for IFinancialYearScoped, separate from the header's value.
    /// </summary>
    public class PurchaseInvoiceItem : TransactionLineItemFields, IFinancialYearScoped
    {
        public int Id { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public int ProductId { get; set; }
        public int FinancialYearId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        /// <summary>
        /// True when this row exists only to fulfil an outstanding replacement debit note -
        /// it reflects goods the supplier is giving BACK already credited, so the purchase
        /// ledger is untouched. Unlike a purchase return the "leaving" direction is stock IN,
        /// so this uses a plain inventory-in Batch (BatchId) with no original-purchase
        /// provenance link.
        /// </summary>
        public bool IsReplacement { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        /// <summary>
        /// Discount1 to Discount4 and Discount are stored side by side; no formula joins them in
        /// this class.
        /// </summary>
        public decimal Discount { get; set; }
        public decimal GSTRate { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal Amount { get; set; }

        [MaxLength(50)]
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
        /// <summary>
        /// PurchaseRate is the plain stored rate; the two rates below hold the values after
        /// discounts and after credit notes.
        /// </summary>
        public decimal PurchaseRate { get; set; }

        /// <summary>
        /// PTR per primary unit after committed line and header-level discounts.
        /// Unlike PTS and scheme-adjusted rates, this drives margin/profitability analysis.
        /// </summary>
        public decimal EffectivePurchaseRate { get; set; }

        /// <summary>
        /// Effective landed PTR per primary unit after applicable committed trade margin credit notes.
        /// </summary>
        public decimal NetPurchaseRate { get; set; }

        /// <summary>
        /// Four sale rates are stored on each purchase line together with the purchase rates.
        /// </summary>
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }

        // Navigation
        public virtual Product Product { get; set; } = null!;
        public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;
    }

    /// <summary>
    /// Each row records one credit note applied to the invoice, keeping both its number (required,
    /// at most 50 chars) and its id, plus the amount taken from it.
    /// </summary>
    public class PurchaseInvoiceCreditAdjustment
    {
        public int Id { get; set; }
        public int PurchaseInvoiceId { get; set; }
        [Required, MaxLength(50)]
        public string CreditNoteNo { get; set; } = string.Empty;
        public int CreditNoteId { get; set; }
        public DateTime CreditNoteDate { get; set; }
        public decimal AdjustedAmount { get; set; }
        public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;
    }

    /// <summary>
    /// Mirrors the credit adjustment row for debit notes: number, id, date and the amount applied
    /// to this invoice.
    /// </summary>
    public class PurchaseInvoiceDebitAdjustment
    {
        public int Id { get; set; }
        public int PurchaseInvoiceId { get; set; }
        [Required, MaxLength(50)]
        public string DebitNoteNo { get; set; } = string.Empty;
        public int DebitNoteId { get; set; }
        public DateTime DebitNoteDate { get; set; }
        public decimal AdjustedAmount { get; set; }
        public virtual PurchaseInvoice PurchaseInvoice { get; set; } = null!;
    }
}
