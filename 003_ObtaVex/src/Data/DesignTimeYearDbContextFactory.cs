using Microsoft.EntityFrameworkCore.Design;

namespace ObtaVex.Data
{
    /// <summary>
    /// EF Core design-time factory for YearDbContext (used only by 'dotnet ef' commands).
    /// </summary>
    public class DesignTimeYearDbContextFactory : IDesignTimeDbContextFactory<YearDbContext>
    {
        public YearDbContext CreateDbContext(string[] args)
        {
            // Uses the same options as the running application, with null passed as the second
            // constructor argument; tooling arguments are ignored.
            return new YearDbContext(YearDbContextFactory.CreateOptions(), null);
        }
    }
}
