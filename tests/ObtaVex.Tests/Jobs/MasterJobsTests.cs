using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Masters (jobs.md, part 003): create, edit, delete through IMasterModule, and each master's own rule.</summary>
[Collection("PostgreSQL")]
public sealed class MasterJobsTests
{
    private readonly IServiceProvider _services;
    private readonly IMasterModule _masters;

    public MasterJobsTests(BootstrappedDatabase database)
    {
        _services = database.Services;
        _masters = _services.GetRequiredService<IMasterModule>();
    }

    // Jobs: PartyMaster (create, edit, delete; duplicate code refused), ProductMaster (same rule).
    [Fact]
    public async Task PartyAndProductMaster_CreateEditDelete_DuplicateCodeIsRefused()
    {
        var party = await _masters.CreateAsync(new Party { Code = "JT-P1", Name = "Jobs Test Chemists" });
        Assert.True(party.Id > 0);
        Assert.False(await _masters.ValidateUniqueCode<Party>("JT-P1"));
        Assert.True(await _masters.ValidateUniqueCode<Party>("JT-P1", excludeId: party.Id));

        party.Name = "Jobs Test Chemists (Main Road)";
        await _masters.UpdateAsync(party);
        await _masters.DeleteAsync<Party>(party.Id);

        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var stored = await master.Parties.AsNoTracking().SingleAsync(p => p.Id == party.Id);
            Assert.Equal("Jobs Test Chemists (Main Road)", stored.Name);
            Assert.False(stored.IsActive); // delete of a master is a soft delete
        }
        Assert.DoesNotContain(await _masters.GetAllActiveAsync<Party>(), p => p.Id == party.Id);

        var product = await _masters.CreateAsync(new Product { Code = "JT-I1", ItemName = "Paracetamol 500" });
        Assert.False(await _masters.ValidateUniqueCode<Product>("JT-I1"));
        Assert.True(await _masters.ValidateUniqueCode<Product>("JT-I2"));
        Assert.Equal("Paracetamol 500", (await _masters.GetByIdAsync<Product>(product.Id))!.ItemName);
    }

    // Jobs: AreaMaster, CategoryMaster, CityMaster, CompanyDivisionMaster, DrugSaltMaster, EmployeeMaster,
    // HSNMaster, ItemCategoryMaster, ItemGroupMaster, LedgerAccountGroupMaster, LevyTypeMaster,
    // MainCompanyMaster, RootMaster, SalesmanMaster, StateMaster, TaxMaster (each: create, the same code
    // a second time refused, edit, delete; the edit is stored and the deleted record is no longer listed).
    [Fact]
    public async Task SimpleMasters_CreateEditDelete_DuplicateCodeIsRefused()
    {
        int company;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            company = await master.MainCompanies.Select(c => c.Id).FirstAsync();

        await RoundTripAsync(new Area { Code = "JT-AR", Name = "Jobs Area" });
        await RoundTripAsync(new Category { Code = "JT-CT", Name = "Jobs Category" });
        await RoundTripAsync(new City { Code = "JT-CY", Name = "Jobs City" });
        await RoundTripAsync(new CompanyDivision { Code = "JT-DV", Name = "Jobs Division", MainCompanyId = company });
        await RoundTripAsync(new DrugSalt { Code = "JT-DS", Name = "Jobs Salt" });
        await RoundTripAsync(new Employee { Code = "JT-EM", Name = "Jobs Employee" });
        await RoundTripAsync(new HSN { Code = "JT300490", Description = "Jobs HSN" }, h => h.Description!, (h, v) => h.Description = v);
        await RoundTripAsync(new ItemCategory { Code = "JT-IC", Name = "Jobs Item Category" });
        await RoundTripAsync(new ItemGroup { Code = "JT-IG", Name = "Jobs Item Group" });
        await RoundTripAsync(new LedgerAccountGroup { Code = "JT-LG", Name = "Jobs Ledger Group" });
        await RoundTripAsync(new LevyType { Code = "JT-LV", Name = "Jobs Levy" });
        await RoundTripAsync(new MainCompany { Code = "JT-MC", Name = "Jobs Company" });
        await RoundTripAsync(new Root { Code = "JT-RT", Name = "Jobs Route" });
        await RoundTripAsync(new Salesman { Code = "JT-SM", Name = "Jobs Salesman" });
        await RoundTripAsync(new State { Code = "JT-ST", Name = "Jobs State" });
        await RoundTripAsync(new Tax { Code = "JT-TX", Name = "Jobs Tax 3", Rate = 3m });
    }

    private Task RoundTripAsync<T>(T entity) where T : class =>
        RoundTripAsync(entity, e => (string)typeof(T).GetProperty("Name")!.GetValue(e)!,
            (e, v) => typeof(T).GetProperty("Name")!.SetValue(e, v));

    private async Task RoundTripAsync<T>(T entity, Func<T, string> name, Action<T, string> rename) where T : class
    {
        var created = await _masters.CreateAsync(entity);
        var id = (int)typeof(T).GetProperty("Id")!.GetValue(created)!;
        var code = (string)typeof(T).GetProperty("Code")!.GetValue(created)!;
        Assert.False(await _masters.ValidateUniqueCode<T>(code), typeof(T).Name);
        Assert.True(await _masters.ValidateUniqueCode<T>(code, id), typeof(T).Name);

        rename(created, name(created) + " Edited");
        await _masters.UpdateAsync(created);
        await _masters.DeleteAsync<T>(id);

        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var stored = await master.Set<T>().FindAsync(id);
        Assert.EndsWith(" Edited", name(stored!));
        Assert.False((bool)typeof(T).GetProperty("IsActive")!.GetValue(stored)!, typeof(T).Name);
        Assert.DoesNotContain(await _masters.GetAllActiveAsync<T>(), e => (int)typeof(T).GetProperty("Id")!.GetValue(e)! == id);
    }

    // Jobs: PartyMaster (a party with a sale and one with an opening balance are refused deletion by the check
    // PartyMasterWindow asks, an unused one is allowed), ProductMaster (a product with stock is refused by the
    // same service's product check, which the bulk delete uses), ProductOpeningStockMaster
    // (opening stock saved as the screen saves it becomes the batch's opening and closing stock, and stays
    // so when stock is rebuilt), LedgerOpeningBalanceMaster (an opening balance blocks the party's delete).
    [Fact]
    public async Task InUseParty_And_ProductWithOpeningStock_AreRefusedDeletion()
    {
        await JobServices.SignInAsync(_services);
        var audit = _services.GetRequiredService<AuditTrailService>(); // what PartyMasterWindow asks before a delete
        var db = _services.GetRequiredService<IDatabaseManager>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("M3");
        var today = DateTime.Today;

        await using (var year = db.GetActiveYearContext())
        {
            var opening = new ProductOpeningStock
            {
                ProductId = product, FinancialYearId = db.ActiveFinancialYearId, OpeningDate = today, TotalPrimaryQty = 15,
            };
            opening.Batches.Add(new ProductOpeningBatch
            {
                FinancialYearId = db.ActiveFinancialYearId, BatchNo = "OP-M3", ExpiryDate = today.AddYears(2),
                PrimaryQty = 15, MRP = 90, PurchaseRate = 40, SaleRate1 = 70,
            });
            year.ProductOpeningStocks.Add(opening);
            year.StockBatches.Add(new StockBatch
            {
                ProductId = product, BatchNo = "OP-M3", StockType = "Primary", OpeningQty = 15, ClosingQty = 15,
                ExpiryDate = today.AddYears(2), MRP = 90, PurchaseRate = 40, SaleRate = 70, IsActive = true,
            });
            year.LedgerOpeningBalances.Add(new LedgerOpeningBalance
            {
                PartyId = supplier, FinancialYearId = db.ActiveFinancialYearId, OpeningDate = today, OpeningAmount = 500, IsDebit = false,
            });
            await year.SaveChangesAsync();
        }
        await _services.GetRequiredService<ITransactionEngine>().SaveSalesInvoice(new SalesInvoiceDto
        {
            InvoiceDate = today, PartyId = customer,
            Items = [new SalesInvoiceItemDto { ProductId = product, BatchNo = "OP-M3", ExpiryDate = today.AddYears(2),
                Qty = 4, Rate = 70, GSTRate = 12, Mrp = 90 }],
        });

        await _services.GetRequiredService<IStockEngine>().RecalculateAllStock();
        var batch = await EntryJobsTests.BatchAsync(product, "OP-M3");
        Assert.Equal(15m, batch.OpeningQty);
        Assert.Equal(11m, batch.ClosingQty);

        Assert.False((await audit.CanDeleteParty(customer)).canDelete);
        Assert.Contains("opening balance", (await audit.CanDeleteParty(supplier)).reason);
        Assert.False((await audit.CanDeleteProduct(product)).canDelete);
        var unused = await _masters.CreateAsync(new Party { Code = "JT-M3U", Name = "Unused M3" });
        Assert.True((await audit.CanDeleteParty(unused.Id)).canDelete);
    }

    // Jobs: LedgerAccountMaster (a plain ledger account is deleted; a system account used by automatic
    // postings is refused).
    [Fact]
    public async Task LedgerAccountMaster_SystemAccountIsRefused_PlainAccountDeleted()
    {
        var ledgers = _services.GetRequiredService<LedgerAccountService>();
        var plain = await _masters.CreateAsync(new Party { Code = "JT-LA1", Name = "Jobs Office Rent" });
        int systemAccount;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            systemAccount = await master.SystemLedgerAccountSettings.Select(s => s.PartyId).FirstAsync();

        Assert.False(ledgers.TryDelete(systemAccount, out var refusal));
        Assert.False(string.IsNullOrEmpty(refusal));
        Assert.True(ledgers.TryDelete(plain.Id, out var error), error);
        await using var check = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.True(await check.Parties.AnyAsync(p => p.Id == systemAccount));
        Assert.False(await check.Parties.AnyAsync(p => p.Id == plain.Id && p.IsActive));
    }

    // Jobs: ChequeBook (a book for a bank ledger is saved; an overlapping range and a non-bank ledger are refused).
    [Fact]
    public async Task ChequeBook_Create_OverlapAndNonBankAreRefused()
    {
        await JobServices.SignInAsync(_services);
        var cheques = _services.GetRequiredService<IChequeBankingEngine>();
        Party bank;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            bank = new Party { Code = "JT-BK", Name = "Jobs Bank", LedgerAccountGroupId = await master.LedgerAccountGroups
                .Where(g => g.Code == PartyAccountHelper.BankAccountsCode).Select(g => (int?)g.Id).FirstAsync() };
            master.Parties.Add(bank);
            await master.SaveChangesAsync();
        }
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("M5");

        var book = await cheques.CreateChequeBookAsync(bank.Id, "jt", 100001, 100050, 6, "Jobs");
        Assert.Contains(await cheques.ListChequeBooksAsync(), b => b.Id == book.Id && b.Prefix == "JT" && b.LastNumber == 100050);
        await Assert.ThrowsAsync<InvalidOperationException>(() => cheques.CreateChequeBookAsync(bank.Id, "JT", 100040, 100060, 6, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cheques.CreateChequeBookAsync(customer, "JT", 1, 10, 6, null));
    }

    // Jobs: DocumentSeriesMaster (a new series saved as the screen saves it numbers its documents from its
    // own counter), DocumentCounters (the counter is set and the next number shown follows it).
    [Fact]
    public async Task DocumentSeriesAndCounters_NewSeriesNumbersFromItsCounter()
    {
        var db = _services.GetRequiredService<IDatabaseManager>();
        var series = new DocumentSeries { DocumentType = DocumentType.SalesQuotation, Prefix = "JTQ", PadLength = 4, IsActive = true };
        await using (var year = db.GetActiveYearContext())
        {
            year.DocumentSeries.Add(series);
            await year.SaveChangesAsync();
        }
        var numbers = new DocumentNumberService(db); // as DocumentCountersView builds it
        await numbers.SetCounterLastNumberAsync(series.Id, 41);

        var status = Assert.Single(await numbers.GetCounterStatusesAsync(), s => s.SeriesId == series.Id);
        Assert.Equal(41, status.LastNumber);
        Assert.Contains("JTQ", status.NextPreview);
        Assert.Contains("0042", status.NextPreview);
        Assert.Contains("0042", numbers.PeekNextNumber(DocumentType.SalesQuotation, series.Id));
    }

    // Jobs: AreaPartySequence, CityPartySequence, RoutePartySequence (parties are listed in their saved order
    // within the area, city and route, and moving one up swaps it with the one before).
    [Fact]
    public async Task PartySequences_MoveUpSwapsTheOrderInAreaCityAndRoute()
    {
        var area = await _masters.CreateAsync(new Area { Code = "JT-SQA", Name = "Seq Area" });
        var city = await _masters.CreateAsync(new City { Code = "JT-SQC", Name = "Seq City" });
        var route = await _masters.CreateAsync(new Root { Code = "JT-SQR", Name = "Seq Route" });
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var sequences = new PartySequenceService(master);
        var first = new Party { Code = "JT-SQ1", Name = "Seq First", AreaId = area.Id, CityId = city.Id, RootId = route.Id };
        var second = new Party { Code = "JT-SQ2", Name = "Seq Second", AreaId = area.Id, CityId = city.Id, RootId = route.Id };
        foreach (var party in new[] { first, second })
        {
            sequences.EnsureAppendOrder(party); // as the party screen does on save
            master.Parties.Add(party);
            await master.SaveChangesAsync();
        }

        foreach (var (scope, id) in new[] { (PartySequenceScope.Area, area.Id), (PartySequenceScope.City, city.Id), (PartySequenceScope.Route, route.Id) })
        {
            Assert.Equal(new[] { first.Id, second.Id }, sequences.Load(scope, id).Select(r => r.PartyId));
            var moved = sequences.Move(scope, id, second.Id, moveDown: false);
            Assert.Equal(new[] { second.Id, first.Id }, moved.Select(r => r.PartyId));
        }
    }

    // Jobs: PurchaseProductMapping (a supplier's printed item is mapped to a product and found again by its
    // code; a deactivated mapping is no longer matched).
    [Fact]
    public async Task PurchaseProductMapping_SaveFindDeactivate()
    {
        var mappings = _services.GetRequiredService<SupplierProductMappingService>();
        var (_, supplier, product) = await EntryJobsTests.CreateMastersAsync("M7");

        var mapping = mappings.SaveMapping(supplier, product, "SUP-77", "PARACETAMOL 500 TAB", "10S");
        Assert.Equal(product, mappings.FindMatch(supplier, "sup-77", "other name", null)?.ProductId);
        Assert.Equal(mapping.Id, mappings.SaveMapping(supplier, product, "SUP-77", "PARACETAMOL 500 TAB", "10S").Id);

        mappings.SetActive([mapping.Id], false);
        Assert.Null(mappings.FindMatch(supplier, "SUP-77", "PARACETAMOL 500 TAB", "10S"));
    }

    // Jobs: MainFirmMaster (a new firm made active is the firm the program prints and files GST for; an
    // unknown firm is refused).
    [Fact]
    public async Task MainFirmMaster_NewFirmBecomesTheActiveFirm()
    {
        var firms = _services.GetRequiredService<IFirmContextService>();
        var previous = firms.GetActiveFirm()!.Id;
        var firm = await _masters.CreateAsync(new MainFirm { Code = "JT-FM", Name = "Jobs Test Firm", GSTNo = "27AAAAA0000A1Z5" });
        try
        {
            firms.SetActiveFirm(firm.Id);
            Assert.Equal("Jobs Test Firm", firms.GetActiveFirm()!.Name);
            Assert.Equal("27AAAAA0000A1Z5", firms.GetActiveFirmGstin());
            Assert.Throws<InvalidOperationException>(() => firms.SetActiveFirm(int.MaxValue));
        }
        finally
        {
            firms.SetActiveFirm(previous);
        }
    }

    // Jobs: NocCertificate (saved for a company division, listed, deleted; a blank MR name is refused).
    [Fact]
    public async Task NocCertificate_SaveListDelete_BlankNameRefused()
    {
        await JobServices.SignInAsync(_services);
        var noc = _services.GetRequiredService<NocCertificateService>();
        var division = noc.ListDivisions().First();

        Assert.Throws<InvalidOperationException>(() => noc.Save(new NocCertificateSave
            { DocDate = DateTime.Today, MrName = " ", CompanyDivisionId = division.Id }));
        var saved = noc.Save(new NocCertificateSave { DocDate = DateTime.Today, MrName = "Jobs MR", CompanyDivisionId = division.Id });
        Assert.Contains(noc.List(), r => r.Id == saved.Id);
        noc.Delete(saved.Id);
        Assert.DoesNotContain(noc.List(), r => r.Id == saved.Id);
    }

    // Jobs: RetailDoctorMaster (the same doctor typed another way is one record), RetailPatientMaster
    // (a patient is saved with its doctor; manual code mode without a code is refused).
    [Fact]
    public void RetailDoctorAndPatient_DuplicateNameIsOneDoctor()
    {
        var retail = _services.GetRequiredService<RetailPharmacyMasterService>();
        var doctor = retail.SaveDoctor(null, "Dr. Jobs Test-Shah")!;
        Assert.Equal(doctor.Id, retail.SaveDoctor(null, "jobs test shah")!.Id);

        Assert.Throws<InvalidOperationException>(() =>
            retail.SavePatient(null, "", "Jobs Patient", "9800000001", "Pune", doctor.Id, autoCode: false));
        var patient = retail.SavePatient(null, "", "Jobs Patient", "9800000001", "Pune", doctor.Id, autoCode: true);
        var stored = retail.GetPatient(patient.Id)!;
        Assert.Equal(doctor.Id, stored.DefaultDoctorId);
        Assert.False(string.IsNullOrWhiteSpace(stored.Code));
    }
}
