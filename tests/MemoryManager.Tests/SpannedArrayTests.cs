/*
 * Tests SpannedArray<T>, which holds its elements in a sequence of node arrays that ToArray
 * returns: node sizes per element type, indexing across nodes, Resize reusing full nodes, and
 * copies that convert types, cross node boundaries and grow an empty array.
 */
using System;
using System.Linq;
using Agilent.Common.MemoryManager;
using Xunit;

namespace MemoryManager.Tests
{
    public class SpannedArrayTests
    {
        /// <summary>
        /// Lengths of the nodes, not of the elements.
        /// </summary>
        private static int[] NodeLengths<T>(SpannedArray<T> array)
        {
            return array.ToArray().Select(node => node.Length).ToArray();
        }

        [Fact]
        public void SpannedArray_KeepsItsElementsInSmallNodes()
        {
            SpannedArray<double> array = new SpannedArray<double>(2500);
            array[1500] = 5;

            // 2500 doubles split as 999 + 999 + 502, so index 1500 is position 1500 - 999 = 501 of
            // the second node.
            Assert.Equal(new[] { 999, 999, 502 }, NodeLengths(array));
            Assert.Equal(5, array.ToArray()[1][501]);
            Assert.Equal(5, array[1500]);
            Assert.Equal(2500, array.Length);
            Assert.Equal(1, array.Rank);
            Assert.Equal(2500, array.Count());
            Assert.Equal(5, array.ElementAt(1500));
            // For int a node holds 21246 elements: 30000 = 21246 + 8754.
            Assert.Equal(new[] { 21246, 8754 }, NodeLengths(new SpannedArray<int>(30000)));
            Assert.Empty(new SpannedArray<int>(0).ToArray());
            Assert.Empty(new SpannedArray<int>(0));

            // Clear zeros the values but keeps the length.
            array.Clear();
            Assert.Equal(0, array[1500]);
            Assert.Equal(2500, array.Length);

            Assert.Throws<ArgumentOutOfRangeException>(() => new SpannedArray<int>(-1));
        }

        [Fact]
        public void Resize_KeepsDataAndReusesFullNodes()
        {
            SpannedArray<double> array = new SpannedArray<double>(2500);
            for (int i = 0; i < 2500; i++)
                array[i] = i;
            double[] firstNode = array.ToArray()[0];

            // 1200 = 999 + 201: the first node is kept as the same instance and the second is cut
            // to 201.
            array.Resize(1200);
            Assert.Equal(new[] { 999, 201 }, NodeLengths(array));
            Assert.Same(firstNode, array.ToArray()[0]);
            Assert.Equal(Enumerable.Range(0, 1200).Select(i => (double)i), array);

            // 3000 = 3 times 999 plus 3; the 1800 new elements read 0.
            array.Resize(3000);
            Assert.Equal(new[] { 999, 999, 999, 3 }, NodeLengths(array));
            Assert.Equal(Enumerable.Range(0, 1200).Select(i => (double)i), array.Take(1200));
            Assert.All(array.Skip(1200), value => Assert.Equal(0, value));

            Assert.Throws<ArgumentOutOfRangeException>(() => array.Resize(-1));
        }

        [Fact]
        public void Copies_CrossNodesAndConvert()
        {
            int[] source = Enumerable.Range(0, 2500).ToArray();
            SpannedArray<double> array = new SpannedArray<double>(0);

            // Copying into an empty array grows it to the source's 2500 elements.
            array.CopyFrom(source);
            Assert.Equal(2500, array.Length);
            Assert.Equal(source.Select(i => (double)i), array);

            // Index 999 is the first element of the second node, so this write crosses a boundary.
            array.CopyFrom(new[] { 7, 8, 9 }, 997);
            Assert.Equal(new[] { 7.0, 8, 9 }, new[] { array[997], array[998], array[999] });
            Assert.Equal(9, array.ToArray()[1][0]);

            float[] floats = new float[2500];
            array.CopyTo(floats, 0);
            Assert.Equal(8f, floats[998]);
            Assert.Equal(2499f, floats[2499]);

            ArraySegmentEx<double> segment = new ArrayManager<double>(new double[3000]).GetSegment(2600);
            // The segment, with MaxLength 2600, takes Length 2500.
            array.CopyTo(segment);
            Assert.Equal(2500, segment.Length);
            Assert.Equal(array, segment);
            // array[996] to array[999] hold 996, 7, 8, 9 and land at segment indexes 0 to 3.
            array.CopyTo(segment, 996, 0, 4);
            Assert.Equal(new[] { 996.0, 7, 8, 9 }, segment.Take(4));

            SpannedArray<int> ints = new SpannedArray<int>(2500);
            array.CopyTo(ints, 0);
            Assert.Equal(9, ints[999]);
            Assert.Equal(2499, ints[2499]);

            SpannedArray<double> fromSegment = new SpannedArray<double>(0);
            fromSegment.CopyFrom(segment);
            Assert.Equal(segment, fromSegment);
            // Segment values 0 and 1, 996 and 7, go to indexes 1000 and 1001.
            fromSegment.CopyFrom(segment, 0, 1000, 2);
            Assert.Equal(new[] { 996.0, 7 }, new[] { fromSegment[1000], fromSegment[1001] });

            Assert.Throws<ArgumentOutOfRangeException>(() => array.CopyTo(new double[2499], 0));
            // 2500 values from index 1 need 2501 elements; with an offset this throws instead of
            // growing.
            Assert.Throws<ArgumentOutOfRangeException>(() => array.CopyFrom(source, 1));
            Assert.Throws<RankException>(() => array.CopyTo(new double[50, 50], 0));
            Assert.Throws<ArrayTypeMismatchException>(() => array.CopyTo(new string[2500], 0));
        }
    }
}
