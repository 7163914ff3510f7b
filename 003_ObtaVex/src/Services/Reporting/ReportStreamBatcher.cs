/*
 * Reads an async stream of report rows either into an ObservableCollection that is filled on the
 * UI dispatcher in fixed-size batches, or into a plain list with progress reported at intervals.
 * In the collection path, rows collect in a reusable buffer. When the buffer is full, FlushAsync
 * hands a copy of it to the dispatcher and clears it. Progress values are cumulative row counts,
 * sent after each flush and once more for any remainder.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Batches IAsyncEnumerable report rows and flushes to an ObservableCollection on the UI dispatcher.
/// </summary>
public static class ReportStreamBatcher
{
    public const int DefaultBatchSize = 500;

    public static async Task<ObservableCollection<ReportDisplayRow>> LoadIntoCollectionAsync(
        IAsyncEnumerable<ReportDisplayRow> source,
        Dispatcher dispatcher,
        IProgress<int>? progress = null,
        int batchSize = DefaultBatchSize,
        CancellationToken cancellationToken = default)
    {
        var collection = new ObservableCollection<ReportDisplayRow>();
        // Capacity is preset to one batch because the buffer never holds more than batchSize rows
        // before it is flushed.
        var buffer = new List<ReportDisplayRow>(batchSize);
        var total = 0;

        await foreach (var row in source.WithCancellation(cancellationToken))
        {
            buffer.Add(row);
            if (buffer.Count >= batchSize)
            {
                total += buffer.Count;
                // The flush is awaited, so no more rows are read until the UI thread has added the
                // batch; this keeps at most one batch waiting in memory. With 1,200 rows and a
                // batch size of 500, progress reports 500, 1000 and then 1200.
                await FlushAsync(collection, buffer, dispatcher);
                progress?.Report(total);
            }
        }

        // Flushes the final partial batch; an empty source skips it and returns an empty
        // collection.
        if (buffer.Count > 0)
        {
            total += buffer.Count;
            await FlushAsync(collection, buffer, dispatcher);
            progress?.Report(total);
        }

        return collection;
    }

    /// <summary>Stream rows for export without building an ObservableCollection (saves memory on very large reports).</summary>
    public static async Task<List<ReportDisplayRow>> LoadIntoListAsync(
        IAsyncEnumerable<ReportDisplayRow> source,
        IProgress<int>? progress = null,
        int progressBatchSize = 2000,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<ReportDisplayRow>();
        var sinceProgress = 0;

        await foreach (var row in source.WithCancellation(cancellationToken))
        {
            rows.Add(row);
            // sinceProgress holds the count at the last report. With an interval of 2000 and 4500
            // rows, reports go out at 2000 and 4000, then 4500 after the loop; an exact multiple
            // gets no duplicate final report.
            if (rows.Count - sinceProgress >= progressBatchSize)
            {
                sinceProgress = rows.Count;
                progress?.Report(sinceProgress);
            }
        }

        if (rows.Count > sinceProgress)
            progress?.Report(rows.Count);

        return rows;
    }

    private static Task FlushAsync(
        ObservableCollection<ReportDisplayRow> target,
        List<ReportDisplayRow> buffer,
        Dispatcher dispatcher)
    {
        // The copy is needed because the lambda runs later on the dispatcher while the caller goes
        // on refilling the same buffer.
        var batch = buffer.ToArray();
        buffer.Clear();

        return dispatcher.InvokeAsync(() =>
        {
            foreach (var item in batch)
                target.Add(item);
        }).Task;
    }
}
