/*
 * Lists the master record kinds used by bulk maintenance. IBulkMaintenanceEngine takes one of
 * these for delete previews, deletes, merge previews and merges.
 */
namespace ObtaVex.Services;

public enum BulkMasterKind
{
        Party,
        Product,
        LedgerAccountGroup,
        LedgerGroup,
        Area,
        City,
        State,
        Root,
        Category,
        Salesman,
        DeliveryMan,
        Transport,
        CompanyDivision,
        MainCompany,
        ItemGroup,
        ItemCategory,
        DrugSalt,
        DrugSchedule,
        HSN,
        Tax,
        RetailPatient,
        RetailDoctor
}
