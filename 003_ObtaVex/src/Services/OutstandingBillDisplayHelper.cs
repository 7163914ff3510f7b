using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

/// <summary>
/// Shared age-bucket and running-total rules for bill-wise Outstanding views
/// (Outstanding Bills, Debtors, Creditors). Days run from bill date to today;
/// cumulative resets at party boundaries.
/// </summary>
public static class OutstandingBillDisplayHelper
{
    public static int GetAgeDays(DateTime billDate, DateTime? asOfDate = null) =>
        Math.Max(0, ((asOfDate ?? DateTime.Today).Date - billDate.Date).Days);

    public static string GetAgeBucket(int ageDays)
    {
        // Bucket edges are inclusive: 30 is "0-30", 31 is "31-60", 91 is "90+".
        return ageDays switch
        {
            <= 30 => "0-30",
            <= 60 => "31-60",
            <= 90 => "61-90",
            _ => "90+"
        };
    }

    /// <summary>
    /// Accumulates <paramref name="getPending"/> in list order (resets when
    /// <paramref name="getPartyId"/> changes when supplied).
    /// Caller must pass rows already sorted for their report (date within party for debtors).
    /// </summary>
    public static void ApplyCumulativePending<T>(
        IList<T> rowsInDisplayOrder,
        Func<T, decimal> getPending,
        Action<T, decimal> setCumulative,
        Func<T, int>? getPartyId = null)
    {
        // Starts null so the first row always sets the party and begins from zero.
        int? currentPartyId = default;
        var running = 0m;

        foreach (var row in rowsInDisplayOrder)
        {
            // Without a party selector the total runs across the whole list with no resets.
            if (getPartyId is not null)
            {
                var partyId = getPartyId(row);
                if (currentPartyId != partyId)
                {
                    running = 0;
                    currentPartyId = partyId;
                }
            }

            running += getPending(row);
            setCumulative(row, running);
        }
    }

    /// <summary>
    /// Recomputes subtotal and grand total rows for flat bill lists so Pending
    /// sums match visible children and Bills/Received sum consistently (no sign flip).
    /// </summary>
    public static void FinalizeOutstandingDisplayRows(IList<ReportDisplayRow> displayRows)
    {
        // Lists without data rows are left untouched, totals included.
        if (displayRows.Count == 0)
        {
            return;
        }

        var dataRows = displayRows
            .Where(r => r.RowKind == ReportRowKind.Data)
            .ToList();
        if (dataRows.Count == 0)
        {
            return;
        }

        ReportDisplayRow? previousData = null;
        decimal partyPending = 0;
        decimal partyBill = 0;
        decimal partyPaid = 0;

        foreach (var row in displayRows)
        {
            switch (row.RowKind)
            {
                // A heading starts a new party, dropping amounts left by rows without a closing
                // subtotal.
                case ReportRowKind.GroupHeading:
                    previousData = null;
                    partyPending = 0;
                    partyBill = 0;
                    partyPaid = 0;
                    break;

                case ReportRowKind.Data:
                    partyPending += row.OutstandingAmount;
                    partyBill += row.BillAmount;
                    partyPaid += row.PaidAmount;
                    previousData = row;
                    break;

                case ReportRowKind.SubTotal:
                    row.OutstandingAmount = partyPending;
                    row.BillAmount = partyBill;
                    row.PaidAmount = partyPaid;
                    if (previousData is not null)
                    {
                        // The subtotal copies the last data row's running total; with no data rows
                        // above it keeps its old value.
                        row.CumulativeAmount = previousData.CumulativeAmount;
                    }

                    previousData = null;
                    partyPending = 0;
                    partyBill = 0;
                    partyPaid = 0;
                    break;
            }
        }

        var grandRow = displayRows.LastOrDefault(r => r.RowKind == ReportRowKind.GrandTotal);
        if (grandRow is null)
        {
            return;
        }

        // Grand totals come from all data rows, not subtotals, so rows outside any subtotal still
        // count.
        var grandPending = dataRows.Sum(r => r.OutstandingAmount);
        grandRow.OutstandingAmount = grandPending;
        grandRow.BillAmount = dataRows.Sum(r => r.BillAmount);
        grandRow.PaidAmount = dataRows.Sum(r => r.PaidAmount);
        // Grand cumulative equals the grand pending total, matching a running total never reset.
        grandRow.CumulativeAmount = grandPending;
    }
}
