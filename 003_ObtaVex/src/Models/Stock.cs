/*
 * Holds a plain quantity row for one product, with an optional batch number and expiry date and a
 * nullable Product navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models;

public class Stock
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    [MaxLength(50)]
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }

    public DateTime CreatedDate { get; set; } = DateTime.Now;

    public virtual Product? Product { get; set; }
}
