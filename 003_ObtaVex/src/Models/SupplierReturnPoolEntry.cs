/*
 * Holds one pool row of returned stock for a party, optionally linked to a credit note line or a
 * sales return challan line. IssuedQty counts how much of Qty has gone out, and Status uses 0, 1
 * and 2 for open, partial and full.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class SupplierReturnPoolEntry
{
    public int Id { get; set; }
    public int? CreditNoteId { get; set; }
    public int? CreditNoteItemId { get; set; }
    public int? SalesReturnChallanId { get; set; }
    public int? SalesReturnChallanItemId { get; set; }
    public int PartyId { get; set; }
    public int ProductId { get; set; }

    [MaxLength(50)]
    public string BatchNo { get; set; } = string.Empty;

    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal IssuedQty { get; set; }
    public decimal Rate { get; set; }
    public int Status { get; set; } // 0 Open, 1 Partial, 2 Full

    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
