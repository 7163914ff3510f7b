using System.Collections.Generic;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting
{
    /// <summary>
    /// A group of data columns that fit on one portrait PDF page.
    /// </summary>
    public sealed class ReportPdfColumnSection
    {
        public int SectionNumber { get; init; }

        /// <summary>
        /// The count is settable after construction because it is known only once every section has
        /// been built.
        /// </summary>
        public int SectionCount { get; set; }

        public IReadOnlyList<ReportColumnOption> Columns { get; init; } = new List<ReportColumnOption>();
    }
}
