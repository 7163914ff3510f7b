using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Tally;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Utilities and session (jobs.md, part 003).</summary>
[Collection("PostgreSQL")]
public sealed class UtilityJobsTests
{
    private readonly IServiceProvider _services;

    public UtilityJobsTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: RecalculateStock (a wrong batch closing is rebuilt from the documents), TallyExport
    // (masters and vouchers XML hold the saved party and invoice).
    [Fact]
    public async Task RecalculateStockAndTallyExport_FollowTheSavedDocuments()
    {
        await JobServices.SignInAsync(_services);
        var engine = _services.GetRequiredService<ITransactionEngine>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("U1");
        var today = DateTime.Today;
        await engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-U1", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "U1", ExpiryDate = today.AddYears(2),
                Qty = 20, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });
        var invoice = await engine.SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "U1", ExpiryDate = today.AddYears(2),
                Qty = 8, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            await year.StockBatches.Where(b => b.ProductId == product)
                .ExecuteUpdateAsync(s => s.SetProperty(b => b.ClosingQty, 999m));
        }
        await _services.GetRequiredService<IStockEngine>().RecalculateAllStock();
        Assert.Equal(12m, (await EntryJobsTests.BatchAsync(product, "U1")).ClosingQty);

        var tally = await new TallyExportService(_services.GetRequiredService<IDatabaseManager>()).BuildAsync(new TallyExportOptions
        {
            FromDate = today, ToDate = today, CompanyName = "Jobs Test Pharma",
            IncludeMasters = true, IncludeVouchers = true,
        });
        Assert.Contains("Customer U1", tally.MastersXml);
        Assert.Contains(invoice.InvoiceNo, tally.VouchersXml);
        Assert.True(tally.VoucherCount >= 2);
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
}
