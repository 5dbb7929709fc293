/*
 * Provides a resizable window over a backing array. Each segment reads and writes the elements
 * from its offset up to offset plus its current length, and that length can move between zero and
 * the length it was created or allocated with. A manager hands a segment its array through
 * Allocate or the internal constructor, and data moves in and out through the CopyTo and CopyFrom
 * overloads, which all funnel into their longest overload. GetSubArray creates further windows
 * over the same array, and the parent tracks them by weak reference so that Disconnect can detach
 * them recursively. Every constructed segment is also recorded, weakly, in a static registry.
 */
namespace Agilent.Common.MemoryManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.ComponentModel;

    public class ArraySegmentEx<T> : IArraySegmentEx<T>, IList<T>
    {
        /// <summary>
        /// Guards the length and array changes made in Resize, CopyFrom, Disconnect and Allocate.
        /// It is exposed as SyncRoot, so a CopyTo from another segment that targets this one locks
        /// the same object.
        /// </summary>
        private object _lock = new Object();
        private T[] _array;
        // This is the element index in the storage array.
        private int _offset; // This ArraySegmentEx's lower bound is Offset.
        private int _length;  // This ArraySegmentEx's upper bound + 1 is Offset + Length.
        /// <summary>
        /// Upper limit for Resize. It is fixed at the length given at construction or Allocate, so
        /// a segment shrunk from 8 to 2 can grow back to 8 at most.
        /// </summary>
        private int _maxLength;

        static ArraySegmentEx()
        {
            // Weak references leave listed segments collectable. Dead entries are pruned each time
            // a new segment is constructed, not on a timer.
            AllSegments = new List<WeakReference>();
        }
        public ArraySegmentEx()
            : this(null, 0, 0, null)
        { }

        // for MemoryManager to use internally to manage allocation
        internal ArraySegmentEx(T[] array, int offset, int length, ArrayManager<T> parentArrayManager)
        {

            _array = array;
            _offset = offset;
            _length = length;
            // Starting the maximum equal to the length lets Resize shrink and regrow the window
            // but never extend it past its initial size.
            _maxLength = length;

            this.Parent = parentArrayManager;
            this.SubArrays = new List<WeakReference>();

            // Entries whose segment has been collected are pruned before adding, as in GetSubArray.
            lock (AllSegments)
            {
                for (int i = AllSegments.Count - 1; i >= 0; i--)
                {
                    if (AllSegments[i].Target == null)
                        AllSegments.RemoveAt(i);
                }
                // trackResurrection is false, so Target becomes null as soon as the segment is
                // collected.
                AllSegments.Add(new WeakReference(this, false));
            }
        }

        #region methods

        public int Length
        {
            get { return _length; }
        }

        public int Count
        {
            get { return _length; }
        }

        public int MaxLength
        {
            get { return _maxLength; }
        }

        /// <summary>
        /// Indexes are relative to the window and translated by the offset. For example, with
        /// offset 10, this[3] reads or writes the backing array's element 13.
        /// </summary>
        public T this[int index]
        {
            get
            { return this._array[index + _offset]; }
            set
            { this._array[index + _offset] = value; }
        }

        public int Rank
        {
            get { return _array.Rank; }
        }

        /// <summary>
        /// for internal use only
        /// </summary>
        public int InnerLowerBound { get { return _offset; } internal set { _offset = value; } }
        /// <summary>
        /// for internal use only
        /// </summary>
        public int InnerUpperBound { get { return _offset + _length; } }
        /// <summary>
        /// for internal use only
        /// </summary>
        public object SyncRoot { get { return _lock; } }

        /// <summary>
        /// Resize()
        /// </summary>
        /// <param name="count">is between 0 and MaxLength</param>
        public void Resize(int count)
        {
            // Zero and MaxLength are both accepted. Only the visible length changes; the backing
            // array and offset stay as they are.
            if (count > _maxLength || count < 0)
                throw new ArgumentOutOfRangeException("count(" + count + ") must be within 0 < count < " + _maxLength);

            if (count == _length)
                return;
            // Lock Range Start
            bool doLock = false;
            try
            {
                // The ref-bool form of Monitor.Enter records whether the lock was actually taken,
                // so the finally block exits only a lock that this call holds.
                System.Threading.Monitor.Enter(_lock, ref doLock);
                _length = count;
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(_lock);
            }
            // Lock Range End
        }

        public void CopyTo(T[] destinationArray, int destinationIndex)
        {
            // Copies the whole current window, starting from window index 0.
            this.CopyTo(destinationArray, 0, destinationIndex, _length);
        }

        public void CopyTo(Array destinationArray, int destinationIndex)
        {
            this.CopyTo(destinationArray, 0, destinationIndex, _length);
        }

        public void CopyTo(Array destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            if( destinationArray == null)
                throw new ArgumentNullException("destinationArray is null");

            // Rank is compared before any index check, so a multidimensional destination is
            // rejected even when the counts would fit.
            if ( this._array.Rank != destinationArray.Rank )
                throw new RankException("Rank is different between source(" + this._array.Rank + ") and destination(" + destinationArray.Rank + ")");

            if (sourceIndex < 0 || (sourceIndex + length) > _length)
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") < 0 or sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + _length + ")");

            if ((destinationIndex + length) > destinationArray.Length)
                throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + destinationArray.Length + ")");

            // Lock Range Start
            bool doLock = false;
            try
            {
                // Locks the destination array's SyncRoot, not this segment's lock, so concurrent
                // writers that lock the same destination are serialized.
                System.Threading.Monitor.Enter(destinationArray.SyncRoot, ref doLock);
                // The source index is shifted by this segment's offset so the copy reads from the
                // right place in the shared backing array.
                Common.CopyInnerArray(this._array, this._offset + sourceIndex, destinationArray, destinationIndex, length);
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(destinationArray.SyncRoot);
            }
            // Lock Range End

        }
        
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray)
        {
            // Only this overload resizes the destination to fit, so the destination ends up
            // holding exactly this segment's contents.
            this.CopyTo(destinationArray, 0, 0, _length, true);
        }
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int destinationIndex)
        {
            this.CopyTo(destinationArray, 0, destinationIndex, _length, false);
        }
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length)
        {
            this.CopyTo(destinationArray, sourceIndex, destinationIndex, length, false);
        }
        /// <summary>
        /// With doResize set, the destination is checked against its MaxLength rather than its
        /// current Length and is then resized so that it ends exactly at destinationIndex + length.
        /// </summary>
        public void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            if (destinationArray == null)
                throw new ArgumentNullException("destinationArray is null");

            if (this._array.Rank != destinationArray.Rank)
                throw new RankException("Rank is different between source(" + this._array.Rank + ") and destination(" + destinationArray.Rank + ")");

            if (length < 0 || sourceIndex < 0 || destinationIndex < 0)
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");

            if (sourceIndex + length > _length)
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + _length + ")");

            if (doResize)
            {
                if (destinationIndex + length > destinationArray.MaxLength)
                    throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's max length(" + destinationArray.MaxLength + ")");
            }
            else
            {
                if (destinationIndex + length > destinationArray.Length)
                    throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + destinationArray.Length + ")");
            }

            // Lock Range Start
            bool doLock = false;
            try
            {
                System.Threading.Monitor.Enter(destinationArray.SyncRoot, ref doLock);
                if (doResize)
                {
                    // Example: the destination has Length 4 and MaxLength 10, with
                    // destinationIndex 2 and length 5. The check passes because 7 is at most 10,
                    // and the destination is resized to 7.
                    if (destinationArray.Length != destinationIndex + length)
                    {
                        destinationArray.Resize(destinationIndex + length);
                    }
                }

                // Writes straight into the destination's backing array, shifted by its
                // InnerLowerBound, so the element offsets of both segments are applied.
                Common.CopyInnerArray(
                    this._array, 
                    this._offset + sourceIndex, 
                    destinationArray.InnerArray(), 
                    destinationArray.InnerLowerBound + destinationIndex, 
                    length);
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(destinationArray.SyncRoot);
            }
            // Lock Range End
        }
        
        public void CopyFrom(Array sourceArray)
        {
            // A null source passes a length of 0 here, and the five-argument overload then throws
            // ArgumentNullException. A source of 3 elements resizes this segment to 3, provided
            // MaxLength is at least 3.
            this.CopyFrom(sourceArray, 0, 0, sourceArray == null ? 0 : sourceArray.Length, true);
        }

        public void CopyFrom(Array sourceArray, int destinationIndex)
        {
            this.CopyFrom(sourceArray, 0, destinationIndex, sourceArray == null ? 0 : sourceArray.Length, false);
        }

        public void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length)
        {
            this.CopyFrom(sourceArray, sourceIndex, destinationIndex, length, false);
        }

        /// <summary>
        /// Mirrors the segment-to-segment CopyTo, with this segment as the destination, so the
        /// window bounds and resizing apply to this segment.
        /// </summary>
        public void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray is null");

            if (this._array.Rank != sourceArray.Rank)
                throw new RankException("Rank is different between source(" + sourceArray.Rank + ") and destination(" + this._array.Rank + ")");

            if (length < 0 || sourceIndex < 0 || destinationIndex < 0)
                throw new ArgumentOutOfRangeException("length(" + length + ") < 0 or sourceIndex(" + sourceIndex + ") < 0 or destinationIndex(" + destinationIndex + ") < 0");

            if (sourceIndex + length > sourceArray.Length)
                throw new ArgumentOutOfRangeException("sourceIndex(" + sourceIndex + ") + length(" + length + ") > source array's length(" + sourceArray.Length + ")");

            if (doResize)
            {
                if (destinationIndex + length > this._maxLength)
                    throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's max length(" + _maxLength + ")");
            }
            else
            {
                if (destinationIndex + length > this._length)
                    throw new ArgumentOutOfRangeException("destinationIndex(" + destinationIndex + ") + length(" + length + ") > destination array's length(" + _length + ")");
            }

            // Lock Range Start
            bool doLock = false;
            try
            {
                // Resize below takes _lock again while it is already held. Monitor is re-entrant
                // for the same thread, so this nested acquisition does not block.
                System.Threading.Monitor.Enter(_lock, ref doLock);
                if (doResize)
                {
                    if (_length != destinationIndex + length)
                    {
                        this.Resize(destinationIndex + length);
                    }
                }
                // The destination index is shifted by _offset, while sourceIndex is used as is
                // because a plain Array has no window.
                Common.CopyInnerArray(sourceArray, sourceIndex, this._array, this._offset + destinationIndex, length);
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(_lock);
            }
            // Lock Range End
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The iterator is lazy and rereads Length on each step, so a Resize made between
            // MoveNext calls changes where enumeration stops.
            for (int index = _offset; index < _offset + this.Length; index++)
            {
                yield return _array[index];
            }
        }

        /// <summary>
        /// Returns the backing array itself, which sub-segments share. Writes through it are seen
        /// by every segment over the same array, including elements outside this window.
        /// </summary>
        public T[] InnerArray()
        {
            return this._array;
        }

        public ArraySegmentEx<T> GetSubArray(int offset, int length)
        {
            if (_array.Rank != Rank)
                throw new RankException("Rank is different between source(" + Rank + ") and destination(" + _array.Rank + ")");

            // The offset is relative to this window. For example, on a segment with offset 10,
            // GetSubArray(2, 3) covers backing elements 12 to 14.
            if (offset + length > Length)
                throw new ArgumentOutOfRangeException("sourceIndex(" + offset + ") + length(" + length + ") > source array's length(" + this.Length + ")");

            // The sub-segment gets a null parent, and its MaxLength equals the given length, so it
            // can shrink but never grow past its creation size. The constructor also adds it to
            // AllSegments.
            ArraySegmentEx<T> subArray = new ArraySegmentEx<T>(this._array, this._offset + offset, length,null);
            int count = this.SubArrays.Count;
            // Walks backwards so that RemoveAt does not shift entries that have not yet been
            // checked.
            for (int i = count - 1; i >= 0; i--)
            {
                if (this.SubArrays[i].Target == null)
                    this.SubArrays.RemoveAt(i);
            }
            this.SubArrays.Add(new WeakReference(subArray, false));
            return subArray;
        }
        
        int IList<T>.IndexOf(T item)
        {
            return -1;
        }
        void IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException("ArraySegmentEx<T> does not support Insert.");
        }
        void IList<T>.RemoveAt(int index)
        { 
            throw new NotSupportedException("ArraySegmentEx<T> does not support RemoveAt.");
        }

        void ICollection<T>.Add(T item)
        { 
            throw new NotSupportedException("ArraySegmentEx<T> does not support Add.");
        }
        bool ICollection<T>.Remove(T item)
        { 
            throw new NotSupportedException("ArraySegmentEx<T> does not support Remove.");
        }
        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }
        public void Clear()
        {
            // Resets only the elements inside the window to their default values; the rest of the
            // shared backing array is untouched.
            Array.Clear(this._array, _offset, _length);
        }
        /// This method will always return false
        public bool Contains(T item)
        {
            return false;
        }                        

        /// <summary>
        /// Null for segments made by GetSubArray and after Disconnect. Allocate compares it against
        /// the manager passed in to reject a reallocation by the same parent.
        /// </summary>
        public ArrayManager<T> Parent { get; private set; }

        [DefaultValue(false)]
        public bool KeepAlive { get; set; }

        [DefaultValue(0)]
        public long Uid { get; private set; }

        public string StackTrace { get; private set; }

        /// <summary>
        /// Overrides System.Object.ToString() and returns the type name of the segment
        /// </summary>
        /// <returns>string with the type name of the segment</returns>
        public override string ToString()
        {
            return "ArraySegmentEx<" + typeof(T) + ">";
        }        

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Detaches depth first: each live sub-segment, and through it that sub-segment's own
        /// sub-segments, is disconnected before this segment clears its own fields. Afterwards
        /// Length and MaxLength are 0.
        /// </summary>
        internal void Disconnect()
        {
            // Lock Range Start
            bool doLock = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref doLock);
                int count = this.SubArrays.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    // Sub-segments that have already been collected come back as null here and are
                    // simply skipped.
                    ArraySegmentEx<T> subArr = this.SubArrays[i].Target as ArraySegmentEx<T>;
                    if (subArr != null)
                        subArr.Disconnect();
                }
                _array = null;
                _offset = 0;
                _length = 0;
                _maxLength = 0;
                this.Parent = null;
                this.SubArrays.Clear();
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(_lock);
            }
            // Lock Range End
        }

        #endregion

        /// <summary>
        /// Reuses an existing segment object for a new region. The same-parent check runs first,
        /// then the null checks, all under _lock, so a concurrent Resize or CopyFrom cannot see a
        /// half-updated state.
        /// </summary>
        internal void Allocate(T[] array, int offset, int length, ArrayManager<T> parentArrayManager)
        {
            // Lock Range Start
            bool doLock = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref doLock);
                // Only a second allocation by the same, still-set parent is rejected. A segment
                // whose Parent was cleared by Disconnect, or one held by a different manager, is
                // reassigned.
                if (this.Parent != null && this.Parent == parentArrayManager)
                {
                    string msg = "The same parent is trying to reallocate the valid ArraySegment. This is not allowed.";
                        
                    msg+="this._array={0}, this._offset={1}, this._length={2}, this._maxLength={3}, this.Parent={4}";
                    // The message reports only whether the array and parent are present, plus the
                    // three integer fields, not the contents of the array.
                    string[] myParam={this._array==null?"null":"non-null",""+this._offset,""+this._length,""+this._maxLength,this.Parent==null?"null":"non-null"};
    
                    throw new InvalidOperationException(String.Format(msg,myParam) );
                }
                
                if (array == null) {
                    throw new NullReferenceException("The given array is null.");
                }
                
                if (parentArrayManager == null) {
                    throw new NullReferenceException("The given parentArrayManager is null.");
                }
                
                _array = array;
                _offset = offset;
                _length = length;
                _maxLength = length;
                this.Parent = parentArrayManager;
                this.StackTrace = String.Empty;
            }
            finally
            {
                if (doLock)
                    System.Threading.Monitor.Exit(_lock);
            }
            // Lock Range End
        }

        /// <summary>
        /// Each read builds a new array, so changes made to the returned array never reach the
        /// segment.
        /// </summary>
        public T[] StdArray
        {
            get {
                return this.ToArray();
            }
        }
        public T[] ToArray()
        {
            // The copy holds exactly the current Length elements taken from the window. An empty
            // window yields a zero-length array.
            T[] temp = new T[_length];
            Array.Copy(_array,_offset,temp,0,_length);
            return temp;
        }

        /// <summary>
        /// A process-wide registry of every segment constructed, sub-segments included. Callers
        /// that add to it or iterate over it should lock the list itself, as the constructor does.
        /// </summary>
        public static List<WeakReference> AllSegments { get; private set; }

        /// <summary>
        /// Weak references to the windows created by GetSubArray, which Disconnect uses to reach
        /// and detach them.
        /// </summary>
        internal List<WeakReference> SubArrays { get; private set; }
    }
}
