/*
 * Opens master-record add and edit windows by key. Each call creates its own MasterDbContext,
 * builds theme, auto-code and selection helpers on it, constructs the matching edit control and
 * hosts it through MainWindow.CreateChildEditWindow. The context lives as long as the window and
 * is disposed only by a local Finish callback handed to the control, which also raises the
 * caller's onFinished. A save raises onSavedWithId with the id before Finish runs. If a nested
 * help editor was active when the call started, disposal and onFinished wait for application idle.
 * After the window is created, focus returns to the top MDI child unless a nested help owner is
 * active.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    public static class MasterEditLauncher
    {
        /// <summary>
        /// Returns false for null, empty or whitespace keys. Otherwise the key is matched
        /// case-sensitively against the fixed list, so "Party" gives true and "party" gives false.
        /// </summary>
        public static bool Supports(string masterKey) => !string.IsNullOrWhiteSpace(masterKey) && masterKey switch
        {
            "Party" or "State" or "Product" or "Salesman" or "Category" or "DrugSalt" or "RetailPatient" or "LedgerAccount" or "RetailDoctor" or "ItemCategory" or "City" or "Area" or "Root" or "HSN" or "Tax" or "MainCompany" or "LedgerGroup" or "CompanyDivision" or "ItemGroup" or "LedgerAccountGroup" or "StockBatch" => true,
            _ => false
        };

        /// <summary>
        /// Builds a fresh helper set for one editor. A new ThemeService is created and has
        /// LoadSettings called, and the code and selection services are bound to the same edit
        /// context and theme. Everything one control uses therefore shares a single context.
        /// </summary>
        private static (ThemeService theme, AutoCodeService codes, MasterSelectionService selection) CreateServices(MasterDbContext editContext)
        {
            var theme = new ThemeService();
            // The theme is loaded before either dependent service is constructed with it.
            theme.LoadSettings();

            var codes = new AutoCodeService(editContext, theme);
            var selection = new MasterSelectionService(editContext, theme);
            return (theme, codes, selection);
        }

        /// <summary>
        /// Opens an empty editor for masterKey. onFinished runs once when the editor is finished by
        /// any path. onSavedWithId receives the id after a save, before onFinished.
        /// preferredPartyAccountGroupCode is passed only to the Party control; every other key
        /// ignores it.
        /// </summary>
        public static void OpenNew(
            string masterKey,
            Action? onFinished = null,
            Action<int>? onSavedWithId = null,
            string? preferredPartyAccountGroupCode = null)
        {
            // Captured once when the editor opens, not when it closes. If a nested help owner
            // existed at open time, cleanup is later deferred even if that owner is gone by then.
            var nestedHelpEditor = NestedMdiEditorHostWindow.FindActiveHelpOwner() != null;
            // One context per editor window. Once a control has been created, this method's Finish
            // closure is the only place that disposes it.
            var editContext = MasterDbContextFactory.Create();
            // Guards Finish so disposal and onFinished happen at most once. For example, if a
            // control calls its close callback and then a save callback, the first call sets this
            // flag to true and the second returns at once.
            var finished = false;
            void Finish()
            {
                if (finished) return;
                finished = true;
                // Deferred path, taken when a nested help editor was active at open time and
                // MasterSelectionPanel.DeferFocusReclaim is false. Disposal and onFinished are
                // queued at ApplicationIdle, so work already queued on the dispatcher runs before
                // the context is disposed.
                if (nestedHelpEditor && !MasterSelectionPanel.DeferFocusReclaim)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        new Action(() =>
                        {
                            // Dispose failures are swallowed so that onFinished still runs.
                            try { editContext.Dispose(); } catch { }
                            onFinished?.Invoke();
                        }));
                }
                else
                {
                    // Immediate path. The context is disposed before onFinished runs, so the
                    // caller's callback cannot use it.
                    try { editContext.Dispose(); } catch { }
                    onFinished?.Invoke();
                }
            }

            // Save path. The caller sees the saved id first, and then Finish disposes the context
            // and raises onFinished. A caller can therefore record the id before its finish
            // handler runs.
            void NotifySavedWithId(int savedId)
            {
                onSavedWithId?.Invoke(savedId);
                Finish();
            }

            // The helpers are built before the key is checked, so an unsupported key still creates
            // them before the default branch throws.
            var (theme, codes, selection) = CreateServices(editContext);

            // Each case builds a control around the shared editContext with no existing entity.
            // Argument order differs between constructors. Salesman, RetailPatient and
            // RetailDoctor take the saved-id callback before Finish, while the others take Finish
            // before it, so check the constructor when adding a key.
            switch (masterKey)
            {
                case "Party":
                    // Party and Product are built from the context alone, without theme or code
                    // helpers. Party alone also receives the preferred account group code.
                    MainWindow.CreateChildEditWindow(
                        "New Party/Account",
                        new PartyMasterEditControl(null, editContext, false, null, Finish,
                            savedId => NotifySavedWithId(savedId), preferredPartyAccountGroupCode));
                    break;
                case "Product":
                    MainWindow.CreateChildEditWindow(
                        "New Product",
                        new ProductMasterEditControl(null, editContext, false, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                // RetailPatient and RetailDoctor below get the theme but no code helper. Salesman
                // gets both.
                case "Salesman":
                    MainWindow.CreateChildEditWindow(
                        "New Salesman",
                        new SalesmanMasterEditControl(editContext, theme, codes, null, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "RetailPatient":
                    MainWindow.CreateChildEditWindow(
                        "New Retail Patient",
                        new RetailPatientMasterEditControl(editContext, theme, null, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "RetailDoctor":
                    MainWindow.CreateChildEditWindow(
                        "New Retail Doctor",
                        new RetailDoctorMasterEditControl(editContext, theme, null, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "State":
                    MainWindow.CreateChildEditWindow(
                        "New State",
                        new StateMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                // City and CompanyDivision also receive the selection service. The other
                // code-based masters get only theme and codes.
                case "City":
                    MainWindow.CreateChildEditWindow(
                        "New City",
                        new CityMasterEditControl(editContext, theme, codes, selection, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Area":
                    MainWindow.CreateChildEditWindow(
                        "New Area",
                        new AreaMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                // The switch matches the exact string Root, while the title text reads Route.
                case "Root":
                    MainWindow.CreateChildEditWindow(
                        "New Route",
                        new RootMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Category":
                    MainWindow.CreateChildEditWindow(
                        "New Category",
                        new CategoryMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "HSN":
                    MainWindow.CreateChildEditWindow(
                        "New HSN",
                        new HSNMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Tax":
                    MainWindow.CreateChildEditWindow(
                        "New Tax",
                        new TaxMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "MainCompany":
                    MainWindow.CreateChildEditWindow(
                        "New Main Company",
                        new MainCompanyMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "CompanyDivision":
                    MainWindow.CreateChildEditWindow(
                        "New Company Division",
                        new CompanyDivisionMasterEditControl(editContext, theme, codes, selection, null, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "ItemGroup":
                    MainWindow.CreateChildEditWindow(
                        "New Item Group",
                        new ItemGroupMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "ItemCategory":
                    MainWindow.CreateChildEditWindow(
                        "New Item Category",
                        new ItemCategoryMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "DrugSalt":
                    MainWindow.CreateChildEditWindow(
                        "New Drug/Salt",
                        new DrugSaltMasterEditControl(editContext, theme, codes, null, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerAccountGroup":
                    MainWindow.CreateChildEditWindow(
                        "New Ledger Account Head",
                        new LedgerAccountGroupMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerGroup":
                    MainWindow.CreateChildEditWindow(
                        "New Ledger Group",
                        new LedgerGroupMasterEditControl(editContext, theme, codes, null, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerAccount":
                    // LedgerAccount is the only case that pulls extra services from the
                    // application container. GetRequiredService throws if either type is not
                    // registered, and that exception ends this call before any window is created.
                    var ledgerAccountService = AppServiceProvider.Current.GetRequiredService<LedgerAccountService>();
                    var systemLedgerAccountService = AppServiceProvider.Current.GetRequiredService<ISystemLedgerAccountService>();
                    MainWindow.CreateChildEditWindow(
                        "New Ledger Account",
                        new LedgerAccountMasterEditControl(editContext, theme, codes, ledgerAccountService, systemLedgerAccountService, null,
                            null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                default:
                    // No control exists to call Finish here, so the context is disposed before
                    // throwing. onFinished is never raised for an unsupported key.
                    editContext.Dispose();
                    throw new NotSupportedException($"Add is not supported for {masterKey}.");
            }

            // Runs only after a case has created its window. A throw inside the switch skips it.
            ActivateMainWindowMdiChild();
        }

        /// <summary>
        /// After the child edit window is shown, return focus to the top MDI form so help (F1) opens the
        /// correct window. Master opens from inside an editor use <see cref="NestedMdiEditorHostWindow"/> instead.
        /// </summary>
        private static void ActivateMainWindowMdiChild()
        {
            // Evaluated afresh here, after the window was created, rather than reusing the
            // open-time flag. Any active owner makes this method do nothing.
            if (NestedMdiEditorHostWindow.FindActiveHelpOwner() is not null)
            {
                return;
            }

            // Also does nothing when the application's main window is not a MainWindow instance.
            if (System.Windows.Application.Current.MainWindow is not MainWindow main)
            {
                return;
            }

            // With an MDI child open, focus goes to it through MdiNestedEditGuard.FocusEdit. With
            // none open, the main window is only activated.
            var top = main.GetTopMdiChild();
            if (top is not null)
            {
                MdiNestedEditGuard.FocusEdit(top);
            }
            else
            {
                main.Activate();
            }
        }

        /// <summary>
        /// Loads the record with the given id into a new context and opens an editor on it. A
        /// missing id throws InvalidOperationException with a message naming the master, and the
        /// window title carries the record's Code. Callbacks follow the same once-only rules as in
        /// OpenNew.
        /// </summary>
        public static void OpenEdit(
            string masterKey,
            int id,
            Action? onFinished = null,
            Action<int>? onSavedWithId = null)
        {
            // Same open-time capture, once-only flag and deferred or immediate cleanup as in
            // OpenNew. The two copies must be changed together to keep add and edit behaving
            // alike.
            var nestedHelpEditor = NestedMdiEditorHostWindow.FindActiveHelpOwner() != null;
            var editContext = MasterDbContextFactory.Create();
            var finished = false;
            void Finish()
            {
                if (finished) return;
                finished = true;
                if (nestedHelpEditor && !MasterSelectionPanel.DeferFocusReclaim)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        new Action(() =>
                        {
                            try { editContext.Dispose(); } catch { }
                            onFinished?.Invoke();
                        }));
                }
                else
                {
                    try { editContext.Dispose(); } catch { }
                    onFinished?.Invoke();
                }
            }

            void NotifySavedWithId(int savedId)
            {
                onSavedWithId?.Invoke(savedId);
                Finish();
            }

            // The helpers are bound to the same context that loads the entity below, so the
            // control works on the instance that context returned.
            var (theme, codes, selection) = CreateServices(editContext);

            switch (masterKey)
            {
                // Party eagerly loads six related rows with Include, so those navigation
                // properties are filled when the control receives the entity. Without them, the
                // related objects would not be loaded by this query.
                case "Party":
                    var party = editContext.Parties
                        .Include(p => p.State)
                        .Include(p => p.City)
                        .Include(p => p.Area)
                        .Include(p => p.Root)
                        .Include(p => p.LedgerAccountGroup)
                        .Include(p => p.Category)
                        .FirstOrDefault(p => p.Id == id)
                        ?? throw new InvalidOperationException("Party not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Party/Account - {party.Code}", new PartyMasterEditControl(party, editContext, true, Finish, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Product":
                    // Product includes its division, group, category, HSN, tax and drug/salt
                    // links. Add an Include here if the control starts reading another navigation
                    // property.
                    var product = editContext.Products
                        .Include(p => p.CompanyDivision)
                        .Include(p => p.ItemGroup)
                        .Include(p => p.ItemCategory)
                        .Include(p => p.HSN)
                        .Include(p => p.Tax)
                        .Include(p => p.DrugSalt)
                        .FirstOrDefault(p => p.Id == id)
                        ?? throw new InvalidOperationException("Product not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Product - {product.Code}", new ProductMasterEditControl(product, editContext, true, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Salesman":
                    // Single-table masters are read without Include. Only City, CompanyDivision,
                    // LedgerGroup, LedgerAccount, Party and Product load related rows.
                    var salesman = editContext.Salesmen.FirstOrDefault(s => s.Id == id)
                        ?? throw new InvalidOperationException("Salesman not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Salesman - {salesman.Code}",
                        new SalesmanMasterEditControl(editContext, theme, codes, salesman, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "RetailPatient":
                    var retailPatient = editContext.RetailPatients.FirstOrDefault(p => p.Id == id)
                        ?? throw new InvalidOperationException("Retail patient not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Retail Patient - {retailPatient.Code}",
                        new RetailPatientMasterEditControl(editContext, theme, retailPatient, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "RetailDoctor":
                    var retailDoctor = editContext.RetailDoctors.FirstOrDefault(d => d.Id == id)
                        ?? throw new InvalidOperationException("Retail doctor not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Retail Doctor - {retailDoctor.Code}",
                        new RetailDoctorMasterEditControl(editContext, theme, retailDoctor, savedId => NotifySavedWithId(savedId), Finish));
                    break;
                case "State":
                    var state = editContext.States.FirstOrDefault(s => s.Id == id)
                        ?? throw new InvalidOperationException("State not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit State - {state.Code}", new StateMasterEditControl(editContext, theme, codes, state, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "City":
                    // City loads its State so the linked state is present when the editor opens.
                    var city = editContext.Cities.Include(c => c.State).FirstOrDefault(c => c.Id == id)
                        ?? throw new InvalidOperationException("City not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit City - {city.Code}", new CityMasterEditControl(editContext, theme, codes, selection, city, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Area":
                    var area = editContext.Areas.FirstOrDefault(a => a.Id == id)
                        ?? throw new InvalidOperationException("Area not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Area - {area.Code}", new AreaMasterEditControl(editContext, theme, codes, area, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Root":
                    var root = editContext.Roots.FirstOrDefault(r => r.Id == id)
                        ?? throw new InvalidOperationException("Route not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Route - {root.Code}", new RootMasterEditControl(editContext, theme, codes, root, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Category":
                    var category = editContext.Categories.FirstOrDefault(c => c.Id == id)
                        ?? throw new InvalidOperationException("Category not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Category - {category.Code}", new CategoryMasterEditControl(editContext, theme, codes, category, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "HSN":
                    var hsn = editContext.HSNs.FirstOrDefault(h => h.Id == id)
                        ?? throw new InvalidOperationException("HSN not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit HSN - {hsn.Code}", new HSNMasterEditControl(editContext, theme, codes, hsn, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "Tax":
                    var tax = editContext.Taxes.FirstOrDefault(t => t.Id == id)
                        ?? throw new InvalidOperationException("Tax not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Tax - {tax.Code}", new TaxMasterEditControl(editContext, theme, codes, tax, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "MainCompany":
                    var mainCompany = editContext.MainCompanies.FirstOrDefault(c => c.Id == id)
                        ?? throw new InvalidOperationException("Main company not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Main Company - {mainCompany.Code}", new MainCompanyMasterEditControl(editContext, theme, codes, mainCompany, null, Finish, savedId => NotifySavedWithId(savedId)));
                    break;
                case "CompanyDivision":
                    // CompanyDivision loads its MainCompany, and it also receives the selection
                    // service, as in the add case.
                    var companyDivision = editContext.CompanyDivisions
                        .Include(d => d.MainCompany)
                        .FirstOrDefault(d => d.Id == id)
                        ?? throw new InvalidOperationException("Company division not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Company Division - {companyDivision.Code}",
                        new CompanyDivisionMasterEditControl(editContext, theme, codes, selection, companyDivision, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "ItemGroup":
                    var itemGroup = editContext.ItemGroups.FirstOrDefault(w => w.Id == id)
                        ?? throw new InvalidOperationException("Item group not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Item Group - {itemGroup.Code}",
                        new ItemGroupMasterEditControl(editContext, theme, codes, itemGroup, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "ItemCategory":
                    var itemCategory = editContext.ItemCategories.FirstOrDefault(c => c.Id == id)
                        ?? throw new InvalidOperationException("Item category not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Item Category - {itemCategory.Code}",
                        new ItemCategoryMasterEditControl(editContext, theme, codes, itemCategory, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "DrugSalt":
                    var drugSalt = editContext.DrugSalts.FirstOrDefault(d => d.Id == id)
                        ?? throw new InvalidOperationException("Drug/Salt not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Drug/Salt - {drugSalt.Code}",
                        new DrugSaltMasterEditControl(editContext, theme, codes, drugSalt, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerAccountGroup":
                    var accountGroup = editContext.LedgerAccountGroups.FirstOrDefault(g => g.Id == id)
                        ?? throw new InvalidOperationException("Ledger account head not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Ledger Account Head - {accountGroup.Code}",
                        new LedgerAccountGroupMasterEditControl(editContext, theme, codes, accountGroup, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerGroup":
                    // LedgerGroup loads its LedgerAccountGroup, the same link LedgerAccount
                    // includes below.
                    var ledgerGroup = editContext.LedgerGroups
                        .Include(g => g.LedgerAccountGroup)
                        .FirstOrDefault(g => g.Id == id)
                        ?? throw new InvalidOperationException("Ledger group not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Ledger Group - {ledgerGroup.Code}",
                        new LedgerGroupMasterEditControl(editContext, theme, codes, ledgerGroup, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                case "LedgerAccount":
                    // Services are resolved before the lookup, so a missing registration fails
                    // before the database is queried.
                    var ledgerAccountService = AppServiceProvider.Current.GetRequiredService<LedgerAccountService>();
                    var systemLedgerAccountService = AppServiceProvider.Current.GetRequiredService<ISystemLedgerAccountService>();
                    // Ledger accounts are read from the Parties set. The id is therefore a party
                    // id, and the same row can also be opened with the Party key, which loads more
                    // related data. Only LedgerAccountGroup is included here.
                    var ledgerAccount = editContext.Parties
                        .Include(a => a.LedgerAccountGroup)
                        .FirstOrDefault(a => a.Id == id)
                        ?? throw new InvalidOperationException("Ledger account not found.");
                    MainWindow.CreateChildEditWindow(
                        $"Edit Ledger Account - {ledgerAccount.Code}",
                        new LedgerAccountMasterEditControl(editContext, theme, codes, ledgerAccountService,
                            systemLedgerAccountService, ledgerAccount, null, Finish,
                            savedId => NotifySavedWithId(savedId)));
                    break;
                default:
                    // As in OpenNew, the context is disposed before throwing because no control
                    // will call Finish. onFinished is never raised for this key.
                    editContext.Dispose();
                    throw new NotSupportedException($"Edit is not supported for {masterKey}.");
            }

            // Focus handling runs only after a successful case. Lookup failures and unsupported
            // keys leave it skipped.
            ActivateMainWindowMdiChild();
        }
    }
}
