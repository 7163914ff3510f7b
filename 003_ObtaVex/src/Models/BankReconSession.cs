using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// One bank reconciliation of a bank ledger over FromDate..ToDate, with the imported
    /// statement lines and the closing balances by book and by statement.
    /// </summary>
    public class BankReconSession
    {
        public int Id { get; set; }
        public int OurBankLedgerId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalanceBook { get; set; }
        public decimal ClosingBalanceStatement { get; set; }
        [MaxLength(200)] public string? Remark { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }

        public virtual List<BankReconStatementLine> StatementLines { get; set; } = new();
    }

    /// <summary>
    /// A bank statement row, matched to a ledger posting or a cheque once reconciled.
    /// </summary>
    public class BankReconStatementLine
    {
        public int Id { get; set; }
        public int BankReconSessionId { get; set; }
        public DateTime StatementDate { get; set; }
        [MaxLength(50)] public string? ChequeNo { get; set; }
        [MaxLength(500)] public string? Narration { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal? Balance { get; set; }
        public int? MatchedLedgerPostingId { get; set; }
        public int? MatchedChequeInstrumentId { get; set; }
        public bool IsMatched { get; set; }

        public virtual BankReconSession? BankReconSession { get; set; }
    }
}
