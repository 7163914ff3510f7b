using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Numbers are previewed with GetNextNumber and then taken with IncrementCounter in a separate
    /// context, so two users who preview before either saves get the same number.
    /// </summary>
    public class DocumentSeriesService : IDocumentSeriesService
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly object _lock = new object();

        public DocumentSeriesService(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Gets the next document number for a specific document type
        /// </summary>
        public async Task<string> GetNextNumber(DocumentType docType)
        {
            using var context = _databaseManager.GetActiveYearContext();
            
            // Get the first ACTIVE series for this document type
            var series = await context.DocumentSeries
                .AsNoTracking()
                .Where(s => s.IsActive && s.DocumentType == docType)
                .OrderBy(s => s.Id)
                .FirstOrDefaultAsync();

            // If no custom series exists, format with the CURRENT financial year.
            if (series == null)
            {
                // With no active series, every call returns number 1 in the default format, and
                // IncrementCounter does nothing for this type.
                using var masterContext = _databaseManager.GetMasterContext();
                var fyService = new FinancialYearService(masterContext);
                var activeFY = fyService.CurrentYear;
                return DocumentNumberFormatter.FormatDefault(docType, 1, activeFY, 5);
            }

            // Get current financial year
            var activeFYId = await GetActiveFinancialYearIdAsync();

            // Get or create counter
            var counter = await GetOrCreateCounterAsync(context, series, activeFYId);

            // Check if reset is needed
            if (ShouldResetCounter(series.ResetFrequency, counter))
            {
                // StartNumber - 1 makes the next number equal StartNumber; with StartNumber 1 the
                // counter is set to 0 and the preview shows 1.
                counter.LastNumber = series.StartNumber - 1;
                await context.SaveChangesAsync();
            }

            // This only previews: LastNumber is not saved here, so calling it again returns the
            // same number until IncrementCounter runs.
            var nextNumber = counter.LastNumber + 1;

            // Use CURRENT FY year for formatting, not the stored counter FY
            using var fyContext = _databaseManager.GetMasterContext();
            var fyServiceCurrent = new FinancialYearService(fyContext);
            var currentFYForFormat = fyServiceCurrent.CurrentYear;

            // Formats with the master database's current year, which can differ from the year id
            // the counter is stored under.
            return DocumentNumberFormatter.Format(series, nextNumber, currentFYForFormat);
        }

        /// <summary>
        /// Increments the counter for a document type
        /// </summary>
        public async Task IncrementCounter(DocumentType docType)
        {
            using var context = _databaseManager.GetActiveYearContext();
            
            // Get the first ACTIVE series for this document type
            var series = await context.DocumentSeries
                .Where(s => s.IsActive && s.DocumentType == docType)
                .OrderBy(s => s.Id)
                .FirstOrDefaultAsync();

            if (series == null)
            {
                return;
            }

            var activeFYId = await GetActiveFinancialYearIdAsync();
            var counter = await GetOrCreateCounterAsync(context, series, activeFYId);

            // Check if reset is needed
            if (ShouldResetCounter(series.ResetFrequency, counter))
            {
                // On reset the counter holds StartNumber itself, so the number just used is
                // StartNumber and the next preview is StartNumber + 1.
                counter.LastNumber = series.StartNumber;
            }
            else
            {
                counter.LastNumber++;
            }

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Formats a document number according to the series format
        /// </summary>
        public string FormatNumber(string prefix, int number, int padLength, string suffix)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var fyService = new FinancialYearService(masterContext);
            var fyCode = fyService.CurrentYear;

            var series = new DocumentSeries
            {
                Prefix = prefix,
                PadLength = padLength,
                Suffix = suffix
            };

            return DocumentNumberFormatter.Format(series, number, fyCode);
        }

        #region Private Methods

        /// <summary>
        /// Gets or creates a counter record
        /// </summary>
        private async Task<DocumentCounter> GetOrCreateCounterAsync(
            YearDbContext context, 
            DocumentSeries series, 
            int financialYearId)
        {
            // The counter is keyed by series and year id, so the fallback year id 1 shares
            // counters across databases that have no year configured.
            var counter = await context.DocumentCounters
                .FirstOrDefaultAsync(c => c.DocumentSeriesId == series.Id && 
                                          c.FinancialYearId == financialYearId);

            if (counter == null)
            {
                counter = new DocumentCounter
                {
                    DocumentSeriesId = series.Id,
                    FinancialYearId = financialYearId,
                    LastNumber = series.StartNumber - 1
                };

                context.DocumentCounters.Add(counter);
                // Saved at once, so the row exists even when GetNextNumber only previews and never
                // increments.
                await context.SaveChangesAsync();
            }

            return counter;
        }

        /// <summary>
        /// Checks if counter should be reset based on reset frequency
        /// </summary>
        private bool ShouldResetCounter(SeriesResetFrequency frequency, DocumentCounter counter)
        {
            // Every branch returns false, so a counter is never reset within one year database;
            // numbering restarts only because each year has its own database.
            if (frequency == SeriesResetFrequency.Never)
                return false;

            // Counters live in the per-year database (FY = database), so no frequency resets here.
            switch (frequency)
            {
                case SeriesResetFrequency.FinancialYear:
                    return false;

                case SeriesResetFrequency.CalendarYear:
                    return false;

                case SeriesResetFrequency.Month:
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the active financial year ID from master DB
        /// </summary>
        private async Task<int> GetActiveFinancialYearIdAsync()
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var activeFY = await masterContext.FinancialYears
                .AsNoTracking()
                .FirstOrDefaultAsync(fy => fy.IsActive);

            if (activeFY == null)
            {
                // Fallback to the latest financial year
                activeFY = await masterContext.FinancialYears
                    .AsNoTracking()
                    .OrderByDescending(fy => fy.EndDate)
                    .FirstOrDefaultAsync();
            }

            // If there is no active year, the one with the latest EndDate is used; if there are no
            // years at all, id 1 is used.
            return activeFY?.Id ?? 1; // Fallback to 1 if no FY configured
        }

        #endregion
    }
}
