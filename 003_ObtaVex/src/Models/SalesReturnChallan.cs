/*
 * Defines a sales return challan header and its lines. The header records a reason and a
 * ChallanStatus. Each line records the returned goods with a disposition, plus how much has been
 * converted and how much is still pending.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Goods returned by a customer on a challan, before a credit note is made from it.
    /// </summary>
    public class SalesReturnChallan : TransactionDocumentHeaderFields, IFinancialYearScoped
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string ChallanNo { get; set; } = string.Empty;

        /// <summary>
        /// ChallanDate and CreatedDate take the local time at construction unless set.
        /// </summary>
        public DateTime ChallanDate { get; set; } = DateTime.Now;
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }
        [MaxLength(500)] public string? Reason { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        public ChallanStatus Status { get; set; }
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public virtual Party? Party { get; set; }
        public virtual Salesman? Salesman { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
        public virtual DocumentSeries? DocumentSeries { get; set; }
        /// <summary>
        /// Items starts empty rather than null.
        /// </summary>
        public virtual List<SalesReturnChallanItem> Items { get; set; } = new();
    }

    /// <summary>
    /// A return line stores only Rate and Mrp, not the purchase rates and four sale rates that a
    /// sales challan line keeps.
    /// </summary>
    public class SalesReturnChallanItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int SalesReturnChallanId { get; set; }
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
        [MaxLength(50)] public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
        /// <summary>
        /// ReturnDisposition is chosen per line, so one return challan can hold lines with
        /// different dispositions.
        /// </summary>
        public SalesReturnDisposition ReturnDisposition { get; set; }
        /// <summary>
        /// ConvertedQty and PendingQty are stored values, not computed from Qty in this class, so
        /// code converting the return must update both.
        /// </summary>
        public decimal ConvertedQty { get; set; }
        public decimal PendingQty { get; set; }

        public virtual Product? Product { get; set; }
        public virtual SalesReturnChallan? SalesReturnChallan { get; set; }
    }
}
