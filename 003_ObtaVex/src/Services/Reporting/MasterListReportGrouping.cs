/*
 * Turns a flat list of report rows into the rows actually displayed, numbered and optionally
 * nested by the grouping levels chosen in the run options. With no usable levels, it copies the
 * rows in their given order and numbers them from 1. Otherwise Apply starts a recursion in Append
 * that splits rows by a text key per level and sorts the groups. At the deepest level it sorts
 * rows by name then code and numbers them with one counter shared across all groups by ref. The
 * output is made only of reflection-built copies and new rows, so the input rows are left
 * untouched.
 */
using System.Globalization;
using System.Reflection;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting
{
    internal static class MasterListReportGrouping
    {
        /// <summary>
        /// Gathered once, for use by Clone: every public instance property that can be both read
        /// and written and is not an indexer.
        /// </summary>
        private static readonly PropertyInfo[] CopyableProperties = typeof(ReportDisplayRow)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
            .ToArray();

        public static List<ReportDisplayRow> Apply(IReadOnlyList<ReportDisplayRow> rows, ReportRunOptions options)
        {
            // A null hierarchy counts as empty. None and Item levels are dropped, and duplicates
            // are removed while first-seen order is kept, so [City, None, City, Area] becomes
            // [City, Area].
            var levels = (options.GroupHierarchy ?? new())
                .Where(level => level != ReportGroupLevel.None && level != ReportGroupLevel.Item)
                .Distinct()
                .ToList();
            // Keeps the caller's row order, unlike the grouped path, which sorts.
            if (levels.Count == 0) return Renumber(rows);

            var result = new List<ReportDisplayRow>();
            var serial = 1;
            // The serial counter is passed by ref so numbering runs continuously through all
            // groups, and the label path starts empty.
            Append(result, rows, levels, 0, options, ref serial, new List<string>());
            return result;
        }

        private static void Append(
            List<ReportDisplayRow> result,
            IEnumerable<ReportDisplayRow> rows,
            IReadOnlyList<ReportGroupLevel> levels,
            int levelIndex,
            ReportRunOptions options,
            ref int serial,
            IReadOnlyList<string> path)
        {
            // Deepest level reached: emit the data rows of the current group.
            if (levelIndex >= levels.Count)
            {
                // Sorts within the group by name and then code, both ignoring case.
                foreach (var row in rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
                {
                    var copy = Clone(row);
                    copy.RowKind = ReportRowKind.Data;
                    copy.SrNo = serial++;
                    // Used only when the enclosing levels are not shown as headings. The
                    // accumulated group keys become a name prefix, so path ["Pune", "(No Area)"]
                    // with name "Asha" gives "[Pune / (No Area)] Asha".
                    if (path.Count > 0) copy.Name = $"[{string.Join(" / ", path)}] {row.Name}";
                    result.Add(copy);
                }
                return;
            }

            var level = levels[levelIndex];
            // The first level follows GroupDisplay and every deeper level follows SubGroupDisplay.
            // Heading mode emits heading rows, and any other mode labels data rows with the path
            // prefix instead.
            var showHeading = (levelIndex == 0 ? options.GroupDisplay : options.SubGroupDisplay) == ReportGroupDisplay.Heading;
            // Group keys sort as text ignoring case, so Rate keys order as "12" before "5".
            foreach (var group in rows.GroupBy(row => Key(row, level)).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                var currentPath = path.Append(group.Key).ToList();
                if (showHeading)
                {
                    // Each heading is framed by blank spacer rows. A first-level heading gets the
                    // "company" section style and deeper headings get "item".
                    result.Add(new ReportDisplayRow { RowKind = ReportRowKind.BlankSpacer });
                    result.Add(new ReportDisplayRow
                    {
                        RowKind = ReportRowKind.GroupHeading,
                        Level = levelIndex,
                        SectionStyle = levelIndex == 0 ? "company" : "item",
                        GroupLabel = group.Key,
                        Name = group.Key
                    });
                    result.Add(new ReportDisplayRow { RowKind = ReportRowKind.BlankSpacer });
                    // Starts an empty path, so rows below a heading carry only the keys of
                    // non-heading levels beneath it, and keys gathered above the heading are
                    // dropped.
                    Append(result, group, levels, levelIndex + 1, options, ref serial, new List<string>());
                }
                else
                {
                    Append(result, group, levels, levelIndex + 1, options, ref serial, currentPath);
                }
            }
        }

        private static List<ReportDisplayRow> Renumber(IReadOnlyList<ReportDisplayRow> rows)
        {
            var serial = 1;
            var output = new List<ReportDisplayRow>(rows.Count);
            foreach (var source in rows)
            {
                var copy = Clone(source);
                copy.RowKind = ReportRowKind.Data;
                copy.SrNo = serial++;
                output.Add(copy);
            }
            return output;
        }

        /// <summary>
        /// Blank values become "(No label)" and other values are trimmed. Area, Route and HSN fall
        /// back to a second field when the first is blank. Company and MainCompany both read
        /// CompanyName. Rate uses up to two decimals in the invariant culture, so 18.00 gives "18"
        /// and 12.5 gives "12.5". Any level not listed groups under "(Group)".
        /// </summary>
        private static string Key(ReportDisplayRow row, ReportGroupLevel level) => level switch
        {
            ReportGroupLevel.Company => Missing(row.CompanyName, "Company"),
            ReportGroupLevel.MainCompany => Missing(row.CompanyName, "Main Company"),
            ReportGroupLevel.Division => Missing(row.CompanyDivision, "Division"),
            ReportGroupLevel.ItemGroup => Missing(row.ItemGroup, "Item Group"),
            ReportGroupLevel.ItemCategory => Missing(row.ItemCategory, "Item Category"),
            ReportGroupLevel.AccountGroup => Missing(row.AccountGroup, "Account Head"),
            ReportGroupLevel.City => Missing(row.City, "City"),
            ReportGroupLevel.Area => Missing(First(row.Area, row.AreaName), "Area"),
            ReportGroupLevel.Route => Missing(First(row.Route, row.RouteName), "Route"),
            ReportGroupLevel.Category => Missing(row.Category, "Category"),
            ReportGroupLevel.Salesman => Missing(row.SalesmanName, "Salesman"),
            ReportGroupLevel.State => Missing(row.StateName, "State"),
            ReportGroupLevel.Doctor => Missing(row.DoctorName, "Doctor"),
            ReportGroupLevel.Designation => Missing(row.Designation, "Designation"),
            // Account master groupings.
            ReportGroupLevel.Parent => Missing(row.ParentName, "Parent Head"),
            ReportGroupLevel.Nature => Missing(row.NatureName, "Nature"),
            ReportGroupLevel.Statement => Missing(row.StatementName, "Statement"),
            ReportGroupLevel.Hsn => Missing(First(row.Hsn, row.HsnCode), "HSN"),
            ReportGroupLevel.Tax => Missing(row.TaxName, "Tax"),
            ReportGroupLevel.DrugSalt => Missing(row.DrugSalt, "Drug / Salt"),
            ReportGroupLevel.AppliesTo => Missing(row.AppliesTo, "Applies To"),
            ReportGroupLevel.Effect => Missing(row.EffectName, "Effect"),
            ReportGroupLevel.Rate => row.TaxRate.ToString("0.##", CultureInfo.InvariantCulture),
            ReportGroupLevel.DocumentType => Missing(row.EntryType, "Document"),
            _ => "(Group)"
        };

        /// <summary>
        /// The left value wins unless it is blank. A null right value becomes empty text, which
        /// Missing then turns into its placeholder.
        /// </summary>
        private static string First(string? left, string? right) => string.IsNullOrWhiteSpace(left) ? right ?? string.Empty : left;
        private static string Missing(string? value, string label) => string.IsNullOrWhiteSpace(value) ? $"(No {label})" : value.Trim();

        /// <summary>
        /// Shallow copy: reference-typed property values are shared between source and copy.
        /// </summary>
        private static ReportDisplayRow Clone(ReportDisplayRow source)
        {
            var copy = new ReportDisplayRow();
            foreach (var property in CopyableProperties)
                property.SetValue(copy, property.GetValue(source));
            return copy;
        }
    }
}
