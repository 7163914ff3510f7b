/*
 * Plain holder for a sales invoice's header fields, with no validation or change notification.
 * Salesman, challan, order and remarks may stay null.
 */
using ObtaVex.Models;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// Header section of the sales invoice (party, dates, terms, etc.).
    /// </summary>
    public class SalesInvoiceHeader
    {
        public int PartyId { get; set; }
        public int? SalesmanId { get; set; }
        /// <summary>
        /// Set when the object is built, so a new header is dated to the local current time.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        public string? Transport { get; set; }
        public string? ChallanNo { get; set; }
        public DateTime? ChallanDate { get; set; }
        public string? OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        public string? Remarks { get; set; }
        /// <summary>
        /// New headers start as credit bills unless set otherwise.
        /// </summary>
        public BillType BillType { get; set; } = BillType.Credit;
    }
}
