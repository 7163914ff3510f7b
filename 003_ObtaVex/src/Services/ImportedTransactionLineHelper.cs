/*
 * Rebuilds segment discount fields (Discount1 or Discount3) on an imported sales line from its
 * quantity, rate and stored totals, so that a single discount figure ends up in a segment field.
 * The public method picks the case and hands tax-inclusive rates to the retail helper.
 */
using System;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ImportedTransactionLineHelper
{
    public static void RestoreSalesLineDiscountFields(SalesInvoiceItem item, bool ratesIncludeTax = false)
    {
        if (item.Qty <= 0 || item.Rate <= 0)
            return;
        if (item.Discount1 > 0 || item.Discount2 > 0 || item.Discount3 > 0)
            return;

        decimal billed = Math.Round(item.Qty * item.Rate, 2);
        if (billed <= 0)
            return;

        if (ratesIncludeTax)
        {
            RestoreRetailInclusiveDiscountFields(item, billed);
            return;
        }

        // Tax-exclusive case: Amount minus GSTAmount is the net after discount. E.g. Qty 2, Rate
        // 50, Amount 108, GST 18 gives billed 100 and net 90, so with no Discount % the else
        // branch stores 10 in Discount3.
        decimal taxableNet = Math.Round(item.Amount - item.GSTAmount, 2);
        if (taxableNet <= 0 || taxableNet >= billed - .001m)
        {
            if (item.Discount > 0 && item.Discount <= 100m &&
                Math.Abs(Math.Round((billed * (1 - item.Discount / 100m)), 2) - taxableNet) <= .05m)
            {
                item.Discount1 = item.Discount;
                item.Discount = 0;
            }
            return;
        }

        if (item.Discount > 0)
        {
            // POS-style single discount % — store on D3 segment
            item.Discount3 = item.Discount;
            item.Discount = 0;
        }
        else
        {
            item.Discount3 = Math.Round(billed - taxableNet, 2);
        }
    }

    /// <summary>Retail: Amount is tax-inclusive line total; segment discounts are implied by Qty × Rate.</summary>
    private static void RestoreRetailInclusiveDiscountFields(SalesInvoiceItem item, decimal inclusiveGross)
    {
        decimal lineTotal = Math.Round(item.Amount, 2);
        if (lineTotal <= 0)
            return;
        // A line total within 0.05 of Qty × Rate is treated as undiscounted and left as it is.
        if (lineTotal >= inclusiveGross - .05m)
            return;

        decimal discountAmount = Math.Round(inclusiveGross - lineTotal, 2);
        item.Discount3 = discountAmount;
        if (item.Discount > 0)
            item.Discount = 0;
    }
}
