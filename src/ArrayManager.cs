using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Threading;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// Provides simple memory management scheme by maintaining both a large underlying array
    /// and the a set of partitions in it.
    /// </summary>
    /// <typeparam name="T">The type of the underlying array. Generally an array will be stored with a value 
    /// type element. e.g. this class can be instantiated as <c>ArrayManager&lt;int&gt;</c>, 
    /// since <see cref="int"/> is a value type. It is also allowed to be a reference type, 
    /// so that a <see cref="String"/> or a user-defined class type 
    /// can be used as the type parameter.</typeparam>
    /// <remarks>
    /// <para>This class provides a simple memory management scheme by holding an internal reference
    /// to the user's large underlying array region, maintaining the list of partitions 
    /// in the region, and offering the segments of areas. When the user creates this object, 
    /// the given underlying region is partitioned for user and trasformed into segments 
    /// of independent one-dimensional array regions. For each segment, the user can specify 
    /// the maximum length. The length of each partition is initially set to zero 
    /// until user actually put data in it. In order to reassign new partitions of sizes as user want, 
    /// the whole region needs to be discarded by this object instance, and the instance of
    /// this class needs to be recreated. 
    /// If the user is not interested in the old data in the segment, the user can
    /// create a new starting point by calling <see cref="Reset"/> method. 
    /// Unlike other collection classes, there is no way to increase the size of the 
    /// managed array area. This is by design in order to keep the management of arrays 
    /// simple and fast. Using this object mainly in <see cref="System.Array"/> type is intended,
    /// however, any kind of type can be used as the array type.
    /// </para>
    /// <para>
    /// It is a rule that an instance of this type does not provide data protection itself.
    /// It is generally cheaper for partitions to check themselves.
    /// A user should NOT access the underlying array via the reference provided by 
    /// other means. When the user needs to access to the underlying array, 
    /// they MUST access it via reference to the segment.
    /// </para>
    /// </remarks>
    public sealed class ArrayManager<T>
    {
        /// <summary>
        /// Mode on how the method <see cref="ArrayManager{T}.ClearSegments(System.Collections.Generic.List{ArraySegmentEx{T}}, ArrayManager{T}.ClearSegmentsMode)"/> clears segments.
        /// </summary>
        public enum ClearSegmentsMode
        {
            /// <summary>
            /// Specifies to observe the <see cref="ArraySegmentEx{T}.KeepAlive"/> property.
            /// </summary>
            HonorKeepAlive = 0,

            /// <summary>
            /// Specifies to disregard the <see cref="ArraySegmentEx{T}.KeepAlive"/> property.
            /// </summary>
            IgnoreKeepAlive = 1
        }

        /// <summary>
        /// Static per closed generic type, so it records the highest _nextIndex reached by any
        /// manager of the same T, across unrelated root arrays too.
        /// </summary>
        private static int _peakNextIndex;
        /// <summary>
        /// The Uid last given to a manager of this T; raised with Interlocked.Increment.
        /// </summary>
        private static long _lastUid;
        private readonly T[] _largeArray;
        private readonly ArrayManager<T> _parent;
        private readonly int _offset;
        private readonly int _reservedCapacity;
        /// <summary>
        /// Upper limit for this manager's allocations; creating a child lowers the parent's value
        /// so the parent cannot grow into the child's range.
        /// </summary>
        private int _maxNextIndex;
        /// <summary>
        /// Index of the next free element in _largeArray; it only moves back when ClearSegments
        /// compacts.
        /// </summary>
        private int _nextIndex;

        /// <summary>
        /// Gets or sets an optional user object that is associated with the current instance.
        /// </summary>
        /// <value>An optional user object that is associated with the current instance.</value>
        public object User { get; set; }

        /// <summary>
        /// Gets the number of array segments that are currently alive.
        /// </summary>
        /// <value>The number of array segments that are currently alive.</value>
        public int Count { get { return Segments.Count; } }

        /// <summary>
        /// Gets the total length of inner array.
        /// </summary>
        /// <value>
        /// The total length of inner array.
        /// </value>
        public int TotalLength { get { return _largeArray.Length; } }

        /// <summary>
        /// Gets the offset of available range.
        /// </summary>
        /// <value>The offset of available range.</value>
        /// <remarks>
        /// The returned value can be changed every time a new instance of <see cref="ArrayManager{T}"/> is created
        /// with the minCapacityToReserve argument of the constructor.
        /// </remarks>
        public int Offset { get { return _offset; } }     // The value of Offset changes depending on reservedCapacity.

        /// <summary>
        /// Gets the total length in the managed array that is used by the segments that have been allocated at least once.
        /// The area <i>including</i> the segments that have been <i>disposed</i> is counted, because 
        /// the space in those disposed segments have not been reclaimed yet.
        /// </summary>
        /// <value>
        /// The total length in heap array that is used by the(disposed + active) segments.
        /// </value>
        public int UsedLength { get { return _nextIndex - _offset; } }

        /// <summary>
        /// Gets the remaining length that is available to be allocated.
        /// </summary>
        /// <value>
        /// The remaining length that is available to be allocated.
        /// </value>
        /// <remarks>
        /// The value <em>does</em> consider the size of <see cref="ArraySegmentEx{T}"/> objects that have been disposed.
        /// Thus, the returned value will be smaller than the one calculated by using the one of <see cref="ArraySegmentEx{T}.MaxLength"/>
        /// property. If <see cref="ClearSegments()"/> is called on an instance of <see cref="ArrayManager{T}"/>, the returned value will increase.
        /// </remarks>
        public int RemainingLength {
            get {
                int ret;
                // Read under the same lock that AllocSegment and ClearSegments hold, so the value
                // matches a consistent pair of indexes.
                lock (_lock) {
                    ret = _maxNextIndex - _nextIndex;
                }
                return ret;
            }
        }

        /// <summary>
        /// Gets the stack trace <see cref="String"/> of the location where this object is created.
        /// </summary>
        /// <value>The stack trace <see cref="String"/> of the location where this object is created.</value>
        public string StackTrace { get; private set; }

        /// <summary>
        /// Gets the unique identifier assigned to this instance of <see cref="ArrayManager{T}"/> object.
        /// </summary>
        /// <value>
        /// The unique identifier assigned to this instance of <see cref="ArrayManager{T}"/> object.
        /// </value>
        public long Uid { get; private set; }

        /// <summary>
        /// Gets the unique identifier assigned to the instance of <see cref="ArrayManager{T}"/> object
        /// that is the parent of this instance of <see cref="ArrayManager{T}"/> object.
        /// </summary>
        /// <value>
        /// The unique identifier assigned to the instance of <see cref="ArrayManager{T}"/> object
        /// that is the parent of this instance of <see cref="ArrayManager{T}"/> object.
        /// <c>-1</c> is returned if this o this instance does not have the parent object (this object is the root object).
        /// </value>
        public long ParentUid { get { return _parent != null ? _parent.Uid : -1L; } }

        /// <summary>Gets the list of segments that belong to this instance of <see cref="ArrayManager{T}"/>.</summary>
        /// <value>The list of segments that belong to this instance of <see cref="ArrayManager{T}"/>.</value>
        public List<ArraySegmentEx<T>> Segments { get; private set; }

        /// <summary>Returns a string that represents current <see cref="System.Object"/>.</summary>
        /// <returns>A string that represents current <see cref="System.Object"/>.</returns>
        /// <remarks>
        /// <p>This method returns the string "ArrayManager" plus the concatenation of type name of itself.
        /// For example, in the case of <c>ArrayManager&lt;System.Int32&gt;.ToString()</c>,
        /// the string <c>ArrayManager&lt;System.Int32&gt;</c> is returned.
        /// This method can be useful when you need to concatenate types or composite strings.</p>
        /// <p>Although the overridden method <see cref="System.Object.ToString()"/> is not identical to the 
        /// return value of this method, consistent result can be obtained in the case of "ArrayManager&lt;Int32&gt;".
        /// However, you need to keep in mind that in other cases they may be 
        /// different depending on the semantics of the given type class.</p>
        /// <seealso cref="System.Object.ToString"/>
        /// </remarks>
        public override string ToString() {
            return "ArrayManager<" + typeof(T) + ">";
        }

        /// <summary>
        /// AllManagers is static per closed generic type, so each T gets its own list.
        /// </summary>
        static ArrayManager() {
            AllManagers = new List<WeakReference>();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ArrayManager{T}"/> class.
        /// </summary>
        /// <param name="theArray"><strong>All</strong> <see cref="System.Array"/> object to be managed.</param>
        /// <remarks>
        /// <para>
        /// The given underlying array will be managed by the new instance of the 
        /// <see cref="ArrayManager{T}"/> object with the logical index 0 to <c>Length-1</c>.
        /// Once this constructor is called, it is guaranteed that all partitions fit within
        /// the given array range.
        /// After constructing this object, the each segments is totally independent to
        /// the underlying array. The changes to the underlying array is prohibited. Instead,
        /// you can use return values of the method <see cref="AllocSegment(ArraySegmentEx{T}, int)"/>
        /// and the type converter of this class. This object can be used in area as large as
        /// 2 GigaBytes using just only single <see cref="System.Array"/> object,
        /// which some kind of hardware may not allow.
        /// </para>
        /// <para>
        /// This overload of constructor reserved 0 length in management range.
        /// Every time <see cref="GetArrayManager()"/> or <see cref="GetArrayManager(int)"/> 
        /// method is called, a new range will be allocated.
        /// </para>
        /// </remarks>
        public ArrayManager(T[] theArray) : this(theArray, null, 0) { }

        /// <summary>
        /// Initializes a new instance of <see cref="ArrayManager{T}"/> class with the specified capacity to reserve.
		/// </summary>
		/// <param name="theArray"><strong>All</strong> <see cref="System.Array"/> object to be managed.</param>
        /// <param name="minCapacityToReserve">The size (length) to be reserved at the end of the management range.
        /// If the given value is 0, the size is not reserved. It is possible to call <see cref="GetArrayManager(int)"/>
        /// with the given value to create an instance of <see cref="ArrayManager{T}"/>.
        /// </param>
        /// <exception cref="InsufficientSizeException">
        /// <paramref name="minCapacityToReserve"/> is not smaller than the length of <paramref name="theArray"/>.
        /// </exception>
        /// <remarks>
        /// <para>
        /// The given underlying array will be managed by the new instance of the
        /// <see cref="ArrayManager{T}"/> object with the logical index 0 to <c>Length-1</c>.
        /// Once this constructor is called, it is guaranteed that all partitions fit within
        /// the given array range.
        /// After constructing this object, the each segments is totally independent from
        /// the underlying array. The changes to the underlying array is prohibited. Instead,
        /// you can use return values of the method <see cref="AllocSegment(ArraySegmentEx{T}, int)"/>
        /// and the type converter of this class. This object can be used in area as large as
        /// 2 GigaBytes using just only single <see cref="System.Array"/> object,
        /// which some kind of hardware may not allow.
        /// </para>
        /// <para>
        /// This overload of constructor reserves <paramref name="minCapacityToReserve"/> length of array region for this instance.
        /// Every time you call a factory method on this instance, such as <see cref="GetArrayManager()"/>, 
        /// the given 'minCapacityToReserve' elements are allocated (reserved).
        /// </para>
        /// </remarks>
        public ArrayManager(T[] theArray, int minCapacityToReserve) : this(theArray, null, minCapacityToReserve) { }

        /// <summary>
        /// Guards _nextIndex, _maxNextIndex and Segments of this instance; child creation takes the
        /// parent's lock, so it cannot interleave with the parent's allocations.
        /// </summary>
        private object _lock = new object();

        /// <summary>
		/// Internal constructor.
		/// </summary>
		/// <param name="theArray"><strong>All</strong> <see cref="System.Array"/> object to be managed.</param>
		/// <param name="parent">the parent <see cref="ArrayManager{T}"/> object.</param>
        /// <param name="minCapacityToReserve">The size (length) to be reserved at the end of the management range.
        /// If the given value is 0, the size is not reserved. 
        /// </param>
        private ArrayManager(T[] theArray, ArrayManager<T> parent, int minCapacityToReserve) {
            _parent = parent;

            _reservedCapacity = minCapacityToReserve;

            if(_parent != null) {
                // Children never receive their own array; theArray is null on this path and every
                // level shares the root's storage.
                _largeArray = _parent._largeArray;		// reuse parent's larger array
                lock(_parent._lock) {
                    // The parent keeps at least its reserved range, or more if it has already
                    // allocated past it, e.g. offset 0, reserve 100 and nextIndex 40 give 100,
                    // while nextIndex 150 gives 150.
                    int parentNewMaxNextIndex = Math.Max(_parent._offset + _parent._reservedCapacity, _parent._nextIndex);
                    // Uses >= so at least one element must remain beyond the child's reserve, e.g.
                    // parent limit 200, parent end 100 and reserve 100 throws.
                    if(parentNewMaxNextIndex + _reservedCapacity >= _parent._maxNextIndex) {
                        throw new InsufficientSizeException(
                            string.Format("ArrayManager<{0}>.Constructor: _parent._offset={1}, _parent._reservedCapacity={2}, _parent._nextIndex={3}, parentNewMaxNextIndex={4}, _reservedCapacity={5}, _parent._maxNextIndex={6}",
                            typeof(T).ToString(), _parent._offset, _parent._reservedCapacity, _parent._nextIndex, parentNewMaxNextIndex, _reservedCapacity, _parent._maxNextIndex));
                    }
                    // The parent is capped here, so the child owns everything from this index up to
                    // the parent's old limit: the end of the array, or the start of an earlier child.
                    _maxNextIndex = _parent._maxNextIndex;
                    _parent._maxNextIndex = parentNewMaxNextIndex;
                    // Each new child starts where the parent's range now ends, so a later sibling
                    // fits only in space that the parent has freed below an earlier one.
                    _offset = _parent._maxNextIndex;
                }
            } else {
                _largeArray = theArray;
                // A root whose reserve equals or exceeds the array length is rejected, so a
                // reserve of 0 still needs a non-empty array.
                if(_reservedCapacity >= _largeArray.Length) {
                    throw new InsufficientSizeException(
                        string.Format("ArrayManager<{0}>.Constructor: _reservedCapacity={1}, _largeArray.Length={2}",
                        typeof(T).ToString(), _reservedCapacity, _largeArray.Length));
                }
                _offset = 0;
                // A root's limit is the array end; a child's was set above, so its range runs from
                // _offset to that limit until it creates a child of its own.
                _maxNextIndex = _largeArray.Length;
            }
            _nextIndex = _offset;
            if(_peakNextIndex < _nextIndex) {
                _peakNextIndex = _nextIndex;
            }

            // Uid is unique among the managers of this T, starting at 1, and StackTrace is where
            // this manager was created.
            Uid = Interlocked.Increment(ref _lastUid);
            StackTrace = Environment.StackTrace;

            Segments = new List<ArraySegmentEx<T>>();

            // Entries whose manager has been collected are pruned before adding, as GetSubArray
            // prunes SubArrays.
            lock (AllManagers) {
                for(int i = AllManagers.Count - 1; i >= 0; i--) {
                    if(AllManagers[i].Target == null) {
                        AllManagers.RemoveAt(i);
                    }
                }
                AllManagers.Add(new WeakReference(this, false));
            }
        }

        /// <summary>
        /// Returns a segment of the array managed by this <see cref="ArrayManager{T}" /> object
        /// with the specified maximum length.
        /// </summary>
        /// <param name="maxLength">The maximum length of the requireed segment.</param>
        /// <returns>A segment of the array managed by this <see cref="ArrayManager{T}" /> object
        /// with the specified maximum length.</returns>
        /// <exception cref="InsufficientSizeException">
		/// The reserved remaining length is shorter than the requested segment length <paramref name="maxLength"/>.
		/// This means that the managed region has no enough space to associate the required segment with the region.
		/// To resolve this expcetion, you should specify the larger value for the constructor of this object.
        /// </exception>
		public ArraySegmentEx<T> GetSegment(int maxLength) {
            ArraySegmentEx<T> segment = new ArraySegmentEx<T>();
            return AllocSegment(segment, maxLength);
        }

        /// <summary>
		/// Allocates a <see cref="ArraySegmentEx{T}"/> object and associates with
		/// the given <see cref="ArraySegmentEx{T}"/> object.
		/// This method can be regarded as a collaborating method <see cref="GetSegment(int)"/>.
        /// The difference of this method from <see cref="GetSegment(int)"/> is
        /// that this method can update the existing <see cref="ArraySegmentEx{T}"/> object
        /// while <see cref="GetSegment(int)"/> always creates a new <see cref="ArraySegmentEx{T}"/> object.
		/// </summary>
		/// <param name="segmentToAllocate">
		/// An initialized or uninitialized <see cref="ArraySegmentEx{T}"/> object.
        /// If the given <see cref="ArraySegmentEx{T}"/> object is uninitialized, it will be initialized properly.
        /// If the object is already initialized with the idential <see cref="ArraySegmentEx{T}"/> object, 
		/// which has a same <see cref="ArraySegmentEx{T}.MaxLength"/> as the specified value,
		/// the specified object will be returned (indentical to the input object) without any change. 
        /// If the specified length <paramref name="maxLength"/> differs from the value in 
		/// <see cref="ArraySegmentEx{T}"/> object <paramref name="segmentToAllocate"/>,
		/// an Exception is thrown.
		/// </param>
		/// <param name="maxLength">The size in length of <see cref="ArraySegmentEx{T}"/> object to be allocated.</param>
		/// <returns>
		/// The specified <see cref="ArraySegmentEx{T}"/> object <paramref name="segmentToAllocate"/>
		/// with or without modification, depending on the status of the input object
		/// as described in <paramref name="segmentToAllocate"/>.
		/// </returns>
		/// <exception cref="InsufficientSizeException">
		/// The reserved remaining length is shorter than the requested segment length <paramref name="maxLength"/>.
		/// This means that the managed region has no enough space to associate the required segment with the region.
		/// To resolve this expcetion, you should specify the larger value for the constructor of this object.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <p>
		/// The specified <see cref="ArraySegmentEx{T}"/> object <paramref name="segmentToAllocate" />
		/// is valid, however, the <see cref="ArraySegmentEx{T}.MaxLength" /> of the specified object
		/// conflicts with the <see cref="ArraySegmentEx{T}.MaxLength" />
        /// of the given parameter <paramref name="maxLength"/>.
		/// You can avoid this error by specifying the <see cref="ArraySegmentEx{T}" /> object
		/// that has the same <see cref="ArraySegmentEx{T}.MaxLength" /> value as <paramref name="maxLength"/>
		/// to <paramref name="segmentToAllocate" />.
		/// Also, you can avoid this error by specifying the correct length as <paramref name="maxLength"/>
		/// when the specified <see cref="ArraySegmentEx{T}" /> object <paramref name="segmentToAllocate" />
		/// has the valid <see cref="ArraySegmentEx{T}.MaxLength" />.
		/// </p>
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// The specified <see cref="ArraySegmentEx{T}"/> object <paramref name="segmentToAllocate"/>
		/// refers to this instance but is not registered in <see cref="Segments"/>, or it is already registered while not referring to this instance.
		/// </exception>
		/// <exception cref="System.ArgumentNullException">
		/// The specified <see cref="ArraySegmentEx{T}"/> object <paramref name="segmentToAllocate"/> is null.
		/// </exception>
		public ArraySegmentEx<T> AllocSegment(ArraySegmentEx<T> segmentToAllocate, int maxLength) {
            if (segmentToAllocate == null) {
                throw new ArgumentNullException("The given segmentToAllocate is null. Make sure to create the object using the default constructor before calling this method.");
            }

            lock(_lock) {
                // A segment already attached to this manager's array is returned unchanged instead
                // of taking new space, provided it is registered and its length matches.
                if(segmentToAllocate.InnerArray() == _largeArray && segmentToAllocate.Parent == this) { // reuse this segment
                    bool isContained = false;
                    foreach(ArraySegmentEx<T> e in Segments) {
                        if(ReferenceEquals(e, segmentToAllocate)) {
                            isContained = true;
                            break;
                        }
                    }
                    if(!isContained)
                        throw new InvalidOperationException(
                            "The given array has a valid underlying array information and a valid parent ArrayManager information."
                            +"However, it is not registered with the ArrayManager. This is likely a program error.");
					if(segmentToAllocate.MaxLength != maxLength) {
						throw new ArgumentException("You cannot change the MaxLength of the existing valid ArraySegmentEx. ("+segmentToAllocate.MaxLength+" -> "+maxLength+")");
					}
                    if(!Segments.Contains(segmentToAllocate)) {
                        throw new InvalidOperationException(
                            "The given segment is currently valid, but it is missing from 'Segments' list. This is a bug of MemoryManager assembly.");
                    }

					return segmentToAllocate;
				}
                // A request of exactly RemainingLength succeeds and leaves zero. A negative
                // maxLength is not rejected here and would move _nextIndex backwards.
                if(maxLength > RemainingLength) {
                    throw new InsufficientSizeException(
                        string.Format("ArrayManager<{0}>AllocSegment(): _nextIndex={1}, _maxNextIndex={2}, RemainingLength={3}, requested maxLength={4}, shortage={5}", 
                        typeof(T).ToString(), _nextIndex, _maxNextIndex, RemainingLength, maxLength, maxLength - RemainingLength));
                }
                // Checked before Allocate so that a rejected segment is never rebound to this
                // array.
                if(Segments.Contains(segmentToAllocate)) {
                    throw new InvalidOperationException(
                        "The given segment is being allocated, but it is already exist in 'Segments' list. This is a bug of MemoryManager assembly.");
                }
                // The segment covers [_nextIndex, _nextIndex + maxLength), and _nextIndex is
                // advanced only after it is registered.
                segmentToAllocate.Allocate(_largeArray, _nextIndex, maxLength, this);
                Segments.Add(segmentToAllocate);
                _nextIndex += maxLength;
                if(_peakNextIndex < _nextIndex) {
                    _peakNextIndex = _nextIndex;
                }

				return segmentToAllocate;
            }
		}

        /// <summary>Gets a sub array manager of this array manager.</summary>
        /// <returns>A sub array manager of this array manager.</returns>
        /// <remarks>
        /// This method allows to return a sub set of the memory of the current instance of the <see cref="ArrayManager{T}"/> class,
        /// which is useful when the current instance of the class has been given a very large chunk of array.
        /// A user can subdivide this manager with several chunks and can assigned chunks to mutually independent instances.
        /// 
        /// The range of sub manager of an <see cref="ArrayManager{T}"/> object has the lifetime depending on the objects managing the parent's memory range.
        /// Even if the sub-manager is disposed (does not provide array segments), 
        /// the memeory it used will not be reclaimed by parent until the parent itself is disposed and collected by GC.
        /// </remarks>
        public ArrayManager<T> GetArrayManager() {
            return new ArrayManager<T>(null, this, 0);
        }

        /// <summary>Gets a sub array manager of this array manager with the specified capacity to reserve in the end of the range.</summary>
        /// <param name="minCapacityToReserve">The size (length) to be reserved at the end of the management range.
        /// If the given value is 0, the size is not reserved.
        /// If <paramref name="minCapacityToReserve"/> is too large from remainning available size, 
        /// <see cref="InsufficientSizeException"/> is thrown.
        /// </param>
        /// <returns>A sub array manager of this array manager with the specified capacity to reserve in the end of the range.</returns>
        /// <remarks>
        /// This method allows to return a sub set of the memory of the current instance of the <see cref="ArrayManager{T}"/> class,
        /// which is useful when the current instance of the class has been given a very large chunk of array.
        /// A user can subdivide this manager with several chunks and can assigned chunks to mutually independent instances.
        /// 
        /// The range of sub manager of an <see cref="ArrayManager{T}"/> object has the lifetime depending on the objects managing the parent's memory range.
        /// Even if the sub-manager is disposed (does not provide array segments), 
        /// the memeory it used will not be reclaimed by parent until the parent itself is disposed and collected by GC.
        /// </remarks>
        public ArrayManager<T> GetArrayManager(int minCapacityToReserve) {
            return new ArrayManager<T>(null, this, minCapacityToReserve);
        }

        /// <summary>
        /// Resets this <see cref="ArrayManager{T}"/> object by clearing all <see cref="ArraySegmentEx{T}"/> objects associated
		/// with this object.
		/// All array segments that are effective in this object is invalidated after the call.
		/// However, the <see cref="ArraySegmentEx{T}"/> objects are valid. So, you can
		/// re-associate a <see cref="ArraySegmentEx{T}"/> object with this <see cref="ArrayManager{T}"/> object
		/// by calling <see cref="AllocSegment(ArraySegmentEx{T}, int)"/> explicitly.
        /// </summary>
        public void Reset() {
            lock(_lock) {
                // Segments are detached before the data is zeroed, so no live segment keeps data
                // that is about to be cleared. KeepAlive segments survive ClearSegments and are
                // cleared along with everything else.
                ClearSegments();
                ClearData();
            }
		}

        /// <summary>Clears the specified <see cref="ArraySegmentEx{T}"/> object.</summary>
        /// <param name="segmentToClear">The <see cref="ArraySegmentEx{T}"/> object to clear.
        /// </param>
        /// <remarks>
        /// This method removes the specified segment from this array manager.
        /// </remarks>
        public void ClearSegment(ArraySegmentEx<T> segmentToClear) {
            List<ArraySegmentEx<T>> tmp = new List<ArraySegmentEx<T>>();
            tmp.Add(segmentToClear);
            // A single segment is wrapped in a list so it goes through the same compaction as a
            // batch.
            ClearSegments(tmp);
        }

        /// <summary>
        /// Clears all <see cref="ArraySegmentEx{T}"/> objects that are allocated by
        /// the <see cref="Segments"/> property of the current instance of the <see cref="ArrayManager{T}"/> class
        /// and compacts the remaining segments.
        /// </summary>
        public void ClearSegments() {
            ClearSegments(this.Segments);
        }

        /// <summary>Clears the specified set of <see cref="ArraySegmentEx{T}"/> objects.</summary>
        /// <param name="segmentsToClear">An <see cref="IList{ArraySegmentEx{T}}"/> object that holds <see cref="ArraySegmentEx{T}"/> objects to clear.</param>
        /// <exception cref="ArgumentNullException"><paramref name="segmentsToClear"/> is null.</exception>
        public void ClearSegments(List<ArraySegmentEx<T>> segmentsToClear) {
            // The default mode leaves KeepAlive segments in place; only IgnoreKeepAlive removes
            // them.
            ClearSegments(segmentsToClear, ClearSegmentsMode.HonorKeepAlive);
        }

        /// <summary>Clears segments.</summary>
        /// <param name="segmentsToClear">An <see cref="IList{ArraySegmentEx{T}}"/> object that holds <see cref="ArraySegmentEx{T}"/> objects to clear.</param>
        /// <param name="clearMode">Mode on how segments are cleared.</param>
        /// <exception cref="ArgumentNullException"><paramref name="segmentsToClear"/> is null.</exception>
        public void ClearSegments(List<ArraySegmentEx<T>> segmentsToClear, ClearSegmentsMode clearMode) {
            lock (_lock) {
                if (segmentsToClear == null) {
                    throw new ArgumentNullException("The given segmentsToClear is null. Make sure to pass the valid list of ArraySegmentEx objects to clear.");
                }

                List<ArraySegmentEx<T>> removelist = new List<ArraySegmentEx<T>>(segmentsToClear.Count);

                // Step 1. Remove the invalid specified segments and obtain the sorted-order list of segments
                SortedList<int, ArraySegmentEx<T>> segments = new SortedList<int,ArraySegmentEx<T>>(Segments.Count);
                // Targets of another parent or of zero length are dropped without compaction.
                // Other zero-length segments hold no data and stay where they are, since they may
                // share a start with the next segment; every key must be unique or SortedList.Add
                // throws.
                foreach(ArraySegmentEx<T> seg in Segments) {
                    bool isTarget = segmentsToClear.Contains(seg);

                    if(isTarget && (!ReferenceEquals(seg.Parent, this) || seg.MaxLength == 0)) {
                        removelist.Add(seg);
                    } else if(seg.MaxLength > 0) {
                        segments.Add(seg.InnerLowerBound, seg);
                    }
                }
                
                // Survivors are repacked from _offset in ascending order, each moved down to the
                // end of the previous one, e.g. segments at 0 (len 10), 10 (len 5) and 15 (len 8)
                // with the middle one cleared move the last to 10 and end with _nextIndex 18.
                int tmpNextIndex = _offset;
                foreach(KeyValuePair<int, ArraySegmentEx<T>> entry in segments) {
                    ArraySegmentEx<T> seg = entry.Value;
                    // The segment's own lock is held while its data and bounds move, so a reader
                    // using SyncRoot never sees half-moved data.
                    lock (seg.SyncRoot) {
                        if (segmentsToClear.Contains(seg) && (!seg.KeepAlive || clearMode == ClearSegmentsMode.IgnoreKeepAlive)) {
                            removelist.Add(seg);
                        }
                        else if(tmpNextIndex < seg.InnerLowerBound) {
                            // The whole MaxLength slot is copied, so data past a shrunk Length comes
                            // back when the segment grows again.
                            Array.Copy(_largeArray, seg.InnerLowerBound, _largeArray, tmpNextIndex, seg.MaxLength);
                            int shift = tmpNextIndex - seg.InnerLowerBound;
                            // Sub-arrays that view into this segment are shifted by the same
                            // amount first, so their data stays aligned with the moved data.
                            ShiftSubArraysInnerLowerBound(seg, shift);
                            seg.InnerLowerBound = tmpNextIndex;
                            tmpNextIndex += seg.MaxLength;
                        } else if(tmpNextIndex == seg.InnerLowerBound) {
                            tmpNextIndex += seg.MaxLength;
                        } else {
                            // Compaction only moves segments down, so a start below tmpNextIndex
                            // means two segments overlap.
                            throw new InvalidOperationException(
                                string.Format("ArrayManager.ClearSegments(): Program Error: seg.Uid={0}, tmpNextIndex={1}, seg.InnerLowerBound={2}", 
                                seg.Uid, tmpNextIndex, seg.InnerLowerBound));
                        }
                    }
                }

                // Removal happens after the loop because Segments is being enumerated above and
                // cannot change during that loop.
                foreach(ArraySegmentEx<T> seg in removelist) {
                    seg.Disconnect();
                    Segments.Remove(seg);
                }

                // Space behind the last survivor, including space that cleared segments used,
                // becomes available again.
                _nextIndex = tmpNextIndex;
                if(_peakNextIndex < _nextIndex) {
                    _peakNextIndex = _nextIndex;
                }
            }
        }

        /// <summary>
        /// Employed for both the cases of <see cref="ClearSegments()"/> and <see cref="ClearSegments(List{ArraySegmentEx{T}})"/>
        /// to shift every <see cref="ArraySegmentEx{T}"/> object's <see cref="ArraySegmentEx{T}.InnerLowerBound"/> which is
        /// direct child of the given <see cref="ArraySegmentEx{T}"/> object <paramref name="parentArray"/>.
        /// </summary>
        /// <param name="parentArray">The <see cref="ArraySegmentEx{T}"/> object whose child will shift.</param>
        /// <param name="shift">The shift value in count.</param>
        private void ShiftSubArraysInnerLowerBound(ArraySegmentEx<T> parentArray, int shift) {
            int numSubArrays = parentArray.SubArrays.Count;
            // Sub-arrays are held by weak reference; collected ones are pruned here, and the
            // backward loop keeps RemoveAt from skipping entries.
            for(int i = numSubArrays - 1; i >= 0; i--) {	// Note: Backward loop in case the sub array isn't valid and must be removed
                ArraySegmentEx<T> subArray = parentArray.SubArrays[i].Target as ArraySegmentEx<T>;
                if(subArray == null) {
                    parentArray.SubArrays.RemoveAt(i);
                } else {
                    // Recurses first so every descendant moves by the same shift, keeping nested
                    // views consistent.
                    ShiftSubArraysInnerLowerBound(subArray, shift);
                    subArray.InnerLowerBound += shift;
                }
            }
        }

        /// <summary>Clears the data in the whole data region allocated to the managed large array.
        /// The array element does not need to be <see cref="ArraySegmentEx{T}"/>,
        /// that is, the array region <em>not employed by the current set of the <see cref="ArraySegmentEx{T}"/> objects</em> 
        /// will also be cleared by this method.</summary>
        /// <remarks>
        /// This method can be <em>lock</em>ed by <see cref="_lock"/>.
        /// </remarks>
        public void ClearData() {
            lock(_lock) {
                // Clears up to _maxNextIndex rather than _nextIndex, so unallocated space is
                // zeroed too, but never a child's range beyond the cap.
                Array.Clear(_largeArray, _offset, _maxNextIndex - _offset);
            }
        }

        #region Debug support
        /// <summary>Verifies <see cref="Segments"/> property.</summary>
        [Conditional("DEBUG")]
        private void VerifySegments() {
            bool isNG = false;
            foreach(ArraySegmentEx<T> target in Segments) {
                foreach(ArraySegmentEx<T> seg in Segments) {
                    // Two segments with the same parent, both non-empty and starting at the same
                    // index, overlap.
                    if(!ReferenceEquals(target, seg) 
                        && ReferenceEquals(target.Parent, seg.Parent)
                        && target.MaxLength > 0
                        && seg.MaxLength > 0
                        && target.InnerLowerBound == seg.InnerLowerBound) {
                        isNG = true;
                        break;
                    }
                }
                if(isNG) {
                    break;
                }
            }
            if(isNG) {
                StringBuilder sb = new StringBuilder();
                for(int i = 0; i < Segments.Count; i++) {
                    // Builds a dump of the segment layout; User must be non-null here or ToString
                    // throws.
                    sb.Append(Segments[i].Parent.User.ToString()).Append(":");
                    sb.Append(Segments[i].Uid).Append(":");
                    sb.Append(Segments[i].InnerLowerBound).Append(":");
                    sb.Append(Segments[i].StackTrace).Append(System.Environment.NewLine);

                }
            }
        }
        #endregion // Debug support

        /// <summary>
        /// List of weak references to managers.
        /// </summary>
        public static List<WeakReference> AllManagers { get; private set; }

        /// <summary>
        /// Gets the maximum peak nextIndex from all managers.
        /// </summary>
        /// <value>
        /// The maximum peak nextIndex from all managers.
        /// </value>
        public static int PeakUsedLength { get { return ArrayManager<T>._peakNextIndex; } }
    }
}
