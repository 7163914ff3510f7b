/*
 * Maps the master entity types onto tables in one schema, adding the keys, relations and unique
 * indexes that the conventions would not infer. OnModelCreating sets the schema and then applies
 * ConfigureMasterModel. That method takes any ModelBuilder and sets no schema itself, so its rules
 * can be applied to another model that declares its own schema. TableNames is built once by
 * reflection over the DbSet properties, so adding a DbSet here also adds its type and table name
 * there, for example Party to Parties.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;

namespace ObtaVex.Data;

/// <summary>
/// Master data shared by every financial year (parties, products, lookups, users, settings), in
/// the <c>master</c> schema. Table names are the DbSet names, as the raw SQL of the services and
/// reports reads them (master."Parties", master."Products", ...).
/// </summary>
public class MasterDbContext : DbContext
{
    /// <summary>
    /// Applied as the default schema for every table of this context, so raw SQL must qualify table
    /// names with it.
    /// </summary>
    public const string Schema = "master";

    public MasterDbContext(DbContextOptions<MasterDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Opens on the application's master connection settings, as MasterDbContextFactory.Create does.
    /// </summary>
    public MasterDbContext()
        : this(YearDbContextFactory.CreateMasterOptions())
    {
    }

    public DbSet<Party> Parties { get; set; } = null!;
    public DbSet<Product> Products { get; set; } = null!;
    public DbSet<MainCompany> MainCompanies { get; set; } = null!;
    public DbSet<CompanyDivision> CompanyDivisions { get; set; } = null!;
    public DbSet<CompanyDivisionSupplier> CompanyDivisionSuppliers { get; set; } = null!;
    public DbSet<MainFirm> MainFirms { get; set; } = null!;
    public DbSet<FinancialYear> FinancialYears { get; set; } = null!;
    public DbSet<State> States { get; set; } = null!;
    public DbSet<City> Cities { get; set; } = null!;
    public DbSet<Area> Areas { get; set; } = null!;
    public DbSet<Root> Roots { get; set; } = null!;
    public DbSet<Category> Categories { get; set; } = null!;
    public DbSet<Salesman> Salesmen { get; set; } = null!;
    public DbSet<DeliveryMan> DeliveryMen { get; set; } = null!;
    public DbSet<Transport> Transports { get; set; } = null!;
    public DbSet<LedgerAccountGroup> LedgerAccountGroups { get; set; } = null!;
    public DbSet<LedgerGroup> LedgerGroups { get; set; } = null!;
    public DbSet<SystemLedgerAccountSetting> SystemLedgerAccountSettings { get; set; } = null!;
    public DbSet<ItemGroup> ItemGroups { get; set; } = null!;
    public DbSet<ItemCategory> ItemCategories { get; set; } = null!;
    public DbSet<HSN> HSNs { get; set; } = null!;
    public DbSet<Tax> Taxes { get; set; } = null!;
    public DbSet<LevyType> LevyTypes { get; set; } = null!;
    public DbSet<DrugSalt> DrugSalts { get; set; } = null!;
    public DbSet<DrugSchedule> DrugSchedules { get; set; } = null!;
    public DbSet<RetailDoctor> RetailDoctors { get; set; } = null!;
    public DbSet<RetailPatient> RetailPatients { get; set; } = null!;
    public DbSet<PartyProductSaleRate> PartyProductSaleRates { get; set; } = null!;
    public DbSet<SupplierProductMapping> SupplierProductMappings { get; set; } = null!;
    public DbSet<PurchaseBillFormat> PurchaseBillFormats { get; set; } = null!;
    public DbSet<ChequeBook> ChequeBooks { get; set; } = null!;
    public DbSet<Employee> Employees { get; set; } = null!;
    public DbSet<EmployeeSalaryRevision> EmployeeSalaryRevisions { get; set; } = null!;
    public DbSet<NocCertificate> NocCertificates { get; set; } = null!;
    public DbSet<AppSettings> AppSettings { get; set; } = null!;
    public DbSet<LicenseSettings> LicenseSettings { get; set; } = null!;
    public DbSet<MenuVisibilitySetting> MenuVisibilitySettings { get; set; } = null!;
    public DbSet<DeliveryUsageMonth> DeliveryUsageMonths { get; set; } = null!;
    public DbSet<UserRole> UserRoles { get; set; } = null!;
    public DbSet<AppUser> AppUsers { get; set; } = null!;
    public DbSet<UserPermission> UserPermissions { get; set; } = null!;
    public DbSet<UserSession> UserSessions { get; set; } = null!;
    public DbSet<UserActivityLog> UserActivityLogs { get; set; } = null!;
    public DbSet<MobileUserTerritory> MobileUserTerritories { get; set; } = null!;

    /// <summary>
    /// The master entity types with their table names, as this context maps them. The year
    /// context reuses this list to map navigations into master rows onto the same tables.
    /// </summary>
    public static IReadOnlyDictionary<Type, string> TableNames { get; } =
        typeof(MasterDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToDictionary(p => p.PropertyType.GetGenericArguments()[0], p => p.Name);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Without this the tables would go to the provider's default schema, where
        // schema-qualified raw SQL would not find them.
        modelBuilder.HasDefaultSchema(Schema);
        ConfigureMasterModel(modelBuilder);
    }

    /// <summary>
    /// Keys and relations that the conventions cannot find on their own.
    /// </summary>
    internal static void ConfigureMasterModel(ModelBuilder modelBuilder)
    {
        // Role and licence rows are written with fixed ids by the schema upgraders.
        modelBuilder.Entity<UserRole>().Property(r => r.Id).ValueGeneratedNever();
        // With generation off, each inserted row must carry its own Id, since EF Core sends the
        // value as set, so an unset Id is inserted as zero.
        modelBuilder.Entity<LicenseSettings>().Property(l => l.Id).ValueGeneratedNever();

        modelBuilder.Entity<DeliveryUsageMonth>(entity =>
        {
            // One row per month, keyed by its start date; a second row with the same date
            // conflicts on the key.
            entity.HasKey(e => e.MonthStart);
            // A date column stores no time of day, so any time part in MonthStart is dropped.
            entity.Property(e => e.MonthStart).HasColumnType("date");
        });

        // A group may point to a parent group, with no child collection on the entity; Restrict
        // makes deleting a parent that still has children fail instead of touching them.
        modelBuilder.Entity<LedgerAccountGroup>()
            .HasOne(g => g.ParentGroup)
            .WithMany()
            .HasForeignKey(g => g.ParentGroupId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting an employee deletes its salary revisions with it.
        modelBuilder.Entity<EmployeeSalaryRevision>()
            .HasOne(r => r.Employee)
            .WithMany(e => e.SalaryRevisions)
            .HasForeignKey(r => r.EmployeeId)
            .OnDelete(DeleteBehavior.Cascade);

        // At most one revision per employee for a given EffectiveFrom; inserting a second with the
        // same date fails in the database.
        modelBuilder.Entity<EmployeeSalaryRevision>()
            .HasIndex(r => new { r.EmployeeId, r.EffectiveFrom })
            .IsUnique();

        // The index rejects only an exact repeat of bank ledger, prefix and number range, for
        // example two books both numbered 1 to 50; ranges of 1 to 50 and 26 to 75 both pass it.
        modelBuilder.Entity<ChequeBook>()
            .HasIndex(b => new { b.OurBankLedgerId, b.Prefix, b.FirstNumber, b.LastNumber })
            .IsUnique();

        // Usernames and setting keys are each unique, and a duplicate insert fails in the database
        // rather than in EF Core.
        modelBuilder.Entity<AppUser>().HasIndex(u => u.Username).IsUnique();
        modelBuilder.Entity<AppSettings>().HasIndex(s => s.Key).IsUnique();
    }
}
