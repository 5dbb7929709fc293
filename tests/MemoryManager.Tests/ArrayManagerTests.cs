/*
 * Exercises ArrayManager<T> through xUnit: segments carved from one array in request order, the
 * reserve a root keeps before child managers begin, GetArrayManager ranges, compaction that moves
 * later segments and their data down when one is cleared, KeepAlive handling, and Reset and
 * ClearData confined to a manager's own range. Each test builds its own array and managers, so the
 * static PeakUsedLength is the only state they share.
 */
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;
using Xunit;

namespace MemoryManager.Tests
{
    public class ArrayManagerTests
    {
        /// <summary>
        /// PeakUsedLength is shared by every manager of one T, so no other test uses long.
        /// </summary>
        [Fact]
        public void GetSegment_PartitionsTheArrayInOrder()
        {
            long[] array = new long[100];
            ArrayManager<long> manager = new ArrayManager<long>(array);

            // a takes 0 to 9, b 10 to 14 and c 15 to 22, so b[0] lands in array[10] and c[7] in
            // array[22].
            ArraySegmentEx<long> a = manager.GetSegment(10);
            ArraySegmentEx<long> b = manager.GetSegment(5);
            ArraySegmentEx<long> c = manager.GetSegment(8);
            b[0] = 7;
            c[7] = 9;

            Assert.Equal(new[] { 0, 10, 15 }, new[] { a.InnerLowerBound, b.InnerLowerBound, c.InnerLowerBound });
            Assert.Equal(7, array[10]);
            Assert.Equal(9, array[22]);
            Assert.Equal(3, manager.Count);
            Assert.Equal(23, manager.UsedLength);
            Assert.Equal(77, manager.RemainingLength);
            Assert.Equal(100, manager.TotalLength);
            Assert.Equal(0, manager.Offset);
            Assert.Equal(23, ArrayManager<long>.PeakUsedLength);

            // A request of exactly the remaining length still fits.
            manager.GetSegment(77);
            // After 23 + 77 = 100 nothing is left.
            Assert.Equal(0, manager.RemainingLength);
        }

        /// <summary>
        /// The first case asks for 11 of 10 free elements; in the second a reserve of 10 over a
        /// 10-element array leaves no room for even one.
        /// </summary>
        [Theory]
        [InlineData(11, 0)]   // longer than RemainingLength
        [InlineData(1, 10)]   // root reserve not smaller than the array
        public void GetSegment_ThrowsInsufficientSize(int length, int reserve)
        {
            InsufficientSizeException e = Assert.Throws<InsufficientSizeException>(
                () => new ArrayManager<int>(new int[10], reserve).GetSegment(length));

            // StartsWith lets any text follow the separator.
            Assert.StartsWith("Requested size is larger than the available size. - ", e.Message);
        }

        [Fact]
        public void AllocSegment_FillsNewAndClearedSegmentsAndKeepsLiveOnes()
        {
            ArrayManager<int> manager = new ArrayManager<int>(new int[50]);
            ArraySegmentEx<int> segment = new ArraySegmentEx<int>();

            // A parentless segment is attached to the manager and the same instance comes back.
            Assert.Same(segment, manager.AllocSegment(segment, 10));
            Assert.Equal(10, segment.Length);
            Assert.Same(manager, segment.Parent);

            // Allocating a still-live segment with the same length adds no space and no second
            // entry.
            Assert.Same(segment, manager.AllocSegment(segment, 10));
            Assert.Equal(10, manager.UsedLength);
            Assert.Equal(1, manager.Count);

            manager.ClearSegment(segment);
            // Once cleared, the segment can be allocated again with a new, smaller MaxLength.
            manager.AllocSegment(segment, 4);
            Assert.Equal(4, segment.MaxLength);
            Assert.Same(manager, segment.Parent);
            Assert.Equal(4, manager.UsedLength);

            // A live segment is not grown past its MaxLength of 4; the request throws instead.
            Assert.Throws<ArgumentException>(() => manager.AllocSegment(segment, 5));
            Assert.Throws<ArgumentNullException>(() => manager.AllocSegment(null, 5));
        }

        [Fact]
        public void GetArrayManager_StartsWhereTheParentRangeEnds()
        {
            // Children begin at the reserve, 30, here above the root's 10 used elements.
            ArrayManager<double> root = new ArrayManager<double>(new double[100], 30);
            root.GetSegment(10);

            ArrayManager<double> child = root.GetArrayManager(20);
            // The child covers 30 to 49, and the root keeps 30 - 10 = 20 free below it.
            Assert.Equal(30, child.Offset);
            Assert.Equal(20, root.RemainingLength);
            // 21 elements would cross into the child at index 30.
            Assert.Throws<InsufficientSizeException>(() => root.GetSegment(21));
            // A second child would overlap the first: the root has freed nothing below it.
            Assert.Throws<InsufficientSizeException>(() => root.GetArrayManager());

            // Child segments use absolute indexes of the shared array, starting at the child's
            // Offset.
            ArraySegmentEx<double> childSegment = child.GetSegment(5);
            Assert.Equal(30, childSegment.InnerLowerBound);
            // A grandchild starts at 50, where the child's 20-element range ends, not after the
            // child's 5 used elements.
            Assert.Equal(50, child.GetArrayManager().Offset);

            // 70 elements past a reserve of 30 would end exactly at 100; unlike GetSegment(77)
            // above, this is refused.
            Assert.Throws<InsufficientSizeException>(() => new ArrayManager<double>(new double[100], 30).GetArrayManager(70));
        }

        [Fact]
        public void GetArrayManager_OfAParentPastItsReserve_StartsAfterItsSegments()
        {
            // The root's 12-element segment runs past its reserve of 5 before any child exists.
            ArrayManager<double> root = new ArrayManager<double>(new double[100], 5);
            root.GetSegment(12);

            // So the child starts at 12, after the segments, and the root has no room left.
            Assert.Equal(12, root.GetArrayManager().Offset);
            Assert.Equal(0, root.RemainingLength);

            // A sibling takes only the space the root freed below the first child.
            root.ClearSegments();
            ArrayManager<double> sibling = root.GetArrayManager();
            // The sibling fills 5 to 11, the 12 - 5 = 7 elements between the reserve and the first
            // child.
            Assert.Equal(5, sibling.Offset);
            Assert.Equal(7, sibling.RemainingLength);
        }

        [Fact]
        public void ClearSegment_MovesLaterSegmentsDownWithTheirData()
        {
            int[] array = new int[100];
            ArrayManager<int> manager = new ArrayManager<int>(array);
            // Layout before clearing: 0 to 9, b at 10 to 14, c at 15 to 22.
            manager.GetSegment(10);
            ArraySegmentEx<int> b = manager.GetSegment(5);
            ArraySegmentEx<int> c = manager.GetSegment(8);
            c.CopyFrom(new[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // Data past a shrunk Length moves with the segment and comes back when it grows.
            c.Resize(3);

            // Removing b's 5 elements shifts c from 15 to 10, so used becomes 10 + 8 = 18.
            manager.ClearSegment(b);
            c.Resize(8);

            Assert.Equal(10, c.InnerLowerBound);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, c.ToArray());
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, array[10..18]);
            Assert.Equal(18, manager.UsedLength);
            Assert.Equal(2, manager.Count);
            Assert.Equal(0, b.Length);
            Assert.Null(b.Parent);

            // A zero-length segment starts where the next one does.
            manager.GetSegment(0);
            // The zero-length segment sits at 18 and d at 18 to 19; clearing c's 8 elements moves
            // d to 10 and leaves 10 + 0 + 2 = 12 used.
            ArraySegmentEx<int> d = manager.GetSegment(2);
            manager.ClearSegment(c);
            Assert.Equal(10, d.InnerLowerBound);
            Assert.Equal(12, manager.UsedLength);

            // The list overload needs a list; null is rejected.
            Assert.Throws<ArgumentNullException>(() => manager.ClearSegments(null));
        }

        [Fact]
        public void ClearSegments_KeepsKeepAliveSegmentsUnlessIgnored()
        {
            ArrayManager<int> manager = new ArrayManager<int>(new int[100]);
            ArraySegmentEx<int> kept = manager.GetSegment(10);
            ArraySegmentEx<int> other = manager.GetSegment(5);
            kept.KeepAlive = true;

            // With no arguments every segment but the KeepAlive one is cleared.
            manager.ClearSegments();
            Assert.Equal(new[] { kept }, manager.Segments);
            Assert.Null(other.Parent);
            Assert.Equal(10, manager.UsedLength);

            // IgnoreKeepAlive clears the listed segment even though it is marked KeepAlive.
            manager.ClearSegments(new List<ArraySegmentEx<int>> { kept }, ArrayManager<int>.ClearSegmentsMode.IgnoreKeepAlive);
            Assert.Equal(0, manager.Count);
            Assert.Null(kept.Parent);
            Assert.Equal(0, manager.UsedLength);
        }

        [Fact]
        public void ClearSegment_InAChild_CompactsFromTheChildOffset()
        {
            // The child starts at the root's reserve, 30.
            ArrayManager<int> child = new ArrayManager<int>(new int[100], 30).GetArrayManager();
            ArraySegmentEx<int> first = child.GetSegment(5);
            ArraySegmentEx<int> second = child.GetSegment(5);

            // second moves from 35 to the child's Offset of 30, not to index 0.
            child.ClearSegment(first);

            Assert.Equal(30, second.InnerLowerBound);
            Assert.Equal(5, child.UsedLength);
        }

        [Fact]
        public void ResetAndClearData_ZeroOnlyTheirOwnRange()
        {
            int[] array = new int[100];
            // The root segment fills 0 to 9 with ones; the child starts at 30 and its segment
            // fills 30 to 32 with twos.
            ArrayManager<int> root = new ArrayManager<int>(array, 30);
            ArraySegmentEx<int> rootSegment = root.GetSegment(10);
            rootSegment.CopyFrom(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
            ArrayManager<int> child = root.GetArrayManager();
            child.GetSegment(3).CopyFrom(new[] { 2, 2, 2 });
            array[99] = 3;

            // ClearData zeros the child's range from 30 to the array's end, array[99] included,
            // and leaves the root's data.
            child.ClearData();
            Assert.Equal(new int[4], array[30..34]);
            Assert.Equal(0, array[99]);
            Assert.Equal(1, array[9]);

            // ClearData kept the child's 3-element segment, so this new one lands at 33.
            child.GetSegment(1)[0] = 4;
            // Reset detaches the root's segments and zeros only 0 to 29; the child's value at 33
            // survives.
            root.Reset();
            Assert.Equal(0, root.Count);
            Assert.Null(rootSegment.Parent);
            Assert.Equal(0, root.UsedLength);
            Assert.Equal(new int[30], array[0..30]);
            Assert.Equal(4, array[33]);
        }
    }
}
