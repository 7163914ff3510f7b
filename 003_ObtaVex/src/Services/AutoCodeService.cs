/*
 * Produces the next sequential code for each master record type as a prefix followed by a number
 * padded to at least four digits. Each public generator reads the current prefix and start number
 * from ThemeService settings and passes them, with the entity's Code selector, to GenerateCode.
 * Two generators use fixed values instead of settings. GenerateCode scans the stored codes of that
 * entity set in MasterDbContext, keeps the highest numeric suffix found behind the prefix, and
 * returns one more. Nothing is reserved, so repeated calls return the same code until a record
 * using it is saved.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace ObtaVex.Services
{
    public class AutoCodeService
    {
        private readonly MasterDbContext _context;
        private readonly ThemeService _themeService;

        public AutoCodeService(MasterDbContext context, ThemeService themeService)
        {
            _context = context;
            _themeService = themeService;
        }

        public string GenerateMainCompanyCode()
        {
            // Settings are fetched again on every call, so a changed prefix or start number
            // applies to the next code generated without recreating this service.
            var settings = _themeService.GetSettings();
            return GenerateCode<MainCompany>(
                settings.MainCompanyCodePrefix,
                settings.MainCompanyCodeStartFrom,
                c => c.Code);
        }

        public string GenerateCompanyDivisionCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<CompanyDivision>(
                settings.CompanyDivisionCodePrefix,
                settings.CompanyDivisionCodeStartFrom,
                c => c.Code);
        }

        public string GenerateItemGroupCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<ItemGroup>(
                settings.ItemGroupCodePrefix,
                settings.ItemGroupCodeStartFrom,
                c => c.Code);
        }

        public string GenerateItemCategoryCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<ItemCategory>(
                settings.ItemCategoryCodePrefix,
                settings.ItemCategoryCodeStartFrom,
                c => c.Code);
        }

        public string GenerateDrugSaltCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<DrugSalt>(
                settings.DrugSaltCodePrefix,
                settings.DrugSaltCodeStartFrom,
                c => c.Code);
        }

        public string GenerateDrugScheduleCode()
        {
            // Prefix and start are fixed here rather than read from settings, so the first code is
            // DSCH0001, then DSCH0002, and so on.
            return GenerateCode<DrugSchedule>("DSCH", 1, c => c.Code);
        }

        public string GenerateTaxCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Tax>(
                settings.TaxCodePrefix,
                settings.TaxCodeStartFrom,
                c => c.Code);
        }

        public string GenerateHSNCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<HSN>(
                settings.HSNCodePrefix,
                settings.HSNCodeStartFrom,
                c => c.Code);
        }

        public string GenerateProductCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Product>(
                settings.ProductCodePrefix,
                settings.ProductCodeStartFrom,
                c => c.Code);
        }

        public string GeneratePartyCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Party>(
                settings.PartyCodePrefix,
                settings.PartyCodeStartFrom,
                c => c.Code);
        }

        public string GenerateStateCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<State>(
                settings.StateCodePrefix,
                settings.StateCodeStartFrom,
                c => c.Code);
        }

        public string GenerateRootCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Root>(
                settings.RootCodePrefix,
                settings.RootCodeStartFrom,
                c => c.Code);
        }

        public string GenerateCityCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<City>(
                settings.CityCodePrefix,
                settings.CityCodeStartFrom,
                c => c.Code);
        }

        public string GenerateAreaCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Area>(
                settings.AreaCodePrefix,
                settings.AreaCodeStartFrom,
                c => c.Code);
        }

        public string GenerateLedgerAccountGroupCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<LedgerAccountGroup>(
                settings.LedgerAccountGroupCodePrefix,
                settings.LedgerAccountGroupCodeStartFrom,
                c => c.Code);
        }

        public string GenerateLedgerGroupCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<LedgerGroup>(
                settings.LedgerGroupCodePrefix,
                settings.LedgerGroupCodeStartFrom,
                c => c.Code);
        }

        public string GenerateCategoryCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Category>(
                settings.CategoryCodePrefix,
                settings.CategoryCodeStartFrom,
                c => c.Code);
        }

        public string GenerateSalesmanCode()
        {
            var settings = _themeService.GetSettings();
            return GenerateCode<Salesman>(
                settings.SalesmanCodePrefix,
                settings.SalesmanCodeStartFrom,
                c => c.Code);
        }

        public string GenerateDeliveryManCode()
        {
            // Fixed prefix and start, not taken from settings: the first code is DM0001.
            return GenerateCode<DeliveryMan>("DM", 1, c => c.Code);
        }

        public string GenerateLedgerAccountCode()
        {
            var settings = _themeService.GetSettings();
            // This scans the Party set, the same set GeneratePartyCode scans, but with the
            // ledger-account prefix and start. Only Party codes beginning with that prefix affect
            // the number, so the two sequences stay apart as long as neither prefix is a leading
            // part of the other.
            return GenerateCode<Party>(
                settings.LedgerAccountCodePrefix,
                settings.LedgerAccountCodeStartFrom,
                c => c.Code);
        }

        /// <summary>
        /// Derives the next code from codes already stored for T. Codes that are null, lack the
        /// prefix or have a non-numeric remainder are ignored. Example: prefix PRD, startFrom 1,
        /// stored PRD0001, prd0007 and PRDX give maxNumber 7 and the result PRD0008.
        /// </summary>
        private string GenerateCode<T>(string prefix, int startFrom, Func<T, string> codeSelector) where T : class
        {
            try
            {
                // Because codeSelector is a Func rather than an Expression, Select binds to LINQ
                // to Objects, so every entity of T is loaded and the code is picked out in memory.
                var existingCodes = _context.Set<T>()
                    .Select(codeSelector)
                    .ToList();

                // Starting one below startFrom means an empty table yields exactly startFrom, and
                // stored numbers below it are ignored. For example, with startFrom 100 and only
                // PRD0005 stored, the result is PRD0100.
                var maxNumber = startFrom - 1;

                foreach (var code in existingCodes)
                {
                    // The comparison ignores case, so prd0012 counts toward a PRD prefix. With an
                    // empty prefix every code matches and the whole code must parse as a number.
                    if (code != null && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // int.TryParse rejects suffixes such as "0003A" and values beyond int
                        // range, so those codes do not move the maximum.
                        if (int.TryParse(code.Substring(prefix.Length), out int number))
                        {
                            if (number > maxNumber)
                                maxNumber = number;
                        }
                    }
                }

                // D4 pads to at least four digits and never truncates: a maximum of 41 gives
                // PRD0042, and 12345 gives PRD12346.
                return $"{prefix}{(maxNumber + 1):D4}";
            }
            catch
            {
                // On any failure, such as a database error, the fallback ignores existing codes
                // and returns prefix plus startFrom, for example PRD0001.
                return $"{prefix}{startFrom:D4}";
            }
        }

    }
}
