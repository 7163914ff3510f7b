/*
 * Saves every line of a multi receipt or multi payment batch one at a time through
 * ITransactionEngine, after filling each line's missing series, salesman and narrations from the
 * batch header, and returns the saved vouchers in line order.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class MultiVoucherSaveService(ITransactionEngine transactionEngine)
{
    private readonly ITransactionEngine _transactionEngine =
        transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));

    public async Task<IReadOnlyList<ObtaVex.Models.ReceiptVoucher>> SaveReceiptBatchAsync(
        MultiReceiptBatchDto batch)
    {
        if (batch.Lines.Count == 0)
            throw new InvalidOperationException("Add at least one receipt line.");

        var saved = new List<ObtaVex.Models.ReceiptVoucher>();
        foreach (var line in batch.Lines)
        {
            // Writes into the caller's line objects; only null or blank values are replaced, so
            // per-line entries win over batch defaults.
            line.DocumentSeriesId ??= batch.DocumentSeriesId;
            line.SalesmanId ??= batch.SalesmanId;
            if (string.IsNullOrWhiteSpace(line.CashBankNarration))
                line.CashBankNarration = batch.CommonNarration;
            // A non-null PartyNarration is used even when empty; CommonNarration applies only when
            // it is null.
            if (string.IsNullOrWhiteSpace(line.Narration))
                line.Narration = line.PartyNarration ?? batch.CommonNarration;

            // Lines are awaited in sequence; an exception stops the loop with earlier lines
            // already passed to SaveReceipt, and no list is returned. SavePaymentBatchAsync
            // follows the same steps.
            saved.Add(await _transactionEngine.SaveReceipt(line));
        }

        return saved;
    }

    public async Task<IReadOnlyList<ObtaVex.Models.PaymentVoucher>> SavePaymentBatchAsync(
        MultiPaymentBatchDto batch)
    {
        if (batch.Lines.Count == 0)
            throw new InvalidOperationException("Add at least one payment line.");

        var saved = new List<ObtaVex.Models.PaymentVoucher>();
        foreach (var line in batch.Lines)
        {
            line.DocumentSeriesId ??= batch.DocumentSeriesId;
            line.SalesmanId ??= batch.SalesmanId;
            if (string.IsNullOrWhiteSpace(line.CashBankNarration))
                line.CashBankNarration = batch.CommonNarration;
            if (string.IsNullOrWhiteSpace(line.Narration))
                line.Narration = line.PartyNarration ?? batch.CommonNarration;

            saved.Add(await _transactionEngine.SavePayment(line));
        }

        return saved;
    }
}
