using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// Loads the header rows of a transaction list grid. Reference navigations that the grid's
/// column list names (for example "Party") are loaded with the rows; with no column list, the
/// rows alone are read.
/// </summary>
public static class TransactionListHeaderQuery
{
    public static List<T> ToListForGrid<T>(IQueryable<T> query, IReadOnlyCollection<string>? columns) where T : class
    {
        if (columns != null)
        {
            foreach (var column in columns.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var property = typeof(T).GetProperty(column, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !IsReferenceNavigation(property.PropertyType))
                    continue;
                query = query.Include(property.Name);
            }
        }

        return query.ToList();
    }

    private static bool IsReferenceNavigation(Type type) =>
        type.IsClass
        && type != typeof(string)
        && type != typeof(byte[])
        && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type)
        && type.Namespace?.StartsWith("ObtaVex.Models", StringComparison.Ordinal) == true;
}
