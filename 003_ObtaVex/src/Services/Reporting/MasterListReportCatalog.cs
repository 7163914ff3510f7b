/*
 * Keeps a fixed, in-memory table of master-list report definitions and passes it to the wider
 * reporting setup. Each entry pairs a key with a title, a label for the row count, a column layout
 * and an option profile that says which filters and grouping levels the report accepts. The table
 * is built once, when the class is first used, and a key set is derived from it for quick
 * membership checks. Callers register the reports through a callback they supply and copy the
 * profiles into a dictionary they own. Every lookup by key compares ordinally and ignores case.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting
{
    internal static class MasterListReportCatalog
    {
        /// <summary>
        /// Definition of one master-list report. The defaults keep every property non-null when an
        /// initializer leaves one out. No entry in BuildSpecs relies on them, because List sets all
        /// five properties.
        /// </summary>
        private sealed class Spec
        {
            public string Key { get; init; } = string.Empty;
            public string Title { get; init; } = string.Empty;
            /// <summary>
            /// Fallback row-count label. Every entry built in BuildSpecs replaces it with its own
            /// label.
            /// </summary>
            public string CountLabel { get; init; } = "Rows";
            public IReadOnlyList<ReportColumnDefinition> Columns { get; init; } = Array.Empty<ReportColumnDefinition>();
            public ReportOptionProfile Profile { get; init; } = new();
        }

        /// <summary>
        /// Built once by the static initializer. The order of this list sets the order in which
        /// Register and ApplyProfiles visit the reports. It must stay declared above Keys, because
        /// static field initializers run in textual order and Keys reads Specs.
        /// </summary>
        private static readonly IReadOnlyList<Spec> Specs = BuildSpecs();
        /// <summary>
        /// Case-insensitive set of every report key, used only by IsMasterList. Two entries sharing
        /// a key would collapse into one here, while CountLabel would return the first of them in
        /// list order.
        /// </summary>
        private static readonly HashSet<string> Keys = new(Specs.Select(spec => spec.Key), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null, empty or whitespace keys return false before the set is consulted. Any other key
        /// matches regardless of case, so "partymasterlist" returns true.
        /// </summary>
        public static bool IsMasterList(string reportKey) =>
            !string.IsNullOrWhiteSpace(reportKey) && Keys.Contains(reportKey);

        /// <summary>
        /// Scans the list in order and returns the first match's label, or null when no key matches
        /// or reportKey is null. For example, "citymasterlist" yields "Cities".
        /// </summary>
        public static string? CountLabel(string reportKey) =>
            Specs.FirstOrDefault(spec => string.Equals(spec.Key, reportKey, StringComparison.OrdinalIgnoreCase))?.CountLabel;

        /// <summary>
        /// Hands each report to the caller in list order, with these arguments: key, title, the
        /// shared category "Master List", filter kind None, columns and a shared description.
        /// Filtering for these reports is described by the profiles from ApplyProfiles rather than
        /// by the filter kind passed here.
        /// </summary>
        public static void Register(Action<string, string, string, ReportFilterKind, IReadOnlyList<ReportColumnDefinition>, string> register)
        {
            foreach (var spec in Specs)
                register(spec.Key, spec.Title, "Master List", ReportFilterKind.None, spec.Columns, "Master list for viewing, printing, and export.");
        }

        /// <summary>
        /// Uses the dictionary indexer, so an existing entry under the same key is replaced rather
        /// than causing an exception. The dictionary's own comparer decides whether keys that
        /// differ only in case count as the same entry.
        /// </summary>
        public static void ApplyProfiles(IDictionary<string, ReportOptionProfile> profiles)
        {
            foreach (var spec in Specs)
                profiles[spec.Key] = spec.Profile;
        }

        /// <summary>
        /// One entry per report, in registration order. Binding paths come from nameof on
        /// MasterListRow, so renaming a row property fails the build instead of leaving a column
        /// unbound. Formats are "N0" for whole-number columns, "N2" for two-decimal amounts and
        /// "dd-MM-yyyy" for dates. Each layout marks exactly one column as star-sized. The named
        /// flags after a layout switch on the matching filter, and groups lists the only grouping
        /// levels that report permits.
        /// </summary>
        private static IReadOnlyList<Spec> BuildSpecs() =>
        [
            List("PartyMasterList", "Party Master List", "Parties", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 70),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Account Head", nameof(MasterListRow.AccountGroup), 120),
                Col("City", nameof(MasterListRow.City), 90),
                Col("State", nameof(MasterListRow.StateName), 90),
                Col("Area", nameof(MasterListRow.Area), 90),
                Col("Route", nameof(MasterListRow.Route), 90),
                Col("Category", nameof(MasterListRow.Category), 90),
                Col("Salesman", nameof(MasterListRow.SalesmanName), 110),
                Col("Phone", nameof(MasterListRow.Phone), 90),
                Col("Mobile", nameof(MasterListRow.Mobile), 90),
                Col("GSTIN", nameof(MasterListRow.Gstin), 110),
                Col("Status", nameof(MasterListRow.Status), 70)),
                accountGroup: true, city: true, area: true, route: true, category: true, salesman: true, state: true),

            List("LedgerAccountMasterList", "Ledger Account List", "Accounts", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col("Account Head", nameof(MasterListRow.AccountGroup), 140),
                Col("System", nameof(MasterListRow.SystemAccount), 70),
                Col("Mapped Roles", nameof(MasterListRow.MappedRoles), 180),
                Col("Status", nameof(MasterListRow.Status), 70)),
                accountGroup: true),

            List("AccountHeadMasterList", "Account Head List", "Account heads", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col("Parent", nameof(MasterListRow.ParentName), 140),
                Col("Nature", nameof(MasterListRow.NatureName), 90),
                Col("Statement", nameof(MasterListRow.StatementName), 120),
                Col("Print As", nameof(MasterListRow.PrintAs), 80),
                Col("Status", nameof(MasterListRow.Status), 70)),
                groups: [ReportGroupLevel.Parent, ReportGroupLevel.Nature, ReportGroupLevel.Statement]),

            List("StateMasterList", "State List", "States", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col("GST Code", nameof(MasterListRow.GstCode), 80),
                Col("Status", nameof(MasterListRow.Status), 70))),

            List("CityMasterList", "City List", "Cities", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col("State", nameof(MasterListRow.StateName), 140),
                Col("Pincode", nameof(MasterListRow.Pincode), 80),
                Col("Status", nameof(MasterListRow.Status), 70)),
                state: true),

            List("AreaMasterList", "Area List", "Areas", Simple("Description")),
            List("RouteMasterList", "Route List", "Routes", Simple("Description")),
            List("CategoryMasterList", "Category List", "Categories", Simple("Description")),

            List("SalesmanMasterList", "Salesman List", "Salesmen", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Phone", nameof(MasterListRow.Phone), 90),
                Col("Mobile", nameof(MasterListRow.Mobile), 90),
                Col("Email", nameof(MasterListRow.Email), 160),
                Col("Address", nameof(MasterListRow.Address), 180),
                Col("Status", nameof(MasterListRow.Status), 70))),

            List("EmployeeMasterList", "Employee List", "Employees", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Designation", nameof(MasterListRow.Designation), 120),
                Col("Phone", nameof(MasterListRow.Phone), 90),
                Col("Joined", nameof(MasterListRow.JoinDate), 90, "dd-MM-yyyy"),
                Col("Left", nameof(MasterListRow.LeftDate), 90, "dd-MM-yyyy"),
                Col("Salesman", nameof(MasterListRow.SalesmanName), 120),
                Col("Bank", nameof(MasterListRow.BankName), 120),
                Col("Account No", nameof(MasterListRow.BankAccountNo), 120),
                Col("IFSC", nameof(MasterListRow.BankIfsc), 90),
                Col("Status", nameof(MasterListRow.Status), 70)),
                salesman: true, groups: [ReportGroupLevel.Designation]),

            List("RetailPatientMasterList", "Retail Patient List", "Patients", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Mobile", nameof(MasterListRow.Mobile), 90),
                Col("Place", nameof(MasterListRow.PatientPlace), 140),
                Col("Doctor", nameof(MasterListRow.DoctorName), 140),
                Col("Email", nameof(MasterListRow.Email), 160),
                Col("Status", nameof(MasterListRow.Status), 70)),
                doctor: true),

            List("RetailDoctorMasterList", "Retail Doctor List", "Doctors", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col("Mobile", nameof(MasterListRow.Mobile), 100),
                Col("Status", nameof(MasterListRow.Status), 70))),

            List("ProductMasterList", "Product Master List", "Products", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 70),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Pack", nameof(MasterListRow.Packing), 70),
                Col("Main Company", nameof(MasterListRow.CompanyName), 130),
                Col("Company / Division", nameof(MasterListRow.CompanyDivision), 130),
                Col("Item Group", nameof(MasterListRow.ItemGroup), 100),
                Col("Item Category", nameof(MasterListRow.ItemCategory), 100),
                Col("HSN", nameof(MasterListRow.Hsn), 80),
                Col("Tax", nameof(MasterListRow.TaxName), 90),
                Col("Drug / Salt", nameof(MasterListRow.DrugSalt), 110),
                Col("MRP", nameof(MasterListRow.Mrp), 70, "N2"),
                Col("Sale Rate", nameof(MasterListRow.SaleRate), 70, "N2"),
                Col("Closing Qty", nameof(MasterListRow.ClosingQty), 80, "N2"),
                Col("Pri-Unit", nameof(MasterListRow.PrimaryUnit), 70),
                Col("Sec-Unit", nameof(MasterListRow.SecondaryUnit), 70),
                Col("Sec-Conversion", nameof(MasterListRow.SecondaryConversion), 80, "N2"),
                Col("Status", nameof(MasterListRow.Status), 70)),
                company: true, itemGroup: true, itemCategory: true, hsn: true, tax: true, drugSalt: true),

            List("ItemGroupMasterList", "Item Group List", "Item groups", Simple("Description")),
            List("ItemCategoryMasterList", "Item Category List", "Item categories", Simple("Description")),
            List("DrugSaltMasterList", "Drug / Salt List", "Drugs / salts", Simple("Description")),

            List("HsnMasterList", "HSN List", "HSN codes", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 100),
                Col("Description", nameof(MasterListRow.Description), 280, star: true),
                Col("Status", nameof(MasterListRow.Status), 70))),

            List("TaxMasterList", "Tax List", "Taxes", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Rate %", nameof(MasterListRow.TaxRate), 80, "N2"),
                Col("Status", nameof(MasterListRow.Status), 70)),
                groups: [ReportGroupLevel.Rate]),

            List("LevyTypeMasterList", "Levy Type List", "Levy types", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 160, star: true),
                Col("Applies To", nameof(MasterListRow.AppliesTo), 120),
                Col("Effect", nameof(MasterListRow.EffectName), 100),
                Col("Sign", nameof(MasterListRow.LevySignName), 80),
                Col("Calculation", nameof(MasterListRow.CalculationMode), 160),
                Col("GST", nameof(MasterListRow.GstApplicableText), 60),
                Col("GST %", nameof(MasterListRow.DefaultGstRate), 70, "N2"),
                Col("Default Rate", nameof(MasterListRow.DefaultRate), 90, "N2"),
                Col("Status", nameof(MasterListRow.Status), 70)),
                groups: [ReportGroupLevel.AppliesTo, ReportGroupLevel.Effect]),

            List("MainCompanyMasterList", "Main Company List", "Main companies", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 180, star: true),
                Col("Phone", nameof(MasterListRow.Phone), 90),
                Col("Mobile", nameof(MasterListRow.Mobile), 90),
                Col("Email", nameof(MasterListRow.Email), 160),
                Col("Disc 1%", nameof(MasterListRow.Disc1), 70, "N2"),
                Col("Disc 2%", nameof(MasterListRow.Disc2), 70, "N2"),
                Col("Status", nameof(MasterListRow.Status), 70))),

            List("CompanyDivisionMasterList", "Company Division List", "Divisions", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 160, star: true),
                Col("Main Company", nameof(MasterListRow.CompanyName), 140),
                Col("Short Name", nameof(MasterListRow.ShortName), 100),
                Col("Phone", nameof(MasterListRow.Phone), 90),
                Col("Mobile", nameof(MasterListRow.Mobile), 90),
                Col("Emails", nameof(MasterListRow.Email), 160),
                Col("Cycle", nameof(MasterListRow.CycleDay), 60),
                Col("Frequency", nameof(MasterListRow.Frequency), 90),
                Col("Rack", nameof(MasterListRow.Rack), 70),
                Col("Shelf", nameof(MasterListRow.Shelf), 70),
                Col("Disc 1%", nameof(MasterListRow.Disc1), 70, "N2"),
                Col("Disc 2%", nameof(MasterListRow.Disc2), 70, "N2"),
                Col("Status", nameof(MasterListRow.Status), 70)),
                mainCompany: true),

            List("DocumentSeriesMasterList", "Document Series List", "Series", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Document", nameof(MasterListRow.EntryType), 140, star: true),
                Col("Prefix", nameof(MasterListRow.Prefix), 80),
                Col("Suffix", nameof(MasterListRow.Suffix), 80),
                Col("Start No", nameof(MasterListRow.StartNumber), 80, "N0"),
                Col("Pad", nameof(MasterListRow.PadLength), 50, "N0"),
                Col("Reset", nameof(MasterListRow.Frequency), 110),
                Col("Accounts", nameof(MasterListRow.AccountEffectText), 80),
                Col("Stock", nameof(MasterListRow.StockEffectText), 70),
                Col("Retail", nameof(MasterListRow.RetailSeriesText), 70),
                Col("Stock-only", nameof(MasterListRow.StockOnlyText), 80),
                Col("Status", nameof(MasterListRow.Status), 70)),
                groups: [ReportGroupLevel.DocumentType]),

            List("FinancialYearMasterList", "Financial Year List", "Financial years", Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Name", nameof(MasterListRow.Name), 140, star: true),
                Col("From", nameof(MasterListRow.StartDate), 100, "dd-MM-yyyy"),
                Col("To", nameof(MasterListRow.EndDate), 100, "dd-MM-yyyy"),
                Col("Status", nameof(MasterListRow.Status), 80),
                Col("Closed", nameof(MasterListRow.ClosedOn), 100, "dd-MM-yyyy"),
                Col("Read-only", nameof(MasterListRow.ReadOnlyText), 80)))
        ];

        /// <summary>
        /// Builds one Spec and its option profile. Every report gets the active-only filter, while
        /// each other filter stays off unless its flag is passed. A null groups value becomes an
        /// empty list of allowed levels. DefaultColumns mirrors the column layout with every column
        /// visible and DisplayOrder set to its position. For StateMasterList the order is Sr 0,
        /// Code 1, Name 2, GST Code 3, Status 4.
        /// </summary>
        private static Spec List(
            string key,
            string title,
            string countLabel,
            IReadOnlyList<ReportColumnDefinition> columns,
            bool accountGroup = false,
            bool city = false,
            bool area = false,
            bool route = false,
            bool category = false,
            bool salesman = false,
            bool company = false,
            bool itemGroup = false,
            bool itemCategory = false,
            bool state = false,
            bool mainCompany = false,
            bool doctor = false,
            bool hsn = false,
            bool tax = false,
            bool drugSalt = false,
            ReportGroupLevel[]? groups = null) =>
            new()
            {
                Key = key,
                Title = title,
                CountLabel = countLabel,
                Columns = columns,
                Profile = new()
                {
                    SupportsActiveOnlyFilter = true,
                    SupportsAccountGroupFilter = accountGroup,
                    SupportsCityFilter = city,
                    SupportsAreaFilter = area,
                    SupportsRouteFilter = route,
                    SupportsCategoryFilter = category,
                    SupportsSalesmanFilter = salesman,
                    SupportsCompanyFilter = company,
                    SupportsItemGroupFilter = itemGroup,
                    SupportsItemCategoryFilter = itemCategory,
                    SupportsStateFilter = state,
                    SupportsMainCompanyFilter = mainCompany,
                    SupportsDoctorFilter = doctor,
                    SupportsHsnFilter = hsn,
                    SupportsTaxFilter = tax,
                    SupportsDrugSaltFilter = drugSalt,
                    AllowedGroupLevels = groups ?? [],
                    DefaultColumns = columns.Select((column, index) => new ReportColumnOption
                    {
                        Header = column.Header,
                        BindingPath = column.BindingPath,
                        StringFormat = column.StringFormat,
                        Width = column.Width,
                        IsStarWidth = column.IsStarWidth,
                        IsVisible = true,
                        DisplayOrder = index
                    }).ToList()
                }
            };

        /// <summary>
        /// Five-column layout shared by the plain lookup lists: Sr, Code, a star-sized Name, a
        /// 220-wide extra column and Status. The extra column's header comes from the caller, but
        /// it always binds to Description. Every current caller passes "Description", for example
        /// for the area, route and category lists.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> Simple(string extraHeader)
            => Cols(
                Col("Sr", nameof(MasterListRow.SrNo), 50, "N0"),
                Col("Code", nameof(MasterListRow.Code), 80),
                Col("Name", nameof(MasterListRow.Name), 200, star: true),
                Col(extraHeader, nameof(MasterListRow.Description), 220),
                Col("Status", nameof(MasterListRow.Status), 70));

        /// <summary>
        /// Stores width, format and star flag exactly as given. A null format leaves the value
        /// unformatted by this definition, and star defaults to false, so a column is fixed-width
        /// unless asked otherwise.
        /// </summary>
        private static ReportColumnDefinition Col(string header, string path, double width, string? format = null, bool star = false)
            => new() { Header = header, BindingPath = path, StringFormat = format, Width = width, IsStarWidth = star };

        /// <summary>
        /// Returns the params array itself as the read-only list, with no copy. It only lets
        /// layouts be written as an argument list.
        /// </summary>
        private static IReadOnlyList<ReportColumnDefinition> Cols(params ReportColumnDefinition[] columns) => columns;
    }
}
