/*
 * Holds a supplier bill read from a file as a draft. It keeps the source file's name, hash, MIME
 * type and bytes, the raw extracted text and JSON, the printed supplier details, the amounts as
 * read and as recalculated, and the user and time of each workflow step. Items holds its lines,
 * and the count properties are derived from them on each read. The display strings stay empty
 * unless the loading code fills them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models
{
    /// <summary>
    /// A supplier bill captured from a PDF or photo. It is read into a draft
    /// that is later converted into a real PurchaseInvoice.
    /// </summary>
    public class PurchaseBillImport : IFinancialYearScoped
    {
        public int Id { get; set; }

        [MaxLength(50)]
        public string ImportNo { get; set; } = string.Empty;

        public int FinancialYearId { get; set; }

        [MaxLength(260)]
        public string SourceFileName { get; set; } = string.Empty;

        [MaxLength(64)]
        public string SourceFileHash { get; set; } = string.Empty;

        /// <summary>Original bill document, embedded in the database.</summary>
        [MaxLength(100)]
        public string? SourceMimeType { get; set; }
        /// <summary>
        /// The bill file is kept as raw bytes in the row, and SourceMimeType records its type so it
        /// can be read back.
        /// </summary>
        public byte[]? SourceDocument { get; set; }

        public string? RawExtractedText { get; set; }

        /// <summary>Raw extraction JSON, stored for audit.</summary>
        public string? RawExtractionJson { get; set; }

        public BillType BillType { get; set; } = BillType.Credit;

        [MaxLength(50)]
        public string? ExtractionProvider { get; set; }

        [MaxLength(200)]
        public string? PrintedSupplierName { get; set; }

        [MaxLength(15)]
        public string? PrintedSupplierGstin { get; set; }

        /// <summary>Resolved supplier (auto-matched or picked). Null until resolved.</summary>
        public int? PartyId { get; set; }

        [MaxLength(50)]
        public string? PartyBillNo { get; set; }

        public DateTime? PartyBillDate { get; set; }

        public DateTime? DueDate { get; set; }

        [MaxLength(100)]
        public string? Transport { get; set; }

        [MaxLength(500)]
        public string? Remarks { get; set; }

        /// <summary>
        /// Extracted amounts are the values read from the bill, and the Calculated amounts are a
        /// separate set. DifferenceAmount is stored, not computed here, so it reflects them only
        /// after code sets it.
        /// </summary>
        public decimal ExtractedTaxableAmount { get; set; }
        public decimal ExtractedGstAmount { get; set; }
        public decimal ExtractedCreditNoteAmount { get; set; }
        public decimal ExtractedDebitNoteAmount { get; set; }
        public decimal ExtractedTdsAmount { get; set; }
        public decimal ExtractedRoundOff { get; set; }
        public decimal ExtractedNetAmount { get; set; }

        public decimal CalculatedTaxableAmount { get; set; }
        public decimal CalculatedGstAmount { get; set; }
        public decimal CalculatedNetAmount { get; set; }
        public decimal DifferenceAmount { get; set; }

        public PurchaseBillImportStatus Status { get; set; }

        [MaxLength(100)]
        public string ImportedBy { get; set; } = string.Empty;

        public DateTime ImportedDate { get; set; } = DateTime.Now;

        [MaxLength(100)]
        public string? ReviewedBy { get; set; }

        public DateTime? ReviewedDate { get; set; }

        [MaxLength(100)]
        public string? ClaimedBy { get; set; }
        public DateTime? ClaimedDate { get; set; }

        [MaxLength(100)]
        public string? TransferredBy { get; set; }
        public DateTime? TransferredDate { get; set; }

        public int? PurchaseInvoiceId { get; set; }

        [MaxLength(500)]
        public string? RejectedReason { get; set; }

        /// <summary>
        /// Unlike the other workflow dates, ModifiedDate is not nullable and starts at construction
        /// time.
        /// </summary>
        public DateTime ModifiedDate { get; set; } = DateTime.Now;

        public List<PurchaseBillImportItem> Items { get; set; } = new();

        /// <summary>
        /// Items starts as a list, but the ?? 0 also covers it being set to null.
        /// </summary>
        [NotMapped]
        public int ItemCount => Items?.Count ?? 0;

        /// <summary>
        /// A line counts as mapped only when ProductId holds a value above 0, so 0 counts as
        /// unmapped. For example, lines with ProductId 12, 40, 0, null and null give MappedCount 2
        /// and UnmappedCount 3.
        /// </summary>
        [NotMapped]
        public int MappedCount => Items?.Count(item => item.ProductId.HasValue && item.ProductId.Value > 0) ?? 0;

        [NotMapped]
        public int UnmappedCount => ItemCount - MappedCount;

        // Joined display fields for list UIs (supplier + issued invoice no).
        [NotMapped]
        public string SupplierDisplay { get; set; } = string.Empty;

        [NotMapped]
        public string PurchaseInvoiceNo { get; set; } = string.Empty;
    }
}
