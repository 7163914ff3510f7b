/*
 * Holds a purchase challan header for a party and financial year, with its lines in Items and an
 * optional document series. Status drives two [NotMapped] display labels, and the totals are
 * stored, not computed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    public class PurchaseChallan : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string ChallanNo { get; set; } = string.Empty;

        public DateTime ChallanDate { get; set; } = DateTime.Now;

        public int PartyId { get; set; }

        public int FinancialYearId { get; set; }

        public int? DocumentSeriesId { get; set; }

        public decimal SubTotal { get; set; }

        public decimal Discount { get; set; }

        public decimal GSTAmount { get; set; }

        public decimal NetTotal { get; set; }

        public ChallanStatus Status { get; set; }

        /// <summary>
        /// PartiallyConverted maps to "Partial" and Converted to "Full", and every other status
        /// falls through to "Open".
        /// </summary>
        [NotMapped]
        public string StatusFlag => Status switch
        {
            ChallanStatus.PartiallyConverted => "Partial",
            ChallanStatus.Converted => "Full",
            _ => "Open"
        };

        /// <summary>
        /// Only a fully converted challan reads "Yes", so a partly converted one still reads "No".
        /// </summary>
        [NotMapped]
        public string Settled => Status == ChallanStatus.Converted ? "Yes" : "No";

        public string? Remarks { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public virtual Party? Party { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
        public virtual DocumentSeries? DocumentSeries { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new challan can take lines without a null check.
        /// </summary>
        public virtual List<PurchaseChallanItem> Items { get; set; } = new();
    }
}
