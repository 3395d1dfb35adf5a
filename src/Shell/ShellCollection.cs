/*
 * Keeps a list of item records and sorts it by Index only when needed. Adding a record, or
 * building the collection from an existing list, sets Unsorted, and SortIfUnsorted clears it after
 * running CrtQsort. CrtQsort is iterative: it keeps pending ranges on its own stack instead of
 * recursing.
 */
using System;
using System.Collections.Generic;

namespace MW2.Shell
{
    /// <summary>A list of item records that can be sorted by Index.</summary>
    public sealed class ShellCollection
    {
        public readonly List<ItemRecord> Items;
        /// <summary>
        /// Set by Add and by the list constructor, and cleared only by SortIfUnsorted. Neither
        /// removal method touches it.
        /// </summary>
        public bool Unsorted;

        public ShellCollection()
        {
            Items = new List<ItemRecord>();
        }
        public ShellCollection(List<ItemRecord> items)
        {
            // The caller's list is stored as it is, so later changes made through either reference
            // are seen by both.
            Items = items;
            Unsorted = true;
        }

        public int Count => Items.Count;
        public ItemRecord this[int i] => Items[i];

        public void Add(ItemRecord it)
        {
            Items.Add(it);
            Unsorted = true;
        }

        /// <summary>Removes a record the way the career does (Career.RemoveItem).</summary>
        public void RemoveSameIndex(ItemRecord it) => Career.RemoveItem(Items, it);

        /// <summary>Removes this very record.</summary>
        public void RemoveRecord(ItemRecord it) => Items.Remove(it);

        /// <summary>
        /// Finds the first match in the current list order, so which of several records sharing an
        /// Index comes back depends on whether the list was sorted.
        /// </summary>
        public ItemRecord FirstOfIndex(int index) =>
            Items.Find(x => x.Index == index);

        /// <summary>Sort by Index, ascending, when something was added since the last sort.</summary>
        public void SortIfUnsorted()
        {
            if (!Unsorted) return;
            CrtQsort(Items, (a, b) => a.Index.CompareTo(b.Index));
            Unsorted = false;
        }

        /// <summary>A C runtime style quicksort: ranges of up to 8 by selection, larger ones by a
        /// median-of-three partition. Ties come out in its order, not in .NET's or LINQ's.</summary>
        public static void CrtQsort<T>(IList<T> v, Comparison<T> c)
        {
            void Swap(int a, int p)
            {
                if (a == p) return;
                T t = v[a]; v[a] = v[p]; v[p] = t;
            }

            int n = v.Count;
            if (n < 2) return;

            var stack = new Stack<(int lo, int hi)>();
            int lo = 0, hi = n - 1;
            for (;;)
            {
                int d = hi - lo + 1;
                bool repush = false;
                if (d <= 8)
                {
                    // Each pass moves the largest element of lo..sz to sz. Because the test is a
                    // strict >, the first of several equal maxima is the one chosen.
                    for (int sz = hi; sz > lo; sz--)
                    {
                        int chosen = lo;
                        for (int a = lo + 1; a <= sz; a++)
                            if (c(v[a], v[chosen]) > 0) chosen = a;
                        Swap(chosen, sz);
                    }
                }
                else
                {
                    // Sorts the three samples so that v[lo] <= v[mid] <= v[hi]. For example, with
                    // lo=0 and hi=9, d is 10 and mid is 5.
                    int mid = lo + d / 2;
                    if (c(v[lo], v[mid]) > 0) Swap(lo, mid);
                    if (c(v[lo], v[hi]) > 0) Swap(lo, hi);
                    if (c(v[mid], v[hi]) > 0) Swap(mid, hi);

                    int i = lo;
                    int j = hi;
                    int pivot = mid;
                    for (;;)
                    {
                        // i scans up for an element greater than the pivot and j scans down for
                        // one not greater. When j is swapped with the pivot's slot, pivot follows
                        // the value to i.
                        if (pivot > i) do i++; while (i < pivot && c(v[i], v[pivot]) <= 0);
                        if (pivot <= i)
                            do i++; while (i <= hi && c(v[i], v[pivot]) <= 0);
                        do j--; while (j > pivot && c(v[j], v[pivot]) > 0);
                        if (j < i) break;
                        Swap(i, j);
                        if (pivot == j) pivot = i;
                    }

                    // j steps back over elements equal to the pivot, so the left range stops
                    // before that equal run and the run is not sorted again.
                    j++;
                    if (pivot < j) do j--; while (j > pivot && c(v[j], v[pivot]) == 0);
                    if (pivot >= j) do j--; while (j > lo && c(v[j], v[pivot]) == 0);

                    // Iterate over the smaller half, stack the bigger: keeps it O(log n).
                    if (j - lo >= hi - i)
                    {
                        if (lo < j) stack.Push((lo, j));
                        // repush continues with the range just chosen without touching the stack;
                        // otherwise the next range is popped.
                        if (i < hi) { lo = i; repush = true; }
                    }
                    else
                    {
                        if (i < hi) stack.Push((i, hi));
                        if (lo < j) { hi = j; repush = true; }
                    }
                }
                if (repush) continue;
                if (stack.Count == 0) break;
                var top = stack.Pop();
                lo = top.lo;
                hi = top.hi;
            }
        }
    }
}
