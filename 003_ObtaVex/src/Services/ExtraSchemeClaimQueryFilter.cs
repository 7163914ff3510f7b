using System.Collections.Generic;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Server-side filter for extra scheme claim listings (SQL applies before LIMIT).
/// </summary>
public sealed class ExtraSchemeClaimQueryFilter
{
    /// <summary>Matches claim's company division (single selection).</summary>
    public int? CompanyDivisionId { get; set; }

    /// <summary>Multi-select filters; empty list = no constraint.</summary>
    public List<int> CompanyDivisionIds { get; set; } = new();

    /// <summary>
    /// Empty list means no party restriction, as with the other multi-select lists.
    /// </summary>
    public List<int> PartyIds { get; set; } = new();

    public List<int> ProductIds { get; set; } = new();

    /// <summary>
    /// Legacy single-product filter from the list. Prefer <see cref="ProductIds"/>.
    /// </summary>
    public int? ProductId { get; set; }

    /// <summary>
    /// Document series selection; the default, All, applies no series limit.
    /// </summary>
    public SeriesDocumentChoice SeriesChoice { get; set; } = SeriesDocumentChoice.All;

    public int? PartyId { get; set; }

    /// <summary>
    /// When set, only claims without an RV link are listed.
    /// </summary>
    public bool UnclaimedOnly { get; set; }

    /// <summary>
    /// When <see cref="UnclaimedOnly"/> is true, include this claim id even if it has an RV link
    /// (so the list keeps the edited document row visible after cash receive).
    /// </summary>
    public int? TreatClaimIdAsUnclaimed { get; set; }
}
