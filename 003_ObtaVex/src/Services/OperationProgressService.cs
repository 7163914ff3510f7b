/*
 * Runs async work behind a modal progress window that starts the work on load, shows its progress
 * messages and closes when it ends. A failure is rethrown wrapped after the dialog returns, so the
 * returned task is already complete.
 */
using System.Windows;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class OperationProgressService
{
    public static Task RunAsync(Window? owner, string title, Func<IProgress<string>, Task> work)
    {
        var win = new OperationProgressWindow(title, owner);
        // Progress posts to the context it was created on, so SetDetail runs on the UI thread.
        var progress = new Progress<string>(message => win.SetDetail(message));

        Exception? fault = null;

        win.Loaded += async (_, _) =>
        {
            try
            {
                await work(progress);
            }
            catch (Exception ex)
            {
                fault = ex;
            }
            finally
            {
                win.Close();
            }
        };

        // Modal — caller blocks until the work completes.
        win.ShowDialog();

        if (fault != null)
        {
            throw new InvalidOperationException(fault.Message, fault);
        }

        return Task.CompletedTask;
    }
}
