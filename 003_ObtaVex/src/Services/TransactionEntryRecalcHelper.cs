using System.Windows.Threading;

namespace ObtaVex.Services;

/// <summary>
/// Debounces heavy LINQ over transaction lines. Schedule after each line change
/// or levy edit; runs once after typing finishes instead of on every keystroke.
/// </summary>
public sealed class TransactionEntryRecalcHelper
{
    /// <summary>
    /// Each schedule increments the counter. A queued callback runs only if no newer schedule has
    /// happened since, so a burst of edits triggers one follow-up.
    /// </summary>
    private int _generation;

    public void ScheduleHeavyFollowUp(Dispatcher dispatcher, Action heavyFollowUp)
    {
        var generation = ++_generation;
        // Background priority queues the work behind input and rendering, so it waits until typing
        // pauses. The generation check relies on the dispatcher thread being the only one touching
        // _generation.
        dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                if (generation != _generation)
                    return;
                heavyFollowUp();
            }));
    }
}
