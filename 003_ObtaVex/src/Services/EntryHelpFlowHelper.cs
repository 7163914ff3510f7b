/*
 * After a product pick, queues work at Input priority that clears keyboard focus and opens the
 * batch help. The inline history display is queued separately at Background priority from a
 * finally block, so it is attempted even when showBatchHelp throws, and any exception it raises is
 * swallowed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObtaVex.Services;

public static class EntryHelpFlowHelper
{
    public static void ContinueAfterProductPick(
        Dispatcher dispatcher,
        TransactionEntryInlineHistoryHost? historyHost,
        Action showBatchHelp)
    {
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                Keyboard.ClearFocus();
                showBatchHelp();
            }
            finally
            {
                if (historyHost != null)
                {
                    dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await historyHost.ShowForProductPickAsync().ConfigureAwait(true);
                        }
                        catch
                        {
                        }
                    }), DispatcherPriority.Background);
                }
            }
        }), DispatcherPriority.Input);
    }
}
