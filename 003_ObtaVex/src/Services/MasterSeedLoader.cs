/*
 * Seeds the HSN and City master tables from CSV files when those tables have no real data. Both
 * seed methods find their file through GetSeedFolder, parse it with ReadCsv, map header names to
 * column indexes with FindColumn, and add new entities to the context they are given. They never
 * call SaveChanges on the added rows, so the caller must save afterwards. The only save here is
 * the city path's save right after it deletes a placeholder row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    public static class MasterSeedLoader
    {
        /// <summary>
        /// Uses the installed folder only if it exists and holds at least one seed file; otherwise
        /// uses the project's Data/Seed folder if present. If neither applies it still returns the
        /// installed path, so the callers' File.Exists checks simply skip seeding.
        /// </summary>
        public static string GetSeedFolder()
        {
            String installedFolder = Path.Combine(AppPaths.GetApplicationDataDirectory(), "Seed");
            if (Directory.Exists(installedFolder) &&
                (File.Exists(Path.Combine(installedFolder, "cities.csv")) ||
                 File.Exists(Path.Combine(installedFolder, "hsn.csv"))))
                return installedFolder;

            String devFolder = Path.Combine(DatabaseService.GetProjectRootDirectory(), "Data", "Seed");
            if (Directory.Exists(devFolder))
                return devFolder;

            return installedFolder;
        }

        public static void SeedHsnFromCsv(MasterDbContext context)
        {
            // Any existing HSN row stops seeding, so running this again never adds duplicates.
            if (context.HSNs.Any())
                return;

            String filePath = Path.Combine(GetSeedFolder(), "hsn.csv");
            if (!File.Exists(filePath))
                return;

            List<String[]> rows = ReadCsv(filePath);
            if (rows.Count == 0)
                return;

            String[] header = rows[0];
            // Headers match without regard to case or spaces, so "HSN Code" matches "hsncode"; the
            // leftmost matching column wins.
            int codeCol = FindColumn(header, "code", "hsn", "hsn code", "hsncode");
            int descCol = FindColumn(header, "description", "desc", "name");
            // The code column is required, while the description column is optional.
            if (codeCol < 0)
                return;

            // Codes are trimmed and compared without regard to case, so a later "ab12" after
            // "AB12" is skipped and the first row is kept.
            HashSet<String> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (String[] row in rows.Skip(1))
            {
                if (codeCol >= row.Length)
                    continue;
                String code = row[codeCol].Trim();
                if (String.IsNullOrWhiteSpace(code) || !seen.Add(code))
                    continue;

                String? description = descCol >= 0 && descCol < row.Length
                    ? row[descCol].Trim()
                    : null;

                context.HSNs.Add(new HSN
                {
                    Code = code,
                    Description = String.IsNullOrWhiteSpace(description) ? null : description,
                    IsActive = true
                });
            }
        }

        public static void SeedCitiesFromCsv(MasterDbContext context)
        {
            // More than one city is treated as real data. A single city counts as a placeholder
            // only if its code is DEFAULT; it is deleted and saved before the file is checked, so
            // a missing CSV leaves the table empty.
            int existingCount = context.Cities.Count();
            if (existingCount > 1)
                return;

            if (existingCount == 1)
            {
                City? first = context.Cities.AsNoTracking().FirstOrDefault();
                if (first == null || !String.Equals(first.Code, "DEFAULT", StringComparison.OrdinalIgnoreCase))
                    return;
                context.Cities.RemoveRange(context.Cities);
                context.SaveChanges();
            }

            String filePath = Path.Combine(GetSeedFolder(), "cities.csv");
            if (!File.Exists(filePath))
                return;

            List<String[]> rows = ReadCsv(filePath);
            if (rows.Count == 0)
                return;

            String[] header = rows[0];
            int codeCol = FindColumn(header, "code", "city code");
            int nameCol = FindColumn(header, "name", "city", "city name");
            int stateGstCol = FindColumn(header, "stategstcode", "state gst", "state code", "gst code", "state");
            int pinCol = FindColumn(header, "pincode", "pin", "zip");
            if (nameCol < 0)
                return;

            // ToDictionary throws if two states share a GST code or name under case-insensitive
            // comparison.
            Dictionary<String, int> stateByGst = context.States.AsNoTracking()
                .Where(s => s.GSTCode != null)
                .ToDictionary(s => s.GSTCode!, s => s.Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<String, int> stateByName = context.States.AsNoTracking()
                .ToDictionary(s => s.Name, s => s.Id, StringComparer.OrdinalIgnoreCase);

            DateTime now = DateTime.Now;
            // Every named row advances nextCode, even rows that supply their own code. So the
            // third named row without a code gets "3", matching its position among named rows.
            int nextCode = 1;
            foreach (String[] row in rows.Skip(1))
            {
                if (nameCol >= row.Length)
                    continue;
                String name = row[nameCol].Trim();
                if (String.IsNullOrWhiteSpace(name))
                    continue;

                String code = codeCol >= 0 && codeCol < row.Length && !String.IsNullOrWhiteSpace(row[codeCol])
                    ? row[codeCol].Trim()
                    : nextCode.ToString(CultureInfo.InvariantCulture);
                nextCode++;

                int? stateId = null;
                if (stateGstCol >= 0 && stateGstCol < row.Length)
                {
                    String gstOrName = row[stateGstCol].Trim();
                    if (!String.IsNullOrWhiteSpace(gstOrName))
                    {
                        // Padding lets "7" match the GST code "07". If there is no GST match, the
                        // raw text is tried as a state name; if neither matches, StateId stays
                        // null.
                        if (stateByGst.TryGetValue(gstOrName.PadLeft(2, '0'), out int byGst))
                            stateId = byGst;
                        else if (stateByName.TryGetValue(gstOrName, out int byName))
                            stateId = byName;
                    }
                }

                String? pincode = null;
                if (pinCol >= 0 && pinCol < row.Length)
                {
                    String pin = row[pinCol].Trim();
                    if (!String.IsNullOrWhiteSpace(pin))
                        pincode = pin;
                }

                context.Cities.Add(new City
                {
                    Code = MasterTextNormalizer.ToUpperRequired(code),
                    Name = MasterTextNormalizer.ToUpperRequired(name),
                    StateId = stateId,
                    Pincode = MasterTextNormalizer.ToUpperOrNull(pincode),
                    IsActive = true,
                    CreatedDate = now
                });
            }
        }

        private static int FindColumn(String[] header, params String[] names)
        {
            for (int i = 0; i < header.Length; i++)
            {
                // Aliases are passed in lowercase, so only the header cell needs lowering.
                String cell = header[i].Trim().ToLowerInvariant();
                if (names.Any(n => cell == n || cell.Replace(" ", "") == n.Replace(" ", "")))
                    return i;
            }
            return -1;
        }

        private static List<String[]> ReadCsv(String path)
        {
            String[] lines = File.ReadAllLines(path);
            List<String[]> rows = new();
            foreach (String line in lines)
            {
                // Blank lines and lines starting with # are dropped, so the header is the first
                // remaining line.
                if (String.IsNullOrWhiteSpace(line))
                    continue;
                String trimmed = line.Trim();
                if (trimmed.StartsWith('#'))
                    continue;
                rows.Add(SplitCsvLine(line));
            }
            return rows;
        }

        private static String[] SplitCsvLine(String line)
        {
            // A tab anywhere in the line makes the whole line tab-delimited. Quotes are only
            // trimmed from the ends of each field, so a comma inside a quoted field still splits
            // it.
            if (line.Contains('\t'))
                return line.Split('\t').Select(c => c.Trim().Trim('"')).ToArray();
            return line.Split(',').Select(c => c.Trim().Trim('"')).ToArray();
        }
    }
}
