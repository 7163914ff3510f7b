using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Which of party and item leads a company sales layout.</summary>
public static class CompanySalesLayoutHelper
{
    public static bool IsPartyFirst(CompanySalesLayout layout) =>
        layout is CompanySalesLayout.CompanyPartyItem or CompanySalesLayout.PartyItem;

    public static bool IsItemFirst(CompanySalesLayout layout) =>
        layout is CompanySalesLayout.CompanyItemParty or CompanySalesLayout.ItemParty;
}
