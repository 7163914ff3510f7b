/*
 * Plain settable fields for a purchase invoice header, without validation or change notification.
 */
using System;

namespace ObtaVex.ViewModels
{
    public class PurchaseInvoiceHeader
    {
        public string InvoiceNo { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to local creation time, as does GrnDate, so an unset date is never empty.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        public string GrnNo { get; set; } = string.Empty;
        public DateTime GrnDate { get; set; } = DateTime.Now;
        public int? SeriesId { get; set; }
        public int PartyId { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Remarks { get; set; }
    }
}
