using System;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Normalizes legacy prefixed Obtavex imports where NET_TOTAL stored pre-credit net
/// while party ledger uses G_AMOUNT (gross bill).
/// </summary>
public static class SalesInvoiceGrossAmountHelper
{
    /// <summary>Amount to post on the party ledger I-side (gross bill before credit adjustment).</summary>
    public static decimal GetLedgerPartyAmount(SalesInvoice invoice)
        => ResolveGrossBillAmount(invoice);

    /// <summary>
    /// After import, resolves NET_TOTAL from pre-credit net to gross bill
    /// (line amounts remain pre-tax net aggregates).
    /// </summary>
    public static decimal RepairStoredNetTotalIfImportedNet(SalesInvoice invoice)
        => ResolveGrossBillAmount(invoice);

    /// <summary>
    /// Returns true only when the resolved gross differs from stored NetTotal by more than 0.01, so
    /// rounding noise is not rewritten.
    /// </summary>
    public static bool TryGetRepairedNetTotal(SalesInvoice invoice, out decimal repairedGross)
    {
        repairedGross = ResolveGrossBillAmount(invoice);
        return Math.Abs(repairedGross - invoice.NetTotal) > 0.01m;
    }

    private static decimal ResolveGrossBillAmount(SalesInvoice invoice)
    {
        var stored = invoice.NetTotal;
        // With no applied credit note, the stored total is already the gross bill.
        if (invoice.AppliedCreditNoteAmount <= 0.01m)
            return stored;

        var applied = invoice.AppliedCreditNoteAmount;
        var lineNet = SumLineNetAmount(invoice);
        var combined = stored + applied;

        // Line totals serve as the reference. The 1.00 tolerance absorbs round-off, e.g. stored
        // 999.60 against lines 1000.00 is kept as stored.
        if (lineNet > 0.01m)
        {
            // Already gross — stored matches line net.
            if (Math.Abs(stored - lineNet) <= 1.0m) return stored;

            // Import bug: line gross + applied credit on top of stored pre-credit net.
            if (Math.Abs(combined - lineNet) <= 1.0m)
                return lineNet;
        }

        // Stored is trusted when it exceeds the credit, e.g. stored 800 with credit 200 stays 800;
        // otherwise stored+applied is returned.
        if (stored > applied + 0.01m)
            return stored;

        // Grid adds applied credit to NET_TOTAL after line save — treat stored as pre-credit net.
        return combined;
    }

    private static decimal SumLineNetAmount(SalesInvoice invoice)
    {
        if (invoice.Items is null || invoice.Items.Count == 0)
            return 0m;
        // Retail line amounts already include tax, while wholesale lines add GSTAmount to reach
        // the bill total.
        return Math.Round(
            invoice.IsRetailSale
                ? invoice.Items.Sum(i => i.Amount)
                : invoice.Items.Sum(i => i.Amount + i.GSTAmount),
            2);
    }
}
