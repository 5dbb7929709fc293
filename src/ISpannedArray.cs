/*
 * Declares a one-dimensional array stored as a jagged array of nodes. It is indexable and
 * enumerable through IList<T> and resizable in place. It can copy ranges to and from plain arrays,
 * IArraySegmentEx<T> segments and other spanned arrays whose element type may differ.
 * SpannedArray<T> implements it by splitting every range into per-node runs, and its SyncRoot is
 * the object a copy locks when that array is the destination.
 */
using System;
using System.Collections.Generic;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// A large array kept as a chain of small nodes, with copies in and out that convert between
    /// number types.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface ISpannedArray<T> : IList<T>, ICollection<T>, IEnumerable<T>, System.Collections.IEnumerable
    {
        #region Properties
        int Length
        {
            get;
        }

        int Rank
        {
            get;
        }

        object SyncRoot
        {
            get;
        }
        #endregion

        #region MemoryManager specific member.
        /// <summary>
        /// Exposes the node arrays themselves; SpannedArray returns its live storage, not a copy.
        /// </summary>
        T[][] ToArray();
        void Resize(int count);
        void CopyTo(Array destinationArray, int destinationIndex);
        void CopyTo(Array destinationArray, int sourceIndex, int destinationIndex, int length);

        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray);
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int destinationIndex);
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length);
        void CopyTo<DEST>(IArraySegmentEx<DEST> destinationArray, int sourceIndex, int destinationIndex, int length, bool doResize);

        void CopyTo<DEST>(ISpannedArray<DEST> destinationArray, int destinationIndex);
        void CopyTo<DEST>(ISpannedArray<DEST> destinationArray, int sourceIndex, int destinationIndex, int length);

        /// <summary>
        /// The overloads without doResize leave Length unchanged; in SpannedArray the one-argument
        /// CopyFrom forms pass doResize true and size the array to the whole source.
        /// </summary>
        void CopyFrom(Array sourceArray);
        void CopyFrom(Array sourceArray, int destinationIndex);
        void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length);
        void CopyFrom(Array sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize);

        void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray);
        void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int destinationIndex);
        void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int sourceIndex, int destinationIndex, int length);
        void CopyFrom<SRC>(IArraySegmentEx<SRC> sourceArray, int sourceIndex, int destinationIndex, int length, bool doResize);

        #endregion
    }
}
