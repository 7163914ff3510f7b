using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// Part of a receipt or payment set against one bill of a party (bill-to-bill settlement).
    /// BillPartyId is the party whose bill it is.
    /// </summary>
    public class BillAllocation
    {
        public int Id { get; set; }
        public int PartyId { get; set; }
        public int BillPartyId { get; set; }
        [Required, MaxLength(50)] public string BillNumber { get; set; } = string.Empty;
        public DateTime BillDate { get; set; }
        public decimal AllocatedAmount { get; set; }
        public int? ReceiptVoucherId { get; set; }
        public int? PaymentVoucherId { get; set; }

        public virtual ReceiptVoucher? ReceiptVoucher { get; set; }
        public virtual PaymentVoucher? PaymentVoucher { get; set; }
    }
}
