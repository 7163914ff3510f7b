/*
 * Records for dashboard ranking lists: each ranking has a title, description, optional drilldown
 * id and rows, and HasAction is true only when the id is not blank.
 */
namespace ObtaVex.Services
{
    /// <summary>One ranking row. ActionId is an optional drilldown
    /// target (see DashboardMasterStat).</summary>
    public sealed record DashboardRank(string Name, string Value, string ActionId = null)
    {
        public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
    }

    public sealed record DashboardRanking(
        string Title,
        string Description,
        string ActionId,
        System.Collections.Generic.IReadOnlyList<DashboardRank> Rows)
    {
        public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
        public bool IsEmpty => Rows.Count == 0;
    }
}
