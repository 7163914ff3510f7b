/*
 * Base class for master-data list windows that each own one database context for their lifetime.
 * EnsureMasterServices creates that context on demand, together with the selection and auto-code
 * services built on it, and rebuilds all three if the context has been disposed. Derived windows
 * call it before each operation, and the Loaded handler calls it once. Refresh reloads the list,
 * delete is routed to DeleteSelectedAsync, and the context is disposed when the window closes.
 */
using System;
using System.Threading.Tasks;
using ObtaVex.Data;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public abstract class CrudMasterWindowBase : MasterListWindowBase
    {
        protected MasterDbContext? Context { get; private set; }
        protected MasterSelectionService? SelectionService { get; private set; }
        protected AutoCodeService? AutoCodeService { get; private set; }

        protected override bool SupportsPrint => true;
        protected override bool SupportsExport => true;
        protected override bool UseTransactionToolbarDefaults => false;
        protected override bool SupportsListDateFilter => false;

        protected CrudMasterWindowBase()
        {
            Loaded += (_, _) =>
            {
                if (Context == null)
                {
                    EnsureMasterServices();
                }
            };
        }

        protected void EnsureMasterServices()
        {
            // A live context is reused. The services are rebuilt only together with a new context,
            // so all three share one instance.
            if (Context != null && !IsContextDisposed(Context))
            {
                return;
            }

            // Disposing a context that is already disposed has no further effect, so this line
            // also covers the disposed case.
            Context?.Dispose();
            Context = new MasterDbContext(DatabaseService.CreateMasterOptions());
            var themeService = ThemeService;
            SelectionService = new MasterSelectionService(Context, themeService);
            AutoCodeService = new AutoCodeService(Context, themeService);
        }

        protected static bool IsContextDisposed(MasterDbContext? context)
        {
            if (context == null)
            {
                return true;
            }

            // Reading Database throws ObjectDisposedException once the context is disposed. Any
            // other exception is treated as "still usable".
            try
            {
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
            UpdateListStatus("Data refreshed");
        }

        protected override void OnClosed(EventArgs e)
        {
            Context?.Dispose();
            base.OnClosed(e);
        }

        protected T? GetSelectedRow<T>() where T : class
            => GetSelectedItem<T>();

        protected abstract System.Threading.Tasks.Task DeleteSelectedAsync();

        protected override System.Threading.Tasks.Task ExecuteDeleteAsync()
            => DeleteSelectedAsync();

        protected void OpenMasterEdit(string title, System.Windows.UIElement editControl)
            => OpenEntryWindow(title, editControl);
    }
}
