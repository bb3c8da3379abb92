/*
 * Sorts an array in place, using a Hoare-style partition around the median of its first, middle
 * and last keys. It is not stable, so equal keys may change places. After each partition it
 * recurses into the smaller side and loops on the larger one, which bounds the recursion depth.
 */
using System;

namespace TelreLin.Gameplay.AI.Fuzzy;

/// <summary>
/// A median-of-three quicksort, used where equal keys must end up in the order this algorithm leaves them.
/// </summary>
internal static class LegacySort
{
    public static void QuickSort<T>(T[] keys, Comparison<T> compare)
    {
        if (keys.Length <= 1) return;
        QuickSort(keys, compare, 0, keys.Length - 1);
    }

    private static void QuickSort<T>(T[] keys, Comparison<T> compare, int left, int right)
    {
        do
        {
            int i = left;
            int j = right;

            int middle = i + ((j - i) >> 1);
            // These three swaps put the first, middle and last keys in order, leaving their median
            // at middle to serve as the pivot.
            SwapIfGreater(keys, compare, i, middle);
            SwapIfGreater(keys, compare, i, j);
            SwapIfGreater(keys, compare, middle, j);

            var key = keys[middle];

            do
            {
                while (compare(keys[i], key) < 0) i++;
                while (compare(key, keys[j]) < 0) j--;

                // Once the two scans cross, i marks the start of the right part and j the end of
                // the left part.
                if (i > j) break;

                if (i < j) (keys[i], keys[j]) = (keys[j], keys[i]);

                i++;
                j--;
            } while (i <= j);

            if (j - left <= right - i)
            {
                if (left < j) QuickSort(keys, compare, left, j);
                left = i;
            }
            else
            {
                if (i < right) QuickSort(keys, compare, i, right);
                right = j;
            }
        } while (left < right);
    }

    private static void SwapIfGreater<T>(T[] keys, Comparison<T> compare, int a, int b)
    {
        if (a != b && compare(keys[a], keys[b]) > 0)
            (keys[a], keys[b]) = (keys[b], keys[a]);
    }
}
