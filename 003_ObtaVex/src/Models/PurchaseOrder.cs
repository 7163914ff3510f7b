/*
 * Holds a purchase order: a header with party, optional division filter, optional period range,
 * financial year, optional series, stored totals and a status, plus a list of items. StatusFlag
 * turns Status into a short label and is not stored. Items store fulfilled and pending quantities
 * that this class never derives, so whatever updates fulfilment must set both.
 */
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    /// <summary>
    /// Its header fields match PurchaseInvoice, except that an order adds a status and a suggest
    /// ratio.
    /// </summary>
    public class PurchaseOrder : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }
        public int PartyId { get; set; }

        /// <summary>
        /// A single division id and a string list of ids are both kept; the list is null when no
        /// division is chosen.
        /// </summary>
        public int? CompanyDivisionId { get; set; }
        public string? CompanyDivisionIds { get; set; }

        /// <summary>
        /// Both ends of the period are nullable, so either one can be left open.
        /// </summary>
        public DateTime? PeriodFrom { get; set; }
        public DateTime? PeriodTo { get; set; }

        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }

        [Required, MaxLength(50)]
        public string OrderNo { get; set; } = string.Empty;

        public DateTime OrderDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to 1.5 for new orders; its use lies outside this class.
        /// </summary>
        public decimal SuggestRatio { get; set; } = 1.5m;

        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }

        /// <summary>
        /// Without an explicit value this holds the enum's default member.
        /// </summary>
        public OrderStatus Status { get; set; }

        [NotMapped]
        public string StatusFlag => Status switch
        {
            OrderStatus.PartiallyFulfilled => "Partial",
            OrderStatus.FullyFulfilled => "Full",
            OrderStatus.Cancelled => "Cancel",
            _ => "Open"
        };

        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        // Navigation
        public virtual Party Party { get; set; } = null!;
        public virtual FinancialYear FinancialYear { get; set; } = null!;
        public virtual DocumentSeries? DocumentSeries { get; set; }

        public virtual List<PurchaseOrderItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Same line shape as a purchase invoice item, without FinancialYearId or IsReplacement and
    /// with fulfilment quantities added.
    /// </summary>
    public class PurchaseOrderItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int PurchaseOrderId { get; set; }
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
        [MaxLength(50)]
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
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

        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }
        /// <summary>
        /// Both quantities are plain stored values; nothing here enforces FulfilledQty + PendingQty
        /// = Qty.
        /// </summary>
        public decimal FulfilledQty { get; set; }
        public decimal PendingQty { get; set; }

        // Navigation
        public virtual Product Product { get; set; } = null!;
        public virtual PurchaseOrder PurchaseOrder { get; set; } = null!;
    }
}
