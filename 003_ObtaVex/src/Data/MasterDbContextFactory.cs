/*
 * Builds a MasterDbContext from options that YearDbContextFactory supplies for the master
 * database.
 */
namespace ObtaVex.Data
{
    public static class MasterDbContextFactory
    {
        public static MasterDbContext Create()
        {
            var options = YearDbContextFactory.CreateMasterOptions();
            // Each call returns a new context instance.
            return new MasterDbContext(options);
        }
    }
}
