namespace ObtaVex.Services
{
    // ─── group cards on the Dashboard tab ──────────────────────────────────

    public sealed record DashboardSectionData(
        string Title,
        string Subtitle,
        System.Collections.Generic.IReadOnlyList<DashboardMetric> Metrics,
        DashboardRanking Left,
        DashboardRanking Right,
        string Footnote,
        System.DateTime LoadedAt,
        // Curated sub-list of master counts. Optional.
        System.Collections.Generic.IReadOnlyList<DashboardMasterStat> MasterStats = null,
        // Chart panels. Optional.
        System.Collections.Generic.IReadOnlyList<DashboardChart> Charts = null,
        // Flat list of detail rows. Optional.
        System.Collections.Generic.IReadOnlyList<DashboardDetailRow> DetailRows = null,
        string DetailTitle = null,
        bool SupportsPeriodStrip = false)
    {
        /// <summary>
        /// A null list and an empty list both read as "no master stats", so views can test this
        /// flag alone.
        /// </summary>
        public bool HasMasterStats => MasterStats?.Count > 0;
        /// <summary>
        /// The same null-or-empty rule as HasMasterStats, written as a pattern match.
        /// </summary>
        public bool HasCharts => Charts is { Count: > 0 };
        public bool HasDetailRows => DetailRows is { Count: > 0 };
        /// <summary>Heading for the detail rows; DetailTitle defaults to
        /// "Details" when a report doesn't name it.</summary>
        public string DetailHeading => string.IsNullOrWhiteSpace(DetailTitle) ? "Details" : DetailTitle;
    }
}
