/*
 * Runs the document series master screen with range checks on the numbering fields and preset
 * defaults for a new series. It does no lookup for duplicate series.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class DocumentSeriesMasterViewModel : MasterViewModelBase<DocumentSeries>
{
    public DocumentSeriesMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(DocumentSeries item)
    {
        if (item == null)
            return "No item to validate.";

        if (string.IsNullOrWhiteSpace(item.Prefix))
            return "Prefix is required.";

        // Both ends are inclusive, so 1 and 10 pass and 0 or 11 fail.
        if (item.PadLength < 1 || item.PadLength > 10)
            return "Pad Length must be between 1 and 10.";

        // Zero is an accepted start number.
        if (item.StartNumber < 0)
            return "Start Number must be zero or greater.";

        // No earlier step awaits anything, so the success result is wrapped in a completed task.
        return await Task.FromResult<string?>(null);
    }

    /// <summary>
    /// A new series starts as an active sales invoice series with prefix "INV-", padding 5, start
    /// number 1 and a reset every financial year.
    /// </summary>
    protected override DocumentSeries CreateNewItem()
    {
        return new DocumentSeries
        {
            DocumentType = ObtaVex.Models.DocumentType.SalesInvoice,
            Prefix = "INV-",
            PadLength = 5,
            StartNumber = 1,
            ResetFrequency = ObtaVex.Models.SeriesResetFrequency.FinancialYear,
            IsActive = true,
        };
    }
}
