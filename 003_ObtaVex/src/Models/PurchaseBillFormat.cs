using System;
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models
{
    /// <summary>
    /// A supplier bill layout learned from the user, reused to read
    /// future bills from the same supplier/layout. Signature = normalised header text.
    /// One row per distinct layout.
    /// </summary>
    public class PurchaseBillFormat
    {
        /// <summary>
        /// Lookup is by Signature, so two rows sharing a signature would make the match ambiguous.
        /// </summary>
        public int Id { get; set; }

        /// <summary>User-facing name.</summary>
        [MaxLength(120)]
        public string Name { get; set; } = string.Empty;

        /// <summary>Normalised header/title text of a real bill sample (the key).</summary>
        [MaxLength(500)]
        public string Signature { get; set; } = string.Empty;

        /// <summary>The layout as a JSON column map.</summary>
        public string ColumnMapJson { get; set; } = "[]";

        /// <summary>
        /// Only a reference to the supplier the sample came from; the layout is not tied to a
        /// party.
        /// </summary>
        [MaxLength(200)]
        public string? SampleSupplier { get; set; }

        public bool IsActive { get; set; } = true;

        [MaxLength(100)]
        public string CreatedBy { get; set; } = string.Empty;

        /// <summary>
        /// Unlike most models, CreatedDate has no default here and must be set by the caller.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        public DateTime? ModifiedDate { get; set; }

        /// <summary>Last time a bill was read with this layout.</summary>
        public DateTime? LastUsedDate { get; set; }

        /// <summary>Number of bills read with this layout.</summary>
        public int UseCount { get; set; }
    }
}
