/*
 * Explicit values 0–2 keep integer casts stable if members are reordered.
 */
namespace ObtaVex.Services.Reporting;

public enum OutstandingFifoSource { Receipt = 0, Payment = 1, CreditNote = 2 }
