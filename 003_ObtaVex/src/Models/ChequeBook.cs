using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// A range of cheque leaves for one of our bank ledgers; numbers run FirstNumber..LastNumber and
/// print zero-padded to NumberWidth after Prefix.
/// </summary>
public class ChequeBook
{
    public int Id { get; set; }
    public int OurBankLedgerId { get; set; }
    [MaxLength(20)] public string Prefix { get; set; } = string.Empty;
    public long FirstNumber { get; set; }
    public long LastNumber { get; set; }
    public int NumberWidth { get; set; } = 6;
    public bool IsClosed { get; set; }
    [MaxLength(200)] public string? Remark { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
