/*
 * Describes one row of a work queue for GST compliance calls: the document and operation it is
 * for, its status and idempotency key, its retry and lease bookkeeping, and the provider's
 * transaction id, last error, request payload and exported file path. As an IFinancialYearScoped
 * row it also carries its FinancialYearId.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// Queued e-invoice / e-way bill operation for one document, retried until it completes.
    /// </summary>
    public class GstComplianceOutbox : IFinancialYearScoped
    {
        public long Id { get; set; }
        public int FinancialYearId { get; set; }
        [Required, MaxLength(30)] public string DocumentType { get; set; } = string.Empty;
        /// <summary>
        /// DocumentId is read together with DocumentType; no navigation property links it to a
        /// table.
        /// </summary>
        public int DocumentId { get; set; }
        [Required, MaxLength(30)] public string Operation { get; set; } = string.Empty;
        [Required, MaxLength(30)] public string Status { get; set; } = string.Empty;
        [Required, MaxLength(100)] public string IdempotencyKey { get; set; } = string.Empty;
        public int AttemptCount { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? NextAttemptUtc { get; set; }
        public DateTime? LockedUntilUtc { get; set; }
        [MaxLength(100)] public string? LockedBy { get; set; }
        public DateTime? CompletedUtc { get; set; }
        [MaxLength(100)] public string? ProviderTransactionId { get; set; }
        [MaxLength(100)] public string? LastErrorCode { get; set; }
        [MaxLength(2000)] public string? LastErrorMessage { get; set; }
        public string? RequestJson { get; set; }
        public string? ExportedFilePath { get; set; }
    }
}
