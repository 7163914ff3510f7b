namespace ObtaVex.Services.Interfaces;

using ObtaVex.Models;

/// <summary>Post-dated cheques + bank deposit (BRS) orchestration.</summary>
public interface IChequeBankingEngine
{
    /// <summary>
    /// Cheque books with usable number ranges.
    /// </summary>
    Task<IReadOnlyList<ObtaVex.Models.ChequeBook>> ListChequeBooksAsync();

    Task<IReadOnlyList<ChequeBookAvailability>> ListChequeBookAvailabilityAsync();

    /// <summary>
    /// Numbers run from first to last, padded to width digits after prefix.
    /// </summary>
    Task<ObtaVex.Models.ChequeBook> CreateChequeBookAsync(int bankId, string prefix, long first, long last, int width, string? remark);

    /// <summary>
    /// A closed book is taken out of use; pass false to reopen it.
    /// </summary>
    Task SetChequeBookClosedAsync(int bookId, bool closed);

    /// <summary>Create or update an advance (ACE) cheque instrument.</summary>
    Task<ObtaVex.Models.ChequeInstrument> SaveAdvanceChequeAsync(ObtaVex.Models.ChequeInstrument draft, bool isNew);

    /// <summary>Save blank-security cheques after bulk entry.</summary>
    Task<IReadOnlyList<ObtaVex.Models.ChequeInstrument>> SaveSecurityChequesAsync(
        ObtaVex.Models.ChequeInstrument template,
        IReadOnlyList<string> chequeNumbers);

    /// <summary>Call after RV post when PaymentMode is Cheque and cheque data is on the voucher.</summary>
    Task LinkFromReceiptAsync(ObtaVex.Models.ReceiptVoucher voucher);

    /// <summary>
    /// Payment counterpart of LinkFromReceiptAsync.
    /// </summary>
    Task LinkFromPaymentAsync(ObtaVex.Models.PaymentVoucher voucher);

    /// <summary>
    /// Moves a deposited cheque to Cleared; a null date takes a default date.
    /// </summary>
    Task ClearAsync(int instrumentId, DateTime? clearedDate = null);

    Task CancelAsync(int instrumentId, string? reason = null);

    /// <summary>
    /// Marks a cheque Bounced, keeping the reason.
    /// </summary>
    Task BounceAsync(int instrumentId, string? reason = null);

    /// <summary>Present an issued (payment) cheque when due.</summary>
    Task<ObtaVex.Models.ChequeInstrument> PresentIssuedAsync(int instrumentId, DateTime? presentDate = null);

    /// <summary>
    /// Groups received cheques onto one deposit slip for the given bank ledger.
    /// </summary>
    Task<ObtaVex.Models.BankDepositSlip> SaveDepositSlipAsync(
        DateTime slipDate,
        int ourBankLedgerId,
        IReadOnlyList<int> chequeInstrumentIds,
        string? narration = null);

    Task DeleteDepositSlipAsync(int slipId);

    Task<ObtaVex.Models.BankReconSession> SaveReconSessionAsync(ObtaVex.Models.BankReconSession session);

    /// <summary>
    /// Marks ledger postings as matched to the bank statement on the given date.
    /// </summary>
    Task MarkLedgerPostingsReconciledAsync(IReadOnlyList<int> ledgerPostingIds, DateTime reconciledOn);

    /// <summary>Mark given cheques cleared (e.g. from imported statement matches).</summary>
    Task MarkChequesClearedAsync(IReadOnlyList<int> chequeInstrumentIds, DateTime clearedOn);
}
