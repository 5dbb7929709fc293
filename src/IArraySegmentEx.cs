using System;
using System.Collections.Generic;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// A resizable view of one slice of a larger array, with copies in and out that convert
    /// between number types.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IArraySegmentEx<T> : IList<T>, ICollection<T>, IEnumerable<T>, System.Collections.IEnumerable
    {
        #region MemoryManager specific member.
        /// <summary>
        /// Logical element count of the segment.
        /// </summary>
        int Length
        {
            get;
        }

        int MaxLength
        {
            get;
        }

        int Rank
        {
            get;
        }

        /// <summary>
        /// the lower bound index for inner array for Copy source
        /// </summary>
        int InnerLowerBound
        {
            get;
        }

        /// <summary>
        /// the upper bound index for inner array for Copy source
        /// </summary>
        int InnerUpperBound
        {
            get;
        }

        /// <summary>
        /// lackObject for Copy source and dest. ArraySegmentEx<T> gives it
        /// to lock SpannedArray's lock object.
        /// </summary>
        object SyncRoot
        {
            get;
        }

        /// <summary>
        /// Resize(int count)
        /// </summary>
        /// <param name="count">New logical Length</param>
        void Resize(int count);

        /// <typeparam name="DEST">destination type</typeparam>
        /// <param name="destinationArray">destination ArraySegmentEx</param>
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray);

        /// <typeparam name="DEST">destination type</typeparam>
        /// <param name="destinationArray">destination ArraySegmentEx</param>
        /// <param name="destinationIndex">offset of destination array</param>
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int destinationIndex);

        /// <typeparam name="DEST">destination type</typeparam>
        /// <param name="destinationArray">destination ArraySegmentEx</param>
        /// <param name="sourceIndex">offset of source array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        /// <param name="length">copy length</param>
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length);

        /// <typeparam name="DEST">destination type</typeparam>
        /// <param name="destinationArray">destination ArraySegmentEx</param>
        /// <param name="destinationIndex">offset of destination array</param>
        /// <param name="sourceIndex">offset of source array</param>
        /// <param name="length">copy length</param>
        /// <param name="doResize">is doResize destination Array? false, if does not need resize</param>
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length, bool doResize);

        /// <param name="destinationArray">System.Array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        void CopyTo(System.Array destinationArray, int destinationIndex);

        /// <param name="destinationArray">System.Array</param>
        /// <param name="sourceIndex">offset of source array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        /// <param name="length">copy length</param>
        void CopyTo(System.Array destinationArray, int sourceIndex, int destinationIndex, int length);

        /// <param name="sourceArray">System.Array</param>
        void CopyFrom(System.Array sourceArray);

        /// <param name="sourceArray">System.Array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        void CopyFrom(System.Array sourceArray, int destinationIndex);

        /// <param name="sourceArray">System.Array</param>
        /// <param name="sourceIndex">offset of source array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        /// <param name="length">copy length</param>
        void CopyFrom(System.Array sourceArray, int sourceIndex, int destinationIndex, int length);

        /// <param name="sourceArray">System.Array</param>
        /// <param name="sourceIndex">offset of source array</param>
        /// <param name="destinationIndex">offset of destination array</param>
        /// <param name="length">copy length</param>
        /// <param name="doResize">does resize this when copy from source larger than this length</param>
        void CopyFrom(System.Array sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize);
 
        /// <summary>
        /// Backing array shared with the segment, addressed from InnerLowerBound onward.
        /// </summary>
        T[] InnerArray();
        #endregion
    }
}
