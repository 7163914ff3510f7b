using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    /// <summary>
    /// Numbering series of one document type in a financial year's books (Prefix + zero-padded
    /// number + Suffix). AccountEffect and StockEffect say whether documents in the series post
    /// to the ledger and move stock.
    /// </summary>
    public class DocumentSeries
    {
        public int Id { get; set; }
        public DocumentType DocumentType { get; set; }
        [MaxLength(20)] public string Prefix { get; set; } = string.Empty;
        [MaxLength(20)] public string Suffix { get; set; } = string.Empty;
        public int PadLength { get; set; } = 5;
        public int StartNumber { get; set; } = 1;
        public SeriesResetFrequency ResetFrequency { get; set; } = SeriesResetFrequency.FinancialYear;
        public bool AccountEffect { get; set; } = true;
        public bool StockEffect { get; set; } = true;
        public bool IsRetailSeries { get; set; }
        /// <summary>
        /// Receipt/payment series that settle stock-only bills.
        /// </summary>
        public bool SettlesStockOnlyDocuments { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// A sales or purchase invoice series that moves stock without posting to the ledger.
        /// </summary>
        [NotMapped]
        public bool IsStockOnlyInvoice =>
            (DocumentType == DocumentType.SalesInvoice || DocumentType == DocumentType.PurchaseInvoice)
            && !AccountEffect && StockEffect;
    }

    /// <summary>
    /// Last number issued in a series for a financial year.
    /// </summary>
    public class DocumentCounter : IFinancialYearScoped
    {
        public int Id { get; set; }
        public int DocumentSeriesId { get; set; }
        public int FinancialYearId { get; set; }
        public int LastNumber { get; set; }

        public virtual DocumentSeries? DocumentSeries { get; set; }
    }
}
