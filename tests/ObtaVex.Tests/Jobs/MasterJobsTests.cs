using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Masters (jobs.md, part 003): create, edit, delete through IMasterModule.</summary>
[Collection("PostgreSQL")]
public sealed class MasterJobsTests
{
    private readonly IMasterModule _masters;

    public MasterJobsTests(BootstrappedDatabase database) =>
        _masters = database.Services.GetRequiredService<IMasterModule>();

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
}
