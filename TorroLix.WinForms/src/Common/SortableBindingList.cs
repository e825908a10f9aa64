/*
 * Lets a bound grid sort its rows by a column. ApplySortCore reorders the inner list in place by
 * the property's values and records the property and direction, which the Core properties report
 * back to the grid. RemoveSortCore only clears the flags and keeps the current order.
 */
using System.ComponentModel;

namespace TorroLix.WinForms.Common;

/// <summary>Eine BindingList, deren Spalten sich im Raster per Klick auf den Kopf sortieren lassen.</summary>
internal sealed class SortableBindingList<T> : BindingList<T>
{
    private bool _isSorted;
    private ListSortDirection _direction;
    private PropertyDescriptor? _property;

    public SortableBindingList(IEnumerable<T> items)
        : base(items.ToList())
    {
    }

    protected override bool SupportsSortingCore => true;

    protected override bool IsSortedCore => _isSorted;

    protected override ListSortDirection SortDirectionCore => _direction;

    protected override PropertyDescriptor? SortPropertyCore => _property;

    protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
    {
        // Null sorts before any value, and values that are not IComparable are compared ordinally
        // by their text; for example null, 3, 1 sorted ascending gives null, 1, 3.
        var comparer = Comparer<object>.Create((a, b) => a is null ? (b is null ? 0 : -1) : b is null ? 1
            : a is IComparable comparable ? comparable.CompareTo(b) : string.CompareOrdinal(a.ToString(), b.ToString()));
        var sorted = direction == ListSortDirection.Ascending
            ? Items.OrderBy(item => prop.GetValue(item), comparer).ToList()
            : Items.OrderByDescending(item => prop.GetValue(item), comparer).ToList();

        // Items is the wrapped list, so refilling it raises no per-item events; the single Reset
        // below makes the grid redraw once.
        Items.Clear();
        foreach (var item in sorted)
            Items.Add(item);

        _property = prop;
        _direction = direction;
        _isSorted = true;
        OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    protected override void RemoveSortCore()
    {
        _isSorted = false;
        _property = null;
    }
}
