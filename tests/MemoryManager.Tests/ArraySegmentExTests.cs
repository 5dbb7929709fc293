/*
 * Checks ArraySegmentEx<T> as a view on a slice of a manager's array: indexing, shrinking and
 * regrowing within MaxLength, Clear confined to the slice, IList members that would change the
 * count throwing NotSupportedException, copies that convert element types and set the target's
 * length, and sub-arrays that keep viewing the same elements when compaction moves their segment.
 */
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;
using Xunit;

namespace MemoryManager.Tests
{
    public class ArraySegmentExTests
    {
        [Fact]
        public void Segment_WorksAsAnArrayOfItsSlice()
        {
            ArrayManager<int> manager = new ArrayManager<int>(new int[20]);
            // segment covers 0 to 5 and neighbour 6 to 7 of the same 20-element array.
            ArraySegmentEx<int> segment = manager.GetSegment(6);
            ArraySegmentEx<int> neighbour = manager.GetSegment(2);
            neighbour[1] = 7;
            for (int i = 0; i < 6; i++)
                segment[i] = i + 1;

            // Shrinking keeps MaxLength at 6 and the hidden values, which return when Length grows
            // again.
            segment.Resize(2);
            Assert.Equal(new[] { 1, 2 }, segment.ToArray());
            Assert.Equal(6, segment.MaxLength);
            segment.Resize(6);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, segment);
            // StdArray yields the current slice as a plain array.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, segment.StdArray);

            // Clear zeros only this segment's elements; the neighbour's 7 stays.
            segment.Clear();
            Assert.Equal(new int[6], segment.ToArray());
            Assert.Equal(7, neighbour[1]);
        }

        [Fact]
        public void Segment_RejectsResizeOutOfRangeAndListChanges()
        {
            ArraySegmentEx<int> segment = new ArrayManager<int>(new int[20]).GetSegment(6);
            IList<int> list = segment;

            // Valid lengths run from 0 to the MaxLength of 6.
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.Resize(7));
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.Resize(-1));
            // Members that would change the count are rejected and leave Length at 6.
            Assert.Throws<NotSupportedException>(() => list.Add(1));
            Assert.Throws<NotSupportedException>(() => list.Insert(0, 1));
            Assert.Throws<NotSupportedException>(() => list.Remove(1));
            Assert.Throws<NotSupportedException>(() => list.RemoveAt(0));
            Assert.Equal(6, segment.Length);
        }

        [Fact]
        public void CopyToAndCopyFrom_ConvertAndResize()
        {
            ArraySegmentEx<int> source = new ArrayManager<int>(new int[20]).GetSegment(6);
            source.CopyFrom(new[] { 1, 2, 3, 4, 5, 6 });
            double[] array = new double[6];
            ArrayManager<double> doubles = new ArrayManager<double>(new double[30]);
            ArraySegmentEx<double> target = doubles.GetSegment(10);

            source.CopyTo(array, 0);
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5, 6 }, array);

            // The target, with MaxLength 10, takes Length 6 from the source.
            source.CopyTo(target);
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5, 6 }, target.ToArray());
            // Two elements from source index 3 go to target index 0, giving 4 and 5 there.
            source.CopyTo(target, 3, 0, 2);
            Assert.Equal(new[] { 4.0, 5, 3, 4, 5, 6 }, target.ToArray());

            // CopyFrom sets Length to the two values copied.
            source.CopyFrom(new[] { 9, 9 });
            Assert.Equal(new[] { 9, 9 }, source.ToArray());
            // The single value goes to index 1, over the second 9.
            source.CopyFrom(new[] { 8 }, 1);
            Assert.Equal(new[] { 9, 8 }, source.ToArray());

            // The two remaining elements fit neither a one-element array nor a one-element
            // sub-array.
            Assert.Throws<ArgumentOutOfRangeException>(() => source.CopyTo(new double[1], 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => source.CopyTo(target.GetSubArray(0, 1), 0));
            // A two-dimensional target throws RankException, and int to string, which is not
            // converted, throws ArrayTypeMismatchException.
            Assert.Throws<RankException>(() => source.CopyTo(new int[2, 2], 0));
            Assert.Throws<ArrayTypeMismatchException>(() => source.CopyTo(new string[2], 0));
        }

        [Fact]
        public void SubArray_ViewsAndFollowsItsSegment()
        {
            ArrayManager<int> manager = new ArrayManager<int>(new int[20]);
            // before covers 0 to 3 and segment 4 to 13.
            ArraySegmentEx<int> before = manager.GetSegment(4);
            ArraySegmentEx<int> segment = manager.GetSegment(10);
            segment.CopyFrom(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            // sub views segment indexes 2 to 4 and subOfSub views sub indexes 1 to 2, all on the
            // same storage.
            ArraySegmentEx<int> sub = segment.GetSubArray(2, 3);
            ArraySegmentEx<int> subOfSub = sub.GetSubArray(1, 2);

            sub[0] = 20;
            Assert.Equal(20, segment[2]);

            // segment moves from 4 to 0 and the sub-arrays follow, so subOfSub starts at 0 + 2 + 1
            // = 3.
            manager.ClearSegment(before);
            Assert.Equal(new[] { 20, 3, 4 }, sub.ToArray());
            Assert.Equal(new[] { 3, 4 }, subOfSub.ToArray());
            Assert.Equal(3, subOfSub.InnerLowerBound);

            // Clearing the segment also empties its sub-arrays.
            manager.ClearSegment(segment);
            Assert.Equal(0, sub.Length);
            Assert.Null(subOfSub.InnerArray());

            // Start 3 plus length 3 passes the segment's 5 elements.
            Assert.Throws<ArgumentOutOfRangeException>(() => manager.GetSegment(5).GetSubArray(3, 3));
        }

        /// <summary>
        /// Pairs of source values and the values expected after conversion: 1e300 becomes float
        /// infinity, and 2.9 and -2.9 truncate toward zero to int.
        /// </summary>
        public static IEnumerable<object[]> Conversions()
        {
            yield return new object[] { new float[] { 1.5f }, new double[] { 1.5 } };
            yield return new object[] { new int[] { 3, -4 }, new float[] { 3f, -4f } };
            yield return new object[] { new int[] { 3, -4 }, new double[] { 3.0, -4.0 } };
            yield return new object[] { new byte[] { 200 }, new int[] { 200 } };
            yield return new object[] { new byte[] { 200 }, new float[] { 200f } };
            yield return new object[] { new byte[] { 200 }, new double[] { 200.0 } };
            yield return new object[] { new double[] { 2.5, 1e300 }, new float[] { 2.5f, float.PositiveInfinity } };
            yield return new object[] { new double[] { 2.9, -2.9 }, new int[] { 2, -2 } };
            yield return new object[] { new float[] { 2.9f, -2.9f }, new int[] { 2, -2 } };
            yield return new object[] { new string[] { "a" }, new string[] { "a" } };
        }

        /// <summary>
        /// Through a segment's CopyFrom and CopyTo; the unsupported pair (int to string) is in
        /// CopyToAndCopyFrom_ConvertAndResize.
        /// </summary>
        [Theory]
        [MemberData(nameof(Conversions))]
        public void Copies_ConvertBetweenTheSupportedTypes<TSource>(TSource[] source, Array expected)
        {
            // The manager's array is sized to the source so one segment fills it.
            ArraySegmentEx<TSource> segment = new ArrayManager<TSource>(new TSource[source.Length]).GetSegment(source.Length);
            segment.CopyFrom(source);
            // Built by reflection so one generic test covers every target element type.
            Array actual = Array.CreateInstance(expected.GetType().GetElementType(), source.Length);

            segment.CopyTo(actual, 0);

            Assert.Equal(expected, actual);
        }
    }
}
