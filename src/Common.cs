using System;
using System.Linq;

namespace Agilent.Common.MemoryManager
{
	internal sealed class Common
	{
        /// <summary>Provides internal static methods for Agilent MemoryManager assembly.</summary>
		/// <remarks>
		/// This class provides only static members and need not to be instantiated. So, the constructor is private.
		/// </remarks>
		private Common() {}

        /// <summary>Copy elements from the source array into the destination array.</summary>
		/// <param name="src">Source array.</param>
		/// <param name="srcIndex">The starting index of the range of elements in the source array.</param>
		/// <param name="dst">Destination array.</param>
		/// <param name="dstIndex">The starting index of the range of elements in the destination array.</param>
		/// <param name="length">The Length of the range to be copied.</param>
        /// <remarks>
        /// This method performs array type conversion where possible.
        /// </remarks>
        /// <exception cref="System.ArrayTypeMismatchException">Type conversion of at least one array element was not possible.</exception>
        /// <exception cref="System.ArgumentNullException">The <paramref name="src"/> and/or <paramref name="dst"/> array is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">The <paramref name="srcIndex"/> and/or <paramref name="dstIndex"/> is greater than the maximum index of the source/destination array.</exception>
        /// <exception cref="System.ArgumentException">The <paramref name="length"/> is greater than actual <see cref="Array.Length"/> of the array.
        /// It can be also thrown in any cases described in <see cref="System.Array.Copy"/>.
        /// </exception>
		internal static void CopyInnerArray(Array src, int srcIndex, Array dst, int dstIndex, int length) {
			// Only the exact runtime array types are compared, so an array of a derived or
			// covariant type never matches the conversion branches below and falls through to the
			// exception.
			Type srcType = src.GetType();
			Type dstType = dst.GetType();
			if(srcType == dstType) {
				// Identical types take the fast path, which also covers any element type not
				// listed below, reference types included.
				Array.Copy(src, srcIndex, dst, dstIndex, length);
				return;
			}
			// limit is one past the last source index, e.g. srcIndex 3 and length 4 give limit 7,
			// copying s = 3..6 into t = dstIndex..dstIndex+3.
			int limit = srcIndex + length;
			if(srcType == typeof(float[]) && dstType == typeof(double[])) {	// float -> double
				float[] f = (float[])src;
				double[] d = (double[])dst;
				// Bounds are not checked up front, so an out-of-range index throws
				// IndexOutOfRangeException partway through with earlier elements already written,
				// unlike Array.Copy.
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					d[t] = f[s];
				}
				return;
			}
			if(srcType == typeof(int[]) && dstType == typeof(float[])) {		// int -> float
				int[] i = (int[])src;
				float[] f = (float[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					f[t] = i[s];
				}
				return;
			}
			if(srcType == typeof(int[]) && dstType == typeof(double[])) {		// int -> double
				int[] i = (int[])src;
				double[] d = (double[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					d[t] = i[s];
				}
				return;
			}
			if(srcType == typeof(byte[]) && dstType == typeof(int[])) {		// byte -> int
				byte[] b = (byte[])src;
				int[] i = (int[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					i[t] = b[s];
				}
				return;
			}
			if(srcType == typeof(byte[]) && dstType == typeof(float[])) {	// byte -> float
				byte[] b = (byte[])src;
				float[] f = (float[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					f[t] = b[s];
				}
				return;
			}
			if(srcType == typeof(byte[]) && dstType == typeof(double[])) {	// byte -> double
				byte[] b = (byte[])src;
				double[] d = (double[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					d[t] = b[s];
				}
				return;
			}
			// Narrowing to float rounds to the nearest float, and values beyond the float range
			// become infinity.
			if(srcType == typeof(double[]) && dstType == typeof(float[])) {		// double -> float
				double[] d = (double[])src;
				float[] f = (float[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					f[t] = (float)d[s];
				}
				return;
			}
			// The cast truncates toward zero, e.g. 2.9 becomes 2 and -2.9 becomes -2; NaN and
			// out-of-range values give an unspecified int in the default unchecked context.
			if(srcType == typeof(double[]) && dstType == typeof(int[])) {		// double -> int
				double[] d = (double[])src;
				int[] i = (int[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					i[t] = (int)d[s];
				}
				return;
			}
			if(srcType == typeof(float[]) && dstType == typeof(int[])) {		// float -> int
				float[] f = (float[])src;
				int[] i = (int[])dst;
				for(int s = srcIndex, t = dstIndex; s < limit; s++, t++) {
					i[t] = (int)f[s];
				}
				return;
			}
			// Every supported pair returns above, so reaching here means the pair of types has no
			// conversion.
			throw new ArrayTypeMismatchException("CopyInnerArray(): Conversion from " + srcType.ToString() + " to " + dstType.ToString() + "is not supported");
		}
	}
}
