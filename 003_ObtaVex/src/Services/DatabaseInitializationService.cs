/*
 * Seeds a master database with placeholder and reference rows, and seeds document series for a
 * year. InitializeDefaultRecords checks each master table and adds rows only when it is empty, so
 * a rerun leaves populated tables alone. It saves at several points because later steps read back
 * rows that earlier steps created. It also rewrites a specially ranged "Default FY" row to the
 * current April–March fiscal year, or creates that year when none exists. Errors in the master
 * seed are appended to error.log and rethrown; errors in the year seed are swallowed.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using Npgsql;

namespace ObtaVex.Services;

public static class DatabaseInitializationService
{
    public static void InitializeDefaultRecords(MasterDbContext context)
    {
        try
        {
            // One local timestamp is shared by every CreatedDate set in this run.
            var now = DateTime.Now;

            // Master Data
            if (!context.MainCompanies.Any())
            {
                context.MainCompanies.Add(new MainCompany
                {
                    Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now
                });
            }
            
            // Saves so the DEFAULT main company has an Id before the division lookup below, which
            // queries the database and would not see an unsaved Add.
            context.SaveChanges();

            if (!context.CompanyDivisions.Any())
            {
                // If MainCompanies already held rows but none coded DEFAULT, no division is
                // created.
                var mainCompany = context.MainCompanies.FirstOrDefault(m => m.Code == "DEFAULT");
                if (mainCompany != null)
                {
                    context.CompanyDivisions.Add(new CompanyDivision
                    {
                        Code = "DEFAULT", 
                        MainCompanyId = mainCompany.Id, 
                        Name = "DEFAULT",
                        ShortName = "DEFAULT",
                        IsActive = true, 
                        CreatedDate = now
                    });
                }
            }

            if (!context.ItemGroups.Any())
            {
                context.ItemGroups.Add(new ItemGroup { Code = "DEFAULT", Name = "DEFAULT", IsActive = true });
            }

            if (!context.ItemCategories.Any())
            {
                context.ItemCategories.Add(new ItemCategory { Code = "DEFAULT", Name = "DEFAULT", IsActive = true });
            }

            if (!context.DrugSalts.Any())
            {
                context.DrugSalts.Add(new DrugSalt { Code = "DEFAULT", Name = "DEFAULT", IsActive = true });
            }

            if (!context.Categories.Any())
            {
                context.Categories.Add(new Category { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.Salesmen.Any())
            {
                context.Salesmen.Add(new Salesman { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.DeliveryMen.Any())
            {
                context.DeliveryMen.Add(new DeliveryMan { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.Areas.Any())
            {
                context.Areas.Add(new Area { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.Roots.Any())
            {
                context.Roots.Add(new Root { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.States.Any())
            {
                context.States.AddRange(MasterSeedData.IndianStates(now));
            }

            if (!context.LedgerAccountGroups.Any())
            {
                // Saved first so the groups have database Ids; the tracked rows are then loaded
                // back for LinkAccountGroupParents, and any changes it makes to them are written
                // by the next SaveChanges.
                context.LedgerAccountGroups.AddRange(MasterSeedData.LedgerAccountGroups(now));
                context.SaveChanges();
                MasterSeedData.LinkAccountGroupParents(context.LedgerAccountGroups.ToList());
            }

            if (!context.Transports.Any())
            {
                context.Transports.Add(new Transport { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            if (!context.Taxes.Any())
            {
                // One Tax row is added per entry in the slab table, each carrying its code, name
                // and rate.
                foreach (var (code, name, rate) in MasterSeedData.GstTaxSlabs)
                {
                    context.Taxes.Add(new Tax { Code = code, Name = name, Rate = rate, IsActive = true });
                }
            }

            // Commits the tables above before the CSV loaders run on the same context.
            context.SaveChanges();

            // HSN and city masters from bundled CSV
            MasterSeedLoader.SeedHsnFromCsv(context);
            // This load runs before the emptiness check on Cities below.
            MasterSeedLoader.SeedCitiesFromCsv(context);

            if (!context.MainFirms.Any())
            {
                context.MainFirms.Add(new MainFirm { Code = "DEMO", Name = "DEMO OBTAVEX" });
            }

            if (!context.Cities.Any())
            {
                // Added only when the city CSV load left the table empty.
                context.Cities.Add(new City { Code = "DEFAULT", Name = "DEFAULT", IsActive = true, CreatedDate = now });
            }

            // ✅ --- GLOBAL DEFAULT FINANCIAL YEAR CREATION ---
            // Define a very wide fallback range for the default year
            var wideStart = new DateTime(2000, 1, 1);
            // Only a row matching the name and both exact bounds is repaired; a "Default FY" with
            // any other dates is left as is.
            var wideEnd = new DateTime(2099, 12, 31);

            // Look up the existing wide Default FY to see if it needs any patching
            var defaultFy = context.FinancialYears
                .FirstOrDefault(f => f.Name == "Default FY" && f.StartDate == wideStart && f.EndDate == wideEnd);

            if (defaultFy != null)
            {
                // Get current real-world date to track the current fiscal cycle
                var today = DateTime.Today;
                // Fiscal years run April to March. From January to March of year Y the current
                // year began on 1 April of Y−1; from April onward it began on 1 April of Y.
                var currentFiscalYearStart = today.Month >= 4 ? today.Year : today.Year - 1;
                var currentFiscalYearEnd = currentFiscalYearStart + 1;

                var calculatedStart = new DateTime(currentFiscalYearStart, 4, 1);
                // One year after the start, less a day, gives 31 March of the following year.
                var calculatedEnd = calculatedStart.AddYears(1).AddDays(-1);

                // Repair the wide default year so it covers the current fiscal year
                var fixStartYear = currentFiscalYearStart;
                var fixEndYear = currentFiscalYearEnd;
                
                // The name becomes "startYear-endYear"; a year starting in Y reads "Y-(Y+1)".
                defaultFy.Name = $"{calculatedStart:yyyy}-{calculatedEnd:yyyy}";
                defaultFy.StartDate = calculatedStart;
                defaultFy.EndDate = calculatedEnd;
                defaultFy.StartYear = fixStartYear;
                defaultFy.EndYear = fixEndYear;
                // The end year is cut to its last two digits and zero-padded, so last digits 5
                // give "05".
                defaultFy.DatabaseFileName = $"pharma_{fixStartYear}_{(fixEndYear % 100).ToString("D2")}.db";
                defaultFy.IsActive = true;
            }

            // Create the current fiscal year when no financial year exists yet
            if (!context.FinancialYears.Any())
            {
                // Reached only when the table is empty, which cannot happen after a repair because
                // the repaired row still exists.
                var today = DateTime.Today;
                var currentFiscalYearStart = today.Month >= 4 ? today.Year : today.Year - 1;
                var currentFiscalYearEnd = currentFiscalYearStart + 1;

                var start = new DateTime(currentFiscalYearStart, 4, 1);
                var end = start.AddYears(1).AddDays(-1);
                var fixStartYear = currentFiscalYearStart;
                var fixEndYear = currentFiscalYearEnd;
                var displayName = $"{start:yyyy}-{end:yyyy}";

                context.FinancialYears.Add(new FinancialYear
                {
                    Name = displayName,
                    StartDate = start,
                    EndDate = end,
                    StartYear = fixStartYear,
                    EndYear = fixEndYear,
                    DatabaseFileName = $"pharma_{fixStartYear}_{(fixEndYear % 100).ToString("D2")}.db",
                    IsActive = true
                });
            }

            // Writes the new year or the repaired fields of the tracked Default FY row, together
            // with anything added since the previous save.
            context.SaveChanges();
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, goes into the log entry.
            string exMsg = $"Error initializing default records: {ex.ToString()}";
            try
            {
                // Appends to error.log in the directory DatabaseService reports as the project
                // root. A failure to write the log is ignored, so it cannot replace the original
                // error.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(DatabaseService.GetProjectRootDirectory(), "error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SEED ERROR:\n{exMsg}\n\n");
            }
            catch { }
            // Rethrows with the original stack trace, so the caller still sees the seed failure.
            throw;
        }
    }

    public static void InitializeYearDefaults(YearDbContext context, int financialYearId)
    {
        try
        {
            // Only seed DocumentSeries per-year (if not exists yet for this FY)
            if (!context.DocumentSeries.Any())
            {
                // An empty table receives the full default set in one save; otherwise the context
                // is passed to DocumentSeriesDefaults.EnsureAll instead.
                context.DocumentSeries.AddRange(DocumentSeriesDefaults.CreateAll());
                context.SaveChanges();
            }
            else
            {
                DocumentSeriesDefaults.EnsureAll(context);
            }
        }
        catch (Exception)
        {
            // Swallowed to prevent an FY login crash
        }
    }
}
