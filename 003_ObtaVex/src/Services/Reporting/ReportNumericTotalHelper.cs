/*
 * Adds one "Grand Total" row to a report's row list unless one is already present. Lists made only
 * of ReportDisplayRow are checked by row kind, and the total is summed over Data rows alone. Any
 * other list is searched for "Grand Total" text in a few string properties. If none is found, it
 * gets a new instance of its first item's type, with decimal and int properties summed by
 * reflection. SkipSumProperties is shared by both paths and keeps ids, rates, percentages and
 * balances out of the sums.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Appends grand-total rows when missing.
/// </summary>
public static class ReportNumericTotalHelper
{
    /// <summary>
    /// Names are compared ignoring case. In the generic path this set also stops listed int
    /// properties, such as AgeDays or LineNo, from being summed.
    /// </summary>
    private static readonly HashSet<string> SkipSumProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        nameof(ReportDisplayRow.Level),
        nameof(ReportDisplayRow.DocumentId),
        nameof(ReportDisplayRow.PartyId),
        nameof(ReportDisplayRow.CompanyDivisionId),
        nameof(ReportDisplayRow.ProductId),
        "AgeDays",
        "CumulativeAmount",
        "RunningBalance",
        "ProfitPercent",
        "GSTRate",
        "Discount1",
        "LineNo",
        "SrNo",
        "Mrp",
        "SaleRate",
        "SecondaryConversion",
        "TaxRate",
        "DefaultRate",
        "DefaultGstRate",
        "Disc1",
        "Disc2",
        "StartNumber",
        "PadLength",
        "ClosingBalance",
        "OpeningBalance"
    };

    /// <summary>
    /// In the ReportDisplayRow path the result is a new List even when nothing is added. Callers
    /// should use the returned list rather than expect the argument to change.
    /// </summary>
    public static IList AppendGrandTotalIfMissing(IList items)
    {
        if (items is null || items.Count == 0)
        {
            return items;
        }

        var typed = items.Cast<object>();
        // A single item of another type, or a null item, fails this check and sends the whole list
        // down the generic path.
        if (typed.All(item => item is ReportDisplayRow))
        {
            var displayRows = typed.Cast<ReportDisplayRow>().ToList();
            if (displayRows.Any(r => r.RowKind == ReportRowKind.GrandTotal))
            {
                return displayRows;
            }

            // Subtotal and other non-Data rows stay out of the sum so nothing is counted twice. If
            // only such rows exist, no total is added.
            var dataRows = displayRows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
            if (dataRows.Count == 0)
            {
                return displayRows;
            }

            displayRows.Add(BuildReportDisplayGrandTotal(dataRows));
            return displayRows;
        }

        if (HasGrandTotalLabel(items))
        {
            return items;
        }

        var generic = BuildGenericGrandTotal(items);
        if (generic is null)
        {
            return items;
        }

        var list = typed.ToList();
        list.Add(generic);
        return list;
    }

    /// <summary>
    /// Every writable public decimal property not in SkipSumProperties becomes the sum over
    /// dataRows. dataRows must not be empty, because the last row supplies the balance fields.
    /// </summary>
    public static ReportDisplayRow BuildReportDisplayGrandTotal(IReadOnlyList<ReportDisplayRow> dataRows)
    {
        var total = new ReportDisplayRow
        {
            RowKind = ReportRowKind.GrandTotal,
            GroupLabel = "Grand Total",
            PartyName = "Grand Total",
            EntryType = "Grand Total",
            Name = "Grand Total"
        };

        foreach (var prop in typeof(ReportDisplayRow).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanWrite || prop.PropertyType != typeof(decimal) || SkipSumProperties.Contains(prop.Name))
            {
                continue;
            }

            prop.SetValue(total, dataRows.Sum(r => (decimal)(prop.GetValue(r) ?? 0m)));
        }

        // A balance is not additive, so the total carries the last row's running balance and debit
        // side instead of a sum.
        var last = dataRows[^1];
        total.RunningBalance = last.RunningBalance;
        total.BalanceIsDebit = last.BalanceIsDebit;
        // The percent is recomputed from the summed figures. For example, GrossProfit 125 over
        // SaleValue 1000 gives 12.50. A zero sale value gives 0 instead of dividing by zero.
        total.ProfitPercent = total.SaleValue == 0
            ? 0
            : decimal.Round(total.GrossProfit / total.SaleValue * 100, 2, MidpointRounding.AwayFromZero);
        return total;
    }

    /// <summary>
    /// Matches any casing of "Grand Total" anywhere in the value, so "grand total (all)" also
    /// counts.
    /// </summary>
    private static bool HasGrandTotalLabel(IList items)
    {
        foreach (var item in items)
        {
            if (item is null)
            {
                continue;
            }

            foreach (var propName in new[] { "EntryType", "PartyName", "GroupLabel", "ProductName", "Name" })
            {
                var prop = item.GetType().GetProperty(propName);
                if (prop?.PropertyType != typeof(string))
                {
                    continue;
                }

                if (prop.GetValue(item) is string value &&
                    value.Contains("Grand Total", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null, so nothing is appended, when the first item is null or its type cannot be
    /// created. Every item must share the first item's type, because the same PropertyInfo is read
    /// from each one.
    /// </summary>
    private static object? BuildGenericGrandTotal(IList items)
    {
        var first = items[0];
        if (first is null)
        {
            return null;
        }

        var type = first.GetType();
        var totalRow = Activator.CreateInstance(type);
        if (totalRow is null)
        {
            return null;
        }

        SetGrandTotalLabel(totalRow, type);

        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanWrite)
            {
                continue;
            }

            if (prop.PropertyType == typeof(decimal))
            {
                if (SkipSumProperties.Contains(prop.Name))
                {
                    continue;
                }

                var sum = items.Cast<object>().Sum(item =>
                    Convert.ToDecimal(prop.GetValue(item) ?? 0m));
                prop.SetValue(totalRow, sum);
                continue;
            }

            if (prop.PropertyType == typeof(int) && !SkipSumProperties.Contains(prop.Name))
            {
                var sum = items.Cast<object>().Sum(item =>
                    Convert.ToInt32(prop.GetValue(item) ?? 0));
                prop.SetValue(totalRow, sum);
            }
        }

        return totalRow;
    }

    /// <summary>
    /// Only the first writable string property in the listed order gets the label.
    /// </summary>
    private static void SetGrandTotalLabel(object totalRow, Type type)
    {
        foreach (var propName in new[] { "EntryType", "PartyName", "GroupLabel", "ProductName", "Name", "VoucherType" })
        {
            var prop = type.GetProperty(propName);
            if (prop?.PropertyType == typeof(string) && prop.CanWrite)
            {
                prop.SetValue(totalRow, "Grand Total");
                return;
            }
        }
    }
}
