using ObtaVex.Services;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Outcome of a bulk maintenance run: counts and one message per row.
/// </summary>
public class BulkOpResult
{

    public int Succeeded { get; private set; }
    public int Skipped { get; private set; }
    public int Failed { get; private set; }
    public List<string> Messages { get; } = new();

    public void Ok(string message)
    {
        Succeeded++;
        Messages.Add(message);
    }

    public void Skip(string message)
    {
        Skipped++;
        Messages.Add(message);
    }

    public void Fail(string message)
    {
        Failed++;
        Messages.Add(message);
    }
}

/// <summary>
/// Rows of one master picked for bulk edit, and which fields to set on them.
/// </summary>
public class BulkMasterEditRequest
{
    public int? AreaId { get; set; }
    public int? CategoryId { get; set; }
    public int? CityId { get; set; }
    public int? CompanyDivisionId { get; set; }
    public int? DeliveryManId { get; set; }
    public int? DrugSaltId { get; set; }
    public int? DrugScheduleId { get; set; }
    public int? HsnId { get; set; }
    public List<int> Ids { get; set; } = new();
    public bool? IsActive { get; set; }
    public int? ItemCategoryId { get; set; }
    public int? ItemGroupId { get; set; }
    public BulkMasterKind Kind { get; set; }
    public int? LedgerAccountGroupId { get; set; }
    public int? RootId { get; set; }
    public int? SalesmanId { get; set; }
    public bool SetAreaId { get; set; }
    public bool SetCategoryId { get; set; }
    public bool SetCityId { get; set; }
    public bool SetCompanyDivisionId { get; set; }
    public bool SetDeliveryManId { get; set; }
    public bool SetDrugSaltId { get; set; }
    public bool SetDrugScheduleId { get; set; }
    public bool SetHsnId { get; set; }
    public bool SetItemCategoryId { get; set; }
    public bool SetItemGroupId { get; set; }
    public bool SetLedgerAccountGroupId { get; set; }
    public bool SetRootId { get; set; }
    public bool SetSalesmanId { get; set; }
    public bool SetStateId { get; set; }
    public bool SetTaxId { get; set; }
    public int? StateId { get; set; }
    public int? TaxId { get; set; }
}

/// <summary>
/// Documents picked for bulk edit, and which header fields to set on them.
/// </summary>
public class BulkTransactionEditRequest
{
    public DateTime? DocumentDate { get; set; }
    public List<int> Ids { get; set; } = new();
    public BulkTransactionKind Kind { get; set; }
    public int? PartyId { get; set; }
    public int? SalesmanId { get; set; }
    public bool SetDocumentDate { get; set; }
    public bool SetPartyId { get; set; }
    public bool SetSalesmanId { get; set; }
}
