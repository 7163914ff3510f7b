using Microsoft.EntityFrameworkCore.Design;

namespace ObtaVex.Data
{
    /// <summary>
    /// EF Core design-time factory for MasterDbContext (used only by 'dotnet ef' commands).
    /// </summary>
    public class DesignTimeMasterDbContextFactory : IDesignTimeDbContextFactory<MasterDbContext>
    {
        public MasterDbContext CreateDbContext(string[] args)
        {
            // Tooling arguments are ignored; the connection comes only from the shared master
            // options, so migrations target the same database the application uses.
            return new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        }
    }
}
