using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Masters (jobs.md, part 003): IMasterModule's rules and each master's own rule.</summary>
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

    // IMasterModule's rules (no job: the master screens save and delete through their own MasterDbContext,
    // followed by reading): a code already used is refused, except for the record itself; a delete is soft.
    [Fact]
    public async Task MasterModule_DuplicateCodeIsRefused_DeleteIsSoft()
    {
        var party = await _masters.CreateAsync(new Party { Code = "JT-P1", Name = "Jobs Test Chemists" });
        Assert.False(await _masters.ValidateUniqueCode<Party>("JT-P1"));
        Assert.True(await _masters.ValidateUniqueCode<Party>("JT-P1", excludeId: party.Id));

        await _masters.DeleteAsync<Party>(party.Id);
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.False((await master.Parties.AsNoTracking().SingleAsync(p => p.Id == party.Id)).IsActive);
        Assert.DoesNotContain(await _masters.GetAllActiveAsync<Party>(), p => p.Id == party.Id);
    }

    // Jobs: PartyMaster (a party with a sale and one with an opening balance are refused deletion by the check
    // PartyMasterWindow asks, an unused one is allowed), ProductMaster (a product with stock is refused by the
    // same service's product check, which the bulk delete uses), LedgerOpeningBalanceMaster (an opening
    // balance blocks the party's delete).
    [Fact]
    public async Task InUseParty_And_ProductWithStock_AreRefusedDeletion()
    {
        await JobServices.SignInAsync(_services);
        var audit = _services.GetRequiredService<AuditTrailService>(); // what PartyMasterWindow asks before a delete
        var db = _services.GetRequiredService<IDatabaseManager>();
        var (customer, supplier, product) = await EntryJobsTests.CreateMastersAsync("M3");
        var today = DateTime.Today;

        await using (var year = db.GetActiveYearContext())
        {
            // Setup rows only, for the rules below: a batch to sell from and the supplier's opening balance.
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

        Assert.False((await audit.CanDeleteParty(customer)).canDelete);
        Assert.Contains("opening balance", (await audit.CanDeleteParty(supplier)).reason);
        Assert.False((await audit.CanDeleteProduct(product)).canDelete);
        var unused = await _masters.CreateAsync(new Party { Code = "JT-M3U", Name = "Unused M3" });
        Assert.True((await audit.CanDeleteParty(unused.Id)).canDelete);
    }

    // Jobs: LedgerAccountMaster (a plain ledger account is deleted; the system account Purchase A/c, used by
    // automatic postings, is refused).
    [Fact]
    public async Task LedgerAccountMaster_SystemAccountIsRefused_PlainAccountDeleted()
    {
        var ledgers = _services.GetRequiredService<LedgerAccountService>();
        var plain = await _masters.CreateAsync(new Party { Code = "JT-LA1", Name = "Jobs Office Rent" });
        int systemAccount;
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            systemAccount = await master.SystemLedgerAccountSettings.Where(s => s.Role == SystemLedgerRole.PurchaseAccount).Select(s => s.PartyId).SingleAsync();

        Assert.False(ledgers.TryDelete(systemAccount, out var refusal));
        Assert.Equal("System account 'PURCHASE A/C' (SYS-PUR) cannot be deleted. It is required for automatic voucher postings. "
            + "You may remap it or deactivate only after changing the mapping.", refusal);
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

    // Jobs: DocumentCounters (a series' counter is set and the next number shown follows it).
    [Fact]
    public async Task DocumentCounters_NextNumberFollowsTheCounter()
    {
        var db = _services.GetRequiredService<IDatabaseManager>();
        // A setup row only (the DocumentSeriesMaster save is followed by reading): a series of its own.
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

    // Jobs: DocumentCounters (a series synced from its documents: a quotation numbered 10 in a series one
    // digit wide brings the counter to 10, so the next number is 11).
    [Fact]
    public async Task DocumentCounters_SyncReadsANumberWiderThanTheSeries()
    {
        await JobServices.SignInAsync(_services);
        var db = _services.GetRequiredService<IDatabaseManager>();
        // A setup row only, as above: a series one digit wide.
        var series = new DocumentSeries { DocumentType = DocumentType.SalesQuotation, Prefix = "JTW", PadLength = 1, IsActive = true };
        await using (var year = db.GetActiveYearContext())
        {
            year.DocumentSeries.Add(series);
            await year.SaveChangesAsync();
        }
        var numbers = new DocumentNumberService(db);
        await numbers.SetCounterLastNumberAsync(series.Id, 9);
        var (customer, _, product) = await EntryJobsTests.CreateMastersAsync("MCW");
        await _services.GetRequiredService<ITransactionEngine>().SaveSalesQuotation(new SalesQuotationDto { QuotationDate = DateTime.Today,
            PartyId = customer, DocumentSeriesId = series.Id, Items = [new SalesQuotationItemDto { ProductId = product, Qty = 1, Rate = 10, GSTRate = 12 }] });

        await numbers.SyncCounterFromDocumentsAsync(DocumentType.SalesQuotation, series.Id);
        Assert.EndsWith("JTW11", numbers.PeekNextNumber(DocumentType.SalesQuotation, series.Id));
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
        // Setup rows only (the PartyMaster save is followed by reading): two parties placed first and second
        // in the area, city and route, their names in the other order.
        Party Placed(string code, string name, int order) => new() { Code = code, Name = name, AreaId = area.Id, CityId = city.Id,
            RootId = route.Id, AreaDisplayOrder = order, CityDisplayOrder = order, RouteDisplayOrder = order };
        var (first, second) = (Placed("JT-SQ1", "Seq Z", 1), Placed("JT-SQ2", "Seq A", 2));
        master.Parties.AddRange(first, second);
        await master.SaveChangesAsync();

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
    // (a patient is saved with its mobile and doctor; manual code mode without a code is refused).
    [Fact]
    public void RetailDoctorAndPatient_DuplicateNameIsOneDoctor()
    {
        var retail = _services.GetRequiredService<RetailPharmacyMasterService>();
        var doctor = retail.SaveDoctor(null, "Dr. Jobs Test-Shah")!;
        Assert.Equal(doctor.Id, retail.SaveDoctor(null, "jobs test shah")!.Id);
        // A code given by the screen's max-plus-one suggestion, ahead of the Ids, is not given again.
        using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            master.RetailDoctors.Single(d => d.Id == doctor.Id).Code = $"D{doctor.Id + 1:D5}";
            master.SaveChanges();
            var next = retail.SaveDoctor(null, "Dr. Jobs Next")!;
            Assert.Equal(1, master.RetailDoctors.Count(d => d.Code == next.Code));
        }

        Assert.Throws<InvalidOperationException>(() =>
            retail.SavePatient(null, "", "Jobs Patient", "9800000001", "Pune", doctor.Id, autoCode: false));
        var patient = retail.SavePatient(null, "", "Jobs Patient", "9800000001", "Pune", doctor.Id, autoCode: true);
        var stored = retail.GetPatient(patient.Id)!;
        Assert.Equal((doctor.Id, "9800000001"), (stored.DefaultDoctorId, stored.Mobile));
        Assert.Equal("P000001", stored.Code); // the first patient given a code
    }
}
