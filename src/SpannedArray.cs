/*
 * Stores a one-dimensional array of T as a jagged array of nodes, where every node but the last
 * holds the same fixed count of elements, and maps each flat index to a node and an offset within
 * it. The indexer, Resize, CopyTo and CopyFrom all split a flat range into per-node runs by
 * division and remainder by that count. The indexer setter, Resize and CopyFrom serialize on one
 * private lock, exposed as SyncRoot, while CopyTo locks the destination's SyncRoot instead. Length
 * changes only in the constructor and Resize, which CopyFrom calls when its doResize flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// A one-dimensional array kept as a chain of nodes, each small enough to stay off the large
    /// object heap.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SpannedArray<T> : ISpannedArray<T>
    {
        #region Fields
        /// <summary>
        /// Every node except the last has exactly _maxElementsInNode elements and the last holds
        /// the remaining 1 to _maxElementsInNode, so node lengths sum to _length; an empty instance
        /// has zero nodes.
        /// </summary>
        private T[][] _sa;
        /// <summary>
        /// Logical element count, returned by both Length and ICollection&lt;T&gt;.Count.
        /// </summary>
        private int _length;
        /// <summary>
        /// Elements per full node, fixed in the constructor from the size of T and used as the
        /// divisor in every index-to-node mapping.
        /// </summary>
        private int _maxElementsInNode;
        /// <summary>
        /// Kept equal to _sa.Length; zero when _length is zero.
        /// </summary>
        private int _numNodes;
        #endregion

        #region Properties
        public int Length
        {
            get
            {
                return _length;
            }
        }

        /// <summary>
        /// Maps a flat index to node index / _maxElementsInNode at offset index %
        /// _maxElementsInNode; with 999 per node, index 2000 reads node 2 at offset 2. There is no
        /// check against Length, so an index outside the nodes surfaces as the node array's
        /// IndexOutOfRangeException.
        /// </summary>
        public T this[int index]
        {
            get
            {
                int arrayIndex = 0;
                int innerIndex = index;
                // Indexes below one node's size always fall in node 0, so the division is skipped.
                if (index >= _maxElementsInNode)
                {
                    arrayIndex = index / _maxElementsInNode;
                    innerIndex = index % _maxElementsInNode;
                }

                return _sa[arrayIndex][innerIndex];
            }
            set
            {
                // The setter takes the same lock as Resize and CopyFrom, which replace or fill
                // nodes under it; the getter takes no lock.
                lock (_lock)
                {
                    int arrayIndex = 0;
                    int innerIndex = index;
                    if (index >= _maxElementsInNode)
                    {
                        arrayIndex = index / _maxElementsInNode;
                        innerIndex = index % _maxElementsInNode;
                    }

                    _sa[arrayIndex][innerIndex] = value;
                }
            }
        }

        public int Rank
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns the private lock, so a SpannedArray CopyTo into this instance holds the same
        /// lock that this instance's writers use.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return _lock;
            }
        }
        #endregion

        #region member Field
        private object _lock = new object();

        #endregion

        #region Constructors

        public SpannedArray(int size)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException("size( " + size + ") must be >= 0");
            }

            // Node capacity is a fixed byte budget divided by Marshal.SizeOf(T), with a smaller
            // budget for double: double gets 7999 / 8 = 999 elements per node, int gets 84987 / 4
            // = 21246.
            if (typeof(T) == typeof(double))
            {
                _maxElementsInNode = (7999) / System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            }
            else
            {
                _maxElementsInNode = (84987) / System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            }
            // Rounds up so a partial tail gets its own node: 2500 doubles give ceil(2500 / 999) =
            // 3 nodes.
            _numNodes = (int)Math.Ceiling((double)size / (double)_maxElementsInNode);
            _sa = new T[_numNodes][];
            _length = size;

            // A zero size leaves _sa as an empty node array with nothing to allocate.
            if (_length == 0)
            {
                return;
            }

            int lastNodeIndex = _numNodes - 1;
            int i;

            // All nodes are allocated up front, so every element starts as default(T).
            for (i = 0; i < lastNodeIndex; i++)
            {
                _sa[i] = new T[_maxElementsInNode];
            }

            // The tail takes what the full nodes leave: 2500 - 2 * 999 = 502, or exactly
            // _maxElementsInNode when size is a multiple of it.
            int lastNodeLength = _length - (_numNodes - 1) * _maxElementsInNode;
            _sa[lastNodeIndex] = new T[lastNodeLength];
        }

        #endregion

        #region ISpannedArray<T> Members

        /// <summary>
        /// Writes through the returned array change this instance; after a Resize it no longer
        /// matches this instance and may hold nulls in the slots Resize cleared.
        /// </summary>
        public T[][] ToArray()
        {
            return _sa;
        }

        /// <summary>
        /// Rebuilds the node array for count elements, reusing old full nodes that lie wholly
        /// inside the new length, allocating the rest and copying surviving elements into them; new
        /// positions read as default(T) and elements past count are dropped.
        /// </summary>
        public void Resize(int count)
        {
            lock (_lock)
            {
                if (count < 0)
                {
                    throw new ArgumentOutOfRangeException("count(" + count + ") must be >= 0");
                }

                if (count == _length)
                {
                    return;

                }
                // Counts leading old nodes that can be kept unchanged; a partial tail is excluded
                // because its length is wrong in any new layout once count differs from _length.
                int numUpdateNodes = _numNodes;

                if ((_numNodes > 0) && (_sa[_numNodes - 1].Length < _maxElementsInNode))
                {
                    numUpdateNodes --;
                }

                /* 
                 * Necessary Array length to store count elements
                 * where [ count / _maxElementsInNode ] is max index of Array.
                 */
                int maxNeedNodeIndex = (int)Math.Floor((double)count / (double)_maxElementsInNode);
                // Also keep only nodes wholly below count: with 999 per node and count 1500,
                // floor(1500 / 999) = 1, so only node 0 is reused.
                numUpdateNodes = Math.Min(numUpdateNodes, maxNeedNodeIndex);

                // Rounds up as in the constructor; count 0 gives zero nodes and an empty node
                // array.
                int newNodeNum = (int)(Math.Ceiling((double)count / (double)_maxElementsInNode));
                T[][] resized = new T[newNodeNum][];

                //resized old nodes
                for (int i = 0; i < numUpdateNodes; i++)
                {
                    // Reused nodes are shared by reference, so their data carries over without
                    // copying.
                    resized[i] = _sa[i];
                }

                //update inner arrays.
                if (newNodeNum > numUpdateNodes)
                {
                    /* create Inner Node*/
                    int lastNewNodeIndex = newNodeNum - 1;

                    //create Inner array not last Node.
                    for (int i = numUpdateNodes; i < lastNewNodeIndex; i++)
                    {
                        // Middle nodes are always full-sized; data from the old node at the same
                        // position is copied up to the shorter of the two lengths.
                        resized[i] = new T[_maxElementsInNode];

                        // create Array.Copy data
                        if (i < _sa.Length)
                        {
                            Array.Copy(_sa[i], resized[i], Math.Min(_sa[i].Length, resized[i].Length));
                        }
                    }

                    //create last Node as resized;
                    int lastArrayLength = count - (newNodeNum - 1) * _maxElementsInNode;
                    // Growing 2500 doubles to 3000 gives 4 nodes: node 2 is rebuilt at 999 with
                    // the old 502 elements copied in, and tail node 3 gets 3000 - 3 * 999 = 3
                    // elements with nothing to copy, since the old array had only 3 nodes.
                    resized[lastNewNodeIndex] = new T[lastArrayLength];

                    //create Array.Copy data
                    if (lastNewNodeIndex < _sa.Length)
                    {
                        // Shrinking 2500 to 1500 makes node 1 the tail: it gets 1500 - 999 = 501
                        // elements, copied from the start of the old full node 1.
                        Array.Copy(_sa[lastNewNodeIndex], resized[lastNewNodeIndex], Math.Min(_sa[lastNewNodeIndex].Length, resized[lastNewNodeIndex].Length));
                    }
                }

                // Clears old slots whose nodes were rebuilt or dropped; slots below numUpdateNodes
                // stay because resized shares those nodes.
                for (int i = numUpdateNodes; i < _sa.Length; i++)
                {
                    _sa[i] = null;
                }
                // The fields are swapped last, inside the lock, so code holding the lock never
                // sees a node array that disagrees with _length.
                _sa = resized;
                _numNodes = newNodeNum;
                _length = count;
            }
        }

        /// <summary>
        /// Copies the whole instance into a typed array at destinationIndex; overload resolution
        /// sends it to the System.Array range overload.
        /// </summary>
        public void CopyTo(T[] destinationArray, int destinationIndex)
        {
            this.CopyTo(destinationArray, 0, destinationIndex, _length);
        }

        public void CopyTo(System.Array destinationArray, int destinationIndex)
        {
            this.CopyTo(destinationArray, 0, destinationIndex, _length);
        }

        /// <summary>
        /// Validates the whole range, then walks the source nodes and hands each single-node run to
        /// Common.CopyInnerArray at consecutive destination positions.
        /// </summary>
        public void CopyTo(System.Array destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            if (destinationArray == null)
            {
                throw new ArgumentNullException("destinationArray is null");
            }

            if (this.Rank != destinationArray.Rank)
            {
                throw new RankException("Rank is different between source(" + this.Rank + ") and destination(" + destinationArray.Rank + ")");
            }

            if ((length < 0) || (sourceIndex < 0) || (destinationIndex < 0))
            {
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");
            }

            // All bounds are checked against logical lengths before copying, so a call that fails
            // these checks copies nothing.
            if (sourceIndex + length > this._length)
            {
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + this._length + ")");
            }

            if (destinationIndex + length > destinationArray.Length)
            {
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + destinationArray.Length + ")");
            }

            bool lockTaken = false;
            try
            {
                // For a plain array SyncRoot is the array itself, and for a SpannedArray
                // destination it is that instance's private lock; this instance's own lock is not
                // taken.
                Monitor.Enter(destinationArray.SyncRoot, ref lockTaken);

                int sourceArrayStartIndex = sourceIndex / this._maxElementsInNode;
                int innerStartIndex = sourceIndex % this._maxElementsInNode;

                int restLength = length;
                // Each pass finishes the current node and moves to offset 0 of the next: with 999
                // per node, sourceIndex 1500 and length 800 start in node 1 at 501, copy 498, then
                // leave 302 for the tail step from node 2.
                while ((innerStartIndex + restLength) >= this._maxElementsInNode)
                {
                    int copyLength = this._maxElementsInNode - innerStartIndex;
                    Common.CopyInnerArray(_sa[sourceArrayStartIndex], innerStartIndex, destinationArray, destinationIndex, copyLength);
                    destinationIndex += copyLength;
                    sourceArrayStartIndex++;
                    innerStartIndex = 0;
                    restLength -= copyLength;
                }

                // A range ending exactly on a node boundary leaves restLength at 0 with the node
                // index past that node, possibly past the last node, so this guard keeps that slot
                // from being read.
                if (restLength > 0)
                {
                    Common.CopyInnerArray(_sa[sourceArrayStartIndex], innerStartIndex, destinationArray, destinationIndex, restLength);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(destinationArray.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Resizes the segment to exactly this Length, then copies everything to its start.
        /// </summary>
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray)
        {
            CopyTo<DEST>(destinationArray, 0, 0, _length, true);
        }

        /// <summary>
        /// Without doResize the segment must already have room, as checked by the System.Array
        /// overload.
        /// </summary>
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int destinationIndex)
        {
            CopyTo<DEST>(destinationArray, 0, destinationIndex, _length, false);
        }

        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            CopyTo<DEST>(destinationArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Resolves the segment to its inner array and shifts destinationIndex by InnerLowerBound,
        /// so the copy, its bounds check and its lock all apply to the whole inner array.
        /// </summary>
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            if (doResize)
            {
                //Calculate Length again.
                destinationArray.Resize(destinationIndex + length);
            }

            this.CopyTo(destinationArray.InnerArray(), sourceIndex, destinationArray.InnerLowerBound + destinationIndex, length);
        }

        /// <summary>
        /// Copies the elements of a current instance of a SpannedArray(Of T) to a specified one-dimensional ISpannedArray(Of T) object, beginning at a specified index.
        /// </summary>
        /// <typeparam name="DEST">Destination type</typeparam>
        /// <param name="destinationArray">The destination array.</param>
        /// <param name="destinationIndex">The destination array offset index.</param>
        public void CopyTo<DEST>(ISpannedArray<DEST> destinationArray, int destinationIndex)
        {
            CopyTo<DEST>(destinationArray, 0, destinationIndex, _length);
        }

        /// <summary>
        /// Copies the elements of a current instance of a SpannedArray(Of T) to a specified one-dimensional SpannedArray(Of T) object, beginning at a specified index.
        /// </summary>
        /// <typeparam name="DEST">Destination type</typeparam>
        /// <param name="destinationArray">The destination array.</param>
        /// <param name="sourceIndex">The current instance offset index</param>
        /// <param name="destinationIndex">The destination array offset index.</param>
        /// <param name="length">The count of the element.</param>
        public void CopyTo<DEST>(ISpannedArray<DEST> destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            if (destinationArray == null)
            {
                throw new ArgumentNullException("destinationArray is null");
            }

            if (this.Rank != destinationArray.Rank)
            {
                throw new RankException("Rank is different between source(" + this.Rank + ") and destination(" + destinationArray.Rank + ")");
            }

            if ((length < 0) || (sourceIndex < 0) || (destinationIndex < 0))
            {
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");
            }

            if (sourceIndex + length > this._length)
            {
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + this._length + ")");
            }

            // The destination's Length must already cover the range, since this overload cannot
            // resize it.
            if (destinationIndex + length > destinationArray.Length)
            {
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + destinationArray.Length + ")");
            }

            bool lockTaken = false;
            try
            {
                // Holding the destination's SyncRoot across all nodes makes the multi-node copy
                // one unit for code locking that object; a SpannedArray destination's CopyFrom
                // takes that same lock again, which Monitor allows on the owning thread.
                Monitor.Enter(destinationArray.SyncRoot, ref lockTaken);

                int sourceArrayStartIndex = sourceIndex / this._maxElementsInNode;
                int innerStartIndex = sourceIndex % this._maxElementsInNode;

                int restLength = length;
                while ((innerStartIndex + restLength) >= this._maxElementsInNode)
                {
                    int copyLength = this._maxElementsInNode - innerStartIndex;
                    // Each run goes through the destination's CopyFrom without resizing, so the
                    // destination splits it across its own nodes, which need not line up with this
                    // instance's nodes.
                    destinationArray.CopyFrom(_sa[sourceArrayStartIndex], innerStartIndex, destinationIndex, copyLength);
                    destinationIndex += copyLength;
                    sourceArrayStartIndex++;
                    innerStartIndex = 0;
                    restLength -= copyLength;
                }

                if (restLength > 0)
                {
                    destinationArray.CopyFrom(_sa[sourceArrayStartIndex], innerStartIndex, destinationIndex, restLength);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(destinationArray.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Replaces the contents with the whole source, sizing this instance to exactly
        /// sourceArray.Length, shrinking it if the source is shorter.
        /// </summary>
        public void CopyFrom(System.Array sourceArray)
        {
            CopyFrom(sourceArray, 0, 0, sourceArray.Length, true);
        }

        /// <summary>
        /// Writes the whole source at destinationIndex without resizing, so destinationIndex +
        /// sourceArray.Length must fit in Length.
        /// </summary>
        public void CopyFrom(System.Array sourceArray, int destinationIndex)
        {
            CopyFrom(sourceArray, 0, destinationIndex, sourceArray.Length, false);
        }

        public void CopyFrom(System.Array sourceArray, int sourceIndex, int destinationIndex, int length)
        {
            CopyFrom(sourceArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Validates and optionally resizes, then walks this instance's nodes from
        /// destinationIndex, filling each through Common.CopyInnerArray while advancing
        /// sourceIndex.
        /// </summary>
        public void CopyFrom(System.Array sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException("sourceArray is null");
            }

            if (this.Rank != sourceArray.Rank)
            {
                throw new RankException("Rank is different between source(" + sourceArray.Rank + ") and destination(" + this.Rank + ")");
            }

            if ((length < 0) || (sourceIndex < 0) || (destinationIndex < 0))
            {
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");
            }

            if (sourceIndex + length > sourceArray.Length)
            {
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + sourceArray.Length + ")");
            }

            // With doResize the fit check is skipped because the instance is sized to exactly
            // destinationIndex + length, which can shrink it: Length 2500 with destinationIndex
            // 100 and length 50 becomes 150, dropping the rest.
            if (!doResize && (destinationIndex + length > _length))
            {
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + this._length + ")");
            }

            bool lockTaken = false;
            try
            {
                // One lock covers both the resize and the fill, so no other lock holder sees the
                // new size before the data; Resize re-enters the same lock.
                Monitor.Enter(this._lock, ref lockTaken);

                //resize 
                if (doResize && this._length != destinationIndex + length)
                {
                    Resize(destinationIndex + length);
                }

                // The walk runs over destination nodes here: destinationIndex 1200 and length
                // 1000, with 999 per node, start in node 1 at 201, copy 798, then put 202 into
                // node 2.
                int destinationArrayStartIndex = destinationIndex / this._maxElementsInNode;
                int innerStartIndex = destinationIndex % this._maxElementsInNode;

                int restLength = length;
                while ((innerStartIndex + restLength) >= this._maxElementsInNode)
                {
                    int copyLength = this._maxElementsInNode - innerStartIndex;
                    Common.CopyInnerArray(sourceArray, sourceIndex, _sa[destinationArrayStartIndex], innerStartIndex, copyLength);
                    sourceIndex += copyLength;
                    destinationArrayStartIndex++;
                    innerStartIndex = 0;
                    restLength -= copyLength;
                }

                // Skipped when the range ended on a node boundary, where
                // destinationArrayStartIndex may already point past the last node.
                if (restLength > 0)
                {
                    Common.CopyInnerArray(sourceArray, sourceIndex, _sa[destinationArrayStartIndex], innerStartIndex, restLength);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._lock);
                }
            }
        }

        /// <summary>
        /// Sizes this instance to the segment's logical Length and copies all of it from offset 0.
        /// </summary>
        public void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray)
        {
            this.CopyFrom(sourceArray, 0, 0, sourceArray.Length, true);
        }

        public void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int destinationIndex)
        {
            this.CopyFrom(sourceArray, 0, destinationIndex, sourceArray.Length, false);
        }

        public void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int sourceIndex, int destinationIndex, int length)
        {
            this.CopyFrom(sourceArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Checks the range against the segment's logical Length, then forwards its inner array
        /// with sourceIndex shifted by InnerLowerBound; the System.Array overload checks again
        /// against the whole inner array and does the resize and copy.
        /// </summary>
        public void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException("sourceArray is null");
            }

            if (this.Rank != sourceArray.Rank)
            {
                throw new RankException("Rank is different between source(" + sourceArray.Rank + ") and destination(" + this.Rank + ")");
            }

            if ((length < 0) || (sourceIndex < 0) || (destinationIndex < 0))
            {
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");
            }

            if (sourceIndex + length > sourceArray.Length)
            {
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + sourceArray.Length + ")");
            }

            if (!doResize && (destinationIndex + length > _length))
            {
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + this._length + ")");
            }

            CopyFrom(sourceArray.InnerArray(), sourceArray.InnerLowerBound + sourceIndex, destinationIndex, length, doResize);
        }

        #endregion

        #region IEnumerable<T> members
        /// <summary>
        /// Yields elements in flat index order: each node but the last for _maxElementsInNode
        /// elements, then the last node for its own possibly shorter length.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // An empty instance has no last node to index, so enumeration ends here.
            if (_numNodes == 0)
            {
                yield break;
            }

            int enumerateCount = _numNodes - 1;

            // for each element expect last array
            for (int i = 0; i < enumerateCount; i++)
            {
                for (int j = 0; j < _maxElementsInNode; j++)
                {
                    yield return _sa[i][j];
                }
            }

            // enumerate last array
            for (int j = 0; j < _sa[enumerateCount].Length; j++)
            {
                yield return _sa[enumerateCount][j];
            }

            yield break;
        }

        #endregion

        #region IList<T> members
        int System.Collections.Generic.IList<T>.IndexOf(T item)
        {
            return -1;
        }

        /// <summary>
        /// Length changes only through Resize or a resizing CopyFrom, so list operations that shift
        /// or add elements are refused.
        /// </summary>
        void System.Collections.Generic.IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException("SpannedArray<T> does not support Insert.");
        }

        void System.Collections.Generic.IList<T>.RemoveAt(int index)
        {
            throw new NotSupportedException("SpannedArray<T> does not support RemoveAt.");
        }

        #endregion

        #region ICollection<T> members
        void System.Collections.Generic.ICollection<T>.Add(T item)
        {
            // We cannot resize each ISpannedArray<T> because of 
            // required performance. So SpannedArray<T> is not
            // supported Add(T).
            throw new NotSupportedException("SpannedArray<T> does not support Add.");
        }

        int System.Collections.Generic.ICollection<T>.Count
        {
            get
            {
                return _length;
            }
        }

        bool System.Collections.Generic.ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException("SpannedArray<T> does not support Remove.");
        }

        /// <summary>
        /// Elements can be overwritten through the indexer and CopyFrom even though the size cannot
        /// change through the collection interfaces.
        /// </summary>
        bool System.Collections.Generic.ICollection<T>.IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Resets every element to default(T) in place; Length and the node layout stay the same.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _numNodes; i++)
                Array.Clear(_sa[i], 0, _sa[i].Length);
        }

        public bool Contains(T item)
        {
            return false;
        }
        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Non-generic enumeration forwards to the generic iterator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
