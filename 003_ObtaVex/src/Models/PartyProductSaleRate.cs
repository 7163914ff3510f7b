/*
 * Per-party price override for one product. It holds a set of sale rates, MRP, purchase and other
 * rates, and two discounts.
 */
using System;

namespace ObtaVex.Models;

public class PartyProductSaleRate
{
    public int Id { get; set; }
    public int PartyId { get; set; }
    public int ProductId { get; set; }
    public decimal SaleRate { get; set; }
    /// <summary>
    /// The several rate columns are stored side by side. This class does not choose one of them or
    /// derive any from the others.
    /// </summary>
    public decimal Ptr { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal Mrp { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal Epr { get; set; }
    public decimal Npr { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    /// <summary>
    /// HasDiscount is a separate flag; it is not computed from Discount1 and Discount2.
    /// </summary>
    public bool HasDiscount { get; set; }
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// Declared non-null with default! to suppress nullable warnings, so both properties hold null
    /// until they are loaded or assigned.
    /// </summary>
    public Party Party { get; set; } = default!;
    public Product Product { get; set; } = default!;
}
