using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Year end (jobs.md, part 003) on a database of its own: the close
/// rewrites every stock batch and makes the next year the active one, which the other tests on the
/// shared database rely on. The class stays in the "PostgreSQL" collection so nothing runs beside it
/// while the connection points elsewhere.
/// </summary>
[Collection("PostgreSQL")]
public sealed class YearEndJobsTests
{
    private const string ConnectionVariable = "PHARMA_DB_CONNECTION";
    private readonly BootstrappedDatabase _shared;

    public YearEndJobsTests(BootstrappedDatabase database) => _shared = database;

    // Jobs: YearEndProcess (closing the active year opens the next one as active, the old one read-only; closing
    // stock becomes the new year's opening; party balances become opening balances, a stock-only opening carried
    // apart; the document series, one table for all years, stand as they were, the trade and retail sale series
    // among them).
    [Fact]
    public Task YearEnd_OnOwnDatabase_CarriesStockAndBalancesIntoNewActiveYear() => OnOwnDatabaseAsync(async (services, closing) =>
    {
        var db = services.GetRequiredService<IDatabaseManager>();
        var bridge = services.GetRequiredService<ISalesEntryDataBridge>();
        var series = (Trade: bridge.GetSalesInvoiceSeries()[0].Id, Retail: bridge.GetSalesInvoiceSeries(retailMode: true)[0].Id);

        // A purchase of 10 and a sale of 4 in the closing year, the sale in the preselected series.
        var engine = services.GetRequiredService<ITransactionEngine>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("YE");
        var today = DateTime.Today;
        var purchase = await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-YE", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "YE1", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        var sale = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer, DocumentSeriesId = series.Trade,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "YE1", ExpiryDate = today.AddYears(2),
                Qty = 4, Rate = 80, GSTRate = 12, Mrp = 100 }],
        });

        // A stock-only opening of 100 Dr for the customer, as the opening balance screen saves it.
        await using (var opening = db.GetActiveYearContext())
        {
            opening.LedgerOpeningBalances.Add(new LedgerOpeningBalance { PartyId = customer, FinancialYearId = closing.FinancialYearId,
                FirmId = 1, OpeningDate = new DateTime(closing.StartYear, 4, 1), OpeningAmount = 100, IsDebit = true, BalanceType = BalanceType.OnAccount, IsStockOnly = true });
            await opening.SaveChangesAsync();
        }

        // Year-End Process: Start hands the active year's bounds to the service, then Switch to new year.
        var result = await services.GetRequiredService<IYearEndService>().PerformYearEnd(closing.StartYear, closing.EndYear);
        Assert.True(result.Success, result.ErrorMessage);
        await db.SwitchActiveYear(closing.EndYear, closing.EndYear + 1);
        Assert.Equal(series, (bridge.GetSalesInvoiceSeries()[0].Id, bridge.GetSalesInvoiceSeries(retailMode: true)[0].Id));

        int newYearId;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var years = await master.FinancialYears.AsNoTracking().ToListAsync();
            var next = Assert.Single(years, y => y.StartYear == closing.EndYear && y.EndYear == closing.EndYear + 1);
            Assert.True(next.IsActive);
            Assert.Equal(new DateTime(closing.EndYear, 4, 1), next.StartDate);
            var old = Assert.Single(years, y => y.Id == closing.FinancialYearId);
            Assert.True(old.IsReadOnly);
            Assert.False(old.IsActive);
            newYearId = next.Id;
        }
        Assert.Equal(newYearId, db.ActiveFinancialYearId);

        var batch = await EntryJobsTests.BatchAsync(product, "YE1");
        Assert.Equal((6m, 0m, 0m, 6m), (batch.OpeningQty, batch.ReceivedQty, batch.DespatchedQty, batch.ClosingQty));
        await using var year = db.GetYearContext(closing.EndYear, closing.EndYear + 1);
        Assert.Equal(6m, (await year.ProductOpeningStocks.SingleAsync(s => s.ProductId == product)).TotalPrimaryQty);
        var openings = await year.LedgerOpeningBalances.AsNoTracking().Where(b => b.PartyId == customer || b.PartyId == supplier).ToListAsync();
        Assert.Contains(openings, b => b.PartyId == customer && b.IsDebit && b.OpeningAmount == sale.NetTotal && !b.IsStockOnly);
        Assert.Contains(openings, b => b.PartyId == supplier && !b.IsDebit && b.OpeningAmount == purchase.NetTotal);
        Assert.All(openings, b => Assert.Equal(newYearId, b.FinancialYearId));
    });

    // Jobs: YearEndProcess, SalesInvoice (after the switch to the new year a sale is numbered in that year, e.g.
    // 27SA00001 in 2027-28), RecalculateStock (the main window's year combo switches back to the closed year and
    // recalculates its stock from its own documents: bought 50, sold 8, so opening 0 and closing 42, not the
    // next year's opening of 42 counted again).
    [Fact]
    public Task YearSwitch_NumbersFollowTheActiveYearAndTheClosedYearKeepsItsStock() => OnOwnDatabaseAsync(async (services, closing) =>
    {
        var db = services.GetRequiredService<IDatabaseManager>();
        var engine = services.GetRequiredService<ITransactionEngine>();
        var series = services.GetRequiredService<ISalesEntryDataBridge>().GetSalesInvoiceSeries()[0].Id;
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("YS");
        Task<SalesInvoice> SellAsync(DateTime date, decimal qty) => engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = date, PartyId = customer, DocumentSeriesId = series,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "YS1", ExpiryDate = date.AddYears(2),
                Qty = qty, Rate = 80, GSTRate = 12, Mrp = 100 }],
        });
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-YS", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "YS1", ExpiryDate = today.AddYears(2),
                Qty = 50, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        await SellAsync(today, 8);

        Assert.True((await services.GetRequiredService<IYearEndService>().PerformYearEnd(closing.StartYear, closing.EndYear)).Success);
        await db.SwitchActiveYear(closing.EndYear, closing.EndYear + 1);
        var newYearSale = await SellAsync(new DateTime(closing.EndYear, 4, 2), 2);
        Assert.Equal($"{closing.EndYear % 100:D2}SA00001", newYearSale.InvoiceNo);

        // The year combo: the closed year is made active, then its stock recalculated.
        await db.SwitchActiveYear(closing.StartYear, closing.EndYear);
        await services.GetRequiredService<IStockEngine>().RecalculateAllStock(null);
        var batch = await EntryJobsTests.BatchAsync(product, "YS1");
        Assert.Equal((0m, 50m, 8m, 42m), (batch.OpeningQty, batch.ReceivedQty, batch.DespatchedQty, batch.ClosingQty));
    });

    /// <summary>
    /// Bootstraps a database of its own, starts App's container on it and signs in, then runs the test with the
    /// active (closing) year; the shared database's connection and services are put back and the database dropped.
    /// </summary>
    private async Task OnOwnDatabaseAsync(Func<IServiceProvider, FinancialYearInfo, Task> test)
    {
        var sharedServices = _shared.Services;
        var previousConnection = Environment.GetEnvironmentVariable(ConnectionVariable);
        var server = new NpgsqlConnectionStringBuilder(previousConnection) { Database = "postgres" }.ConnectionString;
        var databaseName = "obtavex_test_ye_" + Guid.NewGuid().ToString("N")[..12];
        try
        {
            Environment.SetEnvironmentVariable(ConnectionVariable,
                new NpgsqlConnectionStringBuilder(previousConnection) { Database = databaseName }.ConnectionString);
            // The schema upgraders remember in a static field, for no database in particular, that they ran;
            // forget it so the bootstrap brings this database to the same schema as the shared one.
            foreach (var upgrader in new[] { typeof(MasterDatabaseSchemaUpgrader), typeof(TransactionDatabaseSchemaUpgrader) })
                upgrader.GetField("_appliedVersionInSession", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, -1);
            await BootstrappedDatabase.BootstrapAsync();
            var services = JobServices.Start();
            await JobServices.SignInAsync(services);
            await test(services, services.GetRequiredService<IDatabaseManager>().GetAvailableYears().Single(y => y.IsActive));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ConnectionVariable, previousConnection);
            AppServiceProvider.Current = sharedServices;
            NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(server);
            await admin.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{databaseName}\" WITH (FORCE)", admin);
            await drop.ExecuteNonQueryAsync();
        }
    }
}
