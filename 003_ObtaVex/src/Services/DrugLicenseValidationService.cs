using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    /// <summary>
    /// Pre-save validation service for CDSCO Compliance.
    /// Enforces the buyer drug license requirement for narcotic products during Sales Invoice creation.
    /// </summary>
    public class DrugLicenseValidationService
    {
        private readonly IDatabaseManager _databaseManager;

        public DrugLicenseValidationService(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Validates whether a Sales Invoice can be created for the given party and products.
        /// </summary>
        public async Task<DrugLicenseValidationResult> ValidateSalesInvoice(int partyId, List<int> productIds)
        {
            // Each call opens and disposes its own master context. Ids with no matching product
            // are dropped, so an empty or unmatched list comes back valid with RequiresDrugLicense
            // false.
            using var masterCtx = _databaseManager.GetMasterContext();

            // 1. Get party details — fetch scalars directly, no navigation object needed
            var party = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => new { p.Name, p.DrugLicenseNumber })
                .FirstOrDefaultAsync();

            // An unknown party fails at once, before any product lookup.
            if (party == null)
            {
                return new DrugLicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Party not found.",
                    RequiresDrugLicense = false
                };
            }

            // 2. Check products — pull only the flags we need
            var flags = await masterCtx.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new
                {
                    p.ItemName,
                    p.Narcotic,
                    p.ScheduleH,
                    p.ScheduleH1,
                    p.ScheduleX,
                    p.TbDrug
                })
                .ToListAsync();

            // Build flagged product lists in memory
            var scheduledProducts = new List<string>();
            var narcoticProducts  = new List<string>();
            // Duplicate ids in productIds still yield each product once, because the query filters
            // with Contains.
            foreach (var p in flags)
            {
                if (p.Narcotic)
                    narcoticProducts.Add(p.ItemName);
                // A product can be in both lists, for example a narcotic that is also Schedule X.
                if (p.ScheduleH || p.ScheduleH1 || p.ScheduleX || p.TbDrug)
                    scheduledProducts.Add(p.ItemName);
            }

            // Only narcotic items can block the save. Items that are only Schedule H, H1, X or TB
            // never fail validation, but they still set RequiresDrugLicense on success.
            bool requiresDL       = narcoticProducts.Count > 0;
            // A licence number that is only whitespace counts as missing.
            bool hasDLOnFile      = !string.IsNullOrWhiteSpace(party.DrugLicenseNumber);

            // 3. Validate
            if (requiresDL && !hasDLOnFile)
            {
                // On failure, ScheduledProducts holds the narcotic names rather than the scheduled
                // list, so the caller sees exactly which items caused the block.
                return new DrugLicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Party '{party.Name}' does not have a Drug License on file. " +
                                   $"A valid Drug License is required for narcotic products: {string.Join(", ", narcoticProducts)}",
                    RequiresDrugLicense = true,
                    ScheduledProducts = narcoticProducts
                };
            }

            // Success
            return new DrugLicenseValidationResult
            {
                IsValid = true,
                RequiresDrugLicense = requiresDL || scheduledProducts.Count > 0,
                ScheduledProducts = scheduledProducts
            };
        }

        /// <summary>
        /// Returns the buyer's Drug License Number for printing on the invoice.
        /// Only returns a value if the invoice contains scheduled or narcotic products.
        /// </summary>
        public async Task<string?> GetBuyerDLForInvoice(int partyId, List<int> productIds)
        {
            using var masterCtx = _databaseManager.GetMasterContext();

            // Only return DL if an invoice contains scheduled or narcotic products
            var hasScheduledProducts = await masterCtx.Products
                .AnyAsync(p => productIds.Contains(p.Id) && 
                              (p.ScheduleH || p.ScheduleH1 || p.ScheduleX || p.Narcotic || p.TbDrug));

            // Both the narcotic and the scheduled flags count here. The method also returns null
            // when the party does not exist or has no licence number stored.
            if (!hasScheduledProducts)
            {
                return null;
            }

            // Return the party's DL number for printing
            return await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.DrugLicenseNumber)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Checks if a set of products contains any Narcotic substances.
        /// </summary>
        public async Task<bool> HasNarcoticProducts(List<int> productIds)
        {
            using var masterCtx = _databaseManager.GetMasterContext();
            return await masterCtx.Products
                .AnyAsync(p => productIds.Contains(p.Id) && p.Narcotic);
        }

        /// <summary>
        /// Checks if a set of products contains any Schedule H, H1, X or TB products.
        /// </summary>
        public async Task<bool> HasScheduledProducts(List<int> productIds)
        {
            // Narcotic is not included here, unlike the print check in GetBuyerDLForInvoice.
            using var masterCtx = _databaseManager.GetMasterContext();
            return await masterCtx.Products
                .AnyAsync(p => productIds.Contains(p.Id) && (p.ScheduleH || p.ScheduleH1 || p.ScheduleX || p.TbDrug));
        }
    }
}
