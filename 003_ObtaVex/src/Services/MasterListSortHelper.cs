/*
 * Sorts master-list rows in place. ResolveListSort picks the sort key: it switches to a document
 * date, newest first, when the row type has one and the request is Name or a property the type
 * lacks. MasterEntityDisplayComparer then orders rows by that key and breaks ties by Name, Code,
 * document number and Id. The comparer compiles its property getters once, from the first row's
 * type, so every row is expected to share that type. ApplyDefaultSort clears the view's own
 * sorting, reorders the backing list and refreshes the view.
 */
using System.Collections;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Data;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Orders master list rows by entity Name (A–Z, case-insensitive), or by document date (newest first) for document lists.
/// </summary>
public static class MasterListSortHelper
{
    /// <summary>
    /// Candidate date properties, checked in this order; the first one the row type exposes
    /// (case-insensitive) becomes the fallback key.
    /// </summary>
    private static readonly string[] DocumentDateNames =
    [
        "InvoiceDate", "VoucherDate", "NoteDate", "ChallanDate", "OrderDate",
        "QuotationDate", "EntryDate", "ClaimDate", "DepositDate", "ChequeDate"
    ];

    /// <summary>Sorts list rows by Name (case-insensitive A–Z), or by document date when the rows have one.</summary>
    public static void SortListInPlace(IList<object> items)
    {
        // Asks for Name ascending; ResolveListSort may still turn this into a descending
        // document-date sort.
        SortListInPlace(items, sortProperty: "Name", ascending: true);
    }

    /// <summary>
    /// Uses the document date property, newest first, when the type has one and the requested property is Name or does not exist.
    /// </summary>
    public static (string? SortProperty, bool Ascending) ResolveListSort(Type itemType, string? sortProperty, bool ascending)
    {
        // A null sortProperty is looked up as an empty name, which matches no property, so
        // preferred is null and the date fallback wins whenever one exists.
        var preferred = itemType.GetProperty(sortProperty ?? string.Empty,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        var fallback = DocumentDateNames
            .Select(name => itemType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
            .FirstOrDefault(property => property != null);

        // Example: an invoice type with Name and InvoiceDate asked for "Name" returns
        // ("InvoiceDate", false), using the property's declared casing. If asked for an existing
        // "Amount", it keeps the request. A type with no date property always gets the request
        // back unchanged.
        if (fallback != null &&
            (preferred == null || string.Equals(sortProperty, "Name", StringComparison.OrdinalIgnoreCase)))
            return (fallback.Name, false);

        return (sortProperty, ascending);
    }

    public static void SortListInPlace(IList<object> items, string? sortProperty, bool ascending)
    {
        // Zero or one row needs no ordering, and this check also guarantees that items[0] exists
        // for the type lookups below.
        if (items.Count <= 1)
            return;

        // The first row's runtime type decides both the resolved key and the getters the comparer
        // compiles.
        var (resolvedSort, resolvedAscending) = ResolveListSort(items[0].GetType(), sortProperty, ascending);
        sortProperty = resolvedSort;
        ascending = resolvedAscending;

        var comparer = new MasterEntityDisplayComparer(items[0].GetType(), sortProperty, ascending);
        // A List<object> is sorted in place with List.Sort, which is not stable. The OrderBy path
        // below is stable, so rows that tie on every key may end up in a different order on the
        // two paths.
        if (items is List<object> list)
        {
            list.Sort((a, b) => comparer.Compare(a, b));
            return;
        }

        // Other IList implementations are ordered into a copy first, then the same instance is
        // cleared and refilled in the new order.
        var ordered = items.Cast<object>()
            .OrderBy(x => x, Comparer<object>.Create(comparer.Compare))
            .ToList();
        items.Clear();
        foreach (var item in ordered)
            items.Add(item);
    }

    /// <summary>
    /// Applies the default sort to the backing list and clears the view's sort descriptions and custom sort.
    /// </summary>
    public static void ApplyDefaultSort(ListCollectionView view, IList<object> items)
    {
        if (view == null || items == null || items.Count == 0)
            return;

        // Clearing SortDescriptions and CustomSort first keeps the view from reapplying its own
        // ordering on top of the list order when it refreshes.
        view.SortDescriptions.Clear();
        view.CustomSort = null;
        SortListInPlace(items);
        view.Refresh();
    }
}

/// <summary>
/// Compares rows of one type in stages: primary key, Name, Code, document number, then Id. Each
/// stage applies only if the type has that property, and a later stage runs only when all earlier
/// ones tie. A descending sort negates the result of every stage alike.
/// </summary>
internal sealed class MasterEntityDisplayComparer : IComparer {
        /// <summary>
        /// The first of these names the type has becomes the document-number tie-breaker; a primary
        /// key with one of these names also gets natural ordering.
        /// </summary>
        private static readonly string[] DocumentNumberNames =
        [
            "InvoiceNo", "NoteNo", "VoucherNo", "ChallanNo", "OrderNo", "QuotationNo", "EntryNo", "DocumentNo"
        ];

        /// <summary>
        /// Date properties whose time of day matters; a DateTime primary key with any other name is
        /// compared by calendar date only.
        /// </summary>
        private static readonly HashSet<string> ClockDateNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "CreatedDate", "ModifiedDate", "LastLogin", "OccurredAt"
        };

        private readonly PropertyInfo? _sortProp;
        private readonly PropertyInfo? _nameProp;
        private readonly PropertyInfo? _codeProp;
        private readonly PropertyInfo? _numberProp;
        private readonly PropertyInfo? _idProp;
        /// <summary>
        /// Getters are compiled once in the constructor, each paired with the PropertyInfo field
        /// above. A getter is null when its property is missing, and Read then yields null for
        /// every row.
        /// </summary>
        private readonly Func<object, object?>? _sortGet;
        private readonly Func<object, object?>? _nameGet;
        private readonly Func<object, object?>? _codeGet;
        private readonly Func<object, object?>? _numberGet;
        private readonly Func<object, object?>? _idGet;
        private readonly bool _ascending;
        /// <summary>
        /// Example: two invoices sorted by InvoiceDate on the same day but at different times
        /// compare equal here and fall through to the tie-breakers.
        /// </summary>
        private readonly bool _primaryIsDateOnly;

        public MasterEntityDisplayComparer(Type itemType, string? sortProperty = "Name", bool ascending = true)
        {
            _ascending = ascending;
            _sortProp = ResolveProperty(itemType, sortProperty);
            _nameProp = itemType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            _codeProp = itemType.GetProperty("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            _numberProp = DocumentNumberNames
                .Select(name => ResolveProperty(itemType, name))
                .FirstOrDefault(property => property != null);
            _idProp = ResolveProperty(itemType, "Id");
            _sortGet = CompileGetter(_sortProp);
            _nameGet = CompileGetter(_nameProp);
            _codeGet = CompileGetter(_codeProp);
            _numberGet = CompileGetter(_numberProp);
            _idGet = CompileGetter(_idProp);
            _primaryIsDateOnly = _sortProp != null
                                 && IsDateTime(_sortProp.PropertyType)
                                 && !ClockDateNames.Contains(_sortProp.Name);
        }

        // Compile a typed getter instead of using reflection per row (PropertyInfo.GetValue on
        // thousands of entities makes list sorting slow).
        private static Func<object, object?>? CompileGetter(PropertyInfo? property)
        {
            // Without a property or a get accessor there is no getter, and that stage then sees
            // two nulls.
            if (property?.GetMethod is not { } getter || property.DeclaringType is not { } declaringType)
                return null;

            var instance = Expression.Parameter(typeof(object), "item");
            // Builds item => (object)((DeclaringType)item).Property. Value types are boxed, and a
            // row that is not of the declaring type throws InvalidCastException when the getter is
            // called.
            var body = Expression.Property(Expression.Convert(instance, declaringType), property);
            return Expression.Lambda<Func<object, object?>>(Expression.Convert(body, typeof(object)), instance).Compile();
        }

        private static object? Read(Func<object, object?>? getter, object item)
            => getter?.Invoke(item);

        private static PropertyInfo? ResolveProperty(Type itemType, string? propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return null;

            return itemType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null rows come first when ascending and last when descending.
            if (x == null) return _ascending ? -1 : 1;
            if (y == null) return _ascending ? 1 : -1;

            if (_sortProp != null)
            {
                var sorted = _primaryIsDateOnly
                    ? CompareDates(Read(_sortGet, x), Read(_sortGet, y))
                    : ComparePropertyValues(_sortProp, Read(_sortGet, x), Read(_sortGet, y));
                if (sorted != 0)
                    return _ascending ? sorted : -sorted;
            }

            // Name is skipped when it is the primary key, because it already tied there. This
            // stage also runs when no primary key resolved, so an unknown sort property still
            // gives Name-then-Code order.
            if (_nameProp != null && !ReferenceEquals(_nameProp, _sortProp))
            {
                var nameCompare = string.Compare(Read(_nameGet, x)?.ToString() ?? string.Empty, Read(_nameGet, y)?.ToString() ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
                if (nameCompare != 0)
                    return _ascending ? nameCompare : -nameCompare;
            }

            if (_codeProp != null && !ReferenceEquals(_codeProp, _sortProp))
            {
                var codeCompare = string.Compare(Read(_codeGet, x)?.ToString() ?? string.Empty, Read(_codeGet, y)?.ToString() ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
                if (codeCompare != 0)
                    return _ascending ? codeCompare : -codeCompare;
            }

            // The document-number and Id stages run only when a primary key resolved; without one,
            // rows equal on Name and Code compare 0.
            if (_sortProp != null && _numberProp != null && !ReferenceEquals(_numberProp, _sortProp))
            {
                var numberCompare = CompareNatural(Read(_numberGet, x)?.ToString(), Read(_numberGet, y)?.ToString());
                if (numberCompare != 0)
                    return _ascending ? numberCompare : -numberCompare;
            }

            if (_sortProp == null || _idProp == null || ReferenceEquals(_idProp, _sortProp))
                return 0;

            var idCompare = ComparePropertyValues(_idProp, Read(_idGet, x), Read(_idGet, y));
            return _ascending ? idCompare : -idCompare;
        }

        private static bool IsDateTime(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(DateTime);
        }

        private static int CompareDates(object? left, object? right)
        {
            // A value that is not a DateTime becomes null, and .Date drops the time. Null dates
            // sort before real dates before the direction sign is applied.
            var leftDate = (left as DateTime?)?.Date;
            var rightDate = (right as DateTime?)?.Date;
            if (leftDate == null && rightDate == null) return 0;
            if (leftDate == null) return -1;
            if (rightDate == null) return 1;
            return leftDate.Value.CompareTo(rightDate.Value);
        }

        /// <summary>Orders alphanumeric references character by character, comparing numeric segments by value (4 &lt; 10).</summary>
        private static int CompareNatural(string? left, string? right)
        {
            left ??= string.Empty;
            right ??= string.Empty;
            var i = 0;
            var j = 0;

            while (i < left.Length && j < right.Length)
            {
                if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
                {
                    // Leading zeros are skipped first, so "007" and "7" yield digit runs of equal
                    // length.
                    while (i < left.Length && left[i] == '0')
                        i++;
                    while (j < right.Length && right[j] == '0')
                        j++;

                    var startI = i;
                    var startJ = j;
                    while (i < left.Length && char.IsDigit(left[i]))
                        i++;
                    while (j < right.Length && char.IsDigit(right[j]))
                        j++;

                    // Once zeros are stripped, the longer digit run is the larger number. Example:
                    // "INV-9" vs "INV-10" gives runs of length 1 and 2, so INV-9 sorts first. Runs
                    // of equal length are compared ordinally, which matches numeric order.
                    var lengthCompare = (i - startI).CompareTo(j - startJ);
                    if (lengthCompare != 0)
                        return lengthCompare;

                    var digitCompare = string.Compare(left, startI, right, startJ, i - startI, StringComparison.Ordinal);
                    if (digitCompare != 0)
                        return digitCompare;

                    // Equal runs continue past their digits; i and j can now sit at different
                    // positions when the two strings had different numbers of leading zeros.
                    continue;
                }

                // Characters that are not digits compare case-insensitively through invariant
                // upper case.
                var charCompare = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
                if (charCompare != 0)
                    return charCompare;

                i++;
                j++;
            }

            // Once either string is used up, the one with more characters left sorts later.
            // Example: "A1" vs "A1B" leaves 0 and 1, so A1 comes first; "007" vs "7" leaves 0 and
            // 0, so they are equal.
            return (left.Length - i).CompareTo(right.Length - j);
        }

        private static int ComparePropertyValues(PropertyInfo property, object? left, object? right)
        {
            // A primary key named like a document number gets natural ordering, whatever type its
            // values have.
            if (DocumentNumberNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                return CompareNatural(left?.ToString(), right?.ToString());

            // Values of the same runtime type that implement IComparable use their own order.
            // Mixed types, or a null right value, fall back to case-insensitive text, where null
            // counts as empty.
            if (left is IComparable comparable && right != null && left.GetType() == right.GetType())
                return comparable.CompareTo(right);

            return string.Compare(left?.ToString() ?? string.Empty, right?.ToString() ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }
}
