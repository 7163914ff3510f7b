using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using ObtaVex.ViewModels;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Inventory and payroll (jobs.md, part 003): stock adjustment, transfer, self expiry, batch and
/// rate upkeep, attendance and payroll through the services their screens hand over to, with the
/// stock batches, pool rows, payroll rows and ledger postings read back.
/// </summary>
[Collection("PostgreSQL")]
public sealed class InventoryPayrollJobsTests
{
    private readonly IServiceProvider _services;
    private readonly ITransactionEngine _engine;

    public InventoryPayrollJobsTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _engine = _services.GetRequiredService<ITransactionEngine>();
    }

    // Jobs: StockEntry (stock adjustment save: the batch takes the counted qty; edit; an edit reducing a
    // batch that does not exist is refused and the stock stays; delete: stock back; an entry where no
    // count differs is refused).
    [Fact]
    public async Task StockAdjustment_SaveEditDelete()
    {
        await JobServices.SignInAsync(_services);
        var product = await PurchasedProductAsync("IP1", "SA1", 10);
        var dto = new StockAdjustmentEntryDto
        {
            EntryDate = DateTime.Today, Remarks = "Rack count",
            Items = [new StockAdjustmentEntryItemDto { ProductId = product, BatchNo = "SA1", SystemQty = 10, RackQty = 7, Rate = 50 }],
        };
        var entry = await _engine.SaveStockAdjustmentEntry(dto);
        Assert.Equal(7m, (await EntryJobsTests.BatchAsync(product, "SA1")).ClosingQty);

        dto.Id = entry.Id;
        dto.Items[0].RackQty = 12;
        await _engine.UpdateStockAdjustmentEntry(dto);
        Assert.Equal(12m, (await EntryJobsTests.BatchAsync(product, "SA1")).ClosingQty);
        dto.Items[0].BatchNo = "SA9";
        dto.Items[0].RackQty = 7;
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.UpdateStockAdjustmentEntry(dto));
        Assert.Equal(12m, (await EntryJobsTests.BatchAsync(product, "SA1")).ClosingQty);

        await _engine.DeleteStockAdjustmentEntry(entry.Id);
        Assert.Equal(10m, (await EntryJobsTests.BatchAsync(product, "SA1")).ClosingQty);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.SaveStockAdjustmentEntry(new StockAdjustmentEntryDto
        {
            EntryDate = DateTime.Today,
            Items = [new StockAdjustmentEntryItemDto { ProductId = product, BatchNo = "SA1", SystemQty = 10, RackQty = 10 }],
        }));
    }

    // Jobs: StockTransfer (through the screen's StockTransferViewModel: moving more than the source
    // batch holds is refused; a transfer moves the qty from one batch to another and is saved in the
    // open financial year under the number the screen showed).
    [Fact]
    public async Task StockTransfer_MovesQtyBetweenBatches()
    {
        await JobServices.SignInAsync(_services);
        var product = await PurchasedProductAsync("IP2", "ST1", 10);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var screen = new StockTransferViewModel(_engine, _services.GetRequiredService<IDocumentSeriesService>(),
            _services.GetRequiredService<IDatabaseManager>());
        screen.SetProduct(await master.Products.SingleAsync(p => p.Id == product));
        screen.SetFromBatch(await EntryJobsTests.BatchAsync(product, "ST1"));
        screen.SetToBatchManual("ST2");
        await screen.GenerateTransferNumberAsync();
        var shown = screen.TransferNo;

        screen.Qty = 15;
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Transfer quantity (15) exceeds available stock (10.0000) in source batch.", screen.ErrorMessage);
        Assert.Equal(10m, (await EntryJobsTests.BatchAsync(product, "ST1")).ClosingQty);

        screen.Qty = 4;
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.Null(screen.ErrorMessage);
        Assert.Equal(6m, (await EntryJobsTests.BatchAsync(product, "ST1")).ClosingQty);
        Assert.Equal(4m, (await EntryJobsTests.BatchAsync(product, "ST2")).ClosingQty);
        using var year = _services.GetRequiredService<IDatabaseManager>().GetActiveYearContext();
        var transfer = await year.StockTransfers.AsNoTracking().SingleAsync(t => t.ProductId == product);
        Assert.Equal(("ST1", "ST2", 4m), (transfer.FromLocation, transfer.ToLocation, transfer.Qty));
        Assert.Equal(shown, transfer.TransferNo);
        Assert.Equal($"Stock Transfer saved — Transfer No: {shown}", screen.StatusMessage);
    }

    // Jobs: SelfExpirySettings (the default disposition is saved to its file; the self-expiry entry itself is
    // SalesPurchaseEntryJobsTests' ExpiryReturn).
    [Fact]
    public void SelfExpirySettings_DefaultDispositionIsSavedToItsFile()
    {
        SelfExpirySettingsService.DefaultDisposition = SelfExpiryDisposition.StockLessOnly;
        var file = System.IO.File.ReadAllText(AppPaths.GetApplicationConfigFile("SelfExpirySettings.json"));
        Assert.Equal(SelfExpiryDisposition.StockLessOnly, System.Text.Json.JsonSerializer.Deserialize<SelfExpirySettings>(file)!.DefaultDisposition);
        SelfExpirySettingsService.DefaultDisposition = SelfExpiryDisposition.StockLessAndRtsPool;
    }

    // Jobs: RateUpdate (the product master takes the rates of its latest batch; only that product changes).
    [Fact]
    public async Task RateUpdate_CarriesTheLatestBatchRatesToTheProduct()
    {
        await JobServices.SignInAsync(_services);
        var stock = _services.GetRequiredService<IStockEngine>();
        await stock.ReplaceProductMasterRatesFromLatestBatchesAsync(); // every other product's rates in line first
        var product = await PurchasedProductAsync("IP4", "BR1", 10);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var item = await master.Products.SingleAsync(p => p.Id == product);
        (item.SaleRate1, item.Mrp) = (75m, 95m); // changed in the product master after the purchase
        await master.SaveChangesAsync();

        Assert.Equal(1, await stock.ReplaceProductMasterRatesFromLatestBatchesAsync());
        await master.Entry(item).ReloadAsync();
        Assert.Equal((80m, 100m, 50m), (item.SaleRate1, item.Mrp, item.PurchaseRate));
    }

    // Jobs: Attendance (a month saved with one day absent and read back), Payroll (draft built from
    // that attendance and the salary; one joined mid-month is paid for the part of the month, the days
    // without a Sunday being the divisor: April 2026, 13 of 26 days, 15,000 of 30,000; a second payroll
    // for the month is refused; posted as a salary journal and a bank payment; cancelled: both vouchers
    // removed).
    [Fact]
    public async Task AttendanceThenPayroll_PostAndCancel()
    {
        await JobServices.SignInAsync(_services);
        var payroll = _services.GetRequiredService<PayrollService>();
        var month = payroll.ListMonths()[0];
        int employeeId, joinerId;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            Employee Hired(string tag, DateTime joined) => new() { Code = $"EMP-{tag}", Name = $"Employee {tag}", JoinDate = joined,
                SalaryRevisions = [new EmployeeSalaryRevision { EffectiveFrom = joined, Basic = 30000 }] };
            var (employee, joiner) = (Hired("IP5", new DateTime(month.Year - 1, 1, 1)), Hired("IP6", new DateTime(month.Year, month.Month, 16)));
            master.Employees.AddRange(employee, joiner);
            await master.SaveChangesAsync();
            (employeeId, joinerId) = (employee.Id, joiner.Id);
        }

        var sheet = payroll.LoadAttendance(month.Year, month.Month);
        var line = sheet.Lines.Single(l => l.EmployeeId == employeeId);
        var absentDay = Enumerable.Range(1, 31).First(d => AttendanceCalculator.HasDay(line.PresentMask, d));
        line.PresentMask = AttendanceCalculator.SetDay(line.PresentMask, absentDay, false);
        payroll.SaveAttendance(month.Year, month.Month, sheet.HolidayMask, sheet.Lines);
        var saved = payroll.LoadAttendance(month.Year, month.Month);
        Assert.True(saved.IsSaved);
        Assert.Equal(line.PresentMask, saved.Lines.Single(l => l.EmployeeId == employeeId).PresentMask);

        var lines = payroll.BuildLines(month.Year, month.Month);
        var pay = lines.Single(l => l.EmployeeId == employeeId);
        Assert.Equal(pay.DaysInMonth - 1, pay.DaysPresent);
        var joined = lines.Single(l => l.EmployeeId == joinerId);
        int WorkingDays(int from) => Enumerable.Range(from, 31 - from).Count(d => new DateTime(month.Year, month.Month, d).DayOfWeek != DayOfWeek.Sunday);
        Assert.Equal((WorkingDays(16), WorkingDays(1), 30000m * WorkingDays(16) / WorkingDays(1)), (joined.DaysPresent, joined.DaysInMonth, joined.Earned));

        var bank = _services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(SystemLedgerRole.BankAccount);
        var payDate = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
        var runId = payroll.SaveDraft(null, month.Year, month.Month, payDate, bank, null, lines);
        Assert.Throws<InvalidOperationException>(() => payroll.SaveDraft(null, month.Year, month.Month, payDate, bank, null, lines));

        var posted = await payroll.PostAsync(runId);
        Assert.Equal(PayrollRunStatus.Posted, posted.Status);
        var earned = lines.Sum(l => l.Earned);
        Assert.Equal(earned, (await EntryJobsTests.PostingsAsync(posted.JournalNo!)).Sum(p => p.DebitAmount));
        Assert.Equal(earned, (await EntryJobsTests.PostingsAsync(posted.PaymentNo!)).Where(p => p.PartyId == bank).Sum(p => p.CreditAmount));
        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
            Assert.Equal(PaymentMode.NEFT, (await year.PaymentVouchers.SingleAsync(v => v.VoucherNo == posted.PaymentNo)).Mode);

        await payroll.CancelAsync(runId);
        Assert.Equal(PayrollRunStatus.Cancelled, payroll.Load(runId)!.Status);
        Assert.Empty(await EntryJobsTests.PostingsAsync(posted.JournalNo!));
        Assert.Empty(await EntryJobsTests.PostingsAsync(posted.PaymentNo!));
    }

    /// <summary>Masters through EntryJobsTests, then qty of the product bought into one batch (rate 50, sale 80, MRP 100).</summary>
    private async Task<int> PurchasedProductAsync(string tag, string batchNo, decimal qty)
    {
        var (_, supplier, product) = await EntryJobsTests.CreateMastersAsync(tag);
        await _engine.SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = DateTime.Today, PartyId = supplier, PartyBillNo = $"SUP-{tag}", PartyBillDate = DateTime.Today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = batchNo, ExpiryDate = DateTime.Today.AddYears(2),
                Qty = qty, Rate = 50, GSTRate = 12, Mrp = 100, SaleRate1 = 80 }],
        });
        return product;
    }
}
