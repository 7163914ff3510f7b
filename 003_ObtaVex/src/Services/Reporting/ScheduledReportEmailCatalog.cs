/*
 * Builds the report list offered for scheduled email. A fixed set of recommended choices is merged
 * into the full report catalog by key, ignoring case. Where keys match, the recommended entry,
 * with its own title and category, replaces the catalog's. Title lookup and the known-key check
 * both query the catalog directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVex.Services.Reporting
{
    /// <summary>
    /// Report choices for the Service Host Auto-email tab.
    /// Reports come from <see cref="ReportCatalogService.GetAll"/>.
    /// </summary>
    public static class ScheduledReportEmailCatalog
    {
        /// <summary>Common outward reports, marked as recommended.</summary>
        public static IReadOnlyList<ReportChoice> GetRecommended() => new[]
        {
            new ReportChoice("StockSalesStatement", "Stock & Sales Statement", "Stock", Recommended: true),
            new ReportChoice("CompanyPartyItemSales", "Company / Division → Party → Product", "Sales", Recommended: true),
            new ReportChoice("CompanyItemPartySales", "Company / Division → Item → Party", "Sales", Recommended: true),
            new ReportChoice("CompanyWiseSales", "Company-wise Sales Summary", "Sales", Recommended: true),
            new ReportChoice("Outstanding", "Outstanding (Receivables)", "Accounts", Recommended: true)
        };

        /// <summary>All catalog reports valid for scheduling.</summary>
        public static IReadOnlyList<ReportChoice> GetAllChoices()
        {
            // Keys are compared ignoring case, and ToDictionary throws if two recommended keys
            // differ only by case.
            var recommended = GetRecommended().ToDictionary(r => r.ReportKey, StringComparer.OrdinalIgnoreCase);
            // Sorting uses the catalog's category and title, so a replaced entry keeps its catalog
            // position. Recommended keys missing from the catalog are dropped.
            return ReportCatalogService.GetAll()
                .OrderBy(kv => kv.Value.Category)
                .ThenBy(kv => kv.Value.Title)
                .Select(kv =>
                {
                    if (recommended.TryGetValue(kv.Key, out var rec))
                        return rec;
                    return new ReportChoice(kv.Key, kv.Value.Title, kv.Value.Category, false);
                })
                .ToList();
        }

        public static string GetTitle(string reportKey)
        {
            if (ReportCatalogService.TryGet(reportKey, out var definition))
                return definition.Title;
            // An unknown key is returned unchanged, so "Foo" yields "Foo".
            return reportKey;
        }

        public static bool IsKnown(string reportKey) =>
            ReportCatalogService.TryGet(reportKey, out _);

        public sealed record ReportChoice(
            string ReportKey,
            string Title,
            string Category,
            bool Recommended);
    }
}
