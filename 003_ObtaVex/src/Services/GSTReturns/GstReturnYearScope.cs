/*
 * Hands out year data for one fixed financial year while passing everything else through to the
 * wrapped IDatabaseManager. The "active" year always comes from the FinancialYearInfo given at
 * construction, not from the inner manager, and creating or switching years throws. Year-change
 * subscriptions are accepted and then ignored.
 */
using Microsoft.EntityFrameworkCore;

using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.GSTReturns
{
    /// <summary>Decorator that pins report reads to a specific financial year database.</summary>
    internal sealed class GstReturnYearScope : IDatabaseManager
    {
        private readonly IDatabaseManager _inner;
        private readonly FinancialYearInfo _year;

        public GstReturnYearScope(IDatabaseManager inner, FinancialYearInfo year)
        {
            _inner = inner;
            _year = year;
        }

        public string ConnectionString => _inner.ConnectionString;

        /// <summary>
        /// Reports see the pinned year's id, even if the inner manager's active year is different.
        /// </summary>
        public int ActiveFinancialYearId => _year.FinancialYearId;

        /// <summary>
        /// Builds the context from the pinned year's start and end, so reads stay on that year
        /// whatever the inner manager currently has selected.
        /// </summary>
        public YearDbContext GetActiveYearContext() => _inner.GetYearContext(_year.StartYear, _year.EndYear);

        public MasterDbContext GetMasterContext() => _inner.GetMasterContext();

        public YearDbContext GetYearContext(int start, int end) => _inner.GetYearContext(start, end);

        public YearDbContext GetUnfilteredYearContext() => _inner.GetUnfilteredYearContext();

        public List<FinancialYearInfo> GetAvailableYears() => _inner.GetAvailableYears();

        public void InvalidateYearsCache() => _inner.InvalidateYearsCache();

        public int[] ResolveFinancialYearIds(int back) => _inner.ResolveFinancialYearIds(back);

        public Task<NpgsqlConnection> GetCrossYearConnection(int[] pairs) => _inner.GetCrossYearConnection(pairs);

        /// <summary>
        /// This scope is read-only, so creating or switching years fails with NotSupportedException
        /// instead of changing the shared inner manager.
        /// </summary>
        public Task CreateYearDatabase(int start, int end) => throw new NotSupportedException("Read-only report scope.");

        public Task SwitchActiveYear(int start, int end) => throw new NotSupportedException("Read-only report scope.");

        /// <summary>
        /// Handlers are dropped on add and there is nothing to remove, so subscribers through this
        /// scope are never notified.
        /// </summary>
        public event EventHandler<FinancialYearInfo>? ActiveYearChanged
        {
            add { }
            remove { }
        }
    }
}
