using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Serialized as is to JSON. Property defaults apply when a file lacks a property.
/// </summary>
public class TransactionEntrySettings
{
    /// <summary>Matches <see cref="TransactionEntryScreenRegistry"/> screen keys.</summary>
    public string ScreenKey { get; set; } = string.Empty;

    /// <summary>
    /// Order and contents come from merging the field catalog with the saved entries for registered
    /// screens.
    /// </summary>
    public List<EntryFieldSetting> HeaderFields { get; set; } = [];

    public List<EntryFieldSetting> FooterFields { get; set; } = [];

    /// <summary>Line entry grid columns (Product, Qty, Rate, etc.).</summary>
    public List<EntryFieldSetting> LineColumns { get; set; } = [];

    public bool AutoFullSchemeEnabled { get; set; }

    /// <summary>
    /// When deserialization leaves this unset, it takes the enum's default value.
    /// BuildMergedSettings applies SaveAndNew only when there is no saved object at all.
    /// </summary>
    public TransactionSaveF10Behaviour SaveF10Behaviour { get; set; }

    /// <summary>Sales Return only: prompt to knock off pending credit notes after save.</summary>
    public bool PromptAdjustPendingCreditNotes { get; set; } = true;

    /// <summary>Purchase Return only: prompt to knock off pending debit notes after save.</summary>
    public bool PromptAdjustPendingDebitNotes { get; set; } = true;

    /// <summary>Purchase Return only: prompt to settle challan-origin return claims.</summary>
    public bool PromptSettlePurchaseReturnChallanClaims { get; set; } = true;

    /// <summary>Retail Pharmacy programs only: generate Patient ID automatically.</summary>
    public bool RetailPatientCodeAuto { get; set; } = true;

    /// <summary>Retail Pharmacy programs only: show the recent-patient picker automatically.</summary>
    public bool RetailPatientAutoHelp { get; set; } = true;

    /// <summary>Retail Pharmacy programs only: show the recent-doctor picker.</summary>
    public bool RetailDoctorAutoHelp { get; set; } = true;

    /// <summary>Retail Pharmacy programs only: doctor master ID applied to the quick sale.</summary>
    public int? DefaultRetailDoctorId { get; set; }

    /// <summary>Whether programmable payment split columns are shown on retail invoice screens.</summary>
    public bool RetailPaymentModesEnabled { get; set; }

    /// <summary>Configured retail payment mode columns and ledger mappings.</summary>
    public List<RetailPaymentSlotSetting> RetailPaymentSlots { get; set; } = [];
}
