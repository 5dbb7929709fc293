/*
 * Shows ArrayManager<double> handing out three consecutive segments of one 1000-element array,
 * copying one segment into a SpannedArray<float> with conversion, and freeing the first segment so
 * the later ones move down. Each output line reports segment start indexes, lengths and values, or
 * the manager's used and remaining counts.
 */
using System;
using Agilent.Common.MemoryManager;

namespace Example
{
    /// <summary>
    /// Shows a caller's use of the library: segments of one large array, a copy into a
    /// spanned array, and compaction after a segment is freed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            double[] storage = new double[1000];
            ArrayManager<double> manager = new ArrayManager<double>(storage);
            Console.WriteLine("Manager over double[" + manager.TotalLength + "]");

            // Segments are placed in request order, so first covers 0 to 3, second 4 to 9 and
            // third 10 to 14, leaving 985 of the 1000 unused.
            ArraySegmentEx<double> first = manager.GetSegment(4);
            ArraySegmentEx<double> second = manager.GetSegment(6);
            ArraySegmentEx<double> third = manager.GetSegment(5);
            for (int i = 0; i < first.Length; i++)
                first[i] = i * 0.5;
            for (int i = 0; i < second.Length; i++)
                second[i] = 10 + i;
            for (int i = 0; i < third.Length; i++)
                third[i] = 100 * (i + 1);
            Console.WriteLine("Three segments: used " + manager.UsedLength + ", remaining " + manager.RemainingLength);
            Show("first", first);
            Show("second", second);
            Show("third", third);

            // Starting from length 0, CopyFrom grows the spanned array to the six values of
            // second, which fit in a single node.
            SpannedArray<float> spanned = new SpannedArray<float>(0);
            spanned.CopyFrom(second);
            Console.WriteLine("second copied into SpannedArray<float>: length " + spanned.Length
                + ", nodes " + spanned.ToArray().Length + ", values " + string.Join(", ", spanned));

            // Clearing first drops its length to 0 and shifts second to index 0 and third to 6
            // with their values, so used falls to 11.
            manager.ClearSegment(first);
            Console.WriteLine("first cleared: its length is " + first.Length + ", used " + manager.UsedLength
                + ", remaining " + manager.RemainingLength);
            Show("second", second);
            Show("third", third);
        }

        private static void Show(string name, ArraySegmentEx<double> segment)
        {
            Console.WriteLine("  " + name + " at " + segment.InnerLowerBound + ", length " + segment.Length
                + ": " + string.Join(", ", segment));
        }
    }
}
