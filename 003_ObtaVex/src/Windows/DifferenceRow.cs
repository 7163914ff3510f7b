/*
 * Holds one purchase invoice line for a difference sheet. Received values are fixed when the row
 * is created, while the billed quantity, free quantity, batch and expiry are edited as text. Every
 * billed edit re-parses the quantities, re-runs PurchaseDifferenceMath.Evaluate and publishes only
 * DifferenceText through PropertyChanged. Evaluate and ToLetterLine reuse the same facts and build
 * a letter line only when a difference is found.
 */
using System;
using System.ComponentModel;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public sealed class DifferenceRow : INotifyPropertyChanged
{
    public int PurchaseInvoiceItemId { get; init; }
    public int ProductId { get; init; }
    public int LineNo { get; init; }
    public string ProductName { get; init; } = "";
    public string Pack { get; init; } = "";
    public decimal ReceivedQty { get; init; }
    public decimal ReceivedFreeQty { get; init; }
    public string ReceivedQtyText => PurchaseDifferenceMath.Qty(ReceivedQty);
    public string ReceivedFreeText => PurchaseDifferenceMath.Qty(ReceivedFreeQty);
    public string PhysicalBatch { get; init; } = "";
    public DateTime? PhysicalExpiry { get; init; }
    public string PhysicalExpiryText => PurchaseDifferenceMath.Expiry(PhysicalExpiry);
    public decimal Rate { get; init; }
    public int? DivisionId { get; init; }
    public string DivisionName { get; init; } = "";
    public string DivisionEmails { get; init; } = "";

    /// <summary>
    /// These hold the last quantity text that parsed. A later edit that fails to parse leaves the
    /// previous value in place, so these values can lag behind the text.
    /// </summary>
    public decimal? ParsedBilledQty { get; private set; }
    public decimal? ParsedBilledFreeQty { get; private set; }

    private string _billedQtyText = "";
    public string BilledQtyText
    {
        get => _billedQtyText;
        set
        {
            // Null is stored as an empty string, so parsing and evaluation always get a string.
            // The setter recomputes DifferenceText but raises no change event for BilledQtyText
            // itself.
            _billedQtyText = value ?? "";
            Refresh();
        }
    }

    private string _billedFreeText = "";
    public string BilledFreeText
    {
        get => _billedFreeText;
        set
        {
            _billedFreeText = value ?? "";
            Refresh();
        }
    }

    private string _billedBatchText = "";
    public string BilledBatchText
    {
        get => _billedBatchText;
        set
        {
            _billedBatchText = value ?? "";
            Refresh();
        }
    }

    private DateTime? _billedExpiry;
    public DateTime? BilledExpiry
    {
        get => _billedExpiry;
        set
        {
            _billedExpiry = value;
            Refresh();
        }
    }

    private string _differenceText = "";
    public string DifferenceText
    {
        get => _differenceText;
        private set
        {
            _differenceText = value;
            // This is the only property the class announces through PropertyChanged, so bound
            // views see each recomputed difference.
            OnChanged(nameof(DifferenceText));
        }
    }

    public static DifferenceRow FromSheet(PurchaseDifferenceSheetLine line)
    {
        var row = new DifferenceRow
        {
            PurchaseInvoiceItemId = line.PurchaseInvoiceItemId,
            ProductId = line.ProductId,
            LineNo = line.LineNo,
            ProductName = line.ProductName,
            Pack = line.Pack,
            ReceivedQty = line.ReceivedQty,
            ReceivedFreeQty = line.ReceivedFreeQty,
            PhysicalBatch = line.PhysicalBatch,
            PhysicalExpiry = line.PhysicalExpiry,
            Rate = line.Rate,
            DivisionId = line.DivisionId,
            DivisionName = line.DivisionName,
            DivisionEmails = line.DivisionEmails
        };
        // The backing fields are set directly, so no Refresh runs for each field; the single
        // Refresh below computes the difference once from all the sheet values. A missing billed
        // quantity starts as empty text.
        row._billedQtyText = line.BilledQty is { } q ? PurchaseDifferenceMath.Qty(q) : "";
        row._billedFreeText = line.BilledFreeQty is { } f ? PurchaseDifferenceMath.Qty(f) : "";
        row._billedBatchText = line.BilledBatch ?? "";
        row._billedExpiry = line.BilledExpiry;
        row.Refresh();
        return row;
    }

    /// <summary>
    /// Stops at the first text that fails and returns that error, and on failure neither parsed
    /// value changes. On success both parsed values are replaced together and error is null.
    /// </summary>
    public bool TryRead(out string? error)
    {
        if (!PurchaseDifferenceMath.TryParseQty(BilledQtyText, out var qty, out error)) return false;
        if (!PurchaseDifferenceMath.TryParseQty(BilledFreeText, out var freeQty, out error)) return false;
        ParsedBilledQty = qty;
        ParsedBilledFreeQty = freeQty;
        error = null;
        return true;
    }

    public PurchaseDifferenceView Evaluate()
    {
        // The result is discarded. If a text fails to parse, the last successfully parsed quantity
        // is evaluated instead.
        TryRead(out _);
        return PurchaseDifferenceMath.Evaluate(new PurchaseDifferenceFacts
        {
            ReceivedQty = ReceivedQty,
            ReceivedFreeQty = ReceivedFreeQty,
            PhysicalBatch = PhysicalBatch,
            PhysicalExpiry = PhysicalExpiry,
            BilledQty = ParsedBilledQty,
            BilledFreeQty = ParsedBilledFreeQty,
            BilledBatch = BilledBatchText,
            BilledExpiry = BilledExpiry,
            Rate = Rate
        });
    }

    public PurchaseDifferenceLetterLine? ToLetterLine()
    {
        var view = Evaluate();
        // A line without a difference gives null, so callers can skip it when building the letter.
        return view.HasDifference
            ? PurchaseDifferenceMath.ToLetterLine(
                ProductName,
                Pack,
                view,
                DivisionId,
                DivisionName,
                DivisionEmails)
            : null;
    }

    private void Refresh()
    {
        // Unlike TryRead, each quantity is updated only when its own text parses. A valid free
        // quantity is therefore kept even while the billed quantity text is invalid.
        if (PurchaseDifferenceMath.TryParseQty(BilledQtyText, out var qty, out _)) ParsedBilledQty = qty;
        if (PurchaseDifferenceMath.TryParseQty(BilledFreeText, out var freeQty, out _)) ParsedBilledFreeQty = freeQty;
        var view = PurchaseDifferenceMath.Evaluate(new PurchaseDifferenceFacts
        {
            ReceivedQty = ReceivedQty,
            ReceivedFreeQty = ReceivedFreeQty,
            PhysicalBatch = PhysicalBatch,
            PhysicalExpiry = PhysicalExpiry,
            BilledQty = ParsedBilledQty,
            BilledFreeQty = ParsedBilledFreeQty,
            BilledBatch = BilledBatchText,
            BilledExpiry = BilledExpiry,
            Rate = Rate
        });
        // Going through the setter raises PropertyChanged even when the text is unchanged.
        DifferenceText = view.DifferenceText;
    }

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
