using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// Records a user's key actions for the activity audit board. One row per event.
    /// </summary>
    public class UserActivityLog
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so Username is stored on each row as well, which keeps a readable name when
        /// UserId is null.
        /// </summary>
        public int? UserId { get; set; }

        [Required, MaxLength(50)]
        public string Username { get; set; } = string.Empty;

        [MaxLength(80)]
        public string? EntityType { get; set; }

        public int? EntityId { get; set; }

        /// <summary>Document number of the voucher the activity refers to.</summary>
        [MaxLength(50)]
        public string? DocumentNo { get; set; }

        /// <summary>Readable description of the activity.</summary>
        [MaxLength(500)]
        public string? Description { get; set; }

        [Required, MaxLength(30)]
        public string Action { get; set; } = string.Empty;

        public int? FinancialYearId { get; set; }

        /// <summary>
        /// The year name is copied onto the row next to its id.
        /// </summary>
        [MaxLength(80)]
        public string? FinancialYearName { get; set; }

        [MaxLength(100)]
        public string? MachineName { get; set; }

        /// <summary>
        /// Set to local time, not UTC, when the object is built, unless it is assigned.
        /// </summary>
        public DateTime OccurredAt { get; set; } = DateTime.Now;
    }
}
