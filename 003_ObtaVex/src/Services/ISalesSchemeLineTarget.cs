/*
 * Exposes a sales line to scheme logic. Product, batch, quantity and rate are read-only inputs,
 * while the free, discount, given-scheme, despatch, claim and mode fields are settable outputs.
 * NotifySchemePropertiesChanged is there to call once those fields are set.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

public interface ISalesSchemeLineTarget
{
    int ProductId { get; }
    string BatchNo { get; }
    decimal Qty { get; }
    decimal Rate { get; }
    decimal FreeQty { get; set; }
    decimal Discount3 { get; set; }
    decimal GivenSchemeSaleQty { get; set; }
    decimal GivenSchemeFreeQty { get; set; }
    decimal SchemeDiscountAmount { get; set; }
    decimal ClaimFreeQty { get; set; }
    decimal SchemeDespatchFreeQty { get; set; }
    SchemeApplicationMode SchemeApplicationMode { get; set; }
    bool IsSchemeClaim { get; set; }
    string GivenSchemeDisplay { get; }
    string FreeQtyDisplay { get; set; }

    void NotifySchemePropertiesChanged();
}
