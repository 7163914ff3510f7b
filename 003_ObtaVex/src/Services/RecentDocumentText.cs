/*
 * Reads the first scan strings, drops case-insensitive duplicates keeping earliest, and returns at
 * most keep.
 */
namespace ObtaVex.Services;

public static class RecentDocumentText
{
    public static List<string> LatestDistinct(IQueryable<string> newestFirst, int scan = 300, int keep = 50)
        => newestFirst.Take(scan).ToList()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(keep)
            .ToList();
}
