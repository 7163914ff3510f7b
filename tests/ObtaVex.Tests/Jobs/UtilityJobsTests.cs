using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using ClosedXML.Excel;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Tally;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Utilities and session (jobs.md, part 003).</summary>
[Collection("PostgreSQL")]
public sealed class UtilityJobsTests
{
    private readonly IServiceProvider _services;
    private readonly BootstrappedDatabase _database;

    public UtilityJobsTests(BootstrappedDatabase database)
    {
        _database = database;
        _services = database.Services;
    }

    // Jobs: TallyExport (masters and vouchers XML hold the saved party and invoice: two vouchers more).
    [Fact]
    public async Task TallyExport_FollowsTheSavedDocuments()
    {
        await JobServices.SignInAsync(_services);
        var options = new TallyExportOptions
        {
            FromDate = DateTime.Today, ToDate = DateTime.Today, CompanyName = "Jobs Test Pharma",
            IncludeMasters = true, IncludeVouchers = true,
        };
        var tallyExport = new TallyExportService(_services.GetRequiredService<IDatabaseManager>());
        var before = (await tallyExport.BuildAsync(options)).VoucherCount;
        var (_, _, invoice) = await SaleAsync("U1");

        var tally = await tallyExport.BuildAsync(options);
        Assert.Contains("Customer U1", tally.MastersXml);
        Assert.Contains(invoice.InvoiceNo, tally.VouchersXml);
        Assert.Equal(before + 2, tally.VoucherCount);
    }

    // Jobs: UserManagement (create, delete), Login (right password signs in, wrong password and a
    // deleted user are refused).
    [Fact]
    public async Task UserManagementAndLogin_CreateSignInRefuseDelete()
    {
        await JobServices.SignInAsync(_services); // seeds the built-in users first, as App does
        var users = _services.GetRequiredService<IUserManagementService>();
        var auth = _services.GetRequiredService<IUserAuthenticationService>();
        var clerk = await users.CreateUserAsync("jt_clerk", "Clerk#2026", "", "Jobs Test Clerk", 3);

        var signedIn = await auth.AuthenticateAsync("jt_clerk", "Clerk#2026");
        Assert.True(signedIn.Success, signedIn.Message);
        Assert.Equal(clerk.Id, signedIn.User.Id);
        Assert.False((await auth.AuthenticateAsync("jt_clerk", "wrong")).Success);

        await users.DeleteUserAsync(clerk.Id);
        Assert.False((await users.GetUserByIdAsync(clerk.Id)).IsActive);
        Assert.False((await auth.AuthenticateAsync("jt_clerk", "Clerk#2026")).Success);
    }

    // Jobs: RepostSalesLedgerPostings (an invoice whose postings were lost is posted again; the purchase and
    // the sale are two vouchers more to repost), RecalculateStock and RebuildStockAndBalances (wrong batch stock
    // and party balance are rebuilt from the documents), RecalculateAccountBalances (the customer's closing
    // balance is the invoice total again).
    [Fact]
    public async Task RepostAndRebuild_RestoreLostPostingsStockAndBalances()
    {
        await JobServices.SignInAsync(_services);
        var accounting = _services.GetRequiredService<IAccountingEngine>();
        var reposted = await accounting.RepostAllInvoiceLedgerPostingsAsync();
        var (customer, product, invoice) = await SaleAsync("U3");
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
            await year.LedgerPostings.Where(p => p.VoucherNo == invoice.InvoiceNo).ExecuteDeleteAsync();

        Assert.Equal(reposted + 2, await accounting.RepostAllInvoiceLedgerPostingsAsync());
        var postings = await EntryJobsTests.PostingsAsync(invoice.InvoiceNo);
        Assert.Equal(invoice.NetTotal, postings.Where(p => p.PartyId == customer).Sum(p => p.DebitAmount));

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
            await year.StockBatches.Where(b => b.ProductId == product).ExecuteUpdateAsync(s => s.SetProperty(b => b.ClosingQty, 999m));
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.ClosingBalance, 0m));
        await _services.GetRequiredService<IStockEngine>().RecalculateAllStock(); // as the menu runs it: stock, then balances
        await accounting.RecalculateAllPartyBalances();

        Assert.Equal(18m, (await EntryJobsTests.BatchAsync(product, "U3")).ClosingQty);
        await using var check = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.Equal(invoice.NetTotal, (await check.Parties.AsNoTracking().SingleAsync(p => p.Id == customer)).ClosingBalance);
    }

    // Jobs: OutstandingRefresh (the customer's pending bill matches the account due; a refresh with no
    // group or account is refused).
    [Fact]
    public async Task OutstandingRefresh_PendingBillMatchesTheAccount()
    {
        await JobServices.SignInAsync(_services);
        var (customer, _, invoice) = await SaleAsync("U4");
        var refresh = new OutstandingRefreshService(_services.GetRequiredService<IDatabaseManager>(),
            _services.GetRequiredService<IReportQueryService>()); // as OutstandingRefreshWindow builds it

        var row = Assert.Single(await refresh.RefreshAsync(false, null, customer, DateTime.Today));
        Assert.Equal(1, row.BillCount);
        Assert.Equal(invoice.NetTotal, row.BillPending);
        Assert.Equal("Matched", row.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => refresh.RefreshAsync(false, null, null, DateTime.Today));
    }

    // Jobs: RebuildDatabaseIndexes (a pending reindex is run: REINDEX and ANALYZE done, nothing pending after).
    [Fact]
    public async Task RebuildDatabaseIndexes_ClearsThePendingReindex()
    {
        var settings = _services.GetRequiredService<ISettingsService>();
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            DatabaseIndexMaintenanceService.MarkReindexPending(master);
        Assert.True(DatabaseIndexMaintenanceService.IsReindexPending(settings));

        var result = await DatabaseIndexMaintenanceService.RebuildIndexesAsync(
            _services.GetRequiredService<IDatabaseManager>(), settings, runReindexAndAnalyze: true);

        Assert.True(result.Reindexed && result.Analyzed);
        Assert.False(DatabaseIndexMaintenanceService.IsReindexPending(settings));
    }

    // Jobs: DataExport (product and party masters written to Excel files that hold the saved records),
    // DatabaseInformation (the connected database is named, its password masked).
    [Fact]
    public async Task DataExportAndDatabaseInformation()
    {
        var (customer, _, product) = await EntryJobsTests.CreateMastersAsync("U5");
        var folder = Directory.CreateTempSubdirectory("obtavex-export-").FullName;
        var exporter = new ExcelExportService(_services.GetRequiredService<IDatabaseManager>());
        var productFile = await exporter.ExportProductMaster(Path.Combine(folder, "ProductMaster.xlsx"));
        var partyFile = await exporter.ExportPartyMaster(Path.Combine(folder, "PartyMaster.xlsx"));

        using (var products = new XLWorkbook(productFile))
            Assert.Contains(products.Worksheet(1).CellsUsed(), c => c.GetString() == "Item U5");
        using (var parties = new XLWorkbook(partyFile))
            Assert.Contains(parties.Worksheet(1).CellsUsed(), c => c.GetString() == "Customer U5");

        var info = await DatabaseConnectionInfoService.GetFullInfoAsync();
        Assert.True(info.IsConnected, info.ConnectionError);
        Assert.Equal(new NpgsqlConnectionStringBuilder(_database.ConnectionString).Database, info.DatabaseName);
        Assert.Contains("Password=****", info.DisplayConnectionString);
        Directory.Delete(folder, recursive: true);
    }

    // Jobs: Dashboard (the overview's sales sparkline grows by a saved invoice), FocusedDashboard (the
    // sales dashboard counts one more invoice this financial year).
    [Fact]
    public async Task Dashboards_FollowASavedInvoice()
    {
        await JobServices.SignInAsync(_services);
        var dashboard = _services.GetRequiredService<DashboardAnalyticsService>();
        static int Invoices(DashboardSectionData d) => int.Parse(d.Metrics.Single(m => m.Label == "FY billed").Detail.Split(' ')[0],
            NumberStyles.AllowThousands, CultureInfo.CurrentCulture);
        var before = await dashboard.LoadAsync(DashboardArea.Sales, force: true);
        var sparkBefore = (await dashboard.LoadOverviewSparklinesAsync()).Sales.Points[^1].Value;

        var (_, _, invoice) = await SaleAsync("U6");

        Assert.Equal(Invoices(before) + 1, Invoices(await dashboard.LoadAsync(DashboardArea.Sales, force: true)));
        Assert.Equal(sparkBefore + invoice.NetTotal, (await dashboard.LoadOverviewSparklinesAsync()).Sales.Points[^1].Value);
    }

    // Jobs: Dashboard (the books analysis's operating expenses are the Indirect Expenses head's: a journal to
    // the Debit Note A/c, a P&L expense head of its own, leaves them as they were).
    [Fact]
    public async Task BooksAnalysis_OperatingExpensesKeepToIndirectExpenses()
    {
        await JobServices.SignInAsync(_services);
        var books = _services.GetRequiredService<BooksIntelligenceService>();
        async Task<string> OperatingAsync() => (await books.BuildAsync()).Sections.Single(s => s.Title.StartsWith("Operating expenses")).Summary;
        var before = await OperatingAsync();

        var ledgers = _services.GetRequiredService<ISystemLedgerAccountService>();
        await _services.GetRequiredService<ITransactionEngine>().SaveJournal(new JournalDto
        {
            VoucherDate = DateTime.Today, Narration = "Debit note U9",
            Items = [new JournalItemDto { PartyId = ledgers.GetPartyId(SystemLedgerRole.DebitNoteAccount), DebitAmount = 700 },
                     new JournalItemDto { PartyId = ledgers.GetPartyId(SystemLedgerRole.CashAccount), CreditAmount = 700 }],
        });
        Assert.Equal(before, await OperatingAsync());
    }

    // Jobs: BulkTools (a party in use is not bulk-deleted; merging it moves its invoice to the other party
    // and removes it).
    [Fact]
    public async Task BulkTools_InUsePartyKept_MergeMovesItsInvoice()
    {
        await JobServices.SignInAsync(_services);
        var bulk = _services.GetRequiredService<IBulkMaintenanceEngine>();
        var (customer, _, invoice) = await SaleAsync("U7");
        var (other, _, _) = await EntryJobsTests.CreateMastersAsync("U7B");

        var delete = await bulk.MultiDeleteMastersAsync(BulkMasterKind.Party, [customer]);
        Assert.Equal(0, delete.Succeeded);
        var merge = await bulk.MergeMastersAsync(BulkMasterKind.Party, customer, other);
        Assert.True(merge.Failed == 0, string.Join("; ", merge.Messages));

        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        Assert.Equal(other, (await year.SalesInvoices.AsNoTracking().SingleAsync(i => i.Id == invoice.Id)).PartyId);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.False(await master.Parties.AnyAsync(p => p.Id == customer && p.IsActive));
    }

    // Jobs: BulkTools (a merge that fails at its last step, here an account group that still heads a
    // subgroup and so cannot be deleted, leaves its party in that group).
    [Fact]
    public async Task BulkTools_FailedMerge_LeavesTheReferencesWhereTheyWere()
    {
        await JobServices.SignInAsync(_services);
        var (customer, supplier, _) = await EntryJobsTests.CreateMastersAsync("U12");
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var group = new ObtaVex.Models.LedgerAccountGroup { Code = "G-U12", Name = "Group U12" };
        master.AddRange(group, new ObtaVex.Models.LedgerAccountGroup { Code = "G-U12S", Name = "Subgroup U12", ParentGroup = group });
        await master.SaveChangesAsync();
        await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.LedgerAccountGroupId, group.Id));
        var creditors = await master.Parties.Where(p => p.Id == supplier).Select(p => p.LedgerAccountGroupId!.Value).SingleAsync();

        var merge = await _services.GetRequiredService<IBulkMaintenanceEngine>().MergeMastersAsync(BulkMasterKind.LedgerAccountGroup, group.Id, creditors);
        Assert.Equal(1, merge.Failed);
        Assert.Equal(group.Id, await master.Parties.Where(p => p.Id == customer).Select(p => p.LedgerAccountGroupId).SingleAsync());
    }

    // Jobs: AiAssistant (an order proposal is matched to the exact party and product and becomes an
    // unsaved sales order draft; an unknown party gives no draft).
    [Fact]
    public async Task AiAssistant_OrderProposalMatchesTheCatalog()
    {
        await JobServices.SignInAsync(_services);
        var (customer, _, product) = await EntryJobsTests.CreateMastersAsync("U8");
        var drafts = _services.GetRequiredService<AiOrderDraftService>();

        var match = await drafts.MatchAsync("""{"party":"customer u8","lines":[{"product":"Item U8","pack":"","quantity":5}]}""");
        var order = match.Draft!.DeserializePayload<ObtaVex.Models.DTOs.EntryDrafts.SalesOrderEntryDraftPayload>()!;
        Assert.Equal((customer, product, 5m), ((int)order.PartyId!, Assert.Single(order.Items).ProductId, order.Items[0].Qty));
        Assert.Contains("Customer U8", match.Message);
        Assert.Contains("1 line(s)", match.Message);
        Assert.Null((await drafts.MatchAsync("""{"party":"Nobody U8","lines":[{"product":"Item U8","pack":"","quantity":5}]}""")).Draft);
    }

    // Jobs: Logout (the session is ended: its token no longer validates), SwitchUser (another user signs in
    // and the session names them), UserActivityLog (the log holds the logout and the failed sign-in).
    [Fact]
    public async Task LogoutSwitchUserAndActivityLog()
    {
        await JobServices.SignInAsync(_services);
        var auth = _services.GetRequiredService<IUserAuthenticationService>();
        var session = _services.GetRequiredService<UserSessionContext>();
        await _services.GetRequiredService<IUserManagementService>().CreateUserAsync("jt_switch", "Switch#2026", "", "Jobs Switch", 3);
        var token = session.SessionToken!;
        var adminId = session.CurrentUser!.Id;
        var start = DateTime.Now.AddSeconds(-1);

        await auth.LogoutSessionAsync(token); // as Logout_Click
        session.Clear();
        Assert.False((await auth.ValidateSessionAsync(token)).Success);
        Assert.Null(session.SessionToken);

        Assert.False((await auth.AuthenticateAsync("jt_switch", "wrong")).Success);
        await JobServices.SignInAsync(_services, "jt_switch", "Switch#2026"); // as the switch-user login
        Assert.Equal("jt_switch", session.CurrentUsername);

        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var log = await master.UserActivityLogs.AsNoTracking().Where(l => l.OccurredAt >= start).ToListAsync();
            Assert.Contains(log, l => l.Action == "Logout" && l.UserId == adminId);
            Assert.Contains(log, l => l.Action == "LoginFailed" && l.Username == "jt_switch");
        }
        await JobServices.SignInAsync(_services); // the admin again, for the tests after this one
    }

    // Jobs: FinancialYearMaster (a year's tables are made only for a year the master holds; the active year
    // is listed), YearEndProcess (closing a year the master does not hold is refused before anything is
    // written). A full close is not run here: it replaces every stock batch and makes the next year the
    // active one, which the other tests on this shared database rely on.
    [Fact]
    public async Task FinancialYearAndYearEnd_UnknownYearIsRefused()
    {
        var db = _services.GetRequiredService<IDatabaseManager>();
        Assert.Contains(db.GetAvailableYears(), y => y.FinancialYearId == db.ActiveFinancialYearId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.CreateYearDatabase(1990, 1991));

        int years;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            years = await master.FinancialYears.CountAsync();
        var result = await _services.GetRequiredService<IYearEndService>().PerformYearEnd(1990, 1991);

        Assert.False(result.Success);
        Assert.Contains("1990-1991 not found", result.ErrorMessage);
        await using var check = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.Equal(years, await check.FinancialYears.CountAsync());
    }

    /// <summary>A purchase of 20 and a sale of 2 (a small bill, so it does not crowd other tests' top-N reports) of one new product in batch <paramref name="tag"/>.</summary>
    private async Task<(int Customer, int Product, ObtaVex.Models.SalesInvoice Invoice)> SaleAsync(string tag)
    {
        var engine = _services.GetRequiredService<ITransactionEngine>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync(tag);
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-" + tag, PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = tag, ExpiryDate = today.AddYears(2),
                Qty = 20, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        var invoice = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = tag, ExpiryDate = today.AddYears(2),
                Qty = 2, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });
        return (customer, product, invoice);
    }
}
