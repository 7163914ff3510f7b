/*
 * Stores one levy row on a purchase invoice, with the levy's code, name, effect, sign and
 * calculation mode held on the row itself next to its amount, GST rate, GST amount and line total;
 * DisplayOrder gives the row order.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

public class PurchaseInvoiceLevyLine
{
    public int Id { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public int FinancialYearId { get; set; }
    public int LevyTypeId { get; set; }
    public string LevyCode { get; set; } = string.Empty;
    public string LevyName { get; set; } = string.Empty;
    public LevyEffect Effect { get; set; }
    public LevySign Sign { get; set; }
    public LevyCalculationMode CalculationMode { get; set; }
    public decimal Amount { get; set; }
    public decimal GstRate { get; set; }
    public decimal GstAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int DisplayOrder { get; set; }

    public virtual PurchaseInvoice? PurchaseInvoice { get; set; }
}
